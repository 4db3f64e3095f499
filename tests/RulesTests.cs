/*
 * Tests the rule functions behind the mind logic: break thresholds and tiers, hour-by-hour break
 * timing, break choice, recovery, strain pressure, state precedence and cooldowns, panic spread,
 * inspirations, dependence, notice wording and a seeded colony simulation. Randomness is passed in
 * as a Func<double>, so each case fixes its rolls and every expected number can be traced by hand.
 */
using Xunit;

namespace AshMentalStates.Tests;

public class RulesTests
{
    /// <summary>
    /// Hands out the given values in order. A call past the end throws IndexOutOfRangeException, so
    /// a rule that rolls more often than the case expects fails.
    /// </summary>
    static Func<double> Rolls(params double[] xs) { int i = 0; return () => xs[i++]; }
    /// <summary>
    /// A BreakDef with only the fields the chooser tests need.
    /// </summary>
    static BreakDef Def(string id, Tier t, double common = 1, int minCol = 0) =>
        new BreakDef { Id = id, Tier = t, Commonality = common, MinColonists = minCol };

    [Fact]
    public void Thresholds_ShiftClampAndNestedTiers()
    {
        // 0.35 is the base threshold, and NaN mood and NaN extra fall back to it. The last two
        // cases push shifts in opposite directions and come out at 0.5 and 0.05.
        Assert.Equal(0.35, Thresholds.Of(false, false, 0.5), 9);
        Assert.Equal(0.36, Thresholds.Of(true, false, 1), 9);
        Assert.Equal(0.35, Thresholds.Of(false, false, double.NaN, extra: double.NaN), 9);
        Assert.Equal(0.5, Thresholds.Of(false, true, 1, lonely: true, extra: 0.2), 9);
        Assert.Equal(0.05, Thresholds.Of(true, false, 0, amongFriends: true, recentlyBroke: true, extra: -0.2), 9);

        // Tier lines lie under the threshold: 0.35 gives 0.2 for Major and 0.05 for Extreme, and
        // None has no line. TierOf needs a value strictly below a line: 0.1 is Major, 0.04
        // Extreme, 0.3 Minor, and 0.35 itself None.
        Assert.Equal(0.2, Thresholds.Line(0.35, Tier.Major), 9);
        Assert.Equal(0.05, Thresholds.Line(0.35, Tier.Extreme), 9);
        Assert.Equal(double.NegativeInfinity, Thresholds.Line(0.35, Tier.None));
        Assert.Equal(Tier.Major, Thresholds.TierOf(0.1, 0.35));
        Assert.Equal(Tier.Extreme, Thresholds.TierOf(0.04, 0.35));
        Assert.Equal(Tier.Minor, Thresholds.TierOf(0.3, 0.35));
        Assert.Equal(Tier.None, Thresholds.TierOf(0.35, 0.35));
    }

    [Fact]
    public void Step_NeedsAnHourContinuouslyUnder()
    {
        // The clock needs continuous time under a line. Two half-hour steps at 0.3 add up to the
        // hour Minor needs, a step above the threshold zeroes the counters, and 0.9 h after that
        // is not yet enough. One hour at 0.01 returns Extreme, the deepest tier reached.
        var c = new BreakClock();
        Assert.Equal(Tier.None, Timing.Step(c, 0.3, 0.35, 0.5));
        Assert.Equal(Tier.Minor, Timing.Step(c, 0.3, 0.35, 0.5));
        Assert.Equal(Tier.None, Timing.Step(c, 0.5, 0.35, 0.1));   // above: counters reset
        Assert.Equal(0, c.Below[1]);
        Assert.Equal(Tier.None, Timing.Step(c, 0.3, 0.35, 0.9));
        Assert.Equal(Tier.Extreme, Timing.Step(new BreakClock(), 0.01, 0.35, 1));   // deepest first
    }

