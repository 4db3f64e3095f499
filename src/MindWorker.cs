using System;
using Ascent.Entities;
using Ascent.AI;
using Ascent.Engine;
using RenriMex.NativeKit;

namespace AshMentalStates;

/// <summary>Base for the break workers: hands the game the break's task, holds the pawn still while a save
/// is written, and ends the state when the worker itself fails.</summary>
public abstract class MindWorker : Ascent.AI.MentalStateWorker
{
    protected abstract string State { get; }

    /// <summary>The real task for this break, or none once it stands down on its own.</summary>
    protected abstract bool Ask(Agent agent, out Task task);

    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        // If the mod didn't start, the state is ended outright and no task is given.
        if (!MentalStatesMod.Started) { try { agent.Mental.EndMentalState(); } catch { } task = null; return false; }
        // While a save is being written or the pawn is stopping, the pawn idles in place and Ask
        // is not called.
        if (SaveGuard.Saving || SaveGuard.Stopping) { task = StayPut(agent); return true; }
        // WorkerRule decides what comes of Ask's answer, and is given the end-of-state action to
        // use.
        try { return WorkerRule.Resolve(() => (Ask(agent, out var t), t), () => Mind.EndFromWorker(agent, State), out task); }
        catch (Exception ex)
        {
            MentalStatesMod.Log($"{State} worker failed for {Mind.Name(agent)} (state ended): {ex.Message}");
            // A failure while ending the state is swallowed so the worker still returns no task.
            try { Mind.EndFromWorker(agent, State); } catch { }
            task = null; return false;
        }
    }

    protected static Task StayPut(Agent agent)
        => new TaskIdle(agent, agent.PositionWorld.ToMapSpace(), 0);
}

public partial class PanickedWorker : MindWorker
{
    protected override string State => "Panicked";

    protected override bool Ask(Agent agent, out Task task)
    {
        // Flees the nearest hostile within 25 to a spot about 12 further from it, kept on the map.
        // With none near he stays put, and Recovery ends the state after six quiet minutes.
        var hostile = Mind.HostileNear(agent, Tuning.DangerRadius);
        if (hostile is null) { task = StayPut(agent); return true; }
        var away = agent.PositionWorld - hostile.PositionWorld;
        away.Y = 0;
        away = away.LengthSquared() < 0.01f ? new Godot.Vector3(1f, 0f, 0f) : away.Normalized();
        task = new TaskIdle(agent, agent.Map.PositionClampToBounds((agent.PositionWorld + away * 12f).ToMapSpace()), 0);
        return true;
    }
}

public class CoweringWorker : MindWorker
{
    protected override string State => "Cowering";

    protected override bool Ask(Agent agent, out Task task)
    {
        // A cowering pawn holds still only while a hostile is within 25 units, and stands down
        // when none is.
        task = Mind.HostileNear(agent, Tuning.DangerRadius) is null ? null : StayPut(agent);
        return task is not null;
    }
}

public class SurrenderedWorker : MindWorker
{
    protected override string State => "Surrendered";

    protected override bool Ask(Agent agent, out Task task)
    {
        // A surrendered pawn always stays put. The state never ends through Ask.
        task = StayPut(agent);
        return true;
    }
}

public partial class LastStandWorker : MindWorker
{
    protected override string State => "LastStand";

    protected override bool Ask(Agent agent, out Task task)
    {
        // Fights the nearest hostile within 25; with none near he holds his ground.
        var hostile = Mind.HostileNear(agent, Tuning.DangerRadius);
        task = hostile is null ? StayPut(agent) : new TaskFight(agent, hostile);
        return true;
    }
}

public partial class BerserkWorker : MindWorker
{
    protected override string State => "Berserk";

    protected override bool Ask(Agent agent, out Task task)
    {
        // Attacks the nearest other human; with nobody left he stands down.
        var victim = Mind.NearestOtherHuman(agent);
        task = victim is null ? null : new TaskFight(agent, victim);
        return task is not null;
    }
}
