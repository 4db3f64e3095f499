/*
 * Small gates on who may break and where. Sides rules out captives and hostiles that are not the
 * player's, counts the standing humans on each side, and limits smashing to the player's home.
 * Expeditions keeps clocks and new breaks to the active map, and Adoption decides what happens to
 * a mood state found on a human with no break clock.
 */
namespace AshMentalStates;

/// <summary>Whether a human can take part in a break at all, and who a side counts.</summary>
public static class Sides
{
    /// <summary>Whether a human may break: they need a side, must not be captive, and a hostile
    /// only breaks when it is the player's.</summary>
    public static bool CanBreak(bool hasSide, bool captive, bool player, bool hostile) => hasSide && !captive && (player || !hostile);

    /// <summary>Whether a human counts on their side: not downed and not in a break.</summary>
    public static bool Counts(bool downed, bool inBreak) => !downed && !inBreak;

    /// <summary>How many humans each side counts.</summary>
    public static Dictionary<TSide, int> Count<TSide>(IEnumerable<(TSide Side, bool Downed, bool InBreak)> pawns)
    {
        var counts = new Dictionary<TSide, int>();
        foreach (var (side, downed, inBreak) in pawns)
            if (side != null && Counts(downed, inBreak))
                counts[side] = counts.TryGetValue(side, out var n) ? n + 1 : 1;
        return counts;
    }

    /// <summary>Whether a break may smash furniture: only the player's, at home.</summary>
    public static bool MaySmash(bool player, bool onHomeMap) => player && onHomeMap;
}

/// <summary>Breaks on a caravan's map while it stands away from home.</summary>
public static class Expeditions
{
    /// <summary>Whether the expedition's break clock runs now: only on the active map.</summary>
    public static bool Advances(bool onActiveMap) => onActiveMap;

    /// <summary>Whether a break may start now: only on the active map, and only at home.</summary>
    public static bool MayBreak(bool onActiveMap, bool onHomeMap) => onActiveMap && onHomeMap;
}

/// <summary>
/// A mood state placed on a human who owns no break clock: whether to adopt it or end it.
/// </summary>
public static class Adoption
{
    public enum Act { None, Adopt, End }

    /// <summary>Whether a mood state on a human with no break clock should be adopted or ended.</summary>
    public static Act For(string state, bool hasClock, bool canBreak)
    {
        // Humans with a clock are handled by the clock, and states that are not mood states are
        // left alone.
        if (hasClock || !MoodStates.Is(state)) return Act.None;
        if (!canBreak) return Act.End;
        // Sulking is never adopted; it ends even for a human who could break.
        if (state == MoodStates.Sulking) return Act.End;
        return Act.Adopt;
    }
}
