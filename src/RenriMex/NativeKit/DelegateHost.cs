/*
 * Adapts a dictionary of delegates, keyed by member name, to IModHost2. ModId, Route,
 * ScheduleEvery, AddDevCommand, Subscribe and Emit look up their delegate on every call and invoke
 * it. The settings, game-tick, player-command, capability and save-data members throw
 * NotSupportedException. A name with no delegate, or with a delegate of another type, is logged
 * and throws.
 */
using System;
using System.Collections.Generic;

namespace RenriMex.NativeKit
{
    // The host a mod gets when the loader starts it: each member calls the delegate the loader's
    // spec holds under that member's name.
    public sealed class DelegateHost : IModHost2
    {
        /// <summary>
        /// A null spec becomes an empty dictionary, so every lookup then fails with
        /// NotSupportedException and not a null reference.
        /// </summary>
        private readonly Dictionary<string, object> _spec;
        /// <summary>
        /// May be null; Call then throws without logging.
        /// </summary>
        private readonly Action<string> _log;

        public DelegateHost(Dictionary<string, object> spec, Action<string> log)
        {
            _spec = spec ?? new Dictionary<string, object>(); _log = log;
        }

        /// <summary>
        /// The stored object must be of delegate type T itself. For example, a Func&lt;string&gt;
        /// stored under "ModId" works, but an Action&lt;string&gt; stored there counts as missing.
        /// </summary>
        private T Call<T>(string name) where T : Delegate
        {
            if (_spec.TryGetValue(name, out var d) && d is T call) return call;
            _log?.Invoke("the loader's spec has no " + name);
            throw new NotSupportedException("the loader's spec has no " + name);
        }

        /// <summary>
        /// ModId and Route are read through the spec on each access and are not cached.
        /// </summary>
        public string ModId => Call<Func<string>>("ModId")();
        public string Route => Call<Func<string>>("Route")();
        public void ScheduleEvery(int intervalTicks, Action work) => Call<Action<int, Action>>("ScheduleEvery")(intervalTicks, work);
        public void AddDevCommand(string category, string label, Action action) => Call<Action<string, string, Action>>("AddDevCommand")(category, label, action);
        public void Subscribe(string eventName, Action<object> handler) => Call<Action<string, Action<object>>>("Subscribe")(eventName, handler);
        public void Emit(string eventName, object data = null) => Call<Action<string, object>>("Emit")(eventName, data);

        public ISetting AddToggle(string key, string label, bool defaultValue, string tooltip = null, Action onChanged = null) => throw new NotSupportedException();
        public ISetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string tooltip = null, Action onChanged = null) => throw new NotSupportedException();
        public ISetting AddChoice(string key, string label, string[] options, int defaultIndex, string tooltip = null, Action onChanged = null) => throw new NotSupportedException();
        public void OnGameTick(Action handler) => throw new NotSupportedException();
        public void AddPlayerCommand(string category, string label, Action action) => throw new NotSupportedException();
        public void PublishCapability<T>(string owner, string name, int version, Func<T> provide, T fallback, Func<T, bool> validate = null, string unit = null, Func<T, double> scalar = null, double scalarMin = double.NaN, double scalarMax = double.NaN, int refreshEveryTicks = 0) => throw new NotSupportedException();
        public bool TryQuery<T>(string owner, string name, int version, out T value) => throw new NotSupportedException();
        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<SaveLoad> load) => throw new NotSupportedException();
    }
}
