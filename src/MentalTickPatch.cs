using System;
using Ascent.Entities;
using RenriMex.NativeKit;
using HarmonyLib;

namespace AshMentalStates;

[GamePatch(typeof(MentalStateTracker), "Update")]
internal static class MentalTickPatch
{
    private static readonly Backoff Guard = new("the mental-state tick");

    /// Runs the mind's own tick after the game's mental-state update.
    private static void Postfix(Agent ___owner)
    {
        if (Guard.Resting) return;
        try { Mind.Tick(___owner); }
        catch (Exception ex) { Guard.Failed(ex); }
    }
}
