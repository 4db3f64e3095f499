/*
 * Simulates a colony hour by hour with the break rules, drawing from one seeded Random so that the
 * same seed reproduces a run. Each hour it rolls colony-wide and personal mood effects and eases
 * every remaining colonist's mood toward a target. The resulting pressure then drives inspiration,
 * the break clock, recovery and break picks through Timing, Inspirations, Chooser and
 * BreakRecovery. Tallies kept per colonist-hour become the Report's shares and per-colonist-year
 * rates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AshMentalStates;

/// Runs a colony through the break rules hour by hour and counts what comes of it.
public static class MindSim
{
    public sealed class Options
    {
        public Colony Kind = Colony.Normal;
        /// <summary>
        /// Ties gates spats, temper in the thresholds, and the enemy and disliked rolls; MoodFloor
        /// and MoodCeiling pin mood, and NoCooldown clears the cooldown after each break.
        /// </summary>
        public bool MoodFloor, Ties = true, NoCooldown, MoodCeiling;
        public double Rarity = 1;
        public List<BreakDef> Breaks;
    }

    public enum Colony { Thriving, Normal, Struggling }

    private sealed class Person
    {
        public double Baseline, Mood, Temper, Warmth;
        public bool Optimist, Pessimist;
        public bool Gone;
        /// <summary>
        /// Each effect is a mood shift with its hours left and its full length; its weight fades
        /// linearly as Left falls to zero.
        /// </summary>
        public readonly List<(double Shift, double Left, double Of)> Effects = new();
        public readonly BreakClock Clock = new();
        /// <summary>
        /// Negative infinity means the first break never counts as starting inside a cooldown.
        /// </summary>
        public double FinishedAt = double.NegativeInfinity;
        public Tier FinishedTier = Tier.Minor;
        public double InspiredLeft;
        public double InspirationCooldown;
        public string LastInspiration;
    }

    public sealed class Report
    {
        public int People, Days;
        public double ColonistYears;
        public double MeanMood, Under35, Under20, Under05, ShareInBreak;
        public readonly int[] ByTier = new int[4];
        public readonly Dictionary<string, int> ById = new();
        public int StartsInsideCooldown, LengthOutOfRange, GaveUp, NoBreakPossible;
        public int Inspirations, InspiredInsideCooldown;
        public double ShareInspired;
        /// <summary>
        /// Rates are per colonist-year, where one colonist-year is 8640 colonist-hours; with no
        /// hours recorded they are zero.
        /// </summary>
        public double PerColonistYear(Tier t) => ColonistYears > 0 ? ByTier[(int)t] / ColonistYears : 0;
        public double InspiredPerColonistYear => ColonistYears > 0 ? Inspirations / ColonistYears : 0;
        public override string ToString() =>
            $"{People} colonists, {Days} days: per colonist-year minor {PerColonistYear(Tier.Minor):0.00}, major {PerColonistYear(Tier.Major):0.00}, extreme {PerColonistYear(Tier.Extreme):0.000}; "
            + $"inspired {InspiredPerColonistYear:0.00}; mood {MeanMood:0.00}, under .35 {Under35:P0}, under .20 {Under20:P1}, under .05 {Under05:P2}; in a break {ShareInBreak:P1}; gave up {GaveUp}; "
            + $"by break {string.Join(", ", ById.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}"))}";
    }

    public static Report Run(int people = 10, int days = 360, int seed = 1, Options opt = null)
    {
        opt ??= new Options();
        var rng = new Random(seed);
        var breaks = opt.Breaks ?? BreakCatalogue.Builtin();
        // Baseline mood by colony is 0.66 thriving, 0.55 normal and 0.4 struggling. The per-day
        // figures are mean days between events, so a larger number means rarer: a normal colony
        // gets a personal setback about every 15 days and a shared one about every 45.
        var colonyBase = opt.Kind == Colony.Thriving ? 0.66 : opt.Kind == Colony.Struggling ? 0.4 : 0.55;
        double minorPerDay = opt.Kind == Colony.Struggling ? 9 : opt.Kind == Colony.Thriving ? 25 : 15;
        double majorPerDay = opt.Kind == Colony.Struggling ? 25 : opt.Kind == Colony.Thriving ? 90 : 45;
        var pop = Enumerable.Range(0, people).Select(_ =>
        {
            var person = new Person { Temper = rng.NextDouble(), Warmth = rng.NextDouble() };
            var outlook = rng.NextDouble();
            // About 15% of people are optimists and 15% pessimists, and no one can be both.
            person.Optimist = outlook < 0.15;
            person.Pessimist = outlook > 0.85;
            // Optimists and pessimists are shifted by 0.05 either way, and the
            // result is clamped to 0..1.
            person.Baseline = Clamp(colonyBase + Gauss(rng) * 0.1 + (person.Optimist ? 0.05 : 0) - (person.Pessimist ? 0.05 : 0));
            return person;
        }).ToList();
        foreach (var p in pop) p.Mood = p.Baseline;
        var r = new Report { People = people, Days = days };
        double meanAcc = 0, n = 0, under35 = 0, under20 = 0, under05 = 0, inBreakN = 0, inspN = 0;
        var inspPool = Inspirations.Builtin();

        for (var h = 0; h < days * 24; h++)
        {
            // Bad conditions roll for the whole colony.
            if (rng.NextDouble() < 1.0 / (majorPerDay * 24))
            {
                // Depth falls in -0.10..-0.25 and length in 48..168 hours.
                var depth = -(0.10 + 0.15 * rng.NextDouble());
                var span = 48 + 120 * rng.NextDouble();
                // Each person gets a copy of the value tuple, so the effect decays separately for
                // each of them.
                foreach (var p in pop) p.Effects.Add((depth, span, span));
            }
            if (rng.NextDouble() < 1.0 / (60 * 24)) // a severe world event: a few per colonist-year
                foreach (var p in pop) p.Effects.Add((-0.12, 48, 48));
            // Counted before the loop; a person giving up later in this hour lowers it for those
            // processed after.
            var colonists = pop.Count(p => !p.Gone);
            foreach (var p in pop)
            {
                if (p.Gone) continue;
                if (rng.NextDouble() < 1.0 / (minorPerDay * 24))
                {
                    var span = 12 + 60 * rng.NextDouble();
                    p.Effects.Add((-(0.10 + 0.20 * rng.NextDouble()), span, span));
                }
                if (opt.Ties && rng.NextDouble() < 1.0 / 168) // a spat with mates: once a colonist-week
                    p.Clock.Strain = Pressure.Add(p.Clock.Strain, 0.05 + 0.15 * rng.NextDouble());
                // A daily swing of 0.04: at hour 0 the target is baseline minus 0.04, and at hour
                // 12 it is baseline plus 0.04.
                var target = p.Baseline - 0.04 * Math.Cos(2 * Math.PI * (h % 24) / 24);
                for (var i = p.Effects.Count - 1; i >= 0; i--)
                {
                    var e = p.Effects[i];
                    // Example: a -0.2 shift over 100 hours adds -0.2 in its first hour and -0.1
                    // when 50 hours are left.
                    target += e.Shift * (e.Left / e.Of);
                    e.Left--;
                    if (e.Left <= 0) p.Effects.RemoveAt(i); else p.Effects[i] = e;
                }
                target = Clamp(target);
                // Going from mood 0.60 toward a target of 0.35 takes three hours: 0.50, 0.40, then
                // 0.35.
                p.Mood += Math.Sign(target - p.Mood) * Math.Min(0.10, Math.Abs(target - p.Mood)); // moods ease, they do not jump
                // Ties off passes a null temper, and a break within the last 72 hours counts as
                // recent.
                var threshold = Thresholds.Of(p.Optimist, p.Pessimist, opt.Ties ? p.Temper : null, recentlyBroke: p.Clock.SinceLastBreakHours < Timing.RecentBreakHours);
                // Keeps mood 0.01 above the break threshold plus half the strain.
                if (opt.MoodFloor) p.Mood = Math.Max(p.Mood, threshold + 0.01 + 0.5 * p.Clock.Strain);
                if (opt.MoodCeiling) p.Mood = Math.Min(p.Mood, 0.69); // stuck cheerful
                var pr = Pressure.Effective(p.Mood, p.Clock.Strain);
                // Each tally counts one person-hour, so n ends as the number of colonist-hours
                // lived.
                meanAcc += pr; n++;
                if (pr < 0.35) under35++;
                if (pr < 0.20) under20++;
                if (pr < 0.05) under05++;
                if (p.InspiredLeft > 0)
                {
                    inspN++;
                    // The inspiration cooldown starts only when the inspired hours run out, and a
                    // new roll needs no active break.
                    if (--p.InspiredLeft <= 0) p.InspirationCooldown = Inspirations.CooldownHours;
                }
                else if (p.InspirationCooldown > 0) p.InspirationCooldown--;
                else if (p.Clock.Active is null && Inspirations.Rolls(pr, 1, rng.NextDouble))
                {
                    var pick = Inspirations.Pick(inspPool, p.LastInspiration, rng.NextDouble);
                    p.LastInspiration = pick.Id;
                    p.InspiredLeft = Inspirations.Hours;
                    r.Inspirations++;
                    p.Effects.Add((InspiredMood, Inspirations.Hours, Inspirations.Hours));
                }
                if (p.InspiredLeft > 0 && p.InspirationCooldown > 0) r.InspiredInsideCooldown++;
                var tier = Timing.Step(p.Clock, pr, threshold, 1.0);
                if (p.Clock.Active is not null)
                {
                    inBreakN++;
                    if (BreakRecovery.Ends(p.Clock.Active, p.Clock.ActiveHours, 1.0, rng.NextDouble))
                    {
                        var b = p.Clock.Active;
                        // A break that lasts under MinHours or past MaxHours plus one is flagged;
                        // a MaxHours of 0 is treated as 1, which allows up to 2 hours.
                        if (p.Clock.ActiveHours < b.MinHours || p.Clock.ActiveHours > Math.Max(b.MaxHours, 1) + 1)
                            r.LengthOutOfRange++;
                        BreakRecovery.Finish(p.Clock);
                        if (opt.NoCooldown) p.Clock.CooldownHours = 0;
                        p.FinishedAt = h;
                        p.FinishedTier = b.Tier;
                        // Relief effects are found by their shift value, and no more than
                        // ReliefStack of them stack at once.
                        if (p.Effects.Count(e => e.Shift == BreakRecovery.ReliefMood) < BreakRecovery.ReliefStack) p.Effects.Add((BreakRecovery.ReliefMood, BreakRecovery.ReliefHours, BreakRecovery.ReliefHours));
                    }
                }
                else if (tier != Tier.None && Timing.Rolls(tier, 1.0, rng.NextDouble, opt.Rarity))
                {
                    // Enemy and disliked mates are rolled fresh at each break, 30% and 60% of the
                    // time, and only when ties are on.
                    var ctx = new BreakContext
                    {
                        Temper = p.Temper, Warmth = p.Warmth, Optimist = p.Optimist, Pessimist = p.Pessimist,
                        HasTies = opt.Ties, HasEnemy = opt.Ties && rng.NextDouble() < 0.3,
                        HasDisliked = opt.Ties && rng.NextDouble() < 0.6, Colonists = colonists,
                        LastBreak = p.Clock.LastBreak, HoursUnderExtreme = p.Clock.Below[(int)Tier.Extreme],
                    };
                    var picked = Chooser.Pick(tier, breaks, ctx, rng.NextDouble);
                    // A tier with no eligible break is counted, and nothing starts.
                    if (picked is null) { r.NoBreakPossible++; continue; }
                    if (h - p.FinishedAt < Timing.CooldownHours(p.FinishedTier)) r.StartsInsideCooldown++;
                    r.ByTier[(int)picked.Tier]++;
                    r.ById[picked.Id] = r.ById.TryGetValue(picked.Id, out var c) ? c + 1 : 1;
                    // Giving up removes the person for the rest of the run instead of starting a
                    // break.
                    if (picked.Id == "GivesUp") { p.Gone = true; r.GaveUp++; colonists--; }
                    else BreakRecovery.Begin(p.Clock, picked);
                }
            }
        }
        // A year here is 360 days of 24 hours.
        r.ColonistYears = n / 8640.0;
        r.MeanMood = n > 0 ? meanAcc / n : 0;
        r.Under35 = n > 0 ? under35 / n : 0;
        r.Under20 = n > 0 ? under20 / n : 0;
        r.Under05 = n > 0 ? under05 / n : 0;
        r.ShareInBreak = n > 0 ? inBreakN / n : 0;
        r.ShareInspired = n > 0 ? inspN / n : 0;
        return r;
    }

    private static double Clamp(double v) => Math.Max(0, Math.Min(1, v));
    private static double Gauss(Random r)
    {
        // Box–Muller transform; u1 is taken as 1 minus NextDouble, so it lies in (0, 1] and the
        // log stays finite.
        double u1 = 1 - r.NextDouble(), u2 = r.NextDouble();
        return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }

    public const double InspiredMood = 0.05;
}
