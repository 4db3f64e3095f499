/*
 * Asks whether a human is still working, then either hands back their task or ends their state.
 */
using System.Runtime.CompilerServices;

namespace AshMentalStates;

/// <summary>
/// Whether a human keeps working while a state holds them.
/// </summary>
public static class WorkerRule
{
    /// <summary>Run the ask and say which task the human holds. When they are not working, their
    /// state is ended.</summary>
    public static bool Resolve<TTask>(Func<(bool Working, TTask Task)> ask, Action endState, out TTask task)
    {
        var (working, t) = ask();
        if (working) { task = t; return true; }
        // When the human is not working, the state is ended and the method returns false with a
        // default task.
        endState();
        task = default;
        return false;
    }
}
