using Ascent.Engine;
using Ascent.Entities;
using RenriMex.NativeKit;
using Godot;

namespace AshMentalStates
{
    /// <summary>A pawn smashing things may strike a static thing he is standing next to, even where
    /// the game would not let him.</summary>
    [GamePatch(typeof(AttackController), "CanAttackTarget")]
    internal static class SmashReachPatch
    {
        private static void Postfix(Entity target, ref Vector3 aimPoint, Agent ___owner, ref bool __result)
        {
            try
            {
                // Only a static thing the game refused is considered; a target it already allows
                // is not touched.
                if (__result || target is not StaticEntity || __result) return;
                if (___owner is not Human h || !MindBreaks.IsSmashing(h, target)) return;
                // He must stand on one of the eight map cells around the thing.
                if (!MathUtility.IsAdjacent8Way(target.PositionWorld.ToMapSpace(), h.PositionWorld.ToMapSpace())) return;
                // Aim at the thing itself.
                aimPoint = target.PositionWorld;
                __result = true;
            }
            catch { }
        }
    }
}
