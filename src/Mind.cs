using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using HarmonyLib;
using RenriMex.NativeKit;
using Dec;

namespace AshMentalStates;
// Mental states on pawns. Other mods enter one through the shared surface
// (renrimex.mind / mental-state, v1):
//     TryEnter(pawn, state, reason, source) -> bool
// ShellShocked is not a state but a timed mood, applied the same way.
//
//     Exit / StateOf / IsCapturable                          — same machinery
//     StateChanged                                            -> (pawn, from, to, reason, source)
//     SetNearSource(func)                                     — the combat core hands its pawns over
//     States                                                  — the state ids
public static class Mind
{
    private static readonly Dictionary<string, string> DecNames = new()
    {
        [States.Surrendered] = "AshMind_Surrendered",
        [States.LastStand] = "AshMind_LastStand",
        [States.Berserk] = "RankAndFile_Berserk",
        [States.Panicked] = "AshMind_Panicked",
        [States.Cowering] = "AshMind_Cowering",
        [MoodStates.Sulking] = "AshMind_Sulking",
        [MoodStates.Tantrum] = "AshMind_Tantrum",
        [MoodStates.Breakdown] = "AshMind_Breakdown",
        [MoodStates.WanderingDaze] = "AshMind_WanderingDaze",
        [MoodStates.Catatonic] = "AshMind_Catatonic",
        [MoodStates.GivesUp] = "AshMind_GivesUp",
        [MoodStates.Binge] = "AshMind_Binge",
        [MoodStates.LashingOut] = "AshMind_LashingOut",
        [MoodStates.Fixation] = "AshMind_Fixation",
    };

    public const string RalliedMood = "AshMind_Rallied";
    public const string ShellShockedMood = "AshMind_ShellShocked";
    public const string ShellShocked = "ShellShocked";
    public static event Action<Agent, string?, string?, string?, object?>? StateChanged;
    public static string? DecNameOf(string? state) => state is not null && DecNames.TryGetValue(state, out var d) ? d : null;

    private sealed class Track
    {
        public string? Last;
        public double NextCheck;
        public double LastHostileNear;
        public bool Held;
    }

    private sealed class SpreadSource
    {
        public readonly Agent From;
        public SpreadSource(Agent from) { From = from; }
        public override string ToString() => "panic spread from " + Name(From);
    }

    // Weak: a pawn who is gone takes their state's record with them instead
    // of leaking it.
    private static ConditionalWeakTable<Agent, Track> Tracks = new();
    private static readonly CooldownBook<Agent> Cooldowns = new();
    internal static Func<object, float, IEnumerable<object>>? NearSource;
    internal static IModHost2? Host;   // the host that starts this, for its MentalStateChanged event
    private static readonly Random Rng = new();

    private static double _nextPrune;
    private static WeakReference<World?> _world = new(null);
    private static double _lastNow;
    private static Agent? _entering;

    public static bool TryEnter(Agent pawn, string state, string reason, object? source = null)
    {
        try
        {
            if (pawn?.Health == null || pawn.Health.IsDead)
                return Refused(pawn, state, reason, Verdict.NotEligible);
            // Shell-shocked goes before the downed check: it is a mood, not a state.
            if (state == ShellShocked) return ApplyMood(pawn, ShellShockedMood, Tuning.ShellShockedHours, reason);
            // Only a surrender can begin while downed; every other state is refused to a downed
            // pawn.
            if (pawn.Health.IsDowned && state != States.Surrendered) return Refused(pawn, state, reason, Verdict.NotEligible);
            double now = Clock();
            var current = StateOf(pawn);
            // Precedence weighs the current state, the asked-for one, whether the pawn is the
            // player's and whether that state's cooldown still runs; anything but Accepted is
            // logged as a refusal.
            Verdict v = Precedence.Decide(current, state, pawn.Faction == FactionDecOf.Player,
                                          Cooldowns.Active(pawn, state, now));
            if (v != Verdict.Accepted) return Refused(pawn, state, reason, v);
            var dec = DecOf(state);
            if (dec == null) return Refused(pawn, state, reason, Verdict.UnknownState);
            // Lay the weapon down before the state starts, not after.
            if (States.HoldsFire(state)) StandDown(pawn);

            // The record is written before StartMentalState so that Tick, running inside the
            // start, finds it already in place and does not see a change made elsewhere.
            var t = TrackOf(pawn);
            t.Last = state;
            t.Held = HeldBy(source);
            t.LastHostileNear = now;
            // Recovery is first checked two minutes of game time after entry, e.g. entered at 1000
            // s, first check at 1120 s.
            t.NextCheck = now + Tuning.RecoveryCheckSeconds;

            // StartMentalState may end the state at once when there is nothing
            // to do, so read the outcome back.
            _entering = pawn;
            try { pawn.Mental.StartMentalState(dec); }
            finally { _entering = null; }
            // The earlier state is displaced whether or not the start holds, so its cooldown begins,
            // as when it ends any other way.
            if (States.IsOurs(current)) Cooldowns.Start(pawn, current!, now, Tuning.CooldownAfter(current!));
            if (StateOf(pawn) != state)
            {
                Tracks.Remove(pawn);     // reading the residue would log a phantom start
                // The pawn's earlier state was displaced by the failed start, so listeners still
                // hear that it ended.
                if (current != null)
                    Changed(pawn, current, null, $"replaced by {state}, which had nothing to do", source);
                return Refused(pawn, state, reason, Verdict.NothingToDo);
            }

            Changed(pawn, current, state, reason, source);
            // A spread's own entries do not spread again.
            if (state == States.Panicked && source is not SpreadSource) Spread(pawn, now);
            return true;
        }
        catch (Exception e)
        {
            MentalStatesMod.Log($"TryEnter({state}) failed for {Name(pawn)}: {e.Message}");
            return false;
        }
    }

