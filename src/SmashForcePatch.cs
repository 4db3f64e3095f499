/*
 * Installs a Harmony prefix on SimpleHealthTracker.Damage by reflection through LoaderHarmony. The
 * prefix multiplies incoming damage when its source is a human smashing the tracker's owner.
 */
using System;
using System.Reflection;
using Ascent.Entities;
using HarmonyLib;

namespace AshMentalStates
{
    /// <summary>Hits a smashing pawn lands on the thing he is smashing count eight times over.</summary>
    internal static class SmashForcePatch
    {
        internal static string? Install(Harmony? ours)
        {
            // A missing Damage method throws at install time instead of leaving nothing patched.
            var target = typeof(SimpleHealthTracker).GetMethod("Damage")
                ?? throw new MissingMethodException("SimpleHealthTracker.Damage");
            var method = typeof(SmashForcePatch).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static);
            return LoaderHarmony.Prefix(target, method, ours, "renrimex.mentalstates.smash");
        }

        private static void Prefix(Entity ___Owner, ref DamageData data)
        {
            try
            {
                if (data.Source is not Human h || !MindBreaks.IsSmashing(h, ___Owner)) return;
                // A Harmony prefix runs before the original, and data is passed by ref, so Damage
                // applies the scaled amount.
                data.Amount *= MindBreaks.SmashForce;
            }
            catch { }
        }
    }
}
