/*
 * Decides when and how a pawn's mental state changes, using plain functions over numbers and flags
 * plus one mutable per-pawn BreakClock. Thresholds turns traits into a mood threshold and three
 * tier lines. Timing.Step advances the clock each hour-step and reports a tier that is due,
 * Timing.Rolls turns that into a Poisson chance, and Chooser.Pick selects a break.
 * BreakRecovery.Begin, Ends and Finish then run the break and start its cooldown. A second group
 * ranks named states, gates requests through Precedence, keeps per-pawn cooldowns, spreads panic
 * to neighbours and ends states through Recovery.Check. Randomness comes only from roll functions
 * passed in.
 */
namespace AshMentalStates;

using System;
using System.Collections.Generic;
using System.Linq;

public static class Thresholds
{
    public const double Base = 0.35;
    public const double Min = 0.05;
    public const double Max = 0.50;
    public const double MajorFactor = 0.5714285714285714;
    public const double ExtremeFactor = 0.14285714285714285;

    public const double OptimistShift = -0.05;
    public const double PessimistShift = +0.05;
    public const double TemperShift = 0.06;
    public const double FriendsShift = -0.03;
    public const double LonelyShift = +0.04;
    public const double RecentBreakShift = -0.05;

    /// <summary>
    /// Each true flag adds its shift to the 0.35 base. Temper is clamped to 0..1 and maps linearly
    /// to -0.06..+0.06, so 0.5 adds nothing. A NaN temper or extra is ignored, and the sum is
    /// clamped to 0.05..0.50. Example: an optimist with temper 1 gets 0.35 - 0.05 + 0.06 = 0.36.
    /// </summary>
    public static double Of(bool optimist, bool pessimist, double? temper = null,
                            bool amongFriends = false, bool lonely = false,
                            bool recentlyBroke = false, double extra = 0) =>
        Math.Max(Min, Math.Min(Max, Base
            + (optimist ? OptimistShift : 0)
            + (pessimist ? PessimistShift : 0)
            + (temper is { } t && !double.IsNaN(t) ? TemperShift * (2 * Math.Max(0, Math.Min(1, t)) - 1) : 0)
            + (amongFriends ? FriendsShift : 0)
            + (lonely ? LonelyShift : 0)
            + (recentlyBroke ? RecentBreakShift : 0)
            + (double.IsNaN(extra) ? 0 : extra)));

    /// <summary>
    /// The major and extreme lines are the threshold shrunk by fixed factors, so a 0.35 threshold
    /// gives lines of 0.35, 0.2 and 0.05. Any other tier gets negative infinity, which no mood is
    /// below.
    /// </summary>
    public static double Line(double threshold, Tier tier) => tier switch
    {
        Tier.Minor => threshold,
        Tier.Major => threshold * MajorFactor,
        Tier.Extreme => threshold * ExtremeFactor,
        _ => double.NegativeInfinity,
    };

    public static Tier TierOf(double effectiveMood, double threshold)
    {
        // Checks the lowest line first, since for a positive threshold the lines are nested. Mood
        // 0.1 against 0.35 fails the 0.05 test and passes the 0.2 one, giving Major.
        if (effectiveMood < Line(threshold, Tier.Extreme)) return Tier.Extreme;
        if (effectiveMood < Line(threshold, Tier.Major)) return Tier.Major;
        if (effectiveMood < Line(threshold, Tier.Minor)) return Tier.Minor;
        return Tier.None;
    }
}

/// <summary>One pawn's break clock.</summary>
public sealed class BreakClock
{
    public double Strain;
    /// <summary>
    /// Indexed by the tier cast to int. Step writes only indices 1 to 3 and resets an index to zero
    /// as soon as mood is back at or above that line, so each holds unbroken time below.
    /// </summary>
    public readonly double[] Below = new double[4]; // hours, by Tier
    public double CooldownHours;                    // post-break
    /// <summary>
    /// Starts at infinity so a pawn that has never broken reads as long past its last break; Finish
    /// sets it to zero and Step adds to it.
    /// </summary>
    public double SinceLastBreakHours = double.PositiveInfinity;
    /// <summary>
    /// While this is set, Step adds to ActiveHours and reports no tier.
    /// </summary>
    public BreakDef? Active;
    public double ActiveHours;
    public string? LastBreak;                       // for the repetition penalty
}

