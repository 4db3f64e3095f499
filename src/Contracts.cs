/*
 * Shared data shapes: a snapshot of one neighbouring pawn, the break tiers ordered from none to
 * extreme, and the verdicts a break request can get.
 */
namespace AshMentalStates;

public struct Neighbour<TKey>
{
    public TKey Pawn;
    public float Distance;
    public string CurrentState;
    public bool Downed;
    public bool SameSide;
    public bool OnCooldown;
}

public enum Tier
{
    None = 0,
    Minor = 1,
    Major = 2,
    Extreme = 3,
}

public enum Verdict
{
    Accepted = 0,
    UnknownState = 1,
    ColonistsNeverSurrender = 2,
    OutrankedByCurrent = 3,
    OnCooldown = 4,
    NotEligible = 5,
    NothingToDo = 6,
}
