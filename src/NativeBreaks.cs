using System;
using System.Collections.Generic;

namespace AshMentalStates
{
    // Break definitions, the context they are checked against, the built-in
    // catalogue, and the pure strain rules.
    public sealed class BreakDef
    {
        public string Id = "";
        public Tier Tier;
        public double Commonality = 1.0;
        public double MinHours = 6, MaxHours = 12;     // baseline run
        public bool FreeTime = false;
        public bool SleepCures = false;
        public int  MinColonists = 0;                   // roster floors
        public int  KeepColonists = 2;
        /// <summary>
        /// Axes may be negative, as in PickingFights with Warm -0.4 and Breakdown with Volatile
        /// -0.6.
        /// </summary>
        public double Volatile = 0, Cold = 0, Warm = 0; // the editable axes
        public bool Harsh = false;
        // context gates
        public bool NeedsTies = false;                  // a close relationship to break with
        public bool NeedsEnemy = false;                 // a disliked one among the ties
        public bool NeedsDisliked = false;              // anyone disliked at all
        public bool NeedsFurniture = false;             // furniture stocked
        public bool NeedsFood = false;                  // food stocked somewhere
        public double NeedsHoursUnderExtreme = 0;       // cumulative extreme exposure
        /// <summary>
        /// Off by default like the other gates; only GivesUp sets it.
        /// </summary>
        public bool NeedsWayOut = false;                // a way out exists
        public override string ToString() { return Id; }
    }

    public sealed class BreakContext
    {
        public double Temper = 0.5, Warmth = 0.5;       // the mixer axes
        public bool Optimist, Pessimist, HasTies, HasEnemy, HasDisliked;
        /// <summary>
        /// A fresh context passes the furniture, food and way-out gates, while the ties and dislike
        /// gates start closed.
        /// </summary>
        public bool HasFurniture = true, HasFood = true, HasWayOut = true;
        public int Colonists = 5;
        public bool Visitor;
        public string LastBreak;                        // last break for this soul
        public double HoursUnderExtreme;
    }

    public static class BreakCatalogue
    {
        public const string Sulking = "Sulking";
        public const string HidingAway = "HidingAway";
        public const string ComfortEating = "ComfortEating";
        public const string PickingFights = "PickingFights";
        public const string Withdrawn = "Withdrawn";
        public const string Tantrum = "Tantrum";
        public const string WanderingDaze = "WanderingDaze";
        public const string Breakdown = "Breakdown";
        public const string Binge = "Binge";
        public const string LashingOut = "LashingOut";
        public const string Berserk = "Berserk";
        public const string Catatonic = "Catatonic";
        public const string GivesUp = "GivesUp";
        public const string Fixation = "Fixation";