public static class Timing
{
    public const double MinHoursBelow = 1.0;        // dips shorter than this are ignored
    public const double RecentBreakHours = 72;      // within this, thresholds rise
    public const double VisitorRarity = 10;         // visitors break 10x rarer

    /// <summary>How long a pawn is left alone after a break at this tier.</summary>
    public static double CooldownHours(Tier t) =>
        t == Tier.Extreme ? 48 : t == Tier.Major ? 24 : 8;

    /// <summary>
    /// Mean game-days between breaks once a tier is due. Any other tier gets infinity, which
    /// ChanceWithin turns into zero chance.
    /// </summary>
    public static double MtbDays(Tier t) => t switch
    {
        Tier.Minor => 4.0,
        Tier.Major => 1.0,
        Tier.Extreme => 0.5,
        _ => double.PositiveInfinity,
    };

    /// <summary>Advance below-thresholds, strain and cooldown over an hour-step. Returns the tier of break due, or Tier.None.</summary>
    public static Tier Step(BreakClock c, double effectiveMood, double threshold, double hours)
    {
        // A zero, negative or NaN step changes nothing.
        if (!(hours > 0)) return Tier.None;
        // Counters keep updating during a break or cooldown, so time already spent below a line
        // counts the moment the cooldown ends.
        for (int t = 1; t <= 3; t++)
            c.Below[t] = effectiveMood < Thresholds.Line(threshold, (Tier)t) ? c.Below[t] + hours : 0;

        c.Strain = Pressure.Fade(c.Strain, hours);
        c.SinceLastBreakHours += hours;

        if (c.Active != null)
        {
            c.ActiveHours += hours;
            return Tier.None;
        }
        // The step that finishes the cooldown still returns None. With 8 hours left and a 10-hour
        // step, the cooldown becomes 0 and only the next step can report a tier.
        if (c.CooldownHours > 0)
        {
            c.CooldownHours = Math.Max(0, c.CooldownHours - hours);
            return Tier.None;
        }
        // Checks from index 3 down, so the deepest tier with at least an hour below its line wins
        // over shallower tiers that are also due.
        for (int t = 3; t >= 1; t--)
            if (c.Below[t] >= MinHoursBelow) return (Tier)t;
        return Tier.None;
    }

    /// <summary>Whether a break fires within this hour-step, scaled by rarity.</summary>
    public static bool Rolls(Tier tier, double hours, Func<double> roll, double rarity = 1.0)
    {
        if (tier == Tier.None || !(hours > 0)) return false;
        return roll() < ChanceWithin(tier, hours, rarity);
    }

    /// <summary>The Rolls chance for an hour-step, for logging.</summary>
    public static double ChanceWithin(Tier tier, double hours, double rarity = 1.0)
    {
        // Rarity below 1 is raised to 1, so it can only make breaks rarer. A rarity of 10 turns a
        // major tier's 1-day mean into 10 days.
        double mtb = MtbDays(tier) * Math.Max(1.0, rarity);
        if (tier == Tier.None || !(hours > 0) || double.IsInfinity(mtb)) return 0;
        // The chance that a Poisson event with this mean happens within the step. A major tier (1
        // day) over a 1-hour step gives 1 - exp(-1/24), about 0.041.
        return 1.0 - Math.Exp(-hours / (mtb * 24));
    }
}

/// <summary>What a pawn's own state makes possible, weighted by traits and opportunity.</summary>
public static class Chooser
{
    public static bool CanOccur(BreakDef d, BreakContext c)
    {
        if (d.NeedsTies && !c.HasTies) return false;
        if (d.NeedsEnemy && !c.HasEnemy) return false;
        if (d.NeedsDisliked && !c.HasDisliked) return false;
        if (d.NeedsFurniture && !c.HasFurniture) return false;
        if (d.NeedsFood && !c.HasFood) return false;
        if (d.NeedsWayOut && !c.HasWayOut) return false;
        if (c.Visitor && !BreakCatalogue.VisitorBreaks.Contains(d.Id)) return false;
        if (c.Colonists < d.MinColonists) return false;
        // Requires at least KeepColonists others besides this pawn: with 3 colonists and
        // KeepColonists 3, 3 - 1 < 3 rules the break out.
        if (d.KeepColonists > 0 && c.Colonists - 1 < d.KeepColonists) return false;
        if (c.HoursUnderExtreme < d.NeedsHoursUnderExtreme) return false;
        return true;
    }

