/*
 * Applies one prefix or postfix to a game method and chooses which Harmony does it. When an
 * assembly named AshHarmony is loaded, its Harmony types are driven by reflection under the given
 * id; otherwise the mod's own Harmony instance is used. Prefix and Postfix both go through Patch,
 * and the returned string names the route that was taken.
 */
using System;
using System.Linq;
using System.Reflection;

namespace AshMentalStates;

/// Places a patch through the loader's Harmony when the loader is present, otherwise through our own.
internal static class LoaderHarmony
{
    internal static string Prefix(MethodBase target, MethodInfo prefix, HarmonyLib.Harmony ours, string id)
        => Patch(target, prefix, null, ours, id);

    internal static string Postfix(MethodBase target, MethodInfo postfix, HarmonyLib.Harmony ours, string id)
        => Patch(target, null, postfix, ours, id);

    private static string Patch(MethodBase target, MethodInfo prefix, MethodInfo postfix, HarmonyLib.Harmony ours, string id)
    {
        // Matched by simple assembly name among assemblies already loaded, so the loader has to be
        // in the AppDomain before this runs.
        var loader = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AshHarmony");
        if (loader is null)
        {
            ours.Patch(target,
                prefix is null ? null : new HarmonyLib.HarmonyMethod(prefix),
                postfix is null ? null : new HarmonyLib.HarmonyMethod(postfix));
            return "Mental States' Harmony";
        }
        // Passing true makes a missing type throw instead of returning null.
        var harmonyType = loader.GetType("HarmonyLib.Harmony", true);
        var methodType = loader.GetType("HarmonyLib.HarmonyMethod", true);
        var h = Activator.CreateInstance(harmonyType, id);
        var patch = harmonyType.GetMethod("Patch", new[] { typeof(MethodBase), methodType, methodType, methodType, methodType })
            ?? throw new MissingMethodException("AshHarmony Harmony.Patch");
        // No transpiler and no finalizer: both are passed as null.
        patch.Invoke(h, new object[] { target,
            prefix is null ? null : Activator.CreateInstance(methodType, prefix),
            postfix is null ? null : Activator.CreateInstance(methodType, postfix), null, null });
        return "the loader's Harmony";
    }
}
