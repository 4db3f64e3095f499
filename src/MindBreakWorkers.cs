using System;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;

namespace AshMentalStates
{
    public class SulkingWorker : MindWorker
    {
        protected override string State => "Sulking";
        /// <summary>
        /// Always answers, so the sulk never falls back to the game's own choice.
        /// </summary>
        protected override bool Ask(Agent agent, out Task? task) { task = MindBreaks.AwayFromOthers(agent, 6); return true; }
    }
    public class TantrumWorker : MindWorker
    {
        protected override string State => "Tantrum";
        protected override bool Ask(Agent agent, out Task? task)
        {
            // Needs come first; only when none is pressing does he go looking for something to
            // smash.
            if (MindBreaks.LooksAfterThemselves(agent, out task)) return true;
            var thing = MindBreaks.SmashTarget(agent);
            if (thing != null) { task = new TaskMeleeAttack(agent, thing); return true; }
            // Nothing left to break: he hangs about near the closest of his own people.
            var near = agent.Map?.GetSpawnedEntities<Human>()
                .Where(h => h != agent && h.Faction == agent.Faction && !h.IsDeadOrDowned)
                .OrderBy(h => h.PositionWorld.DistanceSquaredTo(agent.PositionWorld))
                .FirstOrDefault();
            // With no one of his faction standing, he stays where he is.
            task = near != null ? new TaskIdle(agent, near, 3) : StayPut(agent);
            return true;
        }
    }
    public class BreakdownWorker : MindWorker
    {
        protected override string State => "Breakdown";
        protected override bool Ask(Agent agent, out Task? task)
        {
            // Once his needs are seen to, he stands where he is.
            if (!MindBreaks.LooksAfterThemselves(agent, out task)) task = StayPut(agent);
            return true;
        }
    }
    public class WanderingDazeWorker : MindWorker
    {
        protected override string State => "WanderingDaze";
        protected override bool Ask(Agent agent, out Task? task)
        {
            if (MindBreaks.LooksAfterThemselves(agent, out task)) return true;
            // Idles towards a far spot rather than his own cell.
            task = new TaskIdle(agent, MindBreaks.FarSpot(agent), 4);
            return true;
        }
    }
    public class CatatonicWorker : MindWorker
    {
        protected override string State => "Catatonic";
        // His needs are still seen to; otherwise he lies incapacitated.
        protected override bool Ask(Agent agent, out Task? task) { if (!MindBreaks.LooksAfterThemselves(agent, out task)) task = new TaskIncapacitated(agent); return true; }
    }

    /// <summary>He eats whatever is within reach, full or not. If there is food but it is out of
    /// reach, the game is left to choose; with nothing at all, he idles where he is.</summary>
    public class BingeWorker : MindWorker
    {
        protected override string State => "Binge";
        protected override bool Ask(Agent agent, out Task? task)
        {
            // Needs come first, as in the other breaks.
            if (MindBreaks.LooksAfterThemselves(agent, out task)) return true;
            // Only humans can be fed a snack; anyone else is left to the game.
            if (agent is not Human h) return false;
            task = MindBreaks.Snack(h, binge: true, out var tooFar);
            // Food exists but is too far: leave the choice to the game.
            if (task == null && tooFar) return false;
            // No food anywhere: he idles on his own cell.
            task ??= new TaskIdle(agent, agent.PositionWorld.ToMapSpace(), 3);
            return true;
        }
    }
    public class LashingOutWorker : MindWorker
    {
        protected override string State => "LashingOut";
        // Goes for his target until they have fought; after that he stands where he is.
        protected override bool Ask(Agent agent, out Task? task)
        {
            var at = MindBreaks.TargetOf(agent);
            // With no target the game chooses for him.
            if (at == null) { task = null; return false; }
            // Once they have fought he stays put instead of attacking again.
            task = MindBreaks.HasFought(agent) ? StayPut(agent) : new TaskMeleeAttack(agent, at);
            return true;
        }
    }
    public class FixationWorker : MindWorker
    {
        /// <summary>
        /// Goes for the one he is fixed on; with no target in reach he stands down.
        /// </summary>
        protected override string State => "Fixation";
        protected override bool Ask(Agent agent, out Task? task)
        {
            var at = MindBreaks.TargetOf(agent);
            task = at == null ? null : new TaskMeleeAttack(agent, at);
            return task != null;
        }
    }

    /// <summary>A HUD alert for player pawns who are not in a break but are at risk of one: minor
    /// risk, or severe and worse when <see cref="Severe"/> is set. OnClick selects them in turn and
    /// moves the camera to them.</summary>
    public class BreakRiskAlertWorker : AlertWorker
    {
        public bool Severe;
        private System.Collections.Generic.IEnumerable<Human> AtRisk()
        {
            if (Ascent.Worlds.World.Active?.ActiveMap is not Map map) return System.Linq.Enumerable.Empty<Human>();
            // Pawns already in a break or a mental state are left out. Severe mode takes every
            // tier from Major up; the other mode takes only Minor.
            return map.GetSpawnedEntities<Human>().Where(h => h.Faction == Ascent.Worlds.FactionDecOf.Player && !h.IsDeadOrDowned && MindBreaks.ActiveBreak(h) == null && Mind.StateOf(h) == null && (Severe ? MindBreaks.Risk(h).Tier >= Tier.Major : MindBreaks.Risk(h).Tier == Tier.Minor));
        }
        public override bool ShouldDisplay()
        {
            // Nothing is shown before the mod has started; an error hides the alert.
            if (!MentalStatesMod.Started) return false;
            try { return AtRisk().Any(); } catch { return false; }
        }
        public override void OnClick()
        {
            try
            {
                var home = AtRisk().ToArray();
                if (home.Length == 0) return;
                // Repeat clicks walk the people at risk in turn.
                var at = System.Array.IndexOf(home, home.LastOrDefault(h => Selection.IsSelected(h)));
                // Wraps round, e.g. with three at risk and the third selected, the first is next.
                Entity who = home[(at + 1) % home.Length];
                Selection.Clear();
                Selection.Select(who);
                CameraManager.OverridePositionAndRotation(who.PositionWorld);
            }
            catch { }
        }
    }
}