    [Fact]
    public void Step_RunningBreakAndCooldownBlock_BadHoursChangeNothing()
    {
        // While a break runs, Step returns None and adds the hours to ActiveHours. The cooldown
        // holds at 5, but Below[3] still fills, reaching 2 after 2 h at 0.01.
        var c = new BreakClock { Active = Def("X", Tier.Minor), CooldownHours = 5, Strain = 0.5 };
        Assert.Equal(Tier.None, Timing.Step(c, 0.01, 0.35, 2));
        Assert.Equal(2, c.ActiveHours);
        Assert.Equal(5, c.CooldownHours);   // untouched during a break
        Assert.Equal(2, c.Below[3]);

        // A cooldown of 1.5 drops to 0.5, then to 0 on a step that still returns None. Only the
        // step after that can break, and Below[3] by then is well past the hour, so Extreme comes
        // at once.
        c.Active = null; c.CooldownHours = 1.5;
        Assert.Equal(Tier.None, Timing.Step(c, 0.01, 0.35, 1));
        Assert.Equal(0.5, c.CooldownHours, 9);
        Assert.Equal(Tier.None, Timing.Step(c, 0.01, 0.35, 1));   // reaches zero, still blocked
        Assert.Equal(0, c.CooldownHours);
        Assert.Equal(Tier.Extreme, Timing.Step(c, 0.01, 0.35, 1));

        // Zero, negative or NaN hours return None and leave the counters, the strain and the time
        // since the last break unchanged.
        var below = c.Below.ToArray(); var strain = c.Strain; var since = c.SinceLastBreakHours;
        foreach (var h in new[] { 0, -1, double.NaN })
            Assert.Equal(Tier.None, Timing.Step(c, 0.01, 0.35, h));
        Assert.Equal(below, c.Below);
        Assert.Equal(strain, c.Strain);
        Assert.Equal(since, c.SinceLastBreakHours);
    }

    [Fact]
    public void Rolls_ChanceByTierAndRarity()
    {
        // The chance over h hours is 1 − e^(−h / mtb), with a 24 h mean for Major. Rarity 10
        // stretches that to 240 h, a rarity under 1 counts as 1, and two half-hour chances combine
        // to the one-hour chance. None and NaN hours give 0.
        Assert.Equal(1 - Math.Exp(-1.0 / 24), Timing.ChanceWithin(Tier.Major, 1), 12);
        Assert.Equal(1 - Math.Exp(-1.0 / 240), Timing.ChanceWithin(Tier.Major, 1, 10), 12);
        Assert.Equal(Timing.ChanceWithin(Tier.Minor, 1), Timing.ChanceWithin(Tier.Minor, 1, 0.2));   // floored at 1
        Assert.Equal(Timing.ChanceWithin(Tier.Extreme, 1), 1 - Math.Pow(1 - Timing.ChanceWithin(Tier.Extreme, 0.5), 2), 12);
        Assert.Equal(0, Timing.ChanceWithin(Tier.None, 1));
        Assert.Equal(0, Timing.ChanceWithin(Tier.Major, double.NaN));

        // A roll passes when it is under the chance. For Major over one hour the chance is about
        // 0.0408, so 0.04 breaks and 0.05 does not. At rarity 10 it is about 0.00416, so 0.04
        // fails.
        Assert.True(Timing.Rolls(Tier.Major, 1, () => 0.04));
        Assert.False(Timing.Rolls(Tier.Major, 1, () => 0.05));
        Assert.False(Timing.Rolls(Tier.Major, 1, () => 0.04, 10));
        Assert.False(Timing.Rolls(Tier.None, 1, () => 0));
        Assert.False(Timing.Rolls(Tier.Major, 0, () => 0));
    }

    [Theory]
    [InlineData("Sulking", true, 5, 0, true)]
    [InlineData("Tantrum", true, 5, 0, false)]     // not on the visitor list
    [InlineData("Tantrum", false, 2, 0, false)]    // would leave 1, keeps 2
    [InlineData("Berserk", false, 3, 0, false)]    // MinColonists 4
    [InlineData("GivesUp", false, 6, 23, false)]   // needs 24 h under Extreme
    [InlineData("GivesUp", false, 6, 24, true)]
    [InlineData("PickingFights", false, 5, 0, false)]   // needs ties
    public void CanOccur_Gates(string id, bool visitor, int colonists, double underExtreme, bool expected)
    {
        // Each row's id is looked up in the built-in catalogue; Single throws if the id is absent.
        var d = BreakCatalogue.Builtin().Single(b => b.Id == id);
        var c = new BreakContext { Visitor = visitor, Colonists = colonists, HoursUnderExtreme = underExtreme };
        Assert.Equal(expected, Chooser.CanOccur(d, c));
    }

