using System;
using System.Linq;
using System.Reflection;

namespace RenriMex.NativeKit
{
    // Arms one patch through the loader's Harmony, resolved in-process by
    // reflection. Null from TryCreate tells the caller to arm its own Harmony.
    internal sealed class LoaderCopy
    {
        private readonly object _harmony;
        private readonly Type _method;          // loader's HarmonyLib.HarmonyMethod, fresh per patch
        private readonly MethodInfo _patch;     // Harmony.Patch(original, prefix, postfix, transpiler, finalizer)

        private LoaderCopy(object harmony, Type method, MethodInfo patch)
        { _harmony = harmony; _method = method; _patch = patch; }

        internal static LoaderCopy TryCreate(string id)
        {
            try
            {
                var lib = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "AshHarmony");
                var h = lib?.GetType("HarmonyLib.Harmony", throwOnError: false);
                var m = lib?.GetType("HarmonyLib.HarmonyMethod", throwOnError: false);
                // Finding this build's own Harmony type means no separate loader copy is loaded,
                // so the caller arms its own.
                if (h == null || m == null || h == typeof(HarmonyLib.Harmony))
                    return null;                 // loader absent: caller arms its own Harmony
                // Takes the first Patch overload with at least five parameters that starts with a
                // MethodBase; any extra trailing parameters are left null.
                var patch = h.GetMethods().FirstOrDefault(x => x.Name == "Patch"
                    && x.GetParameters() is var ps && ps.Length >= 5
                    && ps[0].ParameterType == typeof(MethodBase));
                if (patch == null) return null;
                return new LoaderCopy(Activator.CreateInstance(h, id), m, patch);
            }
            catch { return null; }   // anything off: caller arms its own Harmony
        }

        // `methods` is prefix, postfix, transpiler, finalizer (null where unused).
        internal void Patch(MethodBase original, MethodInfo[] methods)
        {
            var args = new object[_patch.GetParameters().Length];
            args[0] = original;
            // The methods array needs at least four entries. Each one is wrapped in the loader's
            // HarmonyMethod, since the loader's Patch takes its own type.
            for (int i = 0; i < 4; i++)
                args[i + 1] = methods[i] == null ? null : Activator.CreateInstance(_method, methods[i]);
            try { _patch.Invoke(_harmony, args); }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }   // rethrow so callers' on-throw policy sees the real cause
        }

        // True when the method's return or parameter types (including element
        // and generic argument types) come from the referenced Harmony assembly.
        internal static bool TouchesOwnHarmony(MethodInfo m)
        {
            if (m == null) return false;
            var own = typeof(HarmonyLib.Harmony).Assembly;
            // Arrays, pointers and by-ref types are unwrapped and generic arguments are checked
            // recursively, so a List<CodeInstruction> from this build's Harmony counts.
            bool Bad(Type t)
            {
                if (t == null) return false;
                if (t.HasElementType) return Bad(t.GetElementType());
                if (t.IsGenericType && t.GetGenericArguments().Any(Bad)) return true;
                return t.Assembly == own;
            }
            return Bad(m.ReturnType) || m.GetParameters().Any(p => Bad(p.ParameterType));
        }
    }
}
