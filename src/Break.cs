/*
 * Decides when a break fires and which one. Timing.Step advances a BreakClock by elapsed hours,
 * counting continuous time under each tier's line, and returns the deepest tier held for at least
 * an hour unless a break is running or the cooldown holds. A caller then asks Rolls whether that
 * tier actually fires in the step. If it does, Chooser.Pick draws a break definition the human's
 * BreakContext allows, weighted by temper, warmth and outlook, and falls back to lower tiers when
 * none fits.
 */
namespace AshMentalStates;

/// <summary>The break side's clock: when a break may fire, and whether it does.</summary>
public static class Timing
{
    /// <summary>Hours below a threshold before its break fires. Forgiving, so brief mood dips do
    /// not trigger breaks.</summary>
    public const double MinHoursBelow = 1.0;

    /// <summary>Hours that count as a recent break, in the threshold: a human shaken not long
    /// ago sits lower.</summary>
    public const double RecentBreakHours = 72;

    /// <summary>Visitors break about one tenth as often as colonists do.</summary>
    public const double VisitorRarity = 10;

    /// <summary>How long a human is out of the running after a break, per tier: an Extreme takes
    /// 48 h, a Major 24 h, a Minor 8 h.</summary>
    public static double CooldownHours(Tier t) => t == Tier.Extreme ? 48 : t == Tier.Major ? 24 : 8;

    /// <summary>Mean days between breaks of a tier: Extreme half a day, Major a day, Minor four.</summary>
    public static double MtbDays(Tier t) => t switch
    {
        Tier.Minor   => 4,
        Tier.Major   => 1,
        Tier.Extreme => 0.5,
        _            => double.PositiveInfinity
    };

    /// <summary>Step a human's clock and say what, if anything, may break now.
    /// While a break is active the clock only advances it. Otherwise all three tiers are tracked
    /// together, and while the cooldown runs a collapsed mood still counts but cannot trigger: a
    /// human who has just had a break does not break again into it.</summary>
    public static Tier Step(BreakClock c, double effectiveMood, double threshold, double hours)
    {
        // Zero, negative or NaN hours change nothing at all, not even the counters.
        if (!(hours > 0)) return Tier.None;
        // Each tier's counter grows only while mood stays under its line and drops to zero as soon
        // as it does not, so the time under must be continuous. The counters run during breaks and
        // cooldowns too, so a mood that stayed low through a cooldown can fire on the first step
        // after it.
        for (int t = (int)Tier.Minor; t <= (int)Tier.Extreme; t++)
            c.Below[t] = effectiveMood < Thresholds.Line(threshold, (Tier)t) ? c.Below[t] + hours : 0;

        // Strain and time since the last break advance on every valid step, whether or not a break
        // is running.
        c.Strain = Pressure.Fade(c.Strain, hours);
        c.SinceLastBreakHours += hours;

        // A running break returns None before the cooldown is touched, so the cooldown only counts
        // down between breaks.
        if (c.Active != null)
        {
            c.ActiveHours += hours;
            return Tier.None;
        }

        // The cooldown falls by the step's hours. The step returns None even when the cooldown
        // reaches zero, so firing waits for the next step.
        if (c.CooldownHours > 0) { c.CooldownHours = Math.Max(0, c.CooldownHours - hours); return Tier.None; }
        // Deepest tier first: a human under the Extreme line for an hour returns Extreme, even
        // though the Major and Minor counters also qualify.
        for (int t = (int)Tier.Extreme; t >= (int)Tier.Minor; t--)
            if (c.Below[t] >= MinHoursBelow) return (Tier)t;
        return Tier.None;
    }

    /// <summary>Whether a break of this tier fires within these hours, at the tier's mean time
    /// between breaks scaled by rarity.</summary>
    public static bool Rolls(Tier tier, double hours, Func<double> roll, double rarity = 1)
    {
        if (tier == Tier.None || !(hours > 0)) return false;
        // The comparison is strict, so a chance of 0 never fires.
        return roll() < ChanceWithin(tier, hours, rarity);
    }

    /// <summary>The chance of at least one break at this tier's rate within the given hours.</summary>
    public static double ChanceWithin(Tier tier, double hours, double rarity = 1)
    {
        // Rarity below 1 is raised to 1, so it can only make breaks rarer. Example: a visitor's
        // Major at rarity 10 has a mean of 10 days, giving 1 - exp(-1/240), about 0.4 percent, for
        // one hour; a colonist's Major gives about 4.1 percent.
        double mtb = MtbDays(tier) * Math.Max(1, rarity);
        // This is the chance of at least one event under an exponential waiting time. Two
        // half-hour steps therefore give the same overall chance as one one-hour step.
        return tier == Tier.None || !(hours > 0) || double.IsInfinity(mtb)
            ? 0
            : 1 - Math.Exp(-hours / (mtb * 24));
    }
}