    public static double Weight(BreakDef d, BreakContext c)
    {
        // Temper and warmth are mapped from 0..1 to -1..+1 and scaled by the def's leanings. The
        // factor is floored at 0.1, so no eligible break drops to zero. Example: Volatile 0.5
        // gives 1.5 at temper 1 and 0.5 at temper 0.
        double w = d.Commonality * Math.Max(0.1,
            1
            + d.Volatile * (2 * c.Temper - 1)
            + d.Cold * (1 - 2 * c.Warmth)
            + d.Warm * (2 * c.Warmth - 1));

        // optimism softens the harsh things, pessimism sharpens them
        if (d.Harsh && c.Optimist) w *= 0.5;
        // A pawn flagged both optimist and pessimist gets 0.5 × 1.25 = 0.625 on a harsh break.
        if (d.Harsh && c.Pessimist) w *= 1.25;
        // Repeating the previous break makes it a third as likely, not impossible.
        if (c.LastBreak != null && c.LastBreak == d.Id) w /= 3;
        return w;
    }

    /// <summary>Weighted pick among what this tier can occur as; null if nothing can.</summary>
    public static BreakDef? Pick(Tier tier, IReadOnlyList<BreakDef> defs, BreakContext c, Func<double> roll)
    {
        // If nothing at the due tier can occur, the loop falls through to milder tiers. If
        // (int)tier is below 1, the loop never runs and null comes back.
        for (int t = (int)tier; t >= 1; t--)
        {
            var eligible = defs.Where(d => (int)d.Tier == t && CanOccur(d, c)).ToList();
            if (eligible.Count == 0) continue;
            double total = eligible.Sum(d => Weight(d, c));
            double r = roll() * total;
            // The first roll is taken before this check. A zero, NaN or infinite total cannot be
            // used as a weight sum, so a second roll picks uniformly instead.
            if (!(total > 0) || double.IsInfinity(total)) return eligible[Math.Min(eligible.Count - 1, (int)(roll() * eligible.Count))];
            foreach (var d in eligible)
            {
                r -= Weight(d, c);
                if (r <= 0) return d;
            }
            // Reached only when rounding leaves r just above zero after the last subtraction.
            return eligible[^1];
        }
        return null;
    }
}

/// <summary>Ending a break.</summary>
public static class BreakRecovery
{
    public const double MtbHours = 4.0;       // mean hours between ends, Poisson

    /// <summary>Relief after a break: mood lift, how long it lasts, how often it stacks.</summary>
    public const double ReliefMood = 0.10;
    public const double ReliefHours = 48.0;   // game-hours per break
    public const int ReliefStack = 3;

    public static bool Ends(BreakDef? d, double hoursIn, double hours, Func<double> roll)
    {
        // A missing def counts as ended. Past MaxHours the break ends without a roll, even on a
        // zero step, and before MinHours it cannot end. Otherwise a one-hour step ends it with
        // chance 1 - exp(-0.25), about 0.22.
        if (d == null) return true;
        if (hoursIn >= d.MaxHours) return true;
        if (hoursIn < d.MinHours || !(hours > 0)) return false;
        return roll() < 1 - Math.Exp(-hours / MtbHours);
    }

    public static void Begin(BreakClock c, BreakDef d)
    {
        c.Active = d;
        c.ActiveHours = 0;
        // Clearing Below means that after the break the pawn must again spend a full hour below a
        // line before Step reports a tier.
        for (int t = 1; t <= 3; t++) c.Below[t] = 0;   // timer restarts on recovery
    }