    [Fact]
    public void Weight_TraitsHarshAndRepeat()
    {
        var all = BreakCatalogue.Builtin();
        var sulk = all.Single(b => b.Id == "Sulking");
        var berserk = all.Single(b => b.Id == "Berserk");
        // Sulking weighs 1.2, and repeating the last break cuts it to a third, 0.4. Berserk comes
        // to 2.5 at full Temper and is floored at 0.1 at Temper 0. It gives 0.5 for an optimist
        // and 1.25 for a pessimist, while Tantrum stays at 1.0 for an optimist.
        Assert.Equal(1.2, Chooser.Weight(sulk, new BreakContext()), 9);
        Assert.Equal(0.4, Chooser.Weight(sulk, new BreakContext { LastBreak = "Sulking" }), 9);
        Assert.Equal(2.5, Chooser.Weight(berserk, new BreakContext { Temper = 1 }), 9);
        Assert.Equal(0.1, Chooser.Weight(berserk, new BreakContext { Temper = 0 }), 9);   // floored
        Assert.Equal(0.5, Chooser.Weight(berserk, new BreakContext { Optimist = true }), 9);
        Assert.Equal(1.25, Chooser.Weight(berserk, new BreakContext { Pessimist = true }), 9);
        Assert.Equal(1.0, Chooser.Weight(all.Single(b => b.Id == "Tantrum"), new BreakContext { Optimist = true }), 9);
    }

    [Fact]
    public void Pick_WalksWeightsAndFallsBack()
    {
        var c = new BreakContext();
        var tiers = new List<BreakDef> { Def("E", Tier.Extreme, minCol: 10), Def("M", Tier.Major), Def("m", Tier.Minor) };
        // E needs ten colonists and the context has none, so an Extreme request falls down to
        // Major's M. None asks for nothing, and a Minor request with only that Extreme def gives
        // null, so a pick never climbs back up a tier.
        Assert.Equal("M", Chooser.Pick(Tier.Extreme, tiers, c, () => 0.5).Id);
        Assert.Null(Chooser.Pick(Tier.None, tiers, c, () => 0.5));
        Assert.Null(Chooser.Pick(Tier.Minor, new List<BreakDef> { tiers[0] }, c, () => 0.5));

        var walk = new List<BreakDef> { Def("a", Tier.Major, 1), Def("b", Tier.Major, 2), Def("c", Tier.Major, 3) };
        // Weights 1, 2 and 3 total 6, and the roll 0.5 gives 3, the end of b's running sum, so a
        // point exactly on a boundary belongs to the earlier entry. With all weights zero, the
        // pick falls back to a uniform choice on the second roll: 0.9 of three entries lands on c.
        Assert.Equal("b", Chooser.Pick(Tier.Major, walk, c, () => 0.5).Id);
        var zero = walk.Select(d => Def(d.Id, Tier.Major, 0)).ToList();
        Assert.Equal("c", Chooser.Pick(Tier.Major, zero, c, Rolls(0.1, 0.9)).Id);   // uniform, second roll
    }

