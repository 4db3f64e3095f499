/*
 * Lets break logic know about saves. Saving reads SaveMenu's private OperationInProgress flag by
 * reflection, and a hook run as a save starts calls MindBreaks.StopFightsForSave. Install uses the
 * loader's SaveStarting event when it is available, and otherwise a Harmony prefix on
 * SaveMenu.StartSaveToFile.
 */
using System;
using System.Linq;
using System.Reflection;
using Ascent.UI;
using HarmonyLib;

namespace AshMentalStates;

internal static class SaveGuard
{
    private static readonly FieldInfo Busy = typeof(SaveMenu).GetField("OperationInProgress", BindingFlags.NonPublic | BindingFlags.Static);

    /// True while a save is being written.
    internal static bool Saving
    {
        // Reads false when the field was not found or reading it throws.
        get { try { return Busy?.GetValue(null) is true; } catch { return false; } }
    }

    internal static bool Stopping;

    /// The save operation begins, before any save file is written.
    private static void Prefix()
    {
        // A failure is logged and swallowed, so the save itself goes ahead.
        try { MindBreaks.StopFightsForSave(); }
        catch (Exception ex) { MentalStatesMod.Log("break fights could not stop before the save: " + ex.Message); }
    }

    internal static string Install(Harmony ours, global::RenriMex.NativeKit.IModHost2 host)
    {
        var loader = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AshLoader");
        var bus = loader?.GetType("RenriMex.ModLoader.BusEvents");
        if (host is not null && bus?.GetField("SaveStarting") is not null)
        {
            if (Busy is null) MentalStatesMod.Log("SaveMenu.OperationInProgress not found: the break clock and workers can't tell a save is being written.");
            host.Subscribe("SaveStarting", _ => Prefix());
            return "the loader's SaveStarting event";
        }
        var target = typeof(SaveMenu).GetMethod("StartSaveToFile", BindingFlags.NonPublic | BindingFlags.Static)
            ?? throw new MissingMethodException("SaveMenu.StartSaveToFile");
        var method = typeof(SaveGuard).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static);
        // On this route a missing OperationInProgress stops the install, whereas the event route
        // above only logs it.
        if (Busy is null) throw new MissingFieldException("SaveMenu.OperationInProgress");
        return LoaderHarmony.Prefix(target, method, ours, "renrimex.mentalstates.save");
    }
}
