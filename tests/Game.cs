// The game's and the loader's part for the tests. The mod starts once a process, so the start is run
// here once, in the order the routes need: the Decs without the loader, then with it (the game's
// route starts the mod), then the loader's own start (which stands down). What each step logged is
// kept for the start tests.
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AshMentalStates.Tests;

internal static class Game
{
    public static readonly string LogPath = Path.Combine(Path.GetTempPath(), $"ashmentalstates-tests-{Environment.ProcessId}.log");
    public static readonly SceneTree Tree = new();
    public static readonly List<(string Name, Dictionary<string, object> Data)> Events = new();
    public static readonly FactionDec Raiders = new() { DecName = "Raiders" };
    public static readonly FactionDec Traders = new() { DecName = "Traders" };
    public static string NoLoaderLog, NoLoaderPrinted, GameRouteLog, LoaderRouteLog;
    public static int DialogsBeforeMenu;

    static Game()
    {
        Environment.SetEnvironmentVariable("ASHMENTALSTATES_LOG", LogPath);
        File.WriteAllText(LogPath, "");
        Engine.SetMainLoop(Tree);
        GameUI.Instance = new GameUI();
        _ = typeof(MentalStatesMod).Assembly;   // loaded, as the game loads a mod before its Decs

        // Without the loader: the mod stays off; another mod asks too, and the menu shows one notice.
        int mark = Mark;
        LoadDecs();
        LoaderRequiredCheck("Other Mod");
        Tree.RunFrame();
        DialogsBeforeMenu = DialogMaker.Shown.Count;
        var console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try { MainMenu.IsOpen = true; Tree.RunFrame(); Tree.RunFrame(); }
        finally { MainMenu.IsOpen = false; Console.SetOut(console); }
        NoLoaderPrinted = printed.ToString();
        NoLoaderLog = Since(mark);

        // Another owner patches one of the mod's targets before it starts (the patch guard's case).
        new HarmonyLib.Harmony("tests.othermod").Patch(typeof(Entity).GetMethod(nameof(Entity.Despawn)),
            postfix: new HarmonyLib.HarmonyMethod(typeof(Game).GetMethod(nameof(Nothing), BindingFlags.NonPublic | BindingFlags.Static)));

        mark = Mark;
        BootLoader();
        LoadDecs();
        GameRouteLog = Since(mark);
        mark = Mark;
        StartThroughLoader();
        LoaderRouteLog = Since(mark);
        foreach (var name in new[] { "MentalStateChanged", "MentalBreak", "MentalBreakEnded", "Inspired" })
            Subscribe(name);
    }

    private static void Nothing() { }

    /// <summary>Runs the start (once a process).</summary>
    public static void Start() { }

    public static void LoadDecs()
        => Dec.Parser.LoadFiles(new[] { Path.Combine(AppContext.BaseDirectory, "Decs", "AshMentalStates.xml") }, m => Log("[dec] " + m));

    private static void LoaderRequiredCheck(string mod) => RenriMex.NativeKit.LoaderRequired.Check(mod, Log);

    // Kept apart so the loader's assembly loads only when these run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void BootLoader() => RenriMex.ModLoader.Loader.Boot();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void StartThroughLoader() => RenriMex.ModLoader.Loader.Start(typeof(MentalStatesMod).Assembly, MentalStatesMod.ModId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Subscribe(string name)
        => RenriMex.ModLoader.Bus.Subscribe(name, data => Events.Add((name, data as Dictionary<string, object>)));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Emit(string name, object data) => RenriMex.ModLoader.Bus.Emit(name, data);

    private static void Log(string line) => File.AppendAllText(LogPath, line + Environment.NewLine);

    public static int Mark => File.ReadAllText(LogPath).Length;
    public static string Since(int mark) => File.ReadAllText(LogPath)[mark..];

    // ---- a world for each test

    /// <summary>A fresh world (the mod's per-world records start over), a 40 by 40 home map unless given.</summary>
    public static World NewWorld(int size = 40)
    {
        Start();
        var world = new World(new Map(size, size));
        World.Active = world;
        GameUI.Instance = new GameUI();
        world.FactionManager.SetRelationshipBothWays(FactionDecOf.Player, Raiders, FactionRelationship.Hostile);
        world.FactionManager.SetRelationshipBothWays(FactionDecOf.Player, Traders, FactionRelationship.Friendly);
        Selection.Clear();
        Events.Clear();
        return world;
    }

    public static Human Spawn(string name, FactionDec faction, int x, int z, float mood = 0.6f)
    {
        var h = new Human(name, faction) { };
        h.Mood.BaseMood = mood;
        World.Active.HomeMap.Spawn(h, new Vector3I(x, 0, z));
        return h;
    }

    public static Human Colonist(string name, int x = 20, int z = 20, float mood = 0.6f) => Spawn(name, FactionDecOf.Player, x, z, mood);

    public static StaticEntity Thing(string label, int x, int z, bool seat = false, bool table = false)
    {
        var thing = new StaticEntity(new StaticEntityDec { DecName = label, Label = label, IsSittable = seat, IsEatSurface = table });
        World.Active.HomeMap.Spawn(thing, new Vector3I(x, 0, z));
        return thing;
    }

    public static void Run(int seconds)
    {
        for (int i = 0; i < seconds; i++) World.Active.Tick();
    }

    /// <summary>Moves the game clock on without ticking, then runs a minute so the break tick sees it.</summary>
    public static void Jump(double hours)
    {
        World.Active.Time.CurrentTime += TimeSpan.FromHours(hours);
        Run(60);
    }

    public static void Dev(string label, params Entity[] selected)
    {
        Selection.Clear();
        foreach (var e in selected) Selection.Select(e);
        Assert.True(DevMenu.Run(label), "no dev command " + label);
    }

    public static List<string> Notices()
        => GameUI.Instance.GetChildren().OfType<Label>().Select(l => l.Text).ToList();
}