    [Fact]
    public void BreakRecovery_EndsBeginFinish()
    {
        var d = new BreakDef { MinHours = 6, MaxHours = 12 };
        // At MaxHours a break always ends, and when MinHours exceeds MaxHours the max wins; before
        // MinHours it never ends. In between, a one-hour step ends it on a roll under about 0.221.
        // Zero hours never end it, and a null def ends at once.
        Assert.True(BreakRecovery.Ends(d, 12, 1, () => 0.99));
        Assert.True(BreakRecovery.Ends(new BreakDef { MinHours = 10, MaxHours = 5 }, 6, 1, () => 0.99));   // max wins
        Assert.False(BreakRecovery.Ends(d, 5.9, 1, () => 0));
        Assert.True(BreakRecovery.Ends(d, 7, 1, () => 0.2));    // 1 - e^-1/4 ≈ 0.221
        Assert.False(BreakRecovery.Ends(d, 7, 1, () => 0.23));
        Assert.False(BreakRecovery.Ends(d, 7, 0, () => 0));
        Assert.True(BreakRecovery.Ends(null, 0, 1, () => 0.99));

        var c = new BreakClock { SinceLastBreakHours = 9 };
        c.Below[1] = c.Below[2] = c.Below[3] = 5;
        // Begin zeroes every Below counter and makes the def the running break.
        BreakRecovery.Begin(c, d);
        Assert.Equal(new double[4], c.Below);
        Assert.Same(d, c.Active);

        // ElapsedFromTimer(total, remaining) is total minus remaining, kept between 0 and total: 6
        // − 2 = 4. A remaining above the total gives 0, a negative one gives 6, and a NaN total
        // gives 0.
        Assert.Equal(4, BreakRecovery.ElapsedFromTimer(6, 2));
        Assert.Equal(0, BreakRecovery.ElapsedFromTimer(6, 8));
        Assert.Equal(6, BreakRecovery.ElapsedFromTimer(6, -1));
        Assert.Equal(0, BreakRecovery.ElapsedFromTimer(double.NaN, 1));
    }

    [Theory]
    [InlineData(Tier.Extreme, 48)]
    [InlineData(Tier.Major, 24)]
    [InlineData(Tier.Minor, 8)]
    public void Finish_RecordsAndStartsTierCooldown(Tier tier, double cooldown)
    {
        // Finish records the break as LastBreak, starts the tier's cooldown of 48, 24 or 8, clears
        // Active and restarts the since-last-break count.
        var c = new BreakClock();
        BreakRecovery.Begin(c, Def("X", tier));
        BreakRecovery.Finish(c);
        Assert.Equal("X", c.LastBreak);
        Assert.Equal(cooldown, c.CooldownHours);
        Assert.Null(c.Active);
        Assert.Equal(0, c.SinceLastBreakHours);
        BreakRecovery.Finish(c);   // nothing running: nothing changes
        Assert.Equal("X", c.LastBreak);
    }

    [Fact]
    public void Pressure_EffectiveFadeAddEase()
    {
        // Both first cases fit mood minus half the strain: 0.8 − 0.2 = 0.6 and 0.1 − 0.5 = −0.4.
        // Negative strain is ignored, mood is capped at 1, and a NaN mood counts as 0.5.
        Assert.Equal(0.6, Pressure.Effective(0.8, 0.4), 9);
        Assert.Equal(-0.4, Pressure.Effective(0.1, 1.0), 9);
        Assert.Equal(0.8, Pressure.Effective(0.8, -1), 9);
        Assert.Equal(1, Pressure.Effective(1.5, 0), 9);
        Assert.Equal(0.5, Pressure.Effective(double.NaN, 0), 9);
        // Fade takes 0.5 down to 0.35 over 36 h, while 0.05 over 24 h bottoms out at 0, and NaN
        // hours change nothing. Add caps at 1 and ignores negative and NaN amounts; Ease floors at
        // 0 and ignores negative amounts.
        Assert.Equal(0.35, Pressure.Fade(0.5, 36), 9);
        Assert.Equal(0, Pressure.Fade(0.05, 24));
        Assert.Equal(0.5, Pressure.Fade(0.5, double.NaN));
        Assert.Equal(1, Pressure.Add(0.9, 0.3));
        Assert.Equal(0.5, Pressure.Add(0.5, -0.2));
        Assert.Equal(0.5, Pressure.Add(0.5, double.NaN));
        Assert.Equal(0.3, Pressure.Ease(0.5, 0.2), 9);
        Assert.Equal(0, Pressure.Ease(0.1, 0.5));
        Assert.Equal(0.5, Pressure.Ease(0.5, -0.2));
    }

