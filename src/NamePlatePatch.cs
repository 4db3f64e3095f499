/*
 * Tints a human's name plate by mental state. Install hooks a postfix on NamePlate._Process
 * through LoaderHarmony, and on each call the postfix asks TintFor for a colour and applies it. A
 * Backoff guard skips the work while it is resting and records any exception instead of letting it
 * reach the game.
 */
using System;
using System.Linq;
using System.Reflection;
using RenriMex.NativeKit;
using Ascent.Entities;
using Ascent.UI;
using Godot;
using HarmonyLib;

namespace AshMentalStates;

internal static class NamePlatePatch
{
    internal static readonly Color Minor = new(1f, 0.94f, 0.4f);      // yellow
    internal static readonly Color Severe = new(0.78f, 0.45f, 1f);   // purple
    internal static readonly Color Inspired = new(0.55f, 0.95f, 0.6f); // green

    private static readonly Backoff Guard = new("name tints");

    internal static string Install(Harmony ours)
    {
        // DeclaredOnly limits the lookup to NamePlate's own _Process; if that method is absent,
        // installing fails with an exception.
        var target = typeof(NamePlate).GetMethod("_Process", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMethodException("NamePlate._Process");
        var method = typeof(NamePlatePatch).GetMethod(nameof(Postfix), BindingFlags.Static | BindingFlags.NonPublic);
        return LoaderHarmony.Postfix(target, method, ours, "renrimex.mentalstates.names");
    }

    /// Runs after NamePlate._Process and keeps whatever alpha the base set.
    private static void Postfix(NamePlate __instance, Entity ___target)
    {
        if (Guard.Resting) return;
        try
        {
            if (___target is not Human h || !__instance.Visible) return;
            var tint = TintFor(h);
            if (tint is null) return;
            var c = tint.Value;
            c.A = __instance.Modulate.A;
            __instance.Modulate = c;
        }
        catch (Exception ex) { Guard.Failed(ex); }
    }

    /// What the plate should show: the break colour while a break lasts, the green while inspiration
    /// lasts, otherwise nothing, leaving the game's own.
    internal static Color? TintFor(Human h)
    {
        // Nothing is tinted when MindBreaks.Breaks reports false for this human.
        if (!MindBreaks.Breaks(h)) return null;
        var active = MindBreaks.ActiveBreak(h);
        if (active is not null)
        {
            var d = MindBreaks.Defs.FirstOrDefault(x => x.Id == active);
            // Only a known minor break shows yellow; any other active id, including one missing
            // from Defs, shows purple.
            return d is not null && d.Tier == Tier.Minor ? Minor : Severe;
        }
        return MindInspiration.Of(h) is not null ? Inspired : null;
    }
}
