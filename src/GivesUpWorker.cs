using Ascent.Entities;

namespace AshMentalStates
{
    /// <summary>
    /// Has no Ask of its own; what the break does comes from the base worker.
    /// </summary>
    public class GivesUpWorker : MindWorker
    {
        protected override string State => "GivesUp";
    }
}