    /// <summary>
    /// Unknown names are refused first. Equal rank is refused as OutrankedByCurrent even while a
    /// cooldown runs, and Panicked over Cowering passes the rank check only to meet the cooldown.
    /// </summary>
    [Theory]
    [InlineData(null, "Sleepy", false, false, Verdict.UnknownState)]
    [InlineData(null, States.Surrendered, true, false, Verdict.ColonistsNeverSurrender)]
    [InlineData(null, States.Surrendered, false, false, Verdict.Accepted)]
    [InlineData(States.Panicked, States.Panicked, false, true, Verdict.OutrankedByCurrent)]   // equal rank, before cooldown
    [InlineData(States.Cowering, States.Panicked, false, true, Verdict.OnCooldown)]
    public void Precedence_Decide(string current, string requested, bool player, bool cooldown, Verdict expected) =>
        Assert.Equal(expected, Precedence.Decide(current, requested, player, cooldown));

    [Fact]
    public void CooldownBook_ActivePruneAndTuning()
    {
        var book = new CooldownBook<object>();
        var p = new object();
        // Start takes the pawn, the state, the start time and a length. Panicked runs from 100 to
        // 160, so it is active at 159.9 but not at 160, and a zero length is never active.
        // Prune(160) drops one entry and Prune(300) drops Berserk's, after which the book holds no
        // pawns.
        book.Start(p, States.Panicked, 100, 60);
        book.Start(p, States.Berserk, 100, 200);
        book.Start(p, States.Cowering, 100, 0);
        Assert.True(book.Active(p, States.Panicked, 159.9));
        Assert.False(book.Active(p, States.Panicked, 160));
        Assert.False(book.Active(p, States.Cowering, 100));
        Assert.Equal(1, book.Prune(160));
        Assert.True(book.Active(p, States.Berserk, 160));
        Assert.Equal(1, book.Prune(300));
        Assert.Equal(0, book.Pawns);

        // Cooldown lengths per state: 3600 for Cowering, 7200 for LastStand and none for
        // Surrendered.
        Assert.Equal(3600, Tuning.CooldownAfter(States.Cowering));
        Assert.Equal(7200, Tuning.CooldownAfter(States.LastStand));
        Assert.Equal(0, Tuning.CooldownAfter(States.Surrendered));
    }

    /// <summary>
    /// Being downed ends Panicked but not Surrendered. A fear state ends as "danger gone" once 360
    /// have passed since the last hostile, not at 359.9. A held state, a NaN time, Berserk and
    /// names that are not the mod's states all give null.
    /// </summary>
    [Theory]
    [InlineData(States.Panicked, true, 0, false, "downed")]
    [InlineData(States.Surrendered, true, 999, false, null)]
    [InlineData(States.Cowering, false, 360, false, "danger gone")]
    [InlineData(States.LastStand, false, 359.9, false, null)]
    [InlineData(States.Panicked, false, 999, true, null)]     // held
    [InlineData(States.Panicked, false, double.NaN, false, null)]
    [InlineData(States.Berserk, false, 999, false, null)]
    [InlineData("Sleepy", true, 999, false, null)]            // not ours
    public void Recovery_Check(string state, bool downed, double since, bool held, string expected) =>
        Assert.Equal(expected, Recovery.Check(state, downed, since, held));

    [Fact]
    public void BreakEnd_RelievesAndTells()
    {
        // Of these reasons, only Passed and SleptItOff relieve. Tells is true for Major with
        // Passed and for Extreme with LostThem, false for Minor, and false for Downed, Interrupted
        // and NoLongerOurs.
        foreach (var r in new[] { BreakEnd.Downed, BreakEnd.Interrupted, BreakEnd.LostThem, BreakEnd.NoLongerOurs })
            Assert.False(BreakEnd.Relieves(r));
        Assert.True(BreakEnd.Relieves(BreakEnd.Passed));
        Assert.True(BreakEnd.Relieves(BreakEnd.SleptItOff));
        Assert.True(BreakEnd.Tells(Tier.Major, BreakEnd.Passed));
        Assert.True(BreakEnd.Tells(Tier.Extreme, BreakEnd.LostThem));
        Assert.False(BreakEnd.Tells(Tier.Minor, BreakEnd.Passed));
        Assert.False(BreakEnd.Tells(Tier.Major, BreakEnd.Downed));
        Assert.False(BreakEnd.Tells(Tier.Extreme, BreakEnd.Interrupted));
        Assert.False(BreakEnd.Tells(Tier.Extreme, BreakEnd.NoLongerOurs));
    }

