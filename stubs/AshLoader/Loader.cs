// Stand-in for the RenriMex Mod Loader: its event bus, and the call that starts a mod through the
// mod's static StartFromLoader(spec), with scheduling on game ticks and the game's dev menu.
using System.Reflection;

namespace RenriMex.ModLoader;

public static class BusEvents
{
    /// <summary>Emitted when the game begins a save, before any file is written.</summary>
    public static readonly string SaveStarting = "SaveStarting";
}

public static class Bus
{
    private static readonly Dictionary<string, List<Action<object>>> Handlers = new();

    public static void Subscribe(string eventName, Action<object> handler)
    {
        if (!Handlers.TryGetValue(eventName, out var list)) Handlers[eventName] = list = new();
        list.Add(handler);
    }

    public static void Emit(string eventName, object data = null)
    {
        if (Handlers.TryGetValue(eventName, out var list))
            foreach (var handler in list.ToList()) handler(data);
    }
}

public static class Loader
{
    public const string Route = "RenriMex Mod Loader";
    private static bool _hooked;
    private static readonly List<(int Every, Action Work)> Jobs = new();
    private static double _lastSeen = double.NaN;
    private static long _ticks;

    /// <summary>Starts a mod: finds its static StartFromLoader(Dictionary) and hands it the spec.</summary>
    public static void Start(Assembly mod, string modId)
    {
        Boot();
        var start = mod.GetTypes()
            .Select(t => t.GetMethod("StartFromLoader", BindingFlags.Public | BindingFlags.Static, new[] { typeof(Dictionary<string, object>) }))
            .FirstOrDefault(m => m != null) ?? throw new MissingMethodException(mod.GetName().Name, "StartFromLoader");
        start.Invoke(null, new object[] { Spec(modId) });
    }

    private static Dictionary<string, object> Spec(string modId) => new()
    {
        ["ModId"] = new Func<string>(() => modId),
        ["Route"] = new Func<string>(() => Route),
        ["ScheduleEvery"] = new Action<int, Action>((every, work) => Jobs.Add((every, work))),
        ["AddDevCommand"] = new Action<string, string, Action>(Ascent.UI.DevMenu.Add),
        ["Subscribe"] = new Action<string, Action<object>>(Bus.Subscribe),
        ["Emit"] = new Action<string, object>(Bus.Emit),
    };

    /// <summary>The loader comes up: its Harmony is loaded, and it watches saves and game ticks.</summary>
    public static void Boot()
    {
        if (_hooked) return;
        _hooked = true;
        Assembly.Load(new AssemblyName("AshHarmony"));
        Ascent.UI.SaveMenu.SaveBeginning += () => Bus.Emit(BusEvents.SaveStarting);
        if (Godot.Engine.GetMainLoop() is Godot.SceneTree tree) tree.ProcessFrame += OnFrame;
    }

    // Each game second that passed since the last frame is one tick.
    private static void OnFrame()
    {
        var time = Ascent.Worlds.World.Active?.Time;
        if (time == null) return;
        double now = time.CurrentTime.TotalSeconds;
        long passed = double.IsNaN(_lastSeen) || now < _lastSeen ? 0 : (long)(now - _lastSeen);
        _lastSeen = now;
        for (long i = 0; i < passed; i++)
        {
            _ticks++;
            foreach (var (every, work) in Jobs.ToList())
                if (_ticks % every == 0) work();
        }
    }
}
