using System;
using Ascent.AI;
using Ascent.Entities;
using RenriMex.NativeKit;

namespace AshMentalStates
{
    /// <summary>A broken mind sometimes wants to be left alone. When the game has found an idle-time
    /// task for a pawn in a free-time break, the break's own task replaces it.</summary>
    [GamePatch(typeof(DecisionNode_Idle), "TryGetTaskFor")]
    internal static class FreeTimeBreakPatch
    {
        /// <summary>
        /// Runs after the game's idle choice; the break only swaps a task the game already found,
        /// so a pawn with no idle task is left alone.
        /// </summary>
        private static void Postfix(Agent agent, ref Task task, ref bool __result)
        {
            try
            {
                if (!__result || !(agent is Human h)) return;
                var becomes = MindBreaks.FreeTimeBreak(h);
                if (becomes == null) return;
                // A quarrelling pawn who is already talking to someone keeps the talk.
                if (becomes == "PickingFights" && task is TaskTalk) return;
                // A null task from the break keeps the game's own choice.
                var chosen = MindBreaks.FreeTimeTask(h, becomes);
                if (chosen != null) task = chosen;
            }
            catch (Exception ex) { MentalStatesMod.Log("free-time break: " + ex.Message); }
        }
    }
}