    [Fact]
    public void Sides_Expeditions_Adoption()
    {
        Assert.False(Sides.CanBreak(false, false, true, false));
        Assert.False(Sides.CanBreak(true, true, true, false));
        Assert.False(Sides.CanBreak(true, false, false, true));
        Assert.True(Sides.CanBreak(true, false, true, true));
        Assert.True(Sides.CanBreak(true, false, false, false));
        // Count tallies, per side, only the entries whose two flags are both false: "a" counts 2
        // of its 3, and "b", with its second flag set, has no entry.
        var counts = Sides.Count(new (string, bool, bool)[] { ("a", false, false), ("a", false, false), ("a", true, false), ("b", false, true), (null, false, false) });
        Assert.Equal(2, counts["a"]);
        Assert.False(counts.ContainsKey("b"));
        // MaySmash and Expeditions.MayBreak need both flags true, and Advances follows its one
        // flag.
        Assert.True(Sides.MaySmash(true, true));
        Assert.False(Sides.MaySmash(true, false));
        Assert.False(Sides.MaySmash(false, true));
        Assert.True(Expeditions.Advances(true));
        Assert.False(Expeditions.Advances(false));
        Assert.True(Expeditions.MayBreak(true, true));
        Assert.False(Expeditions.MayBreak(true, false));
        Assert.False(Expeditions.MayBreak(false, true));
    }

    /// <summary>
    /// Nothing is done for a pawn that already has a break clock or for one of the mod's own
    /// states. Without CanBreak the state is ended, and Sulking is ended in any case; only Tantrum
    /// with both conditions met is adopted.
    /// </summary>
    [Theory]
    [InlineData("Tantrum", true, true, Adoption.Act.None)]
    [InlineData(States.Panicked, false, true, Adoption.Act.None)]
    [InlineData("Tantrum", false, false, Adoption.Act.End)]
    [InlineData("Sulking", false, true, Adoption.Act.End)]
    [InlineData("Tantrum", false, true, Adoption.Act.Adopt)]
    public void Adoption_For(string state, bool hasClock, bool canBreak, Adoption.Act expected) =>
        Assert.Equal(expected, Adoption.For(state, hasClock, canBreak));

    [Fact]
    public void PanicSpread_NearestEligibleFirstUntilCap()
    {
        // Builds a neighbour whose Pawn is just its label string.
        static Neighbour<string> N(string k, float d, string state = null, bool same = true, bool downed = false, bool cd = false) =>
            new() { Pawn = k, Distance = d, CurrentState = state, SameSide = same, Downed = downed, OnCooldown = cd };
        // Left out are the other side, the downed, those on cooldown, those already Berserk or
        // Panicked, a NaN distance, and 8.5 beyond the range of 8. "edge" at exactly 8 and the
        // Cowering pawn stay in. Nearest first, the rest are e1, e2, cowering, e4, e5 and edge.
        var near = new[]
        {
            N("e5", 5), N("far", 8.5f), N("other", 0.5f, same: false), N("down", 0.5f, downed: true), N("cd", 0.5f, cd: true),
            N("berserk", 0.5f, States.Berserk), N("panicked", 0.5f, States.Panicked), N("nan", float.NaN),
            N("e4", 4), N("cowering", 3, States.Cowering), N("e2", 2), N("e1", 1), N("edge", 8),
        };
        int used = 0;
        // Rolls 0.2, 0.9, 0.1 and 0.3 go to e1, e2, cowering and e4. The 0.9 keeps e2 out and the
        // others join, and the third join reaches the cap of three, so only four rolls are used.
        var rolls = Rolls(0.2, 0.9, 0.1, 0.3, 0, 0, 0);
        Assert.Equal(new[] { "e1", "cowering", "e4" }, PanicSpread.Pick(near, () => { used++; return rolls(); }));
        Assert.Equal(4, used);
        // With every roll 0 and a cap of 10, all six eligible pawns join. A cap of 0 picks nobody
        // and rolls nothing, so used stays at 4.
        Assert.Equal(new[] { "e1", "e2", "cowering", "e4", "e5", "edge" }, PanicSpread.Pick(near, () => 0, max: 10));
        Assert.Empty(PanicSpread.Pick(near, () => { used++; return 0; }, max: 0));
        Assert.Equal(4, used);
    }