    public static void Finish(BreakClock c)
    {
        // With no active break this does nothing, so a repeated call does not restart the
        // cooldown.
        if (c.Active == null) return;
        c.LastBreak = c.Active.Id;
        // The cooldown is 48 hours after an extreme break, 24 after a major one and 8 after
        // anything else.
        c.CooldownHours = Timing.CooldownHours(c.Active.Tier);
        c.Active = null;
        c.ActiveHours = 0;
        c.SinceLastBreakHours = 0;
    }

    /// <summary>
    /// Hours since a pawn entered the mental break, from the game's own timer:
    /// elapsed = decMinHours - remaining. Zero when either is NaN.
    /// </summary>
    public static double ElapsedFromTimer(double decMinHours, double remainingHours)
    {
        if (double.IsNaN(decMinHours) || double.IsNaN(remainingHours)) return 0;
        // A negative remaining time counts as zero, and the result never goes negative: 6 and 2.5
        // give 3.5, while 6 and 8 give 0.
        return Math.Max(0, decMinHours - Math.Max(0, remainingHours));
    }
}

/// <summary>Why a break ended, and what that means for relief and the story.</summary>
public static class BreakEnd
{
    public const string Downed = "downed";
    public const string Interrupted = "interrupted";
    public const string LostThem = "lost the one they were after";
    public const string NoLongerOurs = "no longer at peace with the base";
    public const string Passed = "passed";
    public const string TargetDown = "the one they were after is down";
    public const string FoughtItOut = "got it out of their system";
    public const string SleptItOff = "slept it off";
    public const string Recovered = "recovered";

    /// <summary>
    /// Only these four reasons withhold relief; any other string, including unknown ones, grants
    /// it.
    /// </summary>
    public static bool Relieves(string reason) =>
        reason != Downed && reason != Interrupted && reason != LostThem && reason != NoLongerOurs;

    /// <summary>
    /// Unlike Relieves, losing the target is still told. Minor breaks are never told.
    /// </summary>
    public static bool Tells(Tier tier, string reason) =>
        tier >= Tier.Major && reason != Downed && reason != Interrupted && reason != NoLongerOurs;
}

/// <summary>Who may break, and who counts towards a side.</summary>
public static class Sides
{
    /// <summary>
    /// Player pawns may break even when flagged hostile, other pawns only when not hostile.
    /// Captives and pawns without a side never may.
    /// </summary>
    public static bool CanBreak(bool hasSide, bool captive, bool player, bool hostile) =>
        hasSide && !captive && (player || !hostile);

    public static bool Counts(bool downed, bool inBreak) => !downed && !inBreak;

    public static Dictionary<TSide, int> Count<TSide>(IEnumerable<(TSide Side, bool Downed, bool InBreak)> pawns)
    {
        var counts = new Dictionary<TSide, int>();
        foreach (var (side, downed, inBreak) in pawns)
        {
            // Downed pawns and pawns in a break are left out, and null sides are skipped. A side
            // with no counted pawn has no key rather than a zero count.
            if (side != null && Counts(downed, inBreak))
                counts[side] = counts.TryGetValue(side, out var n) ? n + 1 : 1;
        }
        return counts;
    }

    public static bool MaySmash(bool player, bool onHomeMap) => player && onHomeMap;
}

public static class Expeditions
{
    public static bool Advances(bool onActiveMap) => onActiveMap;

    /// <summary>
    /// Clocks advance on any active map, but breaks start only where that map is also the home map.
    /// </summary>
    public static bool MayBreak(bool onActiveMap, bool onHomeMap) => onActiveMap && onHomeMap;
}

/// <summary>What to do with a mood state found on a pawn with no clock of ours.</summary>
public static class Adoption
{
    public enum Act { None, Adopt, End }

    public static Act For(string state, bool hasClock, bool canBreak)
    {
        // Only a mood state on a pawn without a clock needs action. Sulking, and any state on a
        // pawn that may not break, is ended rather than adopted.
        if (hasClock || !MoodStates.Is(state)) return Act.None;
        if (!canBreak) return Act.End;
        if (state == MoodStates.Sulking) return Act.End;
        return Act.Adopt;
    }
}

