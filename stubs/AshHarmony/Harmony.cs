// Stand-in for the RenriMex Mod Loader's own copy of Harmony: the two types the mod reaches by
// reflection, handing every patch on to the real Lib.Harmony.
extern alias Lib;
using System.Reflection;

namespace HarmonyLib;

public class Harmony
{
    private readonly Lib::HarmonyLib.Harmony _real;
    public Harmony(string id) { _real = new Lib::HarmonyLib.Harmony(id); }

    public MethodInfo Patch(MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null,
                            HarmonyMethod transpiler = null, HarmonyMethod finalizer = null)
        => _real.Patch(original, prefix?.Real, postfix?.Real, transpiler?.Real, finalizer?.Real);
}

public class HarmonyMethod
{
    internal readonly Lib::HarmonyLib.HarmonyMethod Real;
    public HarmonyMethod(MethodInfo method) { Real = new Lib::HarmonyLib.HarmonyMethod(method); }
}