    [Fact]
    public void Inspirations_MtbRollsPickMultiplier()
    {
        // The mean time between inspirations, in days, is infinite under mood 0.7 or for NaN, 30
        // at 0.7, and 8 from 1 upward. At 0.85 it is 30 × √(8/30) ≈ 15.5, the geometric mean of 30
        // and 8.
        Assert.Equal(double.PositiveInfinity, Inspirations.MtbDays(0.69));
        Assert.Equal(double.PositiveInfinity, Inspirations.MtbDays(double.NaN));
        Assert.Equal(30, Inspirations.MtbDays(0.7), 9);
        Assert.Equal(8, Inspirations.MtbDays(1), 9);
        Assert.Equal(8, Inspirations.MtbDays(1.5), 9);
        Assert.Equal(30 * Math.Sqrt(8.0 / 30), Inspirations.MtbDays(0.85), 6);

        // Over one hour at mood 0.7 the chance is 1 − e^(−1/720), 720 being 30 days in hours, so
        // 0.0013 passes and 0.0014 fails.
        Assert.True(Inspirations.Rolls(0.7, 1, () => 0.0013));   // 1 - e^-1/720 ≈ 0.00139
        Assert.False(Inspirations.Rolls(0.7, 1, () => 0.0014));
        Assert.False(Inspirations.Rolls(0.69, 1, () => 0));
        Assert.False(Inspirations.Rolls(0.9, 0, () => 0));

        var defs = new List<InspirationDef>
        {
            new() { Id = "A", Commonality = 3 }, new() { Id = "N", Commonality = -5 }, new() { Id = "B", Commonality = 1 },
        };
        // Negative commonality counts as nothing, leaving 4 in all, and 0.6 × 4 = 2.4 falls in A's
        // 3. With A as the last inspiration the total is 2, A's 3 cut to 1 plus B's 1, so 1.2
        // passes A and lands on B. A zero total or a null list gives null.
        Assert.Equal("A", Inspirations.Pick(defs, null, () => 0.6).Id);   // 2.4 of 4
        Assert.Equal("B", Inspirations.Pick(defs, "A", () => 0.6).Id);    // 1.2 of 2
        Assert.Null(Inspirations.Pick(new List<InspirationDef> { new() { Id = "Z", Commonality = 0 } }, null, () => 0.5));
        Assert.Null(Inspirations.Pick(null, null, () => 0.5));

        var frenzy = Inspirations.Builtin().Single(d => d.Id == Inspirations.WorkFrenzy);
        // WorkFrenzy multiplies GlobalWorkSpeed by 1.4. A stat it does not list, a factor of 0 and
        // a null def all give 1.
        Assert.Equal(1.4, Inspirations.Multiplier(frenzy, "GlobalWorkSpeed"));
        Assert.Equal(1.0, Inspirations.Multiplier(frenzy, "ShootingAccuracy"));
        Assert.Equal(1.0, Inspirations.Multiplier(new InspirationDef { Stats = { ["X"] = 0 } }, "X"));
        Assert.Equal(1.0, Inspirations.Multiplier(null, "GlobalWorkSpeed"));
    }

