using Ascent.Entities;
using RenriMex.NativeKit;

namespace AshMentalStates
{
    /// <summary>A pawn in a break that makes him fight may attack even where the game says he
    /// cannot.</summary>
    [GamePatch(typeof(PostureController), "CanAttack", GamePatchKind.Getter)]
    internal static class BreakFistsPatch
    {
        private static void Postfix(Agent ___owner, ref bool __result)
        {
            try
            {
                // Only turns a refusal into a yes; it never takes the ability to attack away.
                if (!__result && ___owner is Human h && MindBreaks.FightsInBreak(h)) __result = true;
            }
            catch { }
        }
    }
}