    public static bool HeldBy(object? source)
    {
        // Any non-empty string source counts as held; objects such as a SpreadSource do not.
        if (source is not string s || s.Length == 0) return false;
        return true;
    }

    public static bool Exit(Agent pawn, string reason)
    {
        try
        {
            var current = StateOf(pawn);
            // Only our own states are ended here; another mod's state, or none, returns false and
            // stays untouched.
            if (!States.IsOurs(current)) return false;
            pawn.Mental.EndMentalState();
            Ended(pawn, current!, reason);
            pawn.RefreshActiveTask();
            return true;
        }
        catch (Exception e)
        {
            MentalStatesMod.Log($"Exit failed for {Name(pawn)}: {e.Message}");
            return false;
        }
    }

    public static string? StateOf(Agent pawn)
    {
        if (pawn?.Mental?.State is not MentalStateDec dec) return null;
        foreach (var (state, name) in DecNames)
            if (name == dec.DecName) return state;
        // A state with no entry in the table comes back under its raw def name, so callers can
        // tell it apart from null.
        return dec.DecName;     // somebody else's state, named
    }

    // A downed pawn or one who has surrendered can be captured.
    public static bool IsCapturable(Agent pawn)
        => pawn != null && pawn.Health != null && !pawn.Health.IsDead
           && (pawn.Health.IsDowned || StateOf(pawn) == States.Surrendered);

    internal static bool HoldsFire(Agent pawn) => States.HoldsFire(StateOf(pawn));

    // A state's worker ending it itself. Inside the entering frame the
    // read-back after StartMentalState is the deciding word.
    internal static void EndFromWorker(Agent pawn, string state)
    {
        pawn.Mental.EndMentalState();
        if (ReferenceEquals(pawn, _entering)) return;
        Ended(pawn, state, "nothing to do");
    }

    // Bookkeeping for a pawn whose mental state began or ended anywhere else,
    // and the recovery check for ours.
    internal static void Tick(Agent? pawn)
    {
        if (pawn == null) return;
        string? now = StateOf(pawn);
        // Pawns with no state and no record leave before Clock is called, which keeps the idle
        // tick cheap.
        if (now == null && !Tracks.TryGetValue(pawn, out _)) return;
        double t = Clock();
        bool had = Tracks.TryGetValue(pawn, out var tr);
        if (!had && now == null) return;
        // A step back in time would make the hostile-free span negative and hold off recovery, so
        // both stamps are moved to the new time.
        if (had && t < tr!.LastHostileNear)        // the clock stepped back
        {
            tr.LastHostileNear = t; tr.NextCheck = t + Tuning.RecoveryCheckSeconds;
        }
        // The first sighting of a state started elsewhere only opens a record; it raises no change
        // event.
        if (!had)
        {
            tr = TrackOf(pawn);
            tr.Last = now;
            tr.LastHostileNear = t;
            tr.NextCheck = t + Tuning.RecoveryCheckSeconds;
            return;
        }
        if (tr!.Last != now)
        {
            var was = tr.Last;
            tr.Last = now;
            tr.Held = false;
            // Cooldowns start only for our states; a foreign state changing only raises the event.
            if (States.IsOurs(was)) Cooldowns.Start(pawn, was!, t, Tuning.CooldownAfter(was!));
            Changed(pawn, was, now, now == null ? "ended" : "changed elsewhere");
            if (now == null) { Tracks.Remove(pawn); return; }
        }
        // The recovery check runs at most once every 120 s and only on our own states.
        if (!States.IsOurs(now) || t < tr.NextCheck) return;
        tr.NextCheck = t + Tuning.RecoveryCheckSeconds;
        if (HostileNear(pawn, Tuning.DangerRadius) != null) tr.LastHostileNear = t;

        // Recovery gets the span since a hostile was last within 25, e.g. last seen at 500 s, now
        // 860 s, gives 360 s.
        string? why = Recovery.Check(now, pawn.Health?.IsDowned == true,
                                     t - tr.LastHostileNear, tr.Held);
        // Exit removes the record, so tr must not be used after this point; the prune below uses
        // only the clock.
        if (why != null) Exit(pawn, why);
        // Stale cooldowns are pruned at most once an hour of game time.
        if (t >= _nextPrune) { _nextPrune = t + Tuning.Hour; Cooldowns.Prune(t); }
    }

