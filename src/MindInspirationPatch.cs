/*
 * Two postfixes on the game's stat code, for player-faction humans only. The first scales every
 * computed stat by the product of the inspiration multiplier and the Dependence multiplier. The
 * second adds a readout line for the inspiration factor alone. Both find the inspiration through
 * MindInspiration.Of and swallow any exception, so the game's own value or readout stands.
 */
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using RenriMex.NativeKit;
using System.Text;

namespace AshMentalStates
{
    /// <summary>An inspired player pawn's stats are multiplied as his inspiration says.</summary>
    [GamePatch(typeof(StatDec), "CalculateValueFor")]
    internal static class InspiredStatPatch
    {
        private static void Postfix(StatDec __instance, Entity entity, ref float __result)
        {
            try
            {
                if (entity is not Human h || h.Faction != FactionDecOf.Player) return;
                // The two factors multiply, e.g. 1.2 and 0.9 give 1.08.
                var mult = Inspirations.Multiplier(MindInspiration.Of(h), __instance.DecName) * Dependence.Multiplier(h, __instance.DecName);
                // A factor of exactly 1 leaves the game's value untouched; the product is worked
                // in double and cast back to float.
                if (mult != 1d) __result = (float)(__result * mult);
            }
            catch { }
        }
    }

    /// <summary>Adds a line to a stat's readout saying how the inspiration changes it.</summary>
    [GamePatch(typeof(StatWorker), "GetReadoutFor", typeof(Entity), typeof(StringBuilder))]
    internal static class InspiredReadoutPatch
    {
        private static void Postfix(StatWorker __instance, Entity entity, StringBuilder stringBuilder)
        {
            try
            {
                if (entity is not Human h || h.Faction != FactionDecOf.Player || __instance.Dec == null) return;
                var def = MindInspiration.Of(h);
                // Only the inspiration factor is used here, so a Dependence change shows in the
                // stat's value but gets no readout line.
                var mult = Inspirations.Multiplier(def, __instance.Dec.DecName);
                var pct = ((float)mult).FormatAsModifier();
                if (mult != 1d) stringBuilder.AppendLine($"Inspired ({def!.Label}): {pct}");
            }
            catch { }
        }
    }
}