/// <summary>The mood-driven states a colonist can be in.</summary>
public static class MoodStates
{
    public const string Sulking = "Sulking", Tantrum = "Tantrum", Breakdown = "Breakdown",
        WanderingDaze = "WanderingDaze", Catatonic = "Catatonic", GivesUp = "GivesUp",
        Binge = "Binge", LashingOut = "LashingOut", Fixation = "Fixation";

    /// <summary>
    /// Listed in the same order as their descending ranks in States.Rank.
    /// </summary>
    public static readonly string[] All = { GivesUp, Catatonic, Fixation, Breakdown,
        LashingOut, Tantrum, Binge, WanderingDaze, Sulking };

    public static bool Is(string state) => state != null && Array.IndexOf(All, state) >= 0;
}

public static class States
{
    public const string Surrendered = "Surrendered";
    public const string LastStand = "LastStand";
    public const string Berserk = "Berserk";
    public const string Panicked = "Panicked";
    public const string Cowering = "Cowering";
    public const string Fleeing = "Fleeing";

    public static readonly string[] Ours = { Surrendered, LastStand, Berserk, Panicked, Cowering,
        MoodStates.GivesUp, MoodStates.Catatonic, MoodStates.Fixation, MoodStates.Breakdown,
        MoodStates.LashingOut, MoodStates.Tantrum, MoodStates.Binge, MoodStates.WanderingDaze, MoodStates.Sulking };

    public static bool IsOurs(string? state) => state != null && Array.IndexOf(Ours, state) >= 0;

    /// <summary>
    /// Null ranks 0 and any unknown state ranks 10, so every listed state outranks both. Mood
    /// states sit between 11 and 19, below all the others.
    /// </summary>
    public static int Rank(string? state) => state switch
    {
        null => 0,
        Surrendered => 60,
        LastStand => 50,
        Berserk => 40,
        Panicked => 30,
        Cowering => 20,
        MoodStates.GivesUp => 19,
        MoodStates.Catatonic => 18,
        MoodStates.Fixation => 17,
        MoodStates.Breakdown => 16,
        MoodStates.LashingOut => 15,
        MoodStates.Tantrum => 14,
        MoodStates.Binge => 13,
        MoodStates.WanderingDaze => 12,
        MoodStates.Sulking => 11,
        _ => 10,                       // any outside mental state
    };

    /// <summary>Every mood holds fire while it runs, as do surrender, panic and cowering.</summary>
    public static bool HoldsFire(string state) =>
        state == Surrendered || state == Panicked || state == Cowering || MoodStates.Is(state);
}

public static class Precedence
{
    public static Verdict Decide(string current, string requested, bool isPlayerPawn, bool onCooldown)
    {
        // Checks run in this order, so an unknown request is refused before rank is looked at.
        // Equal rank is refused, so the current state cannot be requested again. With Panicked
        // (30) current, Berserk (40) passes on to the cooldown check while Cowering (20) is
        // outranked.
        if (!States.IsOurs(requested)) return Verdict.UnknownState;
        if (requested == States.Surrendered && isPlayerPawn) return Verdict.ColonistsNeverSurrender;
        if (States.Rank(requested) <= States.Rank(current)) return Verdict.OutrankedByCurrent;
        if (onCooldown) return Verdict.OnCooldown;
        return Verdict.Accepted;
    }
}

/// <summary>After a state ends, how long before that state can start again on the same pawn.</summary>
public sealed class CooldownBook<TKey> where TKey : class
{
    /// <summary>
    /// Weak keys let a pawn's rows go away with the pawn. Each row maps a state to the absolute
    /// time its cooldown ends.
    /// </summary>
    readonly System.Runtime.CompilerServices.ConditionalWeakTable<TKey, Dictionary<string, double>> _until = new();

    public void Start(TKey pawn, string state, double now, double seconds)
    {
        // Non-positive lengths are ignored, so states whose CooldownAfter is 0 never get a row. A
        // new start overwrites any earlier end time, even a later one.
        if (pawn == null || state == null || seconds <= 0) return;
        if (!_until.TryGetValue(pawn, out var rows)) _until.AddOrUpdate(pawn, rows = new Dictionary<string, double>());
        rows[state] = now + seconds;
    }

