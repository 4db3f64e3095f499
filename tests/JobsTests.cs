// Jobs 4 to 20 on the game stand-in's World.Tick, with the mod started as the game starts it.
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using RenriMex.NativeKit;

namespace AshMentalStates.Tests;

/// <summary>
/// Each test builds its world with Game.NewWorld and then drives it only through dev menu entries,
/// Game.Run, Game.Jump and the shared surfaces. Results are read back through Mind, MindBreaks, the
/// event list, notices and the log. A Game.Mark taken before an action limits Game.Since to what
/// that action and later ones wrote.
/// </summary>
public class JobsTests
{
    /// <summary>
    /// Game.Start runs before the read. The assert stops the test here if no surface with that
    /// owner, key and version can be read, instead of handing the caller a null dictionary.
    /// </summary>
    private static Dictionary<string, object> Surface(int version)
    {
        Game.Start();
        Assert.True(Shared.TryRead("renrimex.mind", "mental-state", version, out Dictionary<string, object> s));
        return s;
    }

    /// <summary>
    /// Matches by the dec's name, not by the dec object, so any timed effect that carries that name
    /// counts.
    /// </summary>
    private static bool HasMood(Human h, string dec) => h.Mood.TimedEffects.Keys.Any(d => d.DecName == dec);

    /// <summary>
    /// Takes the most recent event of that name, so after several changes the check sees the last
    /// one. Enumerable.Last throws when there is none, which fails the test.
    /// </summary>
    private static Dictionary<string, object> Event(string name) => Game.Events.Last(e => e.Name == name).Data;

