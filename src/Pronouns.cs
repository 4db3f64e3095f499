/*
 * Chooses the object and reflexive pronoun pair for a pawn from his gender, as the notice text
 * needs them. A null agent, any other gender, or a failing gender read all give the neutral pair.
 */
using Ascent.Entities;

namespace AshMentalStates
{
    /// <summary>Object and reflexive pronouns for a pawn, for the notices.</summary>
    internal readonly struct Pronouns
    {
        public readonly string Them;
        public readonly string Themselves;

        private Pronouns(string them, string themselves)
        {
            Them = them;
            Themselves = themselves;
        }

        public static Pronouns Of(Agent? a)
        {
            try
            {
                if (a != null && a.Gender == Gender.Male) return He;
                if (a != null && a.Gender == Gender.Female) return She;
                // Null agents and any gender other than Male or Female land here.
                return They;
            }
            catch { return They; }
        }

        public static readonly Pronouns They = new Pronouns("them", "themselves");
        public static readonly Pronouns He = new Pronouns("him", "himself");
        public static readonly Pronouns She = new Pronouns("her", "herself");
    }
}