/// <summary>Picking which break a human has: what their circumstances allow, and drawing the one
/// they actually suffer this time.</summary>
public static class Chooser
{
    /// <summary>Whether a human may suffer this break now: their circumstances must allow it.</summary>
    public static bool CanOccur(BreakDef d, BreakContext c)
    {
        // Each requirement flag is checked against the matching fact in the context, and any unmet
        // one rules the break out.
        if (d.NeedsTies && !c.HasTies) return false;
        if (d.NeedsEnemy && !c.HasEnemy) return false;
        if (d.NeedsDisliked && !c.HasDisliked) return false;
        if (d.NeedsFurniture && !c.HasFurniture) return false;
        if (d.NeedsFood && !c.HasFood) return false;
        if (d.NeedsWayOut && !c.HasWayOut) return false;
        // Visitors are limited to the catalogue's visitor list, whatever else they satisfy.
        if (c.Visitor && !BreakCatalogue.VisitorBreaks.Contains(d.Id)) return false;
        if (c.Colonists < d.MinColonists) return false;
        // The break must leave at least KeepColonists others. With 3 colonists and KeepColonists
        // 3, only 2 remain, so it is refused; a value of 0 skips the check.
        if (d.KeepColonists > 0 && c.Colonists - 1 < d.KeepColonists) return false;
        // Compares the hours already spent under the Extreme line with the break's requirement.
        if (c.HoursUnderExtreme < d.NeedsHoursUnderExtreme) return false;
        return true;
    }

    /// <summary>How likely this break is for this human, from their temper, warmth and outlook.</summary>
    public static double Weight(BreakDef d, BreakContext c)
    {
        // Each trait term is centred on 0.5, so temper 0.5 or warmth 0.5 adds nothing. Example:
        // Volatile 0.5 with temper 1 gives w = 1.5.
        double w = 1 + d.Volatile * (2 * c.Temper - 1) + d.Cold * (1 - 2 * c.Warmth) + d.Warm * (2 * c.Warmth - 1);
        // w is floored at 0.1, so an allowed break never gets zero or negative weight.
        double wRaw = d.Commonality * Math.Max(0.1, w);
        if (d.Harsh && c.Optimist) wRaw *= 0.5;
        if (d.Harsh && c.Pessimist) wRaw *= 1.25;
        // A repeat of the last break is three times less likely. A null LastBreak never matches.
        if (c.LastBreak != null && c.LastBreak == d.Id) wRaw /= 3;
        return wRaw;
    }

    /// <summary>The break a rolled tier means, drawn by weight from the definitions that can
    /// occur; when none of that tier can, the next tier down is tried.</summary>
    public static BreakDef Pick(Tier tier, IReadOnlyList<BreakDef> defs, BreakContext c, Func<double> roll)
    {
        // Runs from the rolled tier down to Minor. A tier of None runs no loop and yields null.
        for (var t = (int)tier; t >= (int)Tier.Minor; t--)
        {
            // CanOccur filters per human, so the same tier can be empty for one human and full for
            // another.
            var pool = defs.Where(d => (int)d.Tier == t && CanOccur(d, c)).ToList();
            if (pool.Count == 0) continue;
            var total = pool.Sum(d => Weight(d, c));
            // The roll is drawn before the total is checked, so the fallback path below consumes
            // two rolls.
            var x = roll() * total;
            // A zero, NaN or infinite total cannot be walked by weight, so the pick becomes
            // uniform. The Min keeps a roll of 1 in range.
            if (!(total > 0) || double.IsInfinity(total)) return pool[Math.Min(pool.Count - 1, (int)(roll() * pool.Count))];
            // Walks the cumulative weight. Example: weights 1, 2 and 3 with a roll of 0.5 give x =
            // 3, which drops to 2 and then 0, returning the second. Weight is recomputed here and
            // must match the sum, which holds because it depends only on its arguments.
            foreach (var d in pool) if ((x -= Weight(d, c)) <= 0) return d;
            return pool[pool.Count - 1];   // float dust at the top edge
        }
        return null;
    }
}
