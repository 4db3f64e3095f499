using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;

namespace AshMentalStates
{
    /// <summary>
    /// Walks to the border spot MindBreaks.ExitFor finds and steps off the map there; with no way
    /// out he stands down.
    /// </summary>
    public class GivesUpWorker : MindWorker
    {
        protected override string State => "GivesUp";

        protected override bool Ask(Agent agent, out Task task)
        {
            if (agent is not Human h || MindBreaks.ExitFor(h) is not Godot.Vector3 exit) { task = null; return false; }
            var spot = exit.ToMapSpace();
            // Standing on the spot he leaves once the break engine holds his GivesUp (or never will),
            // so that LeftPatch's report to MindBreaks.Gone closes it.
            if (h.PositionWorld.ToMapSpace() == spot && (MindBreaks.ActiveBreak(h) == "GivesUp" || !MindBreaks.Breaks(h))) { h.Despawn(); task = StayPut(h); return true; }
            task = new TaskIdle(h, spot, 0);
            return true;
        }
    }
}
