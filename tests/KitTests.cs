/*
 * Covers the NativeKit helpers. LoaderRequired's notice is worded for one mod or several.
 * GamePatches applies [GamePatch] classes through Harmony and throws for targets it cannot
 * resolve. Shared returns a published value only for the exact owner, key, version and type.
 */
using System.Runtime.CompilerServices;
using Ascent.Engine;
using RenriMex.NativeKit;
using Xunit;

namespace AshMentalStates.Tests;

// The only [GamePatch] class in the test assembly: GamePatches.Apply places every one it finds.
// It changes FormatAsModifier only for the marker value 123, so nothing else sees it.
[GamePatch(typeof(AscentExtensions), "FormatAsModifier")]
internal static class KitMarkerPatch
{
    /// <summary>
    /// A Harmony postfix that receives the target's argument by its parameter name, multiplier, and
    /// may overwrite the result through the ref __result.
    /// </summary>
    private static void Postfix(float multiplier, ref string __result)
    {
        if (multiplier == 123f) __result = "patched";
    }
}

public class KitTests
{
    // Applied once per process, whichever test asks first.
    static readonly Lazy<int> Placed = new(() =>
        GamePatches.Apply(new HarmonyLib.Harmony("tests.gamepatch"), typeof(KitMarkerPatch).Assembly));

    /// <summary>
    /// NoInlining keeps this call going through FormatAsModifier itself, so the patched method runs
    /// rather than an inlined copy.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static string Format(float f) => f.FormatAsModifier();

    [Fact]
    public void LoaderRequired_NoticeNamesOneOrMany()
    {
        // Notice returns a title and a text. With several names, the list is joined with commas
        // and a final "and", and the verb and pronoun turn plural.
        var (title, one) = LoaderRequired.Notice(new[] { "X" });
        Assert.Equal("RenriMex Mod Loader required", title);
        Assert.StartsWith("X needs the RenriMex Mod Loader, which is not running, so it is off for this session.", one);
        var (_, three) = LoaderRequired.Notice(new[] { "A", "B", "C" });
        Assert.StartsWith("A, B and C need the RenriMex Mod Loader, which is not running, so they are off for this session.", three);
    }

    [Fact]
    public void GamePatches_ApplyPlacesTheMarkerPatch()
    {
        // Apply reports one placed patch. The value 1.4 still formats as "+40%", so other values
        // pass through unchanged.
        Assert.Equal(1, Placed.Value);
        Assert.Equal("patched", Format(123f));
        Assert.Equal("+40%", Format(1.4f));
    }

    [Fact]
    public void GamePatches_TargetThrowsForAMissingMember()
    {
        // An unknown method, an unknown property getter, and a known name asked for with a string
        // parameter list each throw MissingMemberException.
        Assert.Throws<MissingMemberException>(() => GamePatches.Target(new GamePatchAttribute(typeof(AscentExtensions), "NoSuchMember")));
        Assert.Throws<MissingMemberException>(() => GamePatches.Target(new GamePatchAttribute(typeof(AscentExtensions), "NoSuchProperty", GamePatchKind.Getter)));
        Assert.Throws<MissingMemberException>(() => GamePatches.Target(new GamePatchAttribute(typeof(AscentExtensions), "FormatAsModifier", typeof(string))));
    }

    [Fact]
    public void Shared_ReadsOnlyTheExactKeyAndType()
    {
        // A factory that throws makes TryRead return false instead of passing the exception on. A
        // wrong version, key or type also returns false, leaving the out value at its default.
        Shared.Publish("tests.kit", "answer", 1, () => 42);
        Shared.Publish("tests.kit", "broken", 1, () => throw new InvalidOperationException());
        Assert.True(Shared.TryRead<int>("tests.kit", "answer", 1, out var v));
        Assert.Equal(42, v);
        Assert.False(Shared.TryRead<int>("tests.kit", "answer", 2, out _));
        Assert.False(Shared.TryRead<int>("tests.kit", "other", 1, out _));
        Assert.False(Shared.TryRead<string>("tests.kit", "answer", 1, out var s));
        Assert.Null(s);
        Assert.False(Shared.TryRead<object>("tests.kit", "broken", 1, out _));
    }
}