    /// <summary>
    /// Strict comparison means that at exactly the end time the cooldown is over. This matches
    /// Prune, which removes rows with an end time at or before now.
    /// </summary>
    public bool Active(TKey pawn, string state, double now) =>
        pawn != null && state != null && _until.TryGetValue(pawn, out var rows)
        && rows.TryGetValue(state, out var until) && now < until;

    public int Prune(double now)
    {
        int n = 0;
        // Snapshots the table and each pawn's expired keys before removing, since both are changed
        // inside the loop. Returns the number of state rows removed and drops pawns left with
        // none.
        foreach (var pair in _until.ToList())
        {
            var rows = pair.Value;
            foreach (var k in rows.Where(e => e.Value <= now).Select(e => e.Key).ToList()) { rows.Remove(k); n++; }
            if (rows.Count == 0) _until.Remove(pair.Key);
        }
        return n;
    }

    /// <summary>
    /// Counted by enumerating the table.
    /// </summary>
    public int Pawns => _until.Count();
    public void Clear() => _until.Clear();
}

public static class Tuning
{
    public const double Hour = 3600;
    public const double DangerGoneSeconds = 6 * 60;
    public const float DangerRadius = 25f;
    public const double RecoveryCheckSeconds = 120;
    public const float SpreadRadius = 8f;
    public const double SpreadChance = 0.35;
    public const int SpreadMax = 3;
    public const float RalliedHours = 4f;
    public const float ShellShockedHours = 6f;

    /// <summary>
    /// Lengths in seconds: an hour for panic and cowering, two for last stand and berserk. Every
    /// other state gets 0, which CooldownBook.Start ignores.
    /// </summary>
    public static double CooldownAfter(string state) => state switch
    {
        States.Panicked => Hour,
        States.Cowering => Hour,
        States.LastStand => 2 * Hour,
        States.Berserk => 2 * Hour,
        _ => 0,
    };
}

public static class Recovery
{
    public static string? Check(string state, bool downed, double secondsSinceHostileNear, bool held = false)
    {
        if (!States.IsOurs(state)) return null;
        // Being downed ends every listed state except surrender.
        if (downed && state != States.Surrendered) return DoneReason.Downed;
        // Only panic, cowering and last stand end once no hostile has been near for six minutes,
        // and not while held. Berserk and mood states never end here.
        if ((state == States.Panicked || state == States.Cowering || state == States.LastStand)
            && !held && secondsSinceHostileNear >= Tuning.DangerGoneSeconds)
            return DoneReason.DangerGone;
        return null;
    }
}

/// <summary>Which nearby pawns catch a panic, nearest first.</summary>
public static class PanicSpread
{
    public static List<TKey> Pick<TKey>(IEnumerable<Neighbour<TKey>> near, Func<double> roll,
                                        float radius = Tuning.SpreadRadius, double chance = Tuning.SpreadChance,
                                        int max = Tuning.SpreadMax)
    {
        var picked = new List<TKey>();
        if (near == null || roll == null || max <= 0) return picked;
        // Only same-side, standing, off-cooldown pawns within range whose state ranks below
        // Panicked qualify, so no one is pulled out of a higher state or panicked again. Each is
        // rolled once, nearest first, until max are picked. With five candidates and max 3,
        // farther pawns are reached only if nearer ones fail.
        var candidates = near
            .Where(n => n.SameSide && !n.Downed && !n.OnCooldown && n.Distance <= radius
                        && States.Rank(n.CurrentState) < States.Rank(States.Panicked))
            .OrderBy(n => n.Distance);
        foreach (var n in candidates)
        {
            if (picked.Count >= max) break;
            if (roll() < chance) picked.Add(n.Pawn);
        }
        return picked;
    }
}

public static class WorkerRule
{
    /// <summary>
    /// Asks for work. If there is some, hands it out; otherwise ends the state.
    /// </summary>
    public static bool Resolve<TTask>(Func<(bool, TTask?)> ask, Action endState, out TTask? task)
    {
        // ask is called exactly once. With nothing to hand out, endState runs before the method
        // returns false, and task is left at its default.
        var (has, t) = ask();
        if (has) { task = t; return true; }
        endState();
        task = default;
        return false;
    }
}
