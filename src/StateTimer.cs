/*
 * Keeps per-pawn, per-state expiry times and the tuning numbers that states run on.
 * CooldownBook.Start records when a state may return, Active reads that without changing anything,
 * and Prune, run on a cadence, discards expired entries. Tuning.CooldownAfter gives the seconds to
 * pass to Start. Recovery.Check ends Panicked, Cowering and LastStand once no hostile has been
 * near for six minutes, and ends any owned state except Surrendered when the pawn is downed.
 */
namespace AshMentalStates;

/// <summary>
/// How long a pawn stays out of a state after it.
///
/// Pawn-keyed and weakly held: the timer of a pawn who leaves the map simply stops being asked about.
/// </summary>
public sealed class CooldownBook<TKey> where TKey : class
{
    /// <summary>
    /// A ConditionalWeakTable does not keep its keys alive, so a pawn's timers vanish once nothing
    /// else references the pawn.
    /// </summary>
    readonly System.Runtime.CompilerServices.ConditionalWeakTable<TKey, Dictionary<string, double>> _until = new();

    public void Start(TKey pawn, string state, double now, double seconds)
    {
        // Zero or negative lengths start nothing, so states with no cooldown in Tuning leave the
        // book untouched.
        if (pawn == null || state == null || seconds <= 0) return;
        if (!_until.TryGetValue(pawn, out var pawnUntil)) { pawnUntil = new Dictionary<string, double>(); _until.AddOrUpdate(pawn, pawnUntil); }
        // Restarting overwrites: the newest end time wins, even if it is earlier than the old one.
        pawnUntil[state] = now + seconds;
    }

    /// <summary>
    /// True only strictly before the end time, which matches Prune dropping entries at or after it.
    /// now and the lengths must share units; Tuning gives seconds.
    /// </summary>
    public bool Active(TKey pawn, string state, double now) =>
        pawn != null && state != null && _until.TryGetValue(pawn, out var pawnUntil) && pawnUntil.TryGetValue(state, out var t) && now < t;

    /// <summary>Discard expired timers. Asked by the watchman's cadence, never by a probe: a read
    /// that mutated would be a side effect.</summary>
    public int Prune(double now)
    {
        int n = 0;
        // Snapshots the table first, because entries are removed while walking it.
        foreach (var kv in _until.ToList())
        {
            var pawnUntil = kv.Value;
            foreach (var expired in pawnUntil.Where(e => e.Value <= now).Select(e => e.Key).ToList()) { pawnUntil.Remove(expired); n++; }
            if (pawnUntil.Count == 0) _until.Remove(kv.Key);
        }
        return n;
    }

    /// <summary>
    /// Counts by enumerating the table, so pawns already collected are not included.
    /// </summary>
    public int Pawns => _until.Count();
    public void Clear() => _until.Clear();
}

/// <summary>The numbers: what a state starts, and what counts as it no longer being true.</summary>
public static class Tuning
{
    public const double Hour = 3600;

    /// <summary>
    /// Six minutes with no hostile near before a danger state ends.
    /// </summary>
    public const double DangerGoneSeconds = 360;
    public const float  DangerRadius = 25;         // close enough to still perceive a hostile

    public const double RecoveryCheckSeconds = 120; // every 2 min

    public const float  SpreadRadius = 8;
    public const double SpreadChance = 0.35;
    public const int    SpreadMax = 3;

    public const float  RalliedHours = 4;
    public const float  ShellShockedHours = 6;

    /// <summary>How long after a state ends before it can start again.</summary>
    public static double CooldownAfter(string state) => state switch
    {
        States.Panicked => Hour, States.Cowering => Hour,
        States.LastStand => 2 * Hour, States.Berserk => 2 * Hour, _ => 0
    };
}

/// <summary>
/// The one check that ends a mod-owned state because it stopped being true.
/// </summary>
public static class Recovery
{
    /// <returns>The reason, or null to keep going.</returns>
    public static string Check(string state, bool downed, double secondsSinceHostileNear, bool held = false)
    {
        if (!States.IsOurs(state)) return null;

        // Being downed ends every owned state except Surrendered, before any other check.
        if (downed && state != States.Surrendered) return "downed";

        if (state == States.Panicked || state == States.Cowering || state == States.LastStand)
        {
            // Being held keeps the state. So does a NaN time since a hostile was near, because it
            // fails the comparison.
            if (held || !(secondsSinceHostileNear >= Tuning.DangerGoneSeconds)) return null;
            return "danger gone";
        }
        // Berserk, Surrendered and the mood states never end here except by being downed.
        return null;
    }
}
