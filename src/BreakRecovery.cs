/*
 * Runs a break on a BreakClock from start to end. Begin installs the definition and clears the
 * under-threshold counters, and Ends decides each step whether the break is over. Finish records
 * the break, starts the tier's cooldown and resets the time since the last break; ElapsedFromTimer
 * recovers the hours already spent from a remaining timer.
 */
namespace AshMentalStates;

/// <summary>How a break runs and ends, and what it leaves behind.</summary>
public static class BreakRecovery
{
    /// <summary>Mean hours before a break past its minimum ends on its own.</summary>
    public const double MtbHours = 4;
    public const double ReliefMood = 0.1;
    public const double ReliefHours = 48;
    public const int ReliefStack = 3;

    /// <summary>Whether the break ends this step: at its maximum always, before its minimum
    /// never, and in between on a chance.</summary>
    public static bool Ends(BreakDef d, double hoursIn, double hours, Func<double> roll)
    {
        if (d == null) return true;
        // The maximum is checked before the minimum, so it wins if the two overlap.
        if (hoursIn >= d.MaxHours) return true;
        if (hoursIn < d.MinHours || !(hours > 0)) return false;
        // Past the minimum, the end is a memoryless roll: one hour gives 1 - exp(-1/4), about 22
        // percent.
        return roll() < 1 - Math.Exp(-hours / MtbHours);
    }

    /// <summary>Start a break on the clock, clearing the time spent below each tier.</summary>
    public static void Begin(BreakClock c, BreakDef d)
    {
        c.Active = d;
        c.ActiveHours = 0;
        // Clearing here means only time under the lines after the break began counts toward the
        // next one.
        for (int t = (int)Tier.Minor; t <= (int)Tier.Extreme; t++) c.Below[t] = 0;
    }

    /// <summary>End the active break: remember it, and start its tier's cooldown.</summary>
    public static void Finish(BreakClock c)
    {
        if (c.Active == null) return;
        c.LastBreak = c.Active.Id;
        // The cooldown follows the ended break's tier: 48, 24 or 8 hours.
        c.CooldownHours = Timing.CooldownHours(c.Active.Tier);
        c.Active = null;
        c.ActiveHours = 0;
        c.SinceLastBreakHours = 0;
    }

    /// <summary>Hours already spent in a break, from its minimum and what a timer has left.</summary>
    public static double ElapsedFromTimer(double decMinHours, double remainingHours)
    {
        if (double.IsNaN(decMinHours) || double.IsNaN(remainingHours)) return 0;
        // A negative remainder counts as zero. Example: a 6 h minimum with 2 h left gives 4, and
        // with 8 h left gives 0.
        return Math.Max(0, decMinHours - Math.Max(0, remainingHours));
    }
}
