/*
 * Entry point from the game's def loading: once HarmonyHome.Ensure returns true the mod starts,
 * and any exception is written to the mod's log instead of being thrown.
 */
using System;
using System.Runtime.CompilerServices;
using RenriMex.NativeKit;

namespace AshMentalStates.Native;

public class Bootstrap : Dec.Dec
{
    public override void PostLoad(Action<string> reporter)
    {
        try
        {
            if (HarmonyHome.Ensure("Mental States", "ashmentalstates.log")) Start();
        }
        catch (Exception ex)
        {
            HarmonyHome.Report("Mental States", "ashmentalstates.log", "could not start: " + ex);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Start() => MentalStatesMod.ApplyAll("game mod loader");
}