        /// <summary>
        /// Builds a new list with new defs on every call, so edits to one result never reach
        /// another.
        /// </summary>
        public static List<BreakDef> Builtin()
        {
            // Runs are in hours. Berserk's 0.05 to 0.4 is 3 to 24 minutes, Catatonic's 24 to 72 is
            // one to three days, and GivesUp has a zero-length run.
            return new List<BreakDef>
            {
                new BreakDef { Id = Sulking, Tier = Tier.Minor, FreeTime = true, Commonality = 1.2,
                    MinHours = 8, MaxHours = 16, SleepCures = true, Warm = 0.6 },
                new BreakDef { Id = HidingAway, Tier = Tier.Minor, FreeTime = true, Commonality = 1.0,
                    MinHours = 8, MaxHours = 16, SleepCures = true, Cold = 0.6 },
                new BreakDef { Id = ComfortEating, Tier = Tier.Minor, FreeTime = true, Commonality = 0.8,
                    MinHours = 6, MaxHours = 12, Warm = 0.4, NeedsFood = true },
                new BreakDef { Id = PickingFights, Tier = Tier.Minor, FreeTime = true, Commonality = 0.8,
                    MinHours = 6, MaxHours = 12, Volatile = 1.0, Warm = -0.4, NeedsTies = true },
                new BreakDef { Id = Withdrawn, Tier = Tier.Minor, FreeTime = true, Commonality = 0.7,
                    MinHours = 8, MaxHours = 16, SleepCures = true, Cold = 1.0, NeedsTies = true },
                new BreakDef { Id = Tantrum, Tier = Tier.Major, Commonality = 1.0,
                    MinHours = 3, MaxHours = 5, Volatile = 1.2 },
                new BreakDef { Id = WanderingDaze, Tier = Tier.Major, Commonality = 1.0,
                    MinHours = 12, MaxHours = 20, SleepCures = true, Cold = 0.3 },
                new BreakDef { Id = Breakdown, Tier = Tier.Major, Commonality = 1.0,
                    MinHours = 6, MaxHours = 10, Volatile = -0.6, Warm = 0.3 },
                new BreakDef { Id = Binge, Tier = Tier.Major, Commonality = 0.7,
                    MinHours = 6, MaxHours = 10, Warm = 0.3, NeedsFood = true },
                new BreakDef { Id = LashingOut, Tier = Tier.Major, Commonality = 0.7,
                    MinHours = 1, MaxHours = 3, Volatile = 1.5, NeedsTies = true, NeedsDisliked = true },
                new BreakDef { Id = Berserk, Tier = Tier.Extreme, Commonality = 1.0,
                    MinHours = 0.05, MaxHours = 0.4, Volatile = 1.5, Harsh = true, MinColonists = 4 },
                new BreakDef { Id = Catatonic, Tier = Tier.Extreme, Commonality = 1.0,
                    MinHours = 24, MaxHours = 72, Volatile = -0.8, Cold = 0.3 },
                new BreakDef { Id = GivesUp, Tier = Tier.Extreme, Commonality = 0.3,
                    MinHours = 0, MaxHours = 0, Cold = 0.8, Harsh = true,
                    MinColonists = 6, KeepColonists = 3, NeedsHoursUnderExtreme = 24, NeedsWayOut = true },
                new BreakDef { Id = Fixation, Tier = Tier.Extreme, Commonality = 0.6,
                    MinHours = 4, MaxHours = 6, Volatile = 1.2, Harsh = true,
                    NeedsTies = true, NeedsEnemy = true, MinColonists = 7 }
            };
        }

        // breaks a visitor may have
        public static readonly HashSet<string> VisitorBreaks =
            new HashSet<string> { Sulking, Breakdown };
        // breaks that comfort may end early
        public static readonly HashSet<string> EndedByComfort =
            new HashSet<string> { Sulking, HidingAway, Withdrawn };
    }

    // Pure strain rules.
    public static class Pressure
    {
        // Strain is a positive debt that fades with time; effective wellbeing
        // = mood - weight * strain. Zero strain reads exactly the mood.
        public const double StrainWeight = 0.5;        // strain 1 reads half a notch low
        /// <summary>
        /// At 0.10 a day, a full strain of 1.0 fades to zero in 10 days.
        /// </summary>
        public const double StrainFadePerDay = 0.10;   // strain lost per 24 hours
        public const double MaxStrain = 1.0;

        // effective wellbeing (mood clamped 0..1; negative strain ignored)
        public static double Effective(double mood, double strain)
        {
            // The result is not clamped below zero. Mood 0.8 with strain 0.4 gives 0.6, while mood
            // 0.1 with strain 1.0 gives -0.4.
            return Clamp01(mood) - StrainWeight * Math.Max(0, strain);
        }

        // fade over elapsed hours; zero/negative/NaN hours change nothing
        public static double Fade(double strain, double hours)
        {
            // Written as !(hours > 0) so that NaN fails the test too. For example, strain 0.5 over
            // 36 hours loses 0.15, leaving 0.35.
            if (!(hours > 0)) return strain;
            return Math.Max(0, strain - StrainFadePerDay * hours / 24);
        }

        // committed harm settling in, clamped to 0..1
        public static double Add(double strain, double amount)
        {
            if (double.IsNaN(amount)) return strain;
            // Negative amounts add nothing and the total is capped at 1, so Add(0.9, 0.3) gives 1.
            return Math.Min(MaxStrain, Math.Max(0, strain + Math.Max(0, amount)));
        }

        // ease down, never below zero
        public static double Ease(double strain, double amount)
        {
            if (double.IsNaN(amount)) return strain;
            // A negative amount is ignored rather than raising strain.
            return Math.Max(0, strain - Math.Max(0, amount));
        }

        static double Clamp01(double v)
        {
            // A NaN mood reads as the midpoint 0.5, not as zero.
            if (double.IsNaN(v)) return 0.5;
            return Math.Max(0, Math.Min(1, v));
        }
    }
}
