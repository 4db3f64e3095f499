/*
 * Starts the mod once per process, whichever route calls first. ApplyAll runs a loader check
 * before it starts. StartFromLoader starts directly from the loader's spec. Both wrap their route
 * in a host and hand it to Start. Start claims the process in an AppDomain slot, applies the game
 * patches and three optional ones, publishes the shared surface in two versions and schedules the
 * break tick and a late Harmony check. It then registers the dev commands and only after all of
 * that marks the process as started.
 */
using System.Reflection;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using RenriMex.NativeKit;
using HarmonyLib;

namespace AshMentalStates;

// Start-up: patches, the shared surface, the break tick and the dev commands.
public static class MentalStatesMod
{
    public const string ModId = "renrimex.mentalstates";
    public const string ChangedEvent = "MentalStateChanged";
    public const string CapabilityOwner = "renrimex.mind";
    public const string CapabilityName = "mental-state";
    public const int CapabilityVersion = 1;
    /// <summary>
    /// Both keys live in AppDomain data rather than in statics, so a second loaded copy of this
    /// class reads the same values.
    /// </summary>
    private const string AppliedKey = "renrimex.mentalstates.applied";
    private const string StartedKey = "renrimex.mentalstates.started";
    private static readonly object Gate = new();
    private static bool _started;

    public static bool Started
    {
        get
        {
            // A copy that stood down never sets its own field, so it reads the process flag
            // instead and caches it once it is true.
            if (!_started && AppDomain.CurrentDomain.GetData(StartedKey) is bool b && b)
                _started = true;
            return _started;
        }
    }

    public static void ApplyAll(string route)
    {
        if (!LoaderRequired.Check("Mental States", Log)) return;
        Start(new NativeHost(ModId, route, Log, "Mental States"));
    }

    public static void StartFromLoader(Dictionary<string, object> spec)
    {
        Start(new DelegateHost(spec, Log));
    }

    public static void Start(IModHost2 host)
    {
        // One copy starts per process, whichever route loaded it first.
        lock (Gate)
        {
            // The claim is written inside the lock before any patching, so a call arriving during
            // start-up also stands down. The claim is never cleared, so a start that throws later
            // is not retried.
            if (AppDomain.CurrentDomain.GetData(AppliedKey) is string route)
            {
                // The same route asking twice returns silently; only a second route is logged.
                if (route != host.Route)
                    Log($"already started through the {route}; the copy loaded through the {host.Route} stands down.");
                return;
            }
            AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
        }
        try
        {
            Mind.Host = host;
            var harmony = new Harmony(ModId);
            // The count starts at the game patches and gains one for each optional install that
            // does not throw. For example, 5 base patches with the smash patch failing logs 7.
            int patches = GamePatches.Apply(harmony, Assembly.GetExecutingAssembly());
            try
            {
                Log("break fights stop before a save, patched through " + SaveGuard.Install(harmony, host) + ".");
                patches++;
            }
            catch (Exception e) { Log("break fights could not hook the save; a save may hold one: " + e.Message); }
            try
            {
                Log("a tantrum's smashing patched through " + SmashForcePatch.Install(harmony) + ".");
                patches++;
            }
            catch (Exception e) { Log("a tantrum's smashing could not be patched (blows land at normal force): " + e.Message); }
            try
            {
                Log("name tints patched through " + NamePlatePatch.Install(harmony) + ".");
                patches++;
            }
            catch (Exception e) { Log("name tints could not be patched (names keep the game's colour): " + e.Message); }

            HarmonyGuard.Check(Assembly.GetExecutingAssembly(), Log);
            bool rechecked = false;
            // Only the first firing of this schedule does anything; the flag turns every later
            // firing into a no-op.
            host.ScheduleEvery(60, () =>
            {
                if (rechecked) return;
                rechecked = true;
                HarmonyGuard.Check(Assembly.GetExecutingAssembly(), Log);
            });
            PublishSurface();
            host.ScheduleEvery(60, () =>
            {
                // Both ticks share one try, so when MindBreaks.Tick throws, Dependence.Tick is
                // skipped for that round.
                try { MindBreaks.Tick(); Dependence.Tick(); }
                catch (Exception e) { Log("the break tick failed: " + e.Message); }
            });

            host.AddDevCommand("Mental States", "Report states on this map", Report);
            // Each foreach pass has its own state variable, so every command enters the state it
            // was registered for.
            foreach (string state in States.Ours)
            {
                host.AddDevCommand("Mental States", "Selected pawn: " + state,
                    () => OnSelected(p => Mind.TryEnter(p, state, "dev command")));
            }
            host.AddDevCommand("Mental States", "Selected pawn: Shell-shocked (mood)",
                () => OnSelected(p => Mind.TryEnter(p, Mind.ShellShocked, "dev command")));
            host.AddDevCommand("Mental States", "Selected pawn: rally (end the state)",
                () => OnSelected(p => Mind.Exit(p, "rallied")));
            // Non-human pawns are skipped by the type test. OnSelected ignores the returned bool,
            // so a zero result is not reported.
            host.AddDevCommand("Mental States", "Selected pawn: full strain",
                () => OnSelected(p => p is Human h && MindBreaks.AddStrain(h, 1.0, "dev command") > 0));
            host.AddDevCommand("Mental States", "Report break risk", () =>
            {
                var map = World.Active?.ActiveMap;
                if (map == null) return;
                foreach (var h in map.GetSpawnedEntities<Human>().Where(x => x.Faction == FactionDecOf.Player))
                {
                    var (tier, hours, threshold, straw) = MindBreaks.Risk(h);
                    Log($"  {Mind.Name(h)}: mood {h.Mood?.CurrentMood:P0}, {tier} ({hours:0.0} h), threshold {threshold:0.00}, final straw {straw ?? "-"}, break {MindBreaks.ActiveBreak(h) ?? "none"}, state {Mind.StateOf(h) ?? "none"}");
                }
                Dependence.Report();
            });

            // This is reached only if nothing above threw; a failed start leaves Started false
            // while the route claim stays.
            AppDomain.CurrentDomain.SetData(StartedKey, true);
            Log($"Mental States started through the {host.Route}: {patches} patches, surface {CapabilityOwner}/{CapabilityName}@{CapabilityVersion}.");
        }
        catch (Exception e)
        {
            Log("could not start: " + e?.ToString());
        }
    }

