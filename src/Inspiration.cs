namespace AshMentalStates;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>An inspiration: the stats it multiplies while it lasts.</summary>
public sealed class InspirationDef
{
    public string Id = "";
    public string Label = "";
    public Dictionary<string, double> Stats = new();
    public double Commonality = 1.0;

    public override string ToString() => Id;
}

public static class Inspirations
{
    public const string WorkFrenzy = "WorkFrenzy";
    public const string SteadyHands = "SteadyHands";
    public const string SilverTongue = "SilverTongue";
    public const string HealersTouch = "HealersTouch";
    public const string GreenThumb = "GreenThumb";

    public static List<InspirationDef> Builtin() => new()
    {
        new InspirationDef
        {
            Id = WorkFrenzy, Label = "work frenzy", Commonality = 1.5,
            Stats = { ["GlobalWorkSpeed"] = 1.4 },
        },
        new InspirationDef
        {
            Id = SteadyHands, Label = "steady hands",
            Stats =
            {
                ["ShootingAccuracy"] = 1.25,
                ["MeleeHitChance"] = 1.2,
            },
        },
        new InspirationDef
        {
            Id = SilverTongue, Label = "silver tongue", Commonality = 0.8,
            Stats = { ["IntelGatherChance"] = 1.75 },
        },
        new InspirationDef
        {
            Id = HealersTouch, Label = "healer's touch", Commonality = 0.8,
            Stats = { ["TreatmentQuality"] = 1.3 },
        },
        new InspirationDef
        {
            Id = GreenThumb, Label = "green thumb",
            Stats = { ["PlantWorkingSpeed"] = 1.5 },
        },
    };

    /// <summary>
    /// Inspirations start only at or above this effective mood. Together with the two MTB figures
    /// below, it feeds the interpolation in MtbDays.
    /// </summary>
    public const double Line = 0.7;            // effective mood at which the spell starts
    public const double MtbAtLine = 30;        // ...and how often, in game-days
    public const double MtbAtTop = 8;          // and at full mood
    public const double Hours = 48;            // how long it lasts
    public const double CooldownHours = 48;    // between two of ours

    /// <summary>
    /// Game-days between them, by how well a pawn is doing. Never below the
    /// line; shortest at full mood.
    /// </summary>
    public static double MtbDays(double effectiveMood)
    {
        if (double.IsNaN(effectiveMood) || effectiveMood < Line) return double.PositiveInfinity;
        // Interpolates geometrically from 30 days at the line to 8 at mood 1; mood above 1 counts
        // as 1. Example: mood 0.85 gives t = 0.5 and 30 * sqrt(8/30), about 15.5 days.
        double t = Math.Min(1, (effectiveMood - Line) / (1.0 - Line));
        return MtbAtLine * Math.Pow(MtbAtTop / MtbAtLine, t);
    }

    /// <summary>
    /// Poisson by game hours, same as breaks: pawns sharing an hour-step get
    /// independent rolls.
    /// </summary>
    public static bool Rolls(double effectiveMood, double hours, Func<double> roll)
    {
        double mtb = MtbDays(effectiveMood);
        if (!(hours > 0) || double.IsInfinity(mtb) || roll == null) return false;
        // Same Poisson form as breaks: at 30 days MTB, a 1-hour step gives about 0.14%.
        return roll() < 1 - Math.Exp(-hours / (mtb * 24));
    }

    public static InspirationDef? Pick(IReadOnlyList<InspirationDef>? defs, string? last, Func<double> roll)
    {
        if (defs == null || defs.Count == 0 || roll == null) return null;
        // A negative commonality counts as zero, and the last inspiration's weight is cut to a
        // third. A null last matches no Id.
        double total = defs.Sum(d => Math.Max(0, d.Commonality) / (d.Id == last ? 3.0 : 1.0));
        double r = roll() * total;
        // Returns null when every weight is zero. Unlike break picking, there is no uniform
        // fallback here.
        if (!(total > 0)) return null;
        foreach (var d in defs)
        {
            r -= Math.Max(0, d.Commonality) / (d.Id == last ? 3.0 : 1.0);
            if (r <= 0) return d;
        }
        // Covers rounding that leaves r just above zero after the last subtraction.
        return defs[defs.Count - 1];
    }

    public static double Multiplier(InspirationDef? d, string statName)
    {
        if (d == null || statName == null) return 1.0;
        // A stat that is absent, zero or negative leaves the value unchanged (multiplier 1).
        return d.Stats.TryGetValue(statName, out var mult) && mult > 0 ? mult : 1.0;
    }
}
