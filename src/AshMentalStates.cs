/*
 * Turns a human's traits and circumstances into a break threshold, clamped to a fixed band, and
 * reads how deep an effective mood sits under it. Below the threshold is Minor, below four
 * sevenths of it is Major, and below one seventh is Extreme. BreakClock holds the per-human state
 * that the timing, choosing and recovery code read and write between steps: time spent under each
 * tier's line, carried strain, cooldown, the active break and the last one.
 */
namespace AshMentalStates;

/// <summary>
/// Where a human snaps: the mood lines under which breaks of each tier begin.
///
/// A Minor break starts below the threshold, a Major below <see cref="MajorFactor"/> of it, an
/// Extreme below <see cref="ExtremeFactor"/> of it.
/// </summary>
public static class Thresholds
{
    /// <summary>
    /// Threshold of a human with no shifts. Each shift below adds to it in mood units, so a
    /// positive shift makes them break at a higher mood.
    /// </summary>
    public const double Base = 0.35;
    /// <summary>Lower and upper bounds on where a break threshold can sit.</summary>
    public const double Min = 0.05, Max = 0.5;

    /// <summary>Fraction of the threshold below which a break is Major.</summary>
    public const double MajorFactor = 0.5714285714285714;    // (2-1)/(2-0.25)
    /// <summary>... and Extreme (1/7 of it).</summary>
    public const double ExtremeFactor = 0.14285714285714285;

    /// <summary>Optimist/Pessimist shifts, in mood units.</summary>
    public const double OptimistShift = -0.05;
    public const double PessimistShift = 0.05;
    public const double TemperShift = 0.06;   // a volatile human trips earlier
    public const double FriendsShift = -0.03; // surrounded by people: trips later
    public const double LonelyShift = 0.04;   // alone: trips earlier
    public const double RecentBreakShift = -0.05; // shaken not long ago: sits lower

    /// <summary>The break threshold for a human, from their traits and circumstances.</summary>
    public static double Of(bool optimist, bool pessimist, double? temper = null,
                            bool amongFriends = false, bool lonely = false,
                            bool recentlyBroke = false, double extra = 0)
    {
        // Temper is clamped to 0..1 and mapped onto -TemperShift..+TemperShift, so temper 0.5 adds
        // nothing; a NaN temper or a NaN extra adds nothing. Example: an optimist with temper 1
        // gets 0.35 - 0.05 + 0.06 = 0.36.
        double thr = Base
            + (optimist ? OptimistShift : 0) + (pessimist ? PessimistShift : 0)
            + (temper is double t && !double.IsNaN(t) ? TemperShift * (2 * Math.Max(0, Math.Min(1, t)) - 1) : 0)
            + (amongFriends ? FriendsShift : 0) + (lonely ? LonelyShift : 0)
            + (recentlyBroke ? RecentBreakShift : 0) + (double.IsNaN(extra) ? 0 : extra);
        // Clamped last, so stacked shifts never push the threshold outside 0.05..0.5. A lonely
        // pessimist with temper 1 sums to 0.5 and stays there.
        return Math.Max(Min, Math.Min(Max, thr));
    }

    /// <summary>The mood line that starts a break of this tier, for a threshold.</summary>
    public static double Line(double threshold, Tier tier) => tier switch
    {
        Tier.Minor   => threshold,
        Tier.Major   => threshold * MajorFactor,
        Tier.Extreme => threshold * ExtremeFactor,
        _            => double.NegativeInfinity
    };

    /// <summary>The deepest tier an effective mood reaches.</summary>
    public static Tier TierOf(double effectiveMood, double threshold)
    {
        // Checked deepest first, because the lines nest. With threshold 0.35 the lines are 0.35,
        // 0.2 and 0.05, so a mood of 0.1 is Major.
        if (effectiveMood < Line(threshold, Tier.Extreme)) return Tier.Extreme;
        if (effectiveMood < Line(threshold, Tier.Major)) return Tier.Major;
        return effectiveMood < Line(threshold, Tier.Minor) ? Tier.Minor : Tier.None;
    }
}

/// <summary>
/// A human's break state: how deep, how long under, how long since the last one.
/// </summary>
public sealed class BreakClock
{
    /// <summary>Pressure carried past the mood that caused it; it fades on its own clock.</summary>
    public double Strain;

    /// <summary>Hours before they can break again.</summary>
    public double CooldownHours;

    /// <summary>
    /// The break in progress, or null when there is none. Timing.Step only advances ActiveHours
    /// while this is set.
    /// </summary>
    public BreakDef Active;
    public double ActiveHours;
    /// <summary>
    /// Set by BreakRecovery.Finish from the ended break's Id, and kept after the break ends.
    /// </summary>
    public string LastBreak;   // the last break's id

    /// <summary>Hours each tier has been continuously below it.</summary>
    public readonly double[] Below = new double[4];

    /// <summary>Hours since the last break ended; infinite before the first.</summary>
    public double SinceLastBreakHours = double.PositiveInfinity;
}