    // Version 1 is the state surface; version 2 adds the break engine.
    private static void PublishSurface()
    {
        // Every delegate takes object and type-tests it, so callers need no game types. A pawn of
        // the wrong type gets false, null or 0.0 instead of an exception.
        var surface = new Dictionary<string, object>
        {
            ["TryEnter"] = new Func<object, string, string, object, bool>((p, s, r, src) => p is Agent a && Mind.TryEnter(a, s, r, src)),
            ["Exit"] = new Func<object, string, bool>((p, r) => p is Agent a && Mind.Exit(a, r)),
            ["StateOf"] = new Func<object, string?>(p => p is Agent a ? Mind.StateOf(a) : null),
            ["IsCapturable"] = new Func<object, bool>(p => p is Agent a && Mind.IsCapturable(a)),
            ["SetNearSource"] = new Action<Func<object, float, IEnumerable<object>>?>(f =>
            {
                Mind.NearSource = f;
                Log(f == null ? "near-source cleared; using our own radius scan" : "the combat core's near-source is connected");
            }),
            ["States"] = States.Ours.ToArray(),
            ["AddStrain"] = new Func<object, double, string?, double>((p, amount, reason) =>
                p is Human a ? MindBreaks.AddStrain(a, amount, reason ?? "another mod") : 0.0),
            ["BreakMeter"] = new Func<object, double>(p => p is Human a ? MindBreaks.Meter(a) : 0.0),
            ["EaseStrain"] = new Func<object, double, string?, double>((p, amount, reason) =>
                p is Human a ? MindBreaks.EaseStrain(a, amount, reason ?? "another mod") : 0.0),
        };
        // Version 2 is built by copying this dictionary, so it carries every version 1 entry plus
        // its own.
        Shared.Publish(CapabilityOwner, CapabilityName, 1, () => surface);

        var v2 = new Dictionary<string, object>(surface)
        {
            ["BreakRisk"] = new Func<object, object?[]>(p =>
            {
                // The fallback keeps the same four-slot shape as a real result: tier name, hours,
                // threshold, final straw.
                if (p is not Human a) return new object?[] { "None", 0.0, Thresholds.Base, null };
                var (tier, hours, threshold, straw) = MindBreaks.Risk(a);
                return new object?[] { tier.ToString(), hours, threshold, straw };
            }),
            ["Threshold"] = new Func<object, double>(p => p is Human a ? MindBreaks.Risk(a).Threshold : Thresholds.Base),
            ["FreeTimeBreak"] = new Func<object, string?>(p => p is Human a ? MindBreaks.FreeTimeBreak(a) : null),
            ["ActiveBreak"] = new Func<object, string?>(p => p is Human a ? MindBreaks.ActiveBreak(a) : null),
            ["Breaks"] = MindBreaks.Defs.Select(d => d.Id).ToArray(),
            ["Inspiration"] = new Func<object, string?>(p => p is Human a ? MindInspiration.Of(a)?.Label : null),
            ["EndFreeTimeBreak"] = new Func<object, string, bool>((p, reason) => p is Human a && MindBreaks.EndFreeTimeBreak(a, reason)),
        };
        Shared.Publish(CapabilityOwner, CapabilityName, 2, () => v2);
        Dependence.Publish();
    }

    private static void OnSelected(Func<Agent, bool> act)
    {
        // Only Agent selections count; with none selected, the command logs a hint and does
        // nothing.
        var pawns = Selection.Entities.OfType<Agent>().ToArray();
        if (pawns.Length == 0)
        {
            Log("select a pawn first");
            return;
        }
        foreach (var pawn in pawns) act(pawn);
    }

    private static void Report()
    {
        var map = World.Active?.ActiveMap;
        if (map == null)
        {
            Log("no map");
            return;
        }
        int count = 0;
        // StateOf also returns other mods' state names, so the count includes pawns in states that
        // are not ours.
        foreach (var pawn in map.GetSpawnedEntities<Agent>())
        {
            string? state = Mind.StateOf(pawn);
            if (state == null) continue;
            count++;
            Log($"  {Mind.Name(pawn)} ({pawn.Faction?.DecName ?? "no faction"}): {state}{(Mind.IsCapturable(pawn) ? ", capturable" : "")}");
        }
        Log($"{count} pawn(s) in a mental state on this map; near-source: {(Mind.NearSource != null ? "the combat core" : "our radius scan")}.");
    }

    internal static void Log(string m)
    {
        try
        {
            // The environment variable overrides the default file in the temp folder. Any write
            // failure is swallowed, so logging never throws into a caller.
            File.AppendAllText(
                Environment.GetEnvironmentVariable("ASHMENTALSTATES_LOG") ?? Path.Combine(Path.GetTempPath(), "ashmentalstates.log"),
                DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine);
        }
        catch { }
    }
}