    // The nearest living hostile within the radius.
    internal static Agent? HostileNear(Agent pawn, float radius)
    {
        var map = pawn?.Map;
        var fm = World.Active?.FactionManager;
        if (map == null || fm == null || pawn!.Faction == null) return null;
        float r2 = radius * radius;
        Agent? best = null; float bestD = float.MaxValue;
        foreach (var other in map.GetSpawnedEntities<Agent>())
        {
            if (other == pawn || other.Faction == null || other.IsDeadOrDowned) continue;
            if (!fm.IsRelationshipHostile(pawn.Faction, other.Faction)) continue;
            float d = other.PositionWorld.DistanceSquaredTo(pawn.PositionWorld);
            if (d <= r2 && d < bestD) { best = other; bestD = d; }
        }
        return best;
    }

    internal static Human? NearestOtherHuman(Agent pawn)
    {
        var map = pawn?.Map;
        if (map == null) return null;
        return map.GetSpawnedEntities<Human>()
            .Where(h => h != pawn && !h.IsDeadOrDowned)
            .OrderBy(h => h.PositionWorld.DistanceSquaredTo(pawn!.PositionWorld))
            .FirstOrDefault();
    }

    // The combat core's pawns when it lends them, our own radius scan otherwise.
    private static IEnumerable<Agent> Near(Agent pawn, float radius)
    {
        Map? map;
        if (NearSource is { } src)
        {
            List<Agent>? lent = null;
            // A throwing or null source falls back to the radius scan; the list is copied so the
            // lender's sequence is read only once.
            try { lent = src(pawn, radius)?.OfType<Agent>().ToList(); }
            catch (Exception e)
            { MentalStatesMod.Log($"the combat core's near-source failed; using our own scan: {e.Message}"); }
            if (lent != null) return lent;
        }
        map = pawn!.Map;
        if (map == null) return [];
        float r2 = radius * radius;
        return map.GetSpawnedEntities<Agent>()
            .Where(a => a != pawn && a.PositionWorld.DistanceSquaredTo(pawn.PositionWorld) <= r2)
            .ToList();
    }

    // A panic spreads to some of those within 8 of the panicked pawn.
    private static void Spread(Agent from, double now)
    {
        // Pick gets a radius of 8, a chance of 0.35 and a limit of 3, and the random source as a
        // function.
        var infected = PanicSpread.Pick(
            Near(from, Tuning.SpreadRadius).Select(a => new Neighbour<Agent>
            {
                Pawn = a,
                Distance = a.PositionWorld.DistanceTo(from.PositionWorld),
                CurrentState = StateOf(a),
                Downed = a.IsDeadOrDowned,
                SameSide = a.Faction != null && a.Faction == from.Faction,
                OnCooldown = Cooldowns.Active(a, States.Panicked, now),
            }),
            Rng.NextDouble, Tuning.SpreadRadius, Tuning.SpreadChance, Tuning.SpreadMax);
        foreach (var pawn in infected) TryEnter(pawn, States.Panicked, "panic spread", new SpreadSource(from));
    }

    private static void StandDown(Agent pawn)
    {
        // Clearing the target and undrafting may throw on a pawn part-way set up; either one
        // failing must not stop the state's entry.
        try { pawn.Combat.ClearAttackTarget(); } catch { }
        // Only the player's own people: a stranger's draft is not ours to lift.
        if (pawn.Faction != FactionDecOf.Player) return;
        try
        {
            if (pawn.Map == World.Active?.HomeMap && pawn.Combat.IsDrafted)
                pawn.Combat.IsDrafted = false;
        }
        catch { }
    }

