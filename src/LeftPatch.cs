using Ascent.Entities;
using RenriMex.NativeKit;

namespace AshMentalStates
{
    /// <summary>A pawn who despawns is reported as gone, so his break is no longer tracked.</summary>
    [GamePatch(typeof(Entity), "Despawn")]
    internal static class LeftPatch
    {
        private static void Postfix(Entity __instance)
        {
            // Any despawn of a pawn counts, not only death.
            try { if (__instance is Human h) MindBreaks.Gone(h); }
            catch { }
        }
    }
}
