using Ascent.Entities;
using RenriMex.NativeKit;
using HarmonyLib;

namespace AshMentalStates;

[GamePatch(typeof(AttackController), "TryFindTarget")]
internal static class HoldFirePatch
{
    /// A pawn deciding to shoot runs this first: a broken one is told there is nothing to shoot at.
    private static bool Prefix(Agent ___owner, ref Entity target, ref bool __result)
    {
        try
        {
            // A null owner or any exception lets the game's own targeting run.
            if (___owner is null || !Mind.HoldsFire(___owner)) return true;
            target = null;
            __result = false;
            return false;
        }
        catch { return true; }
    }
}
