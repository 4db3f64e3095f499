using System;
using Ascent.AI;
using Ascent.Entities;
using RenriMex.NativeKit;

namespace AshMentalStates
{
    /// <summary>A comfort eater who got no eating task from the game is handed a snack, if there is
    /// one to be had.</summary>
    [GamePatch(typeof(DecisionNode_Eat), "TryGetTaskFor")]
    internal static class ComfortEatingPatch
    {
        private static void Postfix(Agent agent, ref Task task, ref bool __result)
        {
            try
            {
                // Only steps in when the game found no eating task, so a normal meal is never
                // replaced.
                if (__result || agent is not Human h) return;
                if (MindBreaks.FreeTimeBreak(h) != "ComfortEating") return;
                // Not a binge: with no snack to be had the game's refusal stands.
                var eat = MindBreaks.Snack(h, binge: false);
                if (eat != null) { task = eat; __result = true; }
            }
            catch (Exception ex) { MentalStatesMod.Log("comfort eating: " + ex.Message); }
        }
    }
}
