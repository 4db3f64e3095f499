namespace AshMentalStates;

/// <summary>Why a break ends, and what the ending means.</summary>
public static class BreakEnd
{
    // Endings that do not relieve the human.
    public const string Downed = "downed", Interrupted = "interrupted", LostThem = "lost the one they were after",
                        NoLongerOurs = "no longer at peace with the base";
    // Endings that relieve them.
    public const string Passed = "passed", TargetDown = "the one they were after is down", FoughtItOut = "got it out of their system",
                        SleptItOff = "slept it off", Recovered = "recovered";

    /// <summary>Whether this ending relieves the human: not when they were downed, interrupted,
    /// lost their target or are no longer ours.</summary>
    public static bool Relieves(string reason) =>
        reason != Downed && reason != Interrupted && reason != LostThem && reason != NoLongerOurs;

    /// <summary>Whether the ending is announced: only Major and Extreme breaks, and not when they
    /// were downed, interrupted or are no longer ours.</summary>
    public static bool Tells(Tier tier, string reason) =>
        tier >= Tier.Major && reason != Downed && reason != Interrupted && reason != NoLongerOurs;
}
