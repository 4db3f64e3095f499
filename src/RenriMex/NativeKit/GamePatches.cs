using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Marks a class whose Prefix, Postfix, Transpiler or Finalizer patches a game member: a method
    /// by name (and argument types, where given), a property's getter or setter, or a constructor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class GamePatchAttribute : Attribute
    {
        public readonly Type Type;
        public readonly string Member;
        public readonly GamePatchKind Kind;
        public readonly Type[] ArgumentTypes;

        public GamePatchAttribute(Type type, string member, GamePatchKind kind = GamePatchKind.Method)
        { Type = type; Member = member; Kind = kind; }

        public GamePatchAttribute(Type type, string member, params Type[] argumentTypes)
        { Type = type; Member = member; Kind = GamePatchKind.Method; ArgumentTypes = argumentTypes; }
    }

    // Places every [GamePatch] class of an assembly.
    internal static class GamePatches
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly string[] Slots = { "Prefix", "Postfix", "Transpiler", "Finalizer" };

        /// <summary>Returns how many patches were placed; the first that fails throws.</summary>
        internal static int Apply(Harmony harmony, Assembly assembly)
        {
            int placed = 0;
            // Made once: null when the loader's Harmony is not loaded.
            var loader = LoaderCopy.TryCreate(harmony.Id);
            foreach (var type in assembly.GetTypes())
            {
                var at = type.GetCustomAttribute<GamePatchAttribute>();
                if (at == null) continue;
                try
                {
                    var target = Target(at);
                    var methods = Slots.Select(s => type.GetMethod(s, All | BindingFlags.DeclaredOnly)).ToArray();
                    // A patch whose types come from our own Harmony can't go through the loader's copy.
                    if (loader != null && !methods.Any(LoaderCopy.TouchesOwnHarmony))
                        loader.Patch(target, methods);
                    else
                        harmony.Patch(target, Wrap(methods[0]), Wrap(methods[1]), Wrap(methods[2]), Wrap(methods[3]));
                    placed++;
                }
                catch (Exception e)
                {
                    throw new GamePatchException($"{type.Name} could not be patched: {e.Message}", e);
                }
            }
            return placed;
        }

        /// <summary>The member a [GamePatch] names; throws when it is missing.</summary>
        internal static MethodBase Target(GamePatchAttribute at)
        {
            MethodBase found = at.Kind switch
            {
                GamePatchKind.Getter => at.Type.GetProperty(at.Member, All)?.GetGetMethod(true),
                GamePatchKind.Setter => at.Type.GetProperty(at.Member, All)?.GetSetMethod(true),
                GamePatchKind.Constructor => at.Type.GetConstructor(All, null, at.ArgumentTypes ?? Type.EmptyTypes, null),
                _ => at.ArgumentTypes == null ? at.Type.GetMethod(at.Member, All)
                                              : at.Type.GetMethod(at.Member, All, null, at.ArgumentTypes, null),
            };
            return found ?? throw new MissingMemberException(at.Type.FullName, at.Member);
        }

        static HarmonyMethod Wrap(MethodInfo m) => m == null ? null : new HarmonyMethod(m);
    }
}
