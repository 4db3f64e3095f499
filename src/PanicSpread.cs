/*
 * Chooses who joins a human's panic. Candidates must be on the same side, standing, off cooldown,
 * within the radius and not already in a state ranked at or above Panicked. They are taken nearest
 * first, each joining on an independent roll until the cap is reached.
 */
namespace AshMentalStates;

/// <summary>
/// Who else a panicking human takes with them: nearby humans on the same side, nearest first,
/// each joining on a roll, up to a cap.
/// </summary>
public static class PanicSpread
{
    public static List<TKey> Pick<TKey>(IEnumerable<Neighbour<TKey>> near, Func<double> roll,
                                        float radius = Tuning.SpreadRadius, double chance = Tuning.SpreadChance,
                                        int max = Tuning.SpreadMax)
    {
        var joined = new List<TKey>();
        // Missing input or a cap of zero returns an empty list without rolling.
        if (near == null || roll == null || max <= 0) return joined;
        // A NaN distance fails the radius test and is skipped.
        foreach (var n in near.Where(n => n.SameSide && !n.Downed && !n.OnCooldown
                                          && n.Distance <= radius && States.Rank(n.CurrentState) < States.Rank(States.Panicked))
                              .OrderBy(n => n.Distance))
        {
            // Stops once the cap is met, so no further rolls are used. Example: with chance 0.35
            // and rolls 0.2, 0.9, 0.1 and 0.3, the first, third and fourth nearest join, and a
            // fifth is never rolled.
            if (joined.Count >= max) break;
            if (roll() < chance) joined.Add(n.Pawn);
        }
        return joined;
    }
}
