using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Worlds;
using Dec;

namespace AshMentalStates
{
    /// <summary>The bright side of a mind. When the mood is high a pawn may take up an inspiration:
    /// a timed mood effect that carries a stat bonus and a readout line, and a notice that he has
    /// found something.</summary>
    public static class MindInspiration
    {
        /// <summary>The MoodEffectDec under this prefix is the one that carries the inspiration.</summary>
        public const string DecPrefix = "AshMind_Inspired_";
        public const string InspiredEvent = "Inspired";

        /// <summary>Kept beside the pawn rather than on him, and not saved.</summary>
        private sealed class Track
        {
            public bool Was;
            public bool Looked;
            public string? Last;
            /// <summary>Time before which no new inspiration is rolled.</summary>
            public double CooldownUntil = double.NegativeInfinity;
        }
        /// <summary>
        /// Weak keys let a pawn's track go with the pawn.
        /// </summary>
        private static System.Runtime.CompilerServices.ConditionalWeakTable<Human, Track> Table = new();
        private static readonly System.Random Rng = new();
        internal static readonly List<InspirationDef> Defs = Inspirations.Builtin();

        private static Track TrackOf(Human h)
        {
            // The table is one per world; a new world starts a new one rather than carrying pawn
            // references across.
            var active = Ascent.Worlds.World.Active;
            // On a different or collected world the whole table is dropped.
            if (!_world.TryGetTarget(out var seen) || seen != active)
            {
                _world = new System.WeakReference<Ascent.Worlds.World>(active);
                Table = new();
            }
            return Table.GetValue(h, _ => new Track());
        }
        /// <summary>
        /// Starts with no world, so the first call always makes a fresh table.
        /// </summary>
        private static System.WeakReference<Ascent.Worlds.World> _world = new(null!);

        /// <summary>The inspiration a pawn is on, read off the timed mood effects he is carrying.</summary>
        public static InspirationDef? Of(Human? h)
        {
            try
            {
                if (h?.Mood == null) return null;
                // Only the first effect carrying the prefix is looked at; an id with no matching
                // def gives null.
                foreach (MoodEffectDec me in h.Mood.TimedEffects.Keys)
                {
                    if (me == null || !me.DecName.StartsWith(DecPrefix, StringComparison.Ordinal)) continue;
                    var id = me.DecName[DecPrefix.Length..];
                    return Defs.FirstOrDefault(d => d.Id == id);
                }
            }
            catch { }
            return null;
        }

        /// <summary>Once a tick, from the mood survey: notes an inspiration ending, then rolls for a
        /// new one. None is rolled while a pawn is busy, still inspired, or on cooldown.</summary>
        internal static void Tick(Human h, double now, double hours, double effectiveMood, bool busy)
        {
            var t = TrackOf(h);
            var has = Of(h) != null;
            // On a change, or the first look at this pawn, the stats are brought up to date.
            if (has != t.Was || !t.Looked)
            {
                if (t.Was && !has)
                {
                    // An ended inspiration blocks a new roll for its cooldown, two days.
                    t.CooldownUntil = now + Inspirations.CooldownHours * Tuning.Hour;
                    MentalStatesMod.Log(Mind.Name(h) + ": inspiration over");
                }
                t.Was = has;
                t.Looked = true;
                Recalculate(h);
            }
            // No roll while inspired, busy or cooling down.
            if (has || busy || now < t.CooldownUntil) return;
            if (!Inspirations.Rolls(effectiveMood, hours, Rng.NextDouble)) return;
            // The last inspiration is passed in so Pick can weigh it.
            Begin(h, t, Inspirations.Pick(Defs, t.Last, Rng.NextDouble), $"mood {effectiveMood:P0}");
        }

        /// <summary>Moves a running cooldown by the given number of seconds.</summary>
        internal static void Shift(Human h, double seconds)
        {
            // NaN would make the cooldown NaN, so it is ignored.
            if (seconds == 0 || double.IsNaN(seconds)) return;
            var t = TrackOf(h);
            // Only a running cooldown moves; the never-set one stays at minus infinity.
            if (!double.IsNegativeInfinity(t.CooldownUntil)) t.CooldownUntil += seconds;
        }

        /// <summary>Starts a given inspiration outright, without a roll or a cooldown check.</summary>
        internal static bool Begin(Human h, InspirationDef? d, string why) => d != null && Begin(h, TrackOf(h), d, why);
        /// <summary>
        /// The track is only marked once the mood effect is really added; a missing dec or failure
        /// leaves it untouched.
        /// </summary>
        private static bool Begin(Human h, Track t, InspirationDef? d, string why)
        {
            if (d == null) return false;
            try
            {
                var mood = Database<MoodEffectDec>.Get(DecPrefix + d.Id);
                if (mood == null) { MentalStatesMod.Log($"inspiration {d.Id}: no mood {DecPrefix}{d.Id}"); return false; }
                // The effect lasts 48 and carries the bonus; Of reads the inspiration back from
                // it.
                h.Mood.AddTimedMoodEffect(mood, (float)Inspirations.Hours);
            }
            catch (Exception ex) { MentalStatesMod.Log("inspiration: " + ex.Message); return false; }
            t.Last = d.Id;
            t.Was = true;
            t.Looked = true;
            // Applied at once rather than on the next tick's change check.
            Recalculate(h);
            MentalStatesMod.Log($"{Mind.Name(h)} is inspired: {d.Label} ({why})");
            Notice.Show(Mind.Name(h) + " is inspired: " + d.Label + ".", Notice.Good);
            // Announced through the host, as the breaks are.
            try
            {
                // A failed emit is logged and does not undo the inspiration.
                Mind.Host?.Emit(InspiredEvent, new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["Pawn"] = h, ["Inspiration"] = d.Id, ["Label"] = d.Label,
                });
            }
            catch (Exception ex) { MentalStatesMod.Log("Inspired not delivered: " + ex.Message); }
            return true;
        }

        /// <summary>On gain and on loss, so the bonus lands or goes at once.</summary>
        private static void Recalculate(Human h)
        {
            try { h.Stats.Recalculate(); }
            catch (Exception ex) { MentalStatesMod.Log("stats not recalculated: " + ex.Message); }
        }
    }
}
