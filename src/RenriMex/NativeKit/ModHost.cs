/*
 * Contracts between a native mod and its host. IModHost offers settings, tick and scheduled
 * callbacks, commands, and versioned capabilities shared between mods; IModHost2 adds versioned
 * save data and named events; INativeMod.Start receives the richer host.
 */
using System;

namespace RenriMex.NativeKit;

internal enum GamePatchKind
{
    Method = 0,
    Getter = 1,
    Setter = 2,
    Constructor = 3,
}

public interface IModHost
{
    string ModId { get; }
    string Route { get; }
    ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null);
    ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null);
    ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null);
    void OnGameTick(Action handler);
    void ScheduleEvery(int intervalTicks, Action work);
    void AddDevCommand(string category, string label, Action action);
    void AddPlayerCommand(string category, string label, Action action);
    void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback, Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0);
    /// <summary>
    /// A capability is looked up by owner, name and version, and the bool result tells whether a
    /// value came back.
    /// </summary>
    bool TryQuery<T>(string owner, string name, int version, out T value);
}

public interface IModHost2 : IModHost
{
    /// <summary>
    /// The load callback receives the saved text together with the version it was written under,
    /// which can differ from currentVersion.
    /// </summary>
    void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load);
    void Subscribe(string eventName, Action<object> handler);
    void Emit(string eventName, object data = null);
}

public interface INativeMod
{
    void Start(IModHost2 host);
}

public interface ISetting
{
    bool Bool { get; }
    double Number { get; }
    int Int { get; }
    int Index { get; }
}

/// <summary>What RegisterSaveData hands a mod's loader: the saved text and its version.</summary>
public sealed class SaveLoad
{
    public int Version;
    public string Data;
}
