/*
 * Names the states this mod owns and orders them. Rank gives each state a strength: Surrendered
 * highest, then the combat states, then the mood states from GivesUp down to Sulking, then any
 * other named state, then none. Precedence.Decide lets a requested state in only if it is ours,
 * outranks the current one and is off cooldown, and it never lets a colonist surrender.
 */
namespace AshMentalStates;

/// <summary>Every state this mod owns, and how they rank against each other.</summary>
public static class States
{
    /// <summary>
    /// State names are compared as plain strings, so callers must pass exactly these values.
    /// </summary>
    public const string Surrendered = "Surrendered", LastStand = "LastStand", Berserk = "Berserk",
                        Panicked = "Panicked", Cowering = "Cowering", Fleeing = "Fleeing";

    /// <summary>
    /// Null is never ours. Any name outside Ours is refused by Precedence and ignored by Recovery.
    /// </summary>
    public static bool IsOurs(string state) => state != null && Array.IndexOf(Ours, state) >= 0;

    /// <summary>How strongly a state holds a human: a request only replaces a weaker one.</summary>
    public static int Rank(string state) => state switch
    {
        null                     => 0,
        Surrendered              => 60,
        LastStand                => 50,
        Berserk                  => 40,
        Panicked                 => 30,
        Cowering                 => 20,
        MoodStates.GivesUp       => 19,
        MoodStates.Catatonic     => 18,
        MoodStates.Fixation      => 17,
        MoodStates.Breakdown     => 16,
        MoodStates.LashingOut    => 15,
        MoodStates.Tantrum       => 14,
        MoodStates.Binge         => 13,
        MoodStates.WanderingDaze => 12,
        MoodStates.Sulking       => 11,
        _                        => 10
    };

    /// <summary>Whether a human in this state does not fire.</summary>
    public static bool HoldsFire(string state) =>
        state == Surrendered || state == Panicked || state == Cowering || MoodStates.Is(state);

    /// <summary>
    /// Repeats every MoodStates.All entry after the five combat states. A new mood state has to go
    /// in both lists, and in Rank, to be accepted and ranked above 10.
    /// </summary>
    public static readonly string[] Ours =
    {
        Surrendered, LastStand, Berserk, Panicked, Cowering,
        MoodStates.GivesUp, MoodStates.Catatonic, MoodStates.Fixation, MoodStates.Breakdown, MoodStates.LashingOut,
        MoodStates.Tantrum, MoodStates.Binge, MoodStates.WanderingDaze, MoodStates.Sulking
    };
}

/// <summary>The mood states this mod owns, as one list.</summary>
public static class MoodStates
{
    public const string Sulking = "Sulking", Tantrum = "Tantrum", Breakdown = "Breakdown",
                              WanderingDaze = "WanderingDaze", Catatonic = "Catatonic", GivesUp = "GivesUp",
                              Binge = "Binge", LashingOut = "LashingOut", Fixation = "Fixation";

    /// <summary>
    /// Membership is by string equality against All.
    /// </summary>
    public static bool Is(string state) => state != null && Array.IndexOf(All, state) >= 0;

    public static readonly string[] All = { GivesUp, Catatonic, Fixation, Breakdown, LashingOut, Tantrum, Binge, WanderingDaze, Sulking };
}

/// <summary>Whether a requested state may replace the current one.</summary>
public static class Precedence
{
    /// <summary>The verdict on a requested state: it must be ours, a colonist never surrenders,
    /// it must outrank the current state, and it must not be on cooldown.</summary>
    public static Verdict Decide(string current, string requested, bool isPlayerPawn, bool onCooldown)
    {
        if (!States.IsOurs(requested)) return Verdict.UnknownState;
        // Checked before rank, so even a colonist in no state cannot be made to surrender.
        if (requested == States.Surrendered && isPlayerPawn) return Verdict.ColonistsNeverSurrender;
        // Equal rank is refused, so a state never replaces itself or a peer. Rank is checked
        // before cooldown, so a request that is both outranked and on cooldown reports
        // OutrankedByCurrent.
        if (States.Rank(requested) <= States.Rank(current)) return Verdict.OutrankedByCurrent;
        if (onCooldown) return Verdict.OnCooldown;
        return Verdict.Accepted;
    }
}