    [Fact]
    public void Dependence_StepsAndPhases()
    {
        // StepsAt returns the steps now and the steps the phase is judged on. Doses ten hours
        // apart give 3 at hour 20, and doses 80 h apart leave 1. By hour 100 the three have faded
        // to 2 with 3 kept, and doses after the given hour do not count.
        Assert.Equal((3, 3), Dependence.StepsAt(new double[] { 0, 10, 20 }, 20));
        Assert.Equal((1, 1), Dependence.StepsAt(new double[] { 0, 80 }, 80));
        Assert.Equal((2, 3), Dependence.StepsAt(new double[] { 0, 10, 20 }, 100));
        Assert.Equal((2, 2), Dependence.StepsAt(new double[] { 0, 10, 50 }, 20));   // later doses ignored
        Assert.Equal((0, 0), Dependence.StepsAt(Array.Empty<double>(), 20));

        var rule = Dependence.Rules["rootfire"];
        var doses = new double[] { 0, 10, 20 };
        // Rootfire after doses at 0, 10 and 20 is Dependent at 30, Craving at 50, Withdrawal at 70
        // and clear at 164. Two doses do not make the pawn dependent.
        Assert.Equal(Dependence.Phase.Dependent, Dependence.PhaseAt(rule, doses, 30));
        Assert.Equal(Dependence.Phase.Craving, Dependence.PhaseAt(rule, doses, 50));
        Assert.Equal(Dependence.Phase.Withdrawal, Dependence.PhaseAt(rule, doses, 70));
        Assert.Equal(Dependence.Phase.None, Dependence.PhaseAt(rule, doses, 164));
        Assert.Equal(Dependence.Phase.Withdrawal, Dependence.PhaseAt(rule, doses, 163));   // faded to 2 steps, judged on 3
        Assert.Equal(Dependence.Phase.None, Dependence.PhaseAt(rule, new double[] { 0, 10 }, 30));
    }

    [Fact]
    public void Notice_StartedAndEnded()
    {
        // A null target reads as "someone", and an empty or null weighing text is left out. An
        // unknown break id falls back to "has broken down", and Pronouns.Of(null) gives
        // "themselves".
        Assert.Equal("Bo is lashing out at Cy.", Notice.Started("Bo", "LashingOut", "Cy", null, Pronouns.He));
        Assert.Equal("Bo is lashing out at someone.", Notice.Started("Bo", "LashingOut", null, null, Pronouns.He));
        Assert.Equal("Ann has withdrawn into herself.", Notice.Started("Ann", "Withdrawn", null, "", Pronouns.She));
        Assert.Equal("Kit has withdrawn into themselves.", Notice.Started("Kit", "Withdrawn", null, null, Pronouns.Of(null)));
        Assert.Equal("Bo has broken down.", Notice.Started("Bo", "NoSuchBreak", null, null, Pronouns.He));
        Assert.Equal("Ann is sulking. Weighing on her most: the cold.", Notice.Started("Ann", "Sulking", null, "the cold", Pronouns.She));
        // The ending text depends on the break: a Fixation calms down, a Tantrum recovers.
        Assert.Equal("Bo has calmed down.", Notice.Ended("Bo", "Fixation"));
        Assert.Equal("Bo has recovered.", Notice.Ended("Bo", "Tantrum"));
    }

    [Fact]
    public void MindSim_RepeatableAndHarderColoniesBreakMore()
    {
        // opt gives each run its own Options object. The same arguments twice must give the same
        // report text, and a struggling colony must break more per colonist-year, summed over the
        // three tiers, than a thriving one.
        var opt = () => new MindSim.Options { Kind = MindSim.Colony.Struggling };
        var hard = MindSim.Run(10, 120, 7, opt());
        Assert.Equal(hard.ToString(), MindSim.Run(10, 120, 7, opt()).ToString());
        var easy = MindSim.Run(10, 120, 7, new MindSim.Options { Kind = MindSim.Colony.Thriving });
        double PerYear(MindSim.Report r) => r.PerColonistYear(Tier.Minor) + r.PerColonistYear(Tier.Major) + r.PerColonistYear(Tier.Extreme);
        Assert.True(PerYear(hard) > PerYear(easy), $"{hard} vs {easy}");
    }
}
