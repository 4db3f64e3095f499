/*
 * Walks an assembly's [GamePatch] classes, resolves each target with GamePatches.Target, and reads
 * Harmony's patch info for that method. It logs a patch class with none of its methods on the
 * target, and each owner whose patch methods come from another assembly. A target that can't be
 * resolved is logged and skipped. The check only logs and changes nothing.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.NativeKit
{
    // Checks that each [GamePatch] of an assembly is in place, and names anyone else on the same
    // method. Says nothing when all is well.
    internal static class HarmonyGuard
    {
        internal static void Check(Assembly assembly, Action<string> log)
        {
            foreach (var type in assembly.GetTypes())
            {
                var at = type.GetCustomAttribute<GamePatchAttribute>();
                if (at == null) continue;
                MethodBase target;
                try { target = GamePatches.Target(at); }
                catch (Exception e) { log?.Invoke($"{type.Name}: its target is gone ({e.Message})"); continue; }
                // For example, a target method Tick declared on World is named "World.Tick" in the
                // messages.
                var name = $"{target.DeclaringType?.Name}.{target.Name}";
                var info = Harmony.GetPatchInfo(target);
                var patches = info == null ? Enumerable.Empty<Patch>()
                    : info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers);
                // A match on the declaring type counts, so one placed slot of the class is enough.
                if (!patches.Any(p => p.PatchMethod?.DeclaringType == type))
                    log?.Invoke($"{type.Name}'s patch is not on {name}");
                // Owners are Harmony ids, each named once however many of its patches sit on the
                // method.
                foreach (var owner in patches.Where(p => p.PatchMethod?.DeclaringType?.Assembly != assembly)
                                             .Select(p => p.owner).Distinct())
                    log?.Invoke($"{name} is patched by {owner} as well as {type.Name}");
            }
        }
    }
}