    /// <summary>
    /// For every state, Ash is sent in by the dev command with Bea, the raider Rex and a seat
    /// nearby. Each case checks the task type and then, per state, what the task points at.
    /// </summary>
    [Theory]
    [InlineData("LastStand", typeof(TaskFight))]
    [InlineData("Berserk", typeof(TaskFight))]
    [InlineData("Panicked", typeof(TaskIdle))]
    [InlineData("Cowering", typeof(TaskIdle))]
    [InlineData("Sulking", typeof(TaskIdle))]
    [InlineData("Tantrum", typeof(TaskMeleeAttack))]
    [InlineData("Breakdown", typeof(TaskIdle))]
    [InlineData("WanderingDaze", typeof(TaskIdle))]
    [InlineData("Catatonic", typeof(TaskIncapacitated))]
    [InlineData("Binge", typeof(TaskEat))]
    [InlineData("GivesUp", typeof(TaskIdle))]
    public void EachStateEnteredByItsDevCommandGivesItsWorkersTask(string state, Type expected)
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        var bea = Game.Colonist("Bea", 22, 20);
        var rex = Game.Spawn("Rex", Game.Raiders, 20, 39);
        var chair = Game.Thing("chair", 18, 20, seat: true);
        // Kept from before the state starts, so the Panicked case can require the chosen cell to
        // lie farther from Rex than Ash stood.
        float stood = ash.PositionWorld.DistanceTo(rex.PositionWorld);
        Game.Dev("Selected pawn: " + state, ash);
        Assert.Equal(state, Mind.StateOf(ash));
        var task = ash.ActiveTask;
        Assert.IsType(expected, task);
        // Only idle tasks carry a cell. For the fight, melee and eat tasks, spot stays
        // default(Vector3), and no case reads it for them.
        var spot = (task as TaskIdle)?.Cell.ToWorldSpace() ?? default;
        switch (state)
        {
            // LastStand fights the hostile, while Berserk is expected to turn on Bea, the only
            // other colonist.
            case "LastStand": Assert.Same(rex, ((TaskFight)task).Target); break;
            case "Berserk": Assert.Same(bea, ((TaskFight)task).Target); break;
            // Tantrum's melee target is the seat, not a pawn.
            case "Tantrum": Assert.Same(chair, ((TaskMeleeAttack)task).Target); break;
            case "Panicked": Assert.True(spot.DistanceTo(rex.PositionWorld) > stood); break;
            // Both stay put: the idle cell is the one Ash already stands on.
            case "Cowering" or "Breakdown": Assert.Equal(ash.PositionWorld, spot); break;
            // Sulking keeps more than 10 away from Bea, and WanderingDaze goes more than 14 from
            // Ash's own spot.
            case "Sulking": Assert.True(spot.DistanceTo(bea.PositionWorld) > 10); break;
            case "WanderingDaze": Assert.True(spot.DistanceTo(ash.PositionWorld) > 14); break;
            // GivesUp heads for the fixed cell at x 39, z 20.
            case "GivesUp": Assert.Equal(new Vector3(39, 0, 20), spot); break;
            // Binge eats until the food need is at most MindBreaks.BingeRoom, with 0.001 of slack
            // for float rounding.
            case "Binge": Assert.True(ash.Needs.GetNormalizedValue(NeedDecOf.Food) <= MindBreaks.BingeRoom + 0.001f); break;
        }
    }

    /// <summary>
    /// A raider may surrender but a colonist may not. Every refusal reaches the log with the pawn,
    /// the requested state, the reason and who asked.
    /// </summary>
    [Fact]
    public void SurrenderIsForStrangersAndEveryRefusalIsLogged()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        var rex = Game.Spawn("Rex", Game.Raiders, 20, 30);
        int mark = Game.Mark;
        // Given two pawns, the dev entry puts Rex into Surrendered and refuses Ash with
        // ColonistsNeverSurrender.
        Game.Dev("Selected pawn: Surrendered", rex, ash);
        Assert.Equal("Surrendered", Mind.StateOf(rex));
        // A surrendered pawn idles on the cell it stands on.
        Assert.Equal(rex.PositionWorld, ((TaskIdle)rex.ActiveTask).Cell.ToWorldSpace());
        // With Ash Berserk, the following Cowering is refused as OutrankedByCurrent, before any
        // cooldown is considered.
        Game.Dev("Selected pawn: Berserk", ash);
        Game.Dev("Selected pawn: Cowering", ash);
        // Version 1 TryEnter takes the pawn, a state name, a source text and a fourth argument. An
        // unknown name returns false and logs UnknownState with that source.
        var enter = (Func<object, string, string, object, bool>)Surface(1)["TryEnter"];
        Assert.False(enter(ash, "Nope", "a test", null));
        var bea = Game.Colonist("Bea", 5, 5);
        // Bea has nothing to act on, so both Cowering and LashingOut are refused as NothingToDo.
        // Once she is downed, Panicked is refused as NotEligible.
        Game.Dev("Selected pawn: Cowering", bea);
        Game.Dev("Selected pawn: LashingOut", bea);
        bea.Health.Down();
        Game.Dev("Selected pawn: Panicked", bea);
        // With no pawn passed, the dev entry only writes "select a pawn first", and the last
        // assert expects that as the final log line.
        Game.Dev("Selected pawn: Panicked");
        var log = Game.Since(mark);
        Assert.Contains("Ash: Surrendered refused (ColonistsNeverSurrender; asked for: dev command)", log);
        Assert.Contains("Ash: Cowering refused (OutrankedByCurrent; asked for: dev command)", log);
        Assert.Contains("Ash: Nope refused (UnknownState; asked for: a test)", log);
        Assert.Contains("Bea: Cowering refused (NothingToDo; asked for: dev command)", log);
        Assert.Contains("Bea: LashingOut refused (NothingToDo; asked for: dev command)", log);
        Assert.Contains("Bea: Panicked refused (NotEligible; asked for: dev command)", log);
        Assert.EndsWith("select a pawn first" + Environment.NewLine, log);
    }

    /// <summary>
    /// A panic spreads to nearby colonists of the same side, leaves a distant one alone, and
    /// records who it spread from.
    /// </summary>
    [Fact]
    public void PanicSpreadsToUpToThreeOfItsSideWithinEight()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        // Thirty colonists are packed into the 9-by-4 block from (16, 16) to (24, 19), far more
        // than may join. Far sits apart at (39, 39).
        var near = Enumerable.Range(0, 30).Select(i => Game.Colonist("N" + i, 16 + i % 9, 16 + i / 9)).ToList();
        var far = Game.Colonist("Far", 39, 39);
        Game.Spawn("Rex", Game.Raiders, 20, 39);
        Game.Dev("Selected pawn: Panicked", ash);
        int joined = near.Count(n => Mind.StateOf(n) == "Panicked");
        // Joining is rolled, so any count from one up to the cap of three passes.
        Assert.InRange(joined, 1, 3);
        Assert.Null(Mind.StateOf(far));
        // The source of each state entered by spreading names the pawn that panicked first.
        Assert.Contains(Game.Events, e => (string)e.Data["To"] == "Panicked" && e.Data["Source"]?.ToString() == "panic spread from Ash");
    }

    /// <summary>
    /// The shell-shock dev entry only adds the timed mood; no mental state is entered.
    /// </summary>
    [Fact]
    public void ShellShockIsATimedMood()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        Game.Dev("Selected pawn: Shell-shocked (mood)", ash);
        Assert.True(HasMood(ash, Mind.ShellShockedMood));
        Assert.Null(Mind.StateOf(ash));
    }

    [Fact]
    public void ARallyEndsTheStateLeavesItsMoodAndStartsTheCooldown()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        // Alone, a berserker has nobody to attack: the failed start displaces the panic.
        Game.Dev("Selected pawn: Panicked", ash);
        Game.Dev("Selected pawn: Berserk", ash);
        // Rex appears only now, so the Cowering and LastStand that follow have a hostile. Each new
        // state displaces the one before it.
        Game.Spawn("Rex", Game.Raiders, 20, 30);
        Game.Dev("Selected pawn: Cowering", ash);
        Game.Dev("Selected pawn: LastStand", ash);
        int mark = Game.Mark;
        // The rally ends LastStand with the reason "rallied", leaves RalliedMood behind and starts
        // the cooldown.
        Game.Dev("Selected pawn: rally (end the state)", ash);
        Assert.Null(Mind.StateOf(ash));
        Assert.True(HasMood(ash, Mind.RalliedMood));
        Assert.Equal("rallied", Event("MentalStateChanged")["Reason"]);
        // All three states are asked for again straight away, and each refusal comes from that
        // state's own cooldown.
        Game.Dev("Selected pawn: LastStand", ash);
        Game.Dev("Selected pawn: Cowering", ash);
        Game.Dev("Selected pawn: Panicked", ash);
        Assert.Contains("Ash: LastStand refused (OnCooldown; asked for: dev command)", Game.Since(mark));
        // The states displaced on the way are on their cooldowns too.
        Assert.Contains("Ash: Cowering refused (OnCooldown; asked for: dev command)", Game.Since(mark));
        Assert.Contains("Ash: Panicked refused (OnCooldown; asked for: dev command)", Game.Since(mark));
    }

    /// <summary>
    /// Fear outlasts the last hostile by a set time, while being downed ends a state at once.
    /// </summary>
    [Fact]
    public void FearEndsSixMinutesAfterTheLastHostileAndBeingDownedEndsAState()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        var bea = Game.Colonist("Bea", 30, 30);
        var rex = Game.Spawn("Rex", Game.Raiders, 20, 39);
        Game.Dev("Selected pawn: Panicked", ash);
        Game.Dev("Selected pawn: LastStand", bea);
        // With Rex gone, the time since the last hostile starts counting.
        rex.Despawn();
        // 300 is short of the 360 that the name's six minutes make, so Ash must still be Panicked.
        Game.Run(300);
        Assert.Equal("Panicked", Mind.StateOf(ash));
        bea.Health.Down();
        // 70 more brings the count to 370, past 360, so Ash's panic ends as "danger gone". Bea's
        // LastStand has already ended as "downed" without waiting.
        Game.Run(70);
        Assert.Null(Mind.StateOf(ash));
        Assert.Null(Mind.StateOf(bea));
        Assert.Contains(Game.Events, e => e.Data["Pawn"] == ash && (string)e.Data["Reason"] == "danger gone");
        Assert.Contains(Game.Events, e => e.Data["Pawn"] == bea && (string)e.Data["Reason"] == "downed");
    }

    /// <summary>
    /// A panicked raider's attack controller finds no target and leaves its out value null. A calm
    /// raider still picks Ash, the only colonist.
    /// </summary>
    [Fact]
    public void APanickedRaiderFindsNoTargetWhileACalmOneDoes()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        var scared = Game.Spawn("Rex", Game.Raiders, 10, 20);
        var calm = Game.Spawn("Rob", Game.Raiders, 30, 20);
        Game.Dev("Selected pawn: Panicked", scared);
        Assert.False(scared.Combat.AttackController.TryFindTarget(out var none));
        Assert.Null(none);
        Assert.True(calm.Combat.AttackController.TryFindTarget(out var target));
        Assert.Same(ash, target);
    }

    [Fact]
    public void TheReportsAndFullStrain()
    {
        Game.NewWorld();
        // At mood 0.5 Ash is above the 0.35 threshold, so the risk report shows None with 0.0 h
        // and no final straw.
        var ash = Game.Colonist("Ash", mood: 0.5f);
        Game.Dev("Selected pawn: Surrendered", Game.Spawn("Rex", Game.Raiders, 20, 30));
        int mark = Game.Mark;
        DevMenu.Run("Report states on this map");
        DevMenu.Run("Report break risk");
        Game.Dev("Selected pawn: full strain", ash);
        var log = Game.Since(mark);
        Assert.Contains("  Rex (Raiders): Surrendered, capturable", log);
        // The count covers only the surrendered Rex, and the near-source line names the default
        // radius scan.
        Assert.Contains("1 pawn(s) in a mental state on this map; near-source: our radius scan.", log);
        // The mood is formatted with P0 here as well, so the expected text follows the current
        // culture's percent format.
        Assert.Contains($"  Ash: mood {0.5f:P0}, None (0.0 h), threshold 0.35, final straw -, break none, state none", log);
        Assert.Contains("Ash: strain +1.00 (dev command); strain 1.00", log);
        // 130 passes the break tick that first sees Ash at 61 and runs his needs at 121, so the
        // meter then shows the full strain of 1.0.
        Game.Run(130);
        Assert.Equal(1.0, ((Func<object, double>)Surface(1)["BreakMeter"])(ash));
    }

    [Fact]
    public void EverySurfaceEntryWorksOnAPawnAndAnswersNothingForAnythingElse()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        var rex = Game.Spawn("Rex", Game.Raiders, 20, 30);
        var chair = Game.Thing("chair", 5, 5, seat: true);
        var v2 = Surface(2);
        T Get<T>(string key) => (T)v2[key];
        Assert.Equal(States.Ours, Get<string[]>("States"));
        Assert.Equal(14, Get<string[]>("Breaks").Length);
        // Neither a non-pawn entity nor a plain string counts as a pawn. Every entry answers
        // false, null or zero, and BreakRisk and Threshold answer with the default row of None,
        // 0.0, 0.35 and null.
        foreach (var other in new object[] { chair, "someone" })
        {
            Assert.False(Get<Func<object, string, string, object, bool>>("TryEnter")(other, "Panicked", "a test", null));
            Assert.False(Get<Func<object, string, bool>>("Exit")(other, "a test"));
            Assert.Null(Get<Func<object, string>>("StateOf")(other));
            Assert.False(Get<Func<object, bool>>("IsCapturable")(other));
            Assert.Equal(0.0, Get<Func<object, double, string, double>>("AddStrain")(other, 0.5, null));
            Assert.Equal(0.0, Get<Func<object, double, string, double>>("EaseStrain")(other, 0.5, null));
            Assert.Equal(0.0, Get<Func<object, double>>("BreakMeter")(other));
            Assert.Equal(new object[] { "None", 0.0, 0.35, null }, Get<Func<object, object[]>>("BreakRisk")(other));
            Assert.Equal(0.35, Get<Func<object, double>>("Threshold")(other));
            Assert.Null(Get<Func<object, string>>("FreeTimeBreak")(other));
            Assert.Null(Get<Func<object, string>>("ActiveBreak")(other));
            Assert.Null(Get<Func<object, string>>("Inspiration")(other));
            Assert.False(Get<Func<object, string, bool>>("EndFreeTimeBreak")(other, "a test"));
        }
        // Through the surface, TryEnter with "combat core" as its fourth argument puts Rex into
        // Surrendered and makes him capturable. Exit clears both.
        Assert.True(Get<Func<object, string, string, object, bool>>("TryEnter")(rex, "Surrendered", "a test", "combat core"));
        Assert.Equal("Surrendered", Get<Func<object, string>>("StateOf")(rex));
        Assert.True(Get<Func<object, bool>>("IsCapturable")(rex));
        Assert.True(Get<Func<object, string, bool>>("Exit")(rex, "a test"));
        Assert.Null(Get<Func<object, string>>("StateOf")(rex));
        rex.Despawn();
        // A strain of 0.6 from a null source is enough for a Minor risk after the next tick, while
        // BreakMeter reports the raw 0.6.
        Get<Func<object, double, string, double>>("AddStrain")(ash, 0.6, null);
        Game.Run(125);
        Assert.Equal("Minor", Get<Func<object, object[]>>("BreakRisk")(ash)[0]);
        Assert.Equal(0.6, Get<Func<object, double>>("BreakMeter")(ash));
        // Easing by 1.0 takes the strain to its floor of zero, so after another tick the risk is
        // None.
        Get<Func<object, double, string, double>>("EaseStrain")(ash, 1.0, "a test");
        Game.Run(60);
        Assert.Equal("None", Get<Func<object, object[]>>("BreakRisk")(ash)[0]);

        // The combat core's near-source replaces the radius scan: lending nobody, the panic spreads to nobody.
        var near = Enumerable.Range(0, 20).Select(i => Game.Colonist("N" + i, 16 + i % 9, 16 + i / 9)).ToList();
        int asked = 0;
        // SetNearSource swaps in a neighbour lookup that takes the pawn and a radius. The empty
        // answer here means no candidates, even with twenty colonists standing close.
        var setNear = Get<Action<Func<object, float, IEnumerable<object>>>>("SetNearSource");
        setNear((p, r) => { asked++; return Array.Empty<object>(); });
        // The finally passes null, which returns to the radius scan. This runs even when an assert
        // inside throws, so the empty source never reaches other tests.
        try
        {
            Game.Dev("Selected pawn: Panicked", ash);
            DevMenu.Run("Report states on this map");
        }
        finally { setNear(null); }
        // The source is called once for the one panic, so the report does not look up neighbours
        // through it.
        Assert.Equal(1, asked);
        Assert.All(near, n => Assert.Null(Mind.StateOf(n)));
        // The report's near-source line is read from the log file itself.
        Assert.Contains("near-source: the combat core.", File.ReadAllText(Game.LogPath));
    }

    [Fact]
    public void AColonistHeldUnderTheThresholdBreaksWithinHoursAndRecovers()
    {
        Game.NewWorld();
        var low = Enumerable.Range(0, 8).Select(i => Game.Colonist("C" + i, 10 + 2 * i, 10, mood: 0.1f)).ToList();
        // Tom is a trader in a caravan group, so he is a visitor on the map.
        var tom = Game.Spawn("Tom", Game.Traders, 30, 30);
        tom.Group = "caravan";
        int mark = Game.Mark;
        // The break tick first sees them at 61 s and runs their needs at 121 s.
        Game.Run(120);
        // Tom's food is dropped to 0.1 just before the 121 s needs step. One more second lets that
        // step run, and he eats from his own provisions back above 0.6.
        tom.Needs.SetNormalizedValue(NeedDecOf.Food, 0.1f);
        Game.Run(1);
        Assert.Contains("Tom (Traders) ate from their own provisions (", Game.Since(mark));
        Assert.True(tom.Needs.GetNormalizedValue(NeedDecOf.Food) > 0.6f);
        // Runs steps of 60 until the first MentalBreak event, at most 40 * 60 of them. Whoever
        // breaks first is the colonist followed from here on.
        for (int i = 0; i < 40 * 60 && !Game.Events.Any(e => e.Name == "MentalBreak"); i++) Game.Run(60);
        var started = Event("MentalBreak");
        var who = (Human)started["Pawn"];
        Assert.Equal("Major", started["Tier"]);
        // While the break runs, its id is also the pawn's mental state, and a notice beginning
        // with the pawn's name and " is " announces it.
        Assert.Equal(started["Break"], Mind.StateOf(who));
        Assert.Contains(Game.Notices(), n => n.StartsWith(who.Name + " is "));

        bool Ended() => Game.Events.Any(e => e.Name == "MentalBreakEnded" && e.Data["Pawn"] == who);
        // The same bounded loop waits for that pawn's MentalBreakEnded, at most 30 * 60 steps.
        for (int i = 0; i < 30 * 60 && !Ended(); i++) Game.Run(60);
        var ended = Game.Events.First(e => e.Name == "MentalBreakEnded" && e.Data["Pawn"] == who).Data;
        Assert.Equal(started["Break"], ended["Break"]);
        // The end reason must be one that relieves, which is what leaves ReliefMood. Afterwards
        // MindBreaks no longer reports a running break.
        Assert.True(BreakEnd.Relieves((string)ended["Reason"]));
        Assert.True(HasMood(who, MindBreaks.ReliefMood));
        Assert.Null(MindBreaks.ActiveBreak(who));
    }

    [Fact]
    public void AMoodStateEnteredFromOutsideIsAdoptedByTheBreakEngine()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        // 70 passes the 61 s at which the break tick first sees Ash, so the state entered next
        // arrives after that point.
        Game.Run(70);
        int mark = Game.Mark;
        // The source "another mod" marks the state as entered outside the break engine. The next
        // tick takes it up as a break and logs that.
        Mind.TryEnter(ash, "Breakdown", "another mod");
        Game.Run(60);
        Assert.Equal("Breakdown", MindBreaks.ActiveBreak(ash));
        Assert.Contains("Ash: Breakdown taken up (entered from outside the break engine)", Game.Since(mark));
    }

    [Fact]
    public void ALashingOutThatDownsItsTargetBetweenTwoTicksGetsItOutOfTheirSystem()
    {
        Game.NewWorld();
        // Mood 0.05 keeps Ash deep under any break line.
        var ash = Game.Colonist("Ash", mood: 0.05f);
        var bea = Game.Colonist("Bea", 24, 20);
        Game.Colonist("Cal", 5, 5);
        // Another mod's social surface: Ash rates Bea at -40.
        Shared.Publish("renrimex.social", "ties", 2, () => new Dictionary<string, object>
        {
            ["Top"] = new Func<object, int, List<KeyValuePair<object, int>>>((p, n) => p == ash ? new() { new(bea, -40) } : new()),
            ["Label"] = new Func<object, object, string>((a, b) => "Rival"),
        });
        Game.Run(70);
        // The finally republishes a factory that returns null, so later tests see no ties even if
        // this one fails.
        try
        {
            // Only LashingOut is ready, so the jump can only start that break. Up to 60 more steps
            // of 60 follow while waiting for it to end.
            OnlyReady("LashingOut", () => Game.Jump(2400));
            for (int i = 0; i < 60 && !Game.Events.Any(e => e.Name == "MentalBreakEnded"); i++) Game.Run(60);
        }
        finally { Shared.Publish("renrimex.social", "ties", 2, () => null); }
        Assert.True(bea.Health.IsDowned);
        // Downing the target ends the break with "got it out of their system", which still leaves
        // the relief mood.
        Assert.Equal("got it out of their system", Event("MentalBreakEnded")["Reason"]);
        Assert.True(HasMood(ash, MindBreaks.ReliefMood));
    }

    // A break of one id only: the chooser picks among the ready breaks.
    private static void OnlyReady(string id, Action run)
    {
        // A copy is taken before clearing. The finally puts the full set back even when run
        // throws, since MindBreaks.Ready is static and reaches every test.
        var ready = MindBreaks.Ready.ToList();
        MindBreaks.Ready.Clear();
        MindBreaks.Ready.Add(id);
        try { run(); }
        finally { MindBreaks.Ready.Clear(); MindBreaks.Ready.UnionWith(ready); }
    }

    [Fact]
    public void FreeTimeBreaksReplaceTheIdleTaskAndComfortEndsOnlySome()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash", mood: 0.3f);
        var bea = Game.Colonist("Bea", 25, 20);
        var cal = Game.Colonist("Cal", 15, 20);
        Game.Run(70);
        // Sulking comes as a free-time break: FreeTimeBreak reports it while StateOf stays null,
        // and the idle task is given a range of 6.
        OnlyReady("Sulking", () => Game.Jump(2400));
        Assert.Equal("Sulking", MindBreaks.FreeTimeBreak(ash));
        Assert.Null(Mind.StateOf(ash));
        Assert.Equal(6, Assert.IsType<TaskIdle>(ash.ActiveTask).Range);
        var end = (Func<object, string, bool>)Surface(2)["EndFreeTimeBreak"];
        // Ending a sulk from the surface with a reason returns true and clears the free-time
        // break.
        Assert.True(end(ash, "a friend's talk"));
        Assert.Null(MindBreaks.FreeTimeBreak(ash));

        // The moods swap so that Bea is the one under the threshold for the second break, and Ash
        // is above it.
        bea.Mood.BaseMood = 0.3f;
        ash.Mood.BaseMood = 0.6f;
        int mark = Game.Mark;
        OnlyReady("ComfortEating", () => Game.Jump(2400));
        Assert.Equal("ComfortEating", MindBreaks.FreeTimeBreak(bea));
        Assert.Contains("Bea eats for comfort (food ", Game.Since(mark));
        // Not hungry, she is refused a meal by the game alone; the patch hands her the snack once it is due.
        World.Active.Time.CurrentTime += TimeSpan.FromHours(MindBreaks.SnackEveryHours);
        // With the clock moved on by SnackEveryHours, the eat decision now gives Bea a TaskEat.
        Assert.True(new DecisionNode_Eat().TryGetTaskFor(bea, out var snack));
        Assert.IsType<TaskEat>(snack);
        // Comfort eating is not ended by a friend's talk: the call returns false and the break
        // stays.
        Assert.False(end(bea, "a friend's talk"));
        Assert.Equal("ComfortEating", MindBreaks.FreeTimeBreak(bea));
    }

    /// <summary>
    /// Sets up a running Tantrum: Run(70) lets the break tick see Ash first, and Run(60) after the
    /// dev command lets it adopt the state. The seat is the only thing placed for smashing, and Bea
    /// is put well away at (5, 30).
    /// </summary>
    private static (Human Ash, StaticEntity Chair) Tantrum()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        var chair = Game.Thing("chair", 22, 20, seat: true);
        Game.Colonist("Bea", 5, 30);
        Game.Run(70);
        Game.Dev("Selected pawn: Tantrum", ash);
        Game.Run(60);
        Assert.Equal("Tantrum", MindBreaks.ActiveBreak(ash));
        return (ash, chair);
    }

    [Fact]
    public void ATantrumSmashesAChairAtHomeWithBlowsEightTimesOver()
    {
        // The mark is taken before Tantrum() so the log read at the end includes everything the
        // break wrote.
        int mark = Game.Mark;
        var (ash, chair) = Tantrum();
        float firstBlow = 0;
        // Single steps, at most 600, so the first blow is seen on its own.
        for (int i = 0; i < 600 && !chair.IsDestroyed; i++)
        {
            Game.Run(1);
            // Measured as the drop from 100 hit points, so the chair is expected to start at 100;
            // the first blow must take 5 * MindBreaks.SmashForce.
            if (firstBlow == 0 && chair.Health.HitPoints < 100) firstBlow = 100 - chair.Health.HitPoints;
        }
        Assert.True(chair.IsDestroyed);
        Assert.Equal(5 * MindBreaks.SmashForce, firstBlow);
        // One more tick lets the break log the smashed chair.
        Game.Run(60);
        Assert.Contains("Ash smashed the chair to pieces", Game.Since(mark));
    }

    /// <summary>
    /// On a 400 map Ash starts at the centre with a long walk out, and on a 40 map at x 39 he
    /// starts on the border.
    /// </summary>
    [Theory]
    [InlineData(400, 200)]
    [InlineData(40, 39)]   // already on the border
    public void AColonistWhoGivesUpWalksOffAndHasLeftForGood(int size, int x)
    {
        Game.NewWorld(size);
        var ash = Game.Colonist("Ash", x, size / 2);
        Game.Run(70);
        Game.Dev("Selected pawn: GivesUp", ash);
        // Single steps, at most 600, until Ash is no longer spawned.
        for (int i = 0; i < 600 && ash.IsSpawned; i++) Game.Run(1);
        Assert.False(ash.IsSpawned);
        Assert.Contains("Ash has left for good.", Game.Notices());
        var ended = Event("MentalBreakEnded");
        // The break ends with the reason "left", and the notice says Ash has gone for good.
        Assert.Equal(("GivesUp", "left"), ((string)ended["Break"], (string)ended["Reason"]));
    }

    [Fact]
    public void ASaveStopsATantrumsFightGivesAFreshTaskAndTheBreakTickWaits()
    {
        var (ash, _) = Tantrum();
        // Bea was placed by Tantrum() and is found on the home map by name.
        var bea = World.Active.HomeMap.GetSpawnedEntities<Human>().Single(h => h.Name == "Bea");
        var fight = Assert.IsType<TaskMeleeAttack>(ash.ActiveTask);
        // Bea enters Breakdown from outside just before the save, so an adoption could fall inside
        // the save.
        Mind.TryEnter(bea, "Breakdown", "another mod");
        // The game ticks on while the file is written: the break tick leaves the state unadopted.
        string during = "";
        // The handler runs inside Save: it advances 60 and records Bea's break, which must still
        // be null because the break tick does not adopt during the save.
        Action writing = () => { Game.Run(60); during = MindBreaks.ActiveBreak(bea); };
        SaveMenu.SaveBeginning += writing;
        // The handler is removed in the finally, so later saves do not run the world.
        try { SaveMenu.Save(); }
        finally { SaveMenu.SaveBeginning -= writing; }
        Assert.Null(during);
        // The save replaces Ash's melee task with a fresh idle task.
        Assert.NotSame(fight, ash.ActiveTask);
        Assert.IsType<TaskIdle>(ash.ActiveTask);
        // Once the save is over, the next tick adopts Bea's Breakdown.
        Game.Run(60);
        Assert.Equal("Breakdown", MindBreaks.ActiveBreak(bea));
    }

    [Fact]
    public void NamePlatesTintForBreaksAndInspiration()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash", mood: 0.3f);
        var bea = Game.Colonist("Bea", 25, 20);
        var cal = Game.Colonist("Cal", 15, 20, mood: 1f);
        var dan = Game.Colonist("Dan", 20, 25);
        Game.Run(70);
        // During the jump Ash, at 0.3, gets Sulking as the only ready break, and Cal, at mood 1,
        // an inspiration.
        OnlyReady("Sulking", () => Game.Jump(2400));
        Game.Dev("Selected pawn: Tantrum", bea);
        Game.Run(60);
        // Builds a fresh NamePlate and runs one _Process step so the patched tint is applied
        // before Modulate is read.
        Color Plate(Human h)
        {
            var plate = new NamePlate(h);
            plate._Process(0);
            return plate.Modulate;
        }
        Assert.Equal(NamePlatePatch.Minor, Plate(ash));
        Assert.Equal(NamePlatePatch.Severe, Plate(bea));
        Assert.Equal(NamePlatePatch.Inspired, Plate(cal));
        // Dan has no break and no inspiration, so his plate keeps plain white.
        Assert.Equal(new Color(1f, 1f, 1f, 1f), Plate(dan));
    }

    [Fact]
    public void AHighMoodBringsAnInspirationThatMultipliesStats()
    {
        Game.NewWorld();
        var cal = Game.Colonist("Cal", mood: 1f);
        // 70 passes the break tick's first sight of Cal before the jump.
        Game.Run(70);
        int mark = Game.Mark;
        Game.Jump(2400);
        var inspiration = MindInspiration.Of(cal);
        Assert.NotNull(inspiration);
        // The inspiration's mood is found by the name DecPrefix plus its id; Single fails on none
        // or on two.
        var mood = cal.Mood.TimedEffects.Single(kv => kv.Key.DecName == MindInspiration.DecPrefix + inspiration.Id);
        Assert.InRange(mood.Value, 47.9f, 48f);
        Assert.Contains($"Cal is inspired: {inspiration.Label}.", Game.Notices());
        Assert.Equal(inspiration.Id, Event("Inspired")["Inspiration"]);
        // The inspired stat reads as its base value times the factor, to three places. Its readout
        // carries a line with the label and the factor formatted by FormatAsModifier.
        var (stat, factor) = inspiration.Stats.First();
        var dec = StatDecOf.All.Single(s => s.DecName == stat);
        Assert.Equal((float)(dec.BaseValue * factor), cal.Stats.GetValue(dec), 3);
        Assert.Contains($"Inspired ({inspiration.Label}): {((float)factor).FormatAsModifier()}", cal.Stats.GetReadout(dec));

        // Removing the mood ends the inspiration at the next tick, and the stat drops back to its
        // base.
        cal.Mood.TimedEffects.Remove(mood.Key);
        Game.Run(60);
        Assert.Contains("Cal: inspiration over", Game.Since(mark));
        Assert.Equal(dec.BaseValue, cal.Stats.GetValue(dec), 3);
    }

    [Fact]
    public void BreakRiskAlertsShowAndAClickSelectsTheNextOneAtRisk()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash", mood: 0.3f);
        var bea = Game.Colonist("Bea", 25, 20, mood: 0.3f);
        var cal = Game.Colonist("Cal", 15, 20, mood: 0.1f);
        // 125 passes the needs tick at 121, so every risk is known.
        Game.Run(125);
        var alerts = Dec.Database<AlertWorker>.List.OfType<BreakRiskAlertWorker>().ToList();
        // Two alert workers exist, one minor and one severe. Ash and Bea at 0.3 are Minor, since
        // TierOf(0.3, 0.35) is Minor; Cal at 0.1 shows in the severe alert.
        var minor = alerts.Single(a => !a.Severe);
        Assert.True(minor.ShouldDisplay());
        Assert.True(alerts.Single(a => a.Severe).ShouldDisplay());
        // Each click selects the next pawn at minor risk and moves the camera to it: Ash, then
        // Bea, then back to Ash. Cal is never in this cycle.
        minor.OnClick();
        Assert.Equal(new Entity[] { ash }, Selection.Entities);
        Assert.Equal(ash.PositionWorld, CameraManager.Position);
        minor.OnClick();
        Assert.Equal(new Entity[] { bea }, Selection.Entities);
        minor.OnClick();
        Assert.Equal(new Entity[] { ash }, Selection.Entities);

        // Once all moods are above the threshold, neither alert shows after the next tick.
        foreach (var h in new[] { ash, bea, cal }) h.Mood.BaseMood = 0.7f;
        Game.Run(60);
        Assert.DoesNotContain(alerts, a => a.ShouldDisplay());
    }

    [Fact]
    public void NoticesAreLabelsAtTheTopOfTheGameUI()
    {
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        var bea = Game.Colonist("Bea", 25, 20);
        Game.Run(70);
        // The dev entry is given two pawns, so two notices are shown.
        Game.Dev("Selected pawn: Breakdown", ash, bea);
        Game.Run(60);
        // The last two Label children of GameUI, taken in the order they were added.
        var labels = GameUI.Instance.GetChildren().OfType<Label>().TakeLast(2).ToList();
        Assert.Equal(new[] { "Ash is having a breakdown.", "Bea is having a breakdown." }, labels.Select(l => l.Text));
        Assert.All(labels, l => Assert.Equal("MindNotice", l.Name));
        // Each notice line sits 30 below the one before.
        Assert.Equal(30f, labels[1].Position.Y - labels[0].Position.Y);
        // Ash's line fades first; the next line goes below Bea's, not over it.
        labels[0].QueueFree();
        Notice.Show("Cal is inspired.");
        // The new notice goes 30 below Bea's line, not into the place Ash's line left.
        Assert.Equal(30f, GameUI.Instance.GetChildren().OfType<Label>().Last().Position.Y - labels[1].Position.Y);
    }

    [Fact]
    public void DependenceFollowsAnotherModsDoses()
    {
        // The NowHours function closes over this local, so changing nowHours moves the other mod's
        // clock.
        double nowHours = 70;
        var doses = new Dictionary<object, double[]>();
        // Published before the world starts. DosesOf returns dose hours only for "rootfire" and an
        // empty array for any other kind or pawn.
        Shared.Publish("renrimex.farming", "doses", 1, () => new Dictionary<string, object>
        {
            ["DosesOf"] = new Func<object, string, double[]>((p, kind) => kind == "rootfire" && doses.TryGetValue(p, out var d) ? d : Array.Empty<double>()),
            ["NowHours"] = new Func<double>(() => nowHours),
        });
        Game.NewWorld();
        var ash = Game.Colonist("Ash");
        // With doses at hours 0, 10 and 20, Dependence.PhaseAt gives rootfire Withdrawal at hour
        // 70.
        doses[ash] = new double[] { 0, 10, 20 };
        int mark = Game.Mark;
        Game.Run(70);
        Assert.True(HasMood(ash, "AshMind_Withdrawal_Rootfire"));
        // Withdrawal lowers global work speed to 0.9.
        Assert.Equal(0.9f, ash.Stats.GetValue(StatDecOf.GlobalWorkSpeed), 3);
        nowHours = 71;
        Game.Run(60);
        Assert.True(Shared.TryRead("renrimex.mind", "dependence", 1, out Dictionary<string, object> surface));
        Assert.True(((Func<object, string, bool>)surface["Withdrawing"])(ash, "rootfire"));
        // All three doses still count as steps.
        Assert.Equal(3, ((Func<object, string, int>)surface["StepsOf"])(ash, "rootfire"));
        DevMenu.Run("Report break risk");
        // Ash is off the map while the withdrawal ends.
        ash.Despawn();
        Game.Run(60);
        // Hour 170 is past 164, where PhaseAt first gives None for these doses; the ending is
        // picked up after Ash is spawned again.
        nowHours = 170;
        World.Active.HomeMap.Spawn(ash, new Vector3I(20, 0, 20));
        Game.Run(60);
        Assert.False(HasMood(ash, "AshMind_Withdrawal_Rootfire"));
        // With the withdrawal over, the mood is gone and work speed is back to 1.
        Assert.Equal(1f, ash.Stats.GetValue(StatDecOf.GlobalWorkSpeed), 3);
        var log = Game.Since(mark);
        // 94 h is 164 − 70, the hours left before this withdrawal runs out at hour 164.
        Assert.Contains("dependence: Ash is in rootfire withdrawal (94 h unless they take it again)", log);
        Assert.Contains("Ash: strain +0.01 (rootfire withdrawal); strain 0.01", log);
        Assert.Contains("  dependence Ash: rootfire 3 steps (Withdrawal), spirit 0 steps (None), smoke 0 steps (None)", log);
        Assert.Contains("dependence: Ash's rootfire withdrawal is over", log);
    }
}