    // The state's moment passes, so does its record: the cooldown begins to run.
    private static void Ended(Agent pawn, string state, string reason)
    {
        double now = Clock();
        Cooldowns.Start(pawn, state, now, Tuning.CooldownAfter(state));
        Tracks.Remove(pawn);
        // A rally leaves its own mood behind.
        if (reason == "rallied") ApplyMood(pawn, RalliedMood, Tuning.RalliedHours, reason);
        Changed(pawn, state, null, reason);
    }

    // A timed mood, looked up by its def name; our own are the packed AshMind_ ones.
    private static bool ApplyMood(Agent pawn, string decName, float hours, string reason)
    {
        if (pawn is not Human h || h.Mood == null) return false;
        var dec = Dec.Database<MoodEffectDec>.Get(decName);
        if (dec == null) { MentalStatesMod.Log($"mood {decName} is missing"); return false; }
        // A mood def's own positive duration wins over the hours given here.
        h.Mood.AddTimedMoodEffect(dec, dec.DurationHours > 0 ? dec.DurationHours : hours);
        MentalStatesMod.Log($"{Name(pawn)}: {dec.Label} ({reason})");
        return true;
    }

    private static void Changed(Agent pawn, string? from, string? to, string reason, object? source = null)
    {
        MentalStatesMod.Log($"{Name(pawn)}: {from ?? "none"} → {to ?? "none"} ({reason}{(source != null ? "; " + source : "")})");
        // A listener that fails must not keep the change from the others.
        try { if (pawn is Human hChanged) MindBreaks.Noted(hChanged, from, to, reason); }
        catch (Exception e) { MentalStatesMod.Log($"the break engine missed a state change: {e.Message}"); }
        try { StateChanged?.Invoke(pawn, from, to, reason, source); }
        catch (Exception e) { MentalStatesMod.Log($"a StateChanged subscriber threw: {e.Message}"); }
        // The integration-API event: a pawn entered (to non-null) or left
        // (to null) a mental state.
        try
        {
            Host?.Emit("MentalStateChanged", new Dictionary<string, object?>
            {
                ["Pawn"] = pawn, ["From"] = from, ["To"] = to, ["Reason"] = reason, ["Source"] = source,
            });
        }
        catch (Exception e) { MentalStatesMod.Log($"MentalStateChanged not delivered: {e.Message}"); }
    }

    private static bool Refused(Agent pawn, string state, string reason, Verdict v)
    {
        MentalStatesMod.Log($"{Name(pawn)}: {state} refused ({v}; asked for: {reason})");
        return false;
    }

    private static Track TrackOf(Agent pawn) => Tracks.GetValue(pawn, _ => new Track());

    private static MentalStateDec? DecOf(string state)
        => DecNames.TryGetValue(state, out var n) ? Dec.Database<MentalStateDec>.Get(n) : null;

    // A new world drops the old one's cooldowns and records.
    private static double Clock()
    {
        var world = World.Active;
        // A different or collected world throws away every cooldown and record, because they
        // belong to pawns of the old world.
        if (!_world.TryGetTarget(out var cur) || !ReferenceEquals(cur, world))
        {
            _world = new WeakReference<World?>(world);
            Cooldowns.Clear();
            Tracks = new ConditionalWeakTable<Agent, Track>();
            _nextPrune = 0; _lastNow = 0;
        }
        double t = Now();
        // Time can step back (a reload); cooldowns stamped later than the new
        // time would otherwise last far too long.
        if (t < _lastNow - 1) Cooldowns.Clear();
        _lastNow = t;
        return t;
    }

    internal static double Now()
    {
        var time = World.Active?.Time;
        if (time != null) return time.CurrentTime.TotalSeconds;
        // Without an active world the time is 0.
        return 0;
    }

    // Never throws for the sake of a log line.
    internal static string Name(Agent? pawn)
    {
        try { return pawn?.ShortNameOrLabel ?? "someone"; } catch { return "someone"; }
    }
}

// Notes a failure's message once and rests a few seconds before retrying.
internal sealed class Backoff
{
    public const double RestSeconds = 5;
    private readonly string _what;
    private readonly HashSet<string> _seen = new();
    private DateTime _resume = DateTime.MinValue;

    public Backoff(string what) { _what = what; }
    public bool Resting => DateTime.UtcNow < _resume;
    public void Failed(Exception e)
    {
        _resume = DateTime.UtcNow.AddSeconds(RestSeconds);
        // After 20 distinct messages nothing more is logged, but the rest still resets on every
        // failure.
        if (_seen.Count >= 20) return;
        // The type, not only the message: different failures with the same
        // message are not one complaint.
        if (_seen.Add(e.GetType().Name + ": " + e.Message))
            MentalStatesMod.Log($"{_what} failed (the game carries on; retrying in {RestSeconds:0} s): {e}");
    }
}
