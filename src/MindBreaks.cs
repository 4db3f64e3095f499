using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace AshMentalStates
{
    /// <summary>
    /// Mental breaks: under sustained mood pressure a colonist drops into one of the Defs below, each
    /// run for its own length of time, with its own hours accumulating on that mind.
    /// </summary>
    public static class MindBreaks
    {
        /// <summary>The mood a full recovery leaves behind.</summary>
        public const string ReliefMood = "AshMind_Catharsis";
        /// <summary>Events raised for other mods.</summary>
        public const string BreakEvent = "MentalBreak";
        public const string BreakEndedEvent = "MentalBreakEnded";
        public const double SnackEveryHours = 2.0;
        public const double BingeEveryHours = 1.0;
        public const float SnackRoom = 0.75f;
        public const float BingeRoom = 0.50f;
        public const float EatBelow = 0.20f;
        public const float SleepBelow = 0.15f;
        /// <summary>How many things a Tantrum smashes before it is done.</summary>
        public const int SmashMax = 1;
        public const double SmashMinutes = 90.0;
        public const float SmashForce = 8f;
        public const string CaptiveFaction = "AshCaptive";
        /// <summary>Below this, a visitor tops a need up from their own provisions.</summary>
        public const float ProvisionsBelow = 0.30f;
        public const double RestoreHours = 3.0;

        /// <summary>Every break this build can start.</summary>
        public static IReadOnlyCollection<string> ReadyBreaks
        {
            get { return Ready; }
        }

        /// <summary>Break tracks, kept per world: loading another world starts them over.</summary>
        private static System.WeakReference<Ascent.Worlds.World> _world = new System.WeakReference<Ascent.Worlds.World>(null);
        /// <summary>
        /// The table is keyed weakly, so a Track lives only as long as its Human does, and
        /// replacing the table drops every track from the previous world at once.
        /// </summary>
        private static System.Runtime.CompilerServices.ConditionalWeakTable<Human, Track> Table = new System.Runtime.CompilerServices.ConditionalWeakTable<Human, Track>();
        private static Track TrackOf(Human h)
        {
            Ascent.Worlds.World world = Ascent.Worlds.World.Active;
            Ascent.Worlds.World previous;
            // A collected world or a different active world both count as a change. Comparing by
            // reference keeps a reloaded world that is equal in value from inheriting old tracks.
            if (!_world.TryGetTarget(out previous) || !ReferenceEquals(previous, world))
            {
                _world = new System.WeakReference<Ascent.Worlds.World>(world);
                Table = new System.Runtime.CompilerServices.ConditionalWeakTable<Human, Track>();
            }
            // The first look-up for a human creates an empty track: NaN LastAt, a threshold of
            // 0.35 and an effective mood of 1.0, so Meter reads 0 until the first real tick.
            return Table.GetValue(h, _ => new Track());
        }
        private static readonly Random Rng = new Random();

        internal static readonly List<BreakDef> Defs = BreakCatalogue.Builtin();

        internal static readonly HashSet<string> Ready = new HashSet<string>
        {
            "Sulking", "HidingAway", "ComfortEating", "PickingFights", "Withdrawn",
            "Tantrum", "WanderingDaze", "Breakdown", "Binge", "LashingOut",
            "Berserk", "Catatonic", "GivesUp", "Fixation"
        };

        private static readonly Backoff ProvisionsGuard = new Backoff("provisions");
        private static readonly Backoff InspirationGuard = new Backoff("the inspiration tick");

        /// <summary>Anyone with a faction other than the captives'.</summary>
        internal static bool Sided(Human h)
        {
            // A null human or a null faction gives false, and so do captives. The player's own
            // colonists count as sided.
            return h?.Faction != null && h.Faction.DecName != CaptiveFaction;
        }

        /// <summary>Whether this human may break at all.</summary>
        internal static bool Breaks(Human h)
        {
            if (h?.Faction == null) return false;
            bool ours = h.Faction == FactionDecOf.Player;
            // The last argument is true only for a non-player faction that is hostile, or whose
            // relationship could not be read, since Visitor returns false when the lookup throws.
            return Sides.CanBreak(true, h.Faction.DecName == CaptiveFaction, ours, !ours && !Visitor(h));
        }

        /// <summary>A member of another faction not hostile to the player, in either direction.</summary>
        internal static bool Visitor(Human h)
        {
            if (!Sided(h) || h.Faction == FactionDecOf.Player) return false;
            try
            {
                FactionManager factions = World.Active.FactionManager;
                // The check runs both ways, because the relationship can differ by direction. A
                // failed lookup counts as not a visitor.
                return factions.GetRelationship(FactionDecOf.Player, h.Faction) != FactionRelationship.Hostile
                    && factions.GetRelationship(h.Faction, FactionDecOf.Player) != FactionRelationship.Hostile;
            }
            catch { return false; }
        }

        /// <summary>A visitor low on food, sleep or comfort tops it up from their own provisions.</summary>
        private static void Provisions(Human h)
        {
            if (h.Group == null || h.Needs == null) return;
            foreach (NeedDec need in new[] { NeedDecOf.Food, NeedDecOf.Sleep, NeedDecOf.Comfort })
            {
                // A need missing from the agent's definition is skipped, since its maximum is
                // needed to scale the top-up.
                if (need == null || !h.AgentDec.Needs.TryGetValue(need, out AgentNeed spec)) continue;
                float value = h.Needs.GetNormalizedValue(need);
                if (value >= ProvisionsBelow) continue;
                // This tops the need up to a random 70–90% of its maximum. For example, a value of
                // 0.10 with a roll of 0.5 adds (0.8 − 0.10) × Max, which leaves the need at 0.80.
                h.Needs.AddValue(need, (float)((0.7 + 0.2 * Rng.NextDouble() - value) * spec.Max));
                MentalStatesMod.Log($"{Mind.Name(h)} ({h.Faction.DecName}) {(need == NeedDecOf.Food ? "ate" : need == NeedDecOf.Sleep ? "rested" : "stretched")} from their own provisions ({value:P0} -> {h.Needs.GetNormalizedValue(need):P0}).");
            }
        }

        /// <summary>
        /// Their own pressure toward a break, as a number for the UI: 0 well clear of the threshold,
        /// rising to 0.59 at it, then 0.6 / 0.8 / 1 at Minor, Major and Extreme.
        /// </summary>
        public static double AddStrain(Human h, double amount, string reason)
        {
            // Strain is tracked only for player colonists. Anyone else gets 0 back and their track
            // is never touched.
            if (h == null || h.Faction != FactionDecOf.Player) return 0;
            Track t = TrackOf(h);
            double before = t.Clock.Strain;
            t.Clock.Strain = Pressure.Add(t.Clock.Strain, amount);
            if (t.Clock.Strain > before)
                MentalStatesMod.Log(Mind.Name(h) + ": strain +" + (t.Clock.Strain - before).ToString("0.00") + " ("
                    + reason + "); strain " + t.Clock.Strain.ToString("0.00"));
            return Meter(h);
        }
        public static double EaseStrain(Human h, double amount, string reason)
        {
            if (h == null || h.Faction != FactionDecOf.Player) return 0;
            Track t = TrackOf(h);
            double before = t.Clock.Strain;
            t.Clock.Strain = Pressure.Ease(t.Clock.Strain, amount);
            // Eases under 0.005 are applied but not logged, so the steady small fades don't flood
            // the log.
            if (before - t.Clock.Strain >= 0.005)
                MentalStatesMod.Log(Mind.Name(h) + ": strain eased " + (before - t.Clock.Strain).ToString("0.00") + " ("
                    + reason + "); strain " + before.ToString("0.00") + " → " + t.Clock.Strain.ToString("0.00"));
            return Meter(h);
        }

        public static double Meter(Human h)
        {
            if (h == null) return 0;
            Track t = TrackOf(h);
            switch (t.Tier)
            {
                case Tier.Extreme: return 1.0;
                case Tier.Major: return 0.80;
                case Tier.Minor: return 0.60;
            }
            double margin = t.Effective - t.Threshold;
            // Example: with a margin of 0.075, half of the 0.15 band is left, so the meter reads
            // 0.59 × 0.5 = 0.295. A negative margin is capped at 0.59, which stays below the Minor
            // value of 0.60.
            return margin >= 0.15 ? 0 : Math.Max(0, Math.Min(0.59, 0.59 * (1 - margin / 0.15)));
        }

        /// <summary>The tier, the hours below it, the threshold, and the FinalStraw.</summary>
        public static (Tier Tier, double Chance, double Threshold, string FinalStraw) Risk(Human h)
        {
            // The base threshold here matches the default on a new Track.
            if (h == null) return (Tier.None, 0, Thresholds.Base, null);
            Track t = TrackOf(h);
            // Below is indexed by the tier's integer value, so the Tier enum values must stay
            // valid indexes into Below.
            return (t.Tier, t.Tier == Tier.None ? 0 : t.Clock.Below[(int)t.Tier], t.Threshold, t.FinalStraw);
        }

        /// <summary>The free-time break this colonist is running, or null.</summary>
        public static string FreeTimeBreak(Human h)
        {
            if (h == null) return null;
            BreakDef def = TrackOf(h).Clock.Active;
            return def != null && def.FreeTime ? def.Id : null;
        }

        /// <summary>
        /// Ends the free-time break in progress, crediting <paramref name="reason"/> to whatever did it.
        /// Only breaks the catalogue marks as ended by comfort can be ended this way.
        /// </summary>
        public static bool EndFreeTimeBreak(Human h, string reason)
        {
            // While a save is in progress no break may end, because End emits events and changes
            // tasks.
            if (h == null || SaveGuard.Saving) return false;
            Track t = TrackOf(h);
            BreakDef d = t.Clock.Active;
            if (d == null || !d.FreeTime) return false;
            if (!BreakCatalogue.EndedByComfort.Contains(d.Id)) return false;
            End(h, t, string.IsNullOrEmpty(reason) ? "another mod" : reason, true);
            return true;
        }

        /// <summary>
        /// Stops every break fight under way before the game saves, and gives the fighters a fresh task.
        /// </summary>
        internal static void StopFightsForSave()
        {
            World world = World.Active;
            if (world == null) return;
            // The flag is cleared in the finally block, so an exception thrown mid-loop cannot
            // leave it set.
            SaveGuard.Stopping = true;   // the Ends() this triggers must not re-enter adopt or schedule
            try
            {
                foreach (Human h in new[] { world.HomeMap, world.ActiveMap }
                    .Where(m => m != null).Distinct()
                    .SelectMany(m => m.GetSpawnedEntities<Human>()).ToList())
                {
                    string id = ActiveBreak(h);
                    bool fighting = (id == "Tantrum" || id == "LashingOut" || id == "Fixation")
                        && h.ActiveTask is TaskMeleeAttack;
                    // Berserk is handled through the engine's mental state, not this clock, so its
                    // fight task is checked separately.
                    bool berserk = Mind.StateOf(h) == "Berserk" && h.ActiveTask is TaskFight;
                    if (fighting || berserk)
                    {
                        h.ClearAllTasks();
                        try { h.RefreshActiveTask(); }
                        catch (Exception e) { MentalStatesMod.Log(Mind.Name(h) + ": no task after the fight stopped for the save: " + e.Message); }
                    }
                }
            }
            finally { SaveGuard.Stopping = false; }
        }

        public static string ActiveBreak(Human h)
        {
            return h == null ? null : TrackOf(h).Clock.Active?.Id;
        }

        /// <summary>Called by the driver's tick. Decides risk, picks and times the breaks.</summary>
        internal static void Tick()
        {
            // Skipping the whole tick during a save leaves LastAt alone, so the skipped hours are
            // credited on the next tick.
            if (SaveGuard.Saving) return;
            World world = World.Active;
            Ascent.Worlds.GameTime gt = world?.Time;
            if (gt == null) return;
            double now = gt.CurrentTime.TotalSeconds;
            Map active = world.ActiveMap;
            Map home = world.HomeMap;
            bool activeMatters = Expeditions.MayBreak(
                active != null, ReferenceEquals(active, home));
            // Distinct is applied to the maps so the home map is not walked twice when it is also
            // the active map. It is applied again to the humans for the same reason.
            List<Human> colonists = new[] { home, active }.Where(m => m != null).Distinct()
                .SelectMany(m => m.GetSpawnedEntities<Human>())
                .Where(h => Sided(h) && h.Health != null && !h.Health.IsDead && h.Mood != null)
                .Distinct().ToList();
            List<Human> eligible = new List<Human>();
            foreach (Human h in colonists)
            {
                // A colonist whose clock does not advance here has their timers shifted forward
                // instead, so time spent away is not counted.
                if (!Expeditions.Advances(ReferenceEquals(h.Map, active)))
                    Hold(h, TrackOf(h), now);
                else if (Breaks(h))
                    eligible.Add(h);
                else
                {
                    Track t = TrackOf(h);
                    // relief is false, so someone who loses eligibility never gets the catharsis
                    // mood.
                    if (t.Clock.Active != null) End(h, t, "no longer at peace with the base", relief: false);
                    if (Adoption.For(Mind.StateOf(h), false, false) == Adoption.Act.End)
                        Mind.Exit(h, "no longer at peace with the base");
                }
            }
            // Counts are taken once, before any break begins this tick, so every colonist's pick
            // sees the same counts.
            Dictionary<FactionDec, int> perSide = Sides.Count(eligible
                .Select(h => (h.Faction, h.Health.IsDowned, InBreak(h))));
            foreach (Human h in eligible)
            {
                Track t = TrackOf(h);
                // A missing LastAt (first sight) or a clock that went backwards (a load) resets
                // the baseline. In both cases a break already in progress is adopted without
                // announcing it.
                if (double.IsNaN(t.LastAt) || now < t.LastAt)
                {
                    if (!double.IsNaN(t.LastAt)) Shift(h, t, now - t.LastAt);
                    t.LastAt = now;
                    Adopt(h, t, fresh: false);
                    continue;
                }
                double hours = (now - t.LastAt) / Tuning.Hour;
                // Ticks less than one game minute apart are skipped, and LastAt is not moved, so
                // the time adds up until a minute has passed.
                if (hours < 1.0 / 60) continue;
                t.LastAt = now;
                Adopt(h, t, fresh: true);
                bool visitor = Visitor(h);
                if (visitor) try { if (!ProvisionsGuard.Resting) Provisions(h); }
                             catch (Exception e) { ProvisionsGuard.Failed(e); }
                t.Threshold = ThresholdOf(h, t);
                // Threshold, Effective and Tier are refreshed before any step below reads them,
                // and Meter and Risk return them between ticks.
                t.Effective = Pressure.Effective(h.Mood.CurrentMood, t.Clock.Strain);
                t.Tier = Thresholds.TierOf(t.Effective, t.Threshold);
                t.FinalStraw = t.Tier == Tier.None ? null : FinalStraw(h);
                bool asleep = h.ActiveTask is TaskSleep;
                bool downed = h.Health.IsDowned;
                bool draftedNow = false;
                try { draftedNow = h.Combat.IsDrafted; } catch { }
                // Waking is found by comparing with the previous tick, so it is true for exactly
                // one tick after sleep ends.
                bool wokeNow = t.WasAsleep && !asleep;
                t.WasAsleep = asleep;
                if (h.Faction == FactionDecOf.Player)
                    try { if (!InspirationGuard.Resting) MindInspiration.Tick(h, now, hours, t.Effective, t.Clock.Active != null || downed || Mind.StateOf(h) != null); }
                    catch (Exception e) { InspirationGuard.Failed(e); }
                // This runs every tick, whether or not a break is active, so food taken for a
                // comfort meal is returned after the break ends too.
                GiveBackFood(h, t, now);
                if (t.Clock.Active != null)
                {
                    Timing.Step(t.Clock, t.Effective, t.Threshold, hours);
                    Watch(h, t, now);
                    KeepGoing(h, t, wokeNow, downed, hours);
                }
                else if (asleep || downed || draftedNow || !activeMatters || Mind.StateOf(h) != null)
                    // No break can start now: strain only fades.
                    t.Clock.Strain = Pressure.Fade(t.Clock.Strain, hours);
                else
                {
                    Tier rolled = Timing.Step(t.Clock, t.Effective, t.Threshold, hours);
                    if (rolled != Tier.None
                        && Timing.Rolls(rolled, hours, Rng.NextDouble, visitor ? Timing.VisitorRarity : 1.0))
                        Begin(h, t, rolled, perSide.TryGetValue(h.Faction, out int count) ? count : 1);
                }
            }
        }

        /// <summary>
        /// A colonist genuinely in a break this tick: their own clock, a mood state of their own, or berserk.
        /// </summary>
        private static bool InBreak(Human h)
        {
            string state = Mind.StateOf(h);
            return TrackOf(h).Clock.Active != null || MoodStates.Is(state) || state == "Berserk";
        }

        /// <summary>
        /// Restarts the clock of a colonist held away without crediting the hours, shifting their
        /// timers by the time that passed (Shift).
        /// </summary>
        private static void Hold(Human h, Track t, double now)
        {
            // A track never ticked has no baseline, so there is nothing to shift.
            if (double.IsNaN(t.LastAt)) return;
            Shift(h, t, now - t.LastAt);
            t.LastAt = now;
        }

        private static void Shift(Human h, Track t, double seconds)
        {
            // The timers are moved forward, not reset, so their gap from now stays the same and a
            // long absence does not finish a smash or a restore.
            if (seconds == 0 || double.IsNaN(seconds)) return;
            t.LastAteAt += seconds;
            t.SmashingSince += seconds;
            t.RestoreAt += seconds;
            MindInspiration.Shift(h, seconds);
        }

        /// <summary>
        /// Takes up the break their own mental state says they are in, if the engine entered it
        /// from outside or it was loaded from a save.
        /// </summary>
        private static void Adopt(Human h, Track t, bool fresh)
        {
            string state = Mind.StateOf(h);
            // The true last argument marks this as the adopting check, in contrast to the
            // eligibility check in Tick, which passes false.
            Adoption.Act act = Adoption.For(state, t.Clock.Active != null, true);
            if (act == Adoption.Act.None) return;
            if (act == Adoption.Act.End)
            {
                Mind.Exit(h, "sulking moves to free time");
                return;
            }
            // Only states with an id in the catalogue are adopted. Any other state is left to the
            // engine.
            BreakDef def = Defs.FirstOrDefault(x => x.Id == state);
            if (def == null) return;
            BreakRecovery.Begin(t.Clock, def);
            // Hours already run are taken from the engine's own timer, so a resumed break does not
            // restart its recovery odds from zero.
            t.Clock.ActiveHours = TimerHoursRun(h);
            t.Target = null;
            t.Fought = false;
            t.Smashing = null;
            t.EndedBy = null;
            t.LastAteAt = double.NegativeInfinity;  // a resumed binge is eating again on its own account
            // A break resumed after a load counts as having already smashed once. With SmashMax at
            // 1, a reloaded Tantrum never smashes again.
            t.Smashed = fresh ? 0 : 1;
            MentalStatesMod.Log($"{Mind.Name(h)}: {def.Id} taken up {(fresh ? "(entered from outside the break engine)" : "again after a load")}, {t.Clock.ActiveHours:0.0} h in");
            if (fresh && h.Faction == FactionDecOf.Player) Notice.Show(Notice.Started(Mind.Name(h), def.Id, null, null, Pronouns.Of(h)));
        }

        /// <summary>The timer's own hours run, for the colonist and the state they are in.</summary>
        private static double TimerHoursRun(Human h)
        {
            try
            {
                MentalStateDec state = h.Mental?.State;
                if (state == null) return 0.0;
                object raw = TimerField?.GetValue(h.Mental);
                // The private timer field is read through reflection. If the field is missing or
                // holds a non-float value, the result is 0 hours.
                return raw is float f ? BreakRecovery.ElapsedFromTimer(state.DurationHours.Min, f / Tuning.Hour) : 0.0;
            }
            catch { return 0.0; }
        }

        private static void Begin(Human h, Track t, Tier tier, int colonists)
        {
            BreakContext context = ContextOf(h, t, colonists);
            // Only ids in Ready can be picked, even though Defs may hold more entries.
            BreakDef def = Chooser.Pick(tier, Defs.Where(d => Ready.Contains(d.Id)).ToList(), context, Rng.NextDouble);
            if (def == null) return;
            // A target is resolved only for the two breaks aimed at a person. Either one may get
            // null back, and KeepGoing treats a missing Fixation target as an end.
            t.Target = def.Id == "LashingOut" ? Ties.LeastLiked(h) : def.Id == "Fixation" ? Ties.Enemy(h) : null;
            t.Fought = false;
            t.Smashing = null;
            t.Smashed = 0;
            t.LastAteAt = double.NegativeInfinity;
            t.EndedBy = null;
            string detail = $"{tier.ToString().ToLowerInvariant()} break: mood {h.Mood.CurrentMood:P0}"
                + (t.Clock.Strain > 0.01 ? $", strain {t.Clock.Strain:0.00}" : "") + $", threshold {t.Threshold:0.00}"
                + (t.FinalStraw != null ? "; final straw: " + t.FinalStraw : "");
            if (def.FreeTime)
            {
                // No mood state: the break runs on this clock alone.
                BreakRecovery.Begin(t.Clock, def);
                MentalStatesMod.Log($"{Mind.Name(h)}: {def.Id} ({detail})");
                try { h.RefreshActiveTask(); } catch { }
            }
            else
            {
                // If the engine refuses the state, nothing is changed: the clock does not start,
                // and there is no notice or event.
                if (!Mind.TryEnter(h, def.Id, detail, null)) return;
                BreakRecovery.Begin(t.Clock, def);
            }
            if (h.Faction == FactionDecOf.Player)
                Notice.Show(Notice.Started(Mind.Name(h), def.Id, t.Target == null ? null : Mind.Name(t.Target), t.FinalStraw, Pronouns.Of(h)));
            // Delivery to other mods is best effort. A listener that throws is logged and does not
            // stop the break.
            try { Mind.Host?.Emit(BreakEvent, new Dictionary<string, object>
            {
                ["Pawn"] = h, ["Break"] = def.Id, ["Tier"] = def.Tier.ToString(), ["FinalStraw"] = t.FinalStraw, ["FreeTime"] = def.FreeTime, ["Target"] = t.Target
            }); } catch (Exception e) { MentalStatesMod.Log("MentalBreak not delivered: " + e.Message); }
        }

        private static void KeepGoing(Human h, Track t, bool woke, bool downed, double hours)
        {
            BreakDef def = t.Clock.Active;
            string end = null;
            // The checks run in order and the first reason found wins, so being downed overrides
            // every other cause of an end.
            if (downed) end = "downed";
            // A main break whose mental state is gone: WhyGone names the reason.
            else if (!def.FreeTime && Mind.StateOf(h) != def.Id) end = WhyGone(h, t, def);
            else if (def.Id == "Fixation" && t.Target != null && t.Target.IsDeadOrDowned) end = "the one they were after is down";
            else if (def.Id == "Fixation" && (t.Target == null || !t.Target.IsSpawned)) end = "lost the one they were after";
            else if (def.Id == "LashingOut" && t.Fought && !(h.ActiveTask is TaskMeleeAttack)) end = "got it out of their system";
            else if (woke && def.SleepCures) end = "slept it off";
            // GivesUp never recovers: it ends by leaving (Gone).
            else if (def.Id != "GivesUp" && BreakRecovery.Ends(def, t.Clock.ActiveHours, hours, Rng.NextDouble))
                end = "recovered";
            if (end == null) return;
            End(h, t, end, BreakEnd.Relieves(end));
        }

        /// <summary>
        /// Why a main break's mental state went away, from what the engine reported (Noted).
        /// </summary>
        private static string WhyGone(Human h, Track t, BreakDef d)
        {
            string was = t.EndedBy;
            t.EndedBy = null;
            // Any mental state still present, or a replacement noted by Noted, counts as an
            // interruption, and interruptions give no relief.
            if (Mind.StateOf(h) != null || was == "interrupted") return "interrupted";
            // Watch sees a fight only on a tick, so a LashingOut target downed between two ticks
            // also counts as fought.
            return was == "nothing to do"
                && (d.Id == "LashingOut" || d.Id == "Fixation")
                ? (d.Id == "LashingOut" && (t.Fought || t.Target != null && t.Target.IsDeadOrDowned) ? "got it out of their system"
                    : d.Id == "Fixation" && t.Target != null && t.Target.IsDeadOrDowned ? "the one they were after is down"
                    : "lost the one they were after")
                : "passed";
        }

        /// <summary>
        /// Records how the engine ended a mental state that this clock is running.
        /// </summary>
        internal static void Noted(Human h, string from, string to, string reason)
        {
            if (h == null || from == null) return;
            Track t = TrackOf(h);
            if (t.Clock.Active == null || t.Clock.Active.Id != from) return;
            // A move to another state, or a reason starting with "replaced by", is recorded as
            // "interrupted". Any other reason is stored as given, and WhyGone reads it once.
            t.EndedBy = to != null || (reason != null && reason.StartsWith("replaced by", StringComparison.Ordinal)) ? "interrupted" : reason;
        }

        private static void End(Human h, Track t, string reason, bool relief)
        {
            BreakDef def = t.Clock.Active;
            // The clock is finished before the notice and event, so anything they trigger sees no
            // active break.
            BreakRecovery.Finish(t.Clock);
            t.Target = null;
            t.Smashing = null;
            t.EndedBy = null;
            // Only a melee task left over from a fighting break is cleared. Other tasks are left
            // for the refresh below, or for the state exit.
            if ((def.Id == "Tantrum" || def.Id == "LashingOut" || def.Id == "Fixation") && h.ActiveTask is TaskMeleeAttack)
            {
                try { h.ClearAllTasks(); } catch { }
            }
            if (h.Faction == FactionDecOf.Player && BreakEnd.Tells(def.Tier, reason)) Notice.Show(Notice.Ended(Mind.Name(h), def.Id));
            try { Mind.Host?.Emit(BreakEndedEvent, new Dictionary<string, object>
            {
                ["Pawn"] = h, ["Break"] = def.Id, ["Reason"] = reason
            }); } catch (Exception e) { MentalStatesMod.Log("MentalBreakEnded not delivered: " + e.Message); }
            // For a main break whose state is still set, leaving the state refreshes the task.
            // Otherwise the task is refreshed here.
            if (!def.FreeTime && Mind.StateOf(h) == def.Id) Mind.Exit(h, reason);
            else
            {
                MentalStatesMod.Log($"{Mind.Name(h)}: {def.Id} over ({reason})");
                try { h.RefreshActiveTask(); }
                catch { }
            }
            if (relief) Relieve(h);
        }

        /// <summary>
        /// Closes a GivesUp break once the colonist has left the map (or died on the way).
        /// </summary>
        internal static void Gone(Human h)
        {
            Track t = TrackOf(h);
            if (t.Clock.Active?.Id != "GivesUp") return;
            BreakRecovery.Finish(t.Clock);
            t.Exit = null;
            // A death is reported to other mods with the reason "died", with no log entry and no
            // notice.
            if (h.Health?.IsDead == true)
            {
                try { Mind.Host?.Emit(BreakEndedEvent, new Dictionary<string, object> { ["Pawn"] = h, ["Break"] = "GivesUp", ["Reason"] = "died" }); } catch { }
                return;
            }
            bool ours = h.Faction == FactionDecOf.Player;
            MentalStatesMod.Log(ours ? Mind.Name(h) + " gave up and left the base." : Mind.Name(h) + " gave up and left.");
            if (ours) Notice.Show(Mind.Name(h) + " has left for good.");
            try { Mind.Host?.Emit(BreakEndedEvent, new Dictionary<string, object> { ["Pawn"] = h, ["Break"] = "GivesUp", ["Reason"] = "left" }); } catch { }
        }

        private static void Relieve(Human h)
        {
            try
            {
                // The relief mood is skipped if its definition is missing. Its length is 48.
                if (Dec.Database<MoodEffectDec>.Get(ReliefMood) is { } relief && h.Mood != null)
                    h.Mood.AddTimedMoodEffect(relief, (float)BreakRecovery.ReliefHours);
            }
            catch (Exception e) { MentalStatesMod.Log("relief mood: " + e.Message); }
        }

        /// <summary>Per-tick upkeep while a break runs.</summary>
        private static void Watch(Human h, Track t, double now)
        {
            string id = t.Clock.Active.Id;
            if (id == "LashingOut" || id == "Fixation")
            {
                // Fought only ever goes from false to true during a break. It is reset in Begin
                // and Adopt.
                if (h.ActiveTask is TaskMeleeAttack) t.Fought = true;
            }

            // A binge is meals back to back.
            if (id == "Binge" && !(h.ActiveTask is TaskEat)
                && (now - t.LastAteAt) / Tuning.Hour >= BingeEveryHours)
                try { h.RefreshActiveTask(); } catch { }

            // A smash ends with the wreck, or after SmashMinutes without one.
            if (id != "Tantrum" || t.Smashing == null) return;
            bool wrecked = t.Smashing.IsDestroyed || !t.Smashing.IsSpawned;
            // A thing that is neither wrecked nor timed out keeps the smash going. Either way of
            // ending it counts toward SmashMax.
            if (!wrecked && (now - t.SmashingSince) / 60 < SmashMinutes) return;
            MentalStatesMod.Log(wrecked ? $"{Mind.Name(h)} smashed the {t.Smashing.ShortNameOrLabel} to pieces" : $"{Mind.Name(h)} gave up on the {t.Smashing.ShortNameOrLabel}");
            t.Smashed++;
            t.Smashing = null;
            try { h.RefreshActiveTask(); } catch { }
        }

        /// <summary>
        /// Gives back the food taken off them for a comfort meal that was never eaten.
        /// </summary>
        private static void GiveBackFood(Human h, Track t, double now)
        {
            // A Restore of 0 means nothing is owed. RestoreAt is set 60 s after the meal starts,
            // which gives it time to begin.
            if (t.Restore <= 0 || now < t.RestoreAt) return;
            try
            {
                // A meal still going after RestoreAt is allowed up to three more hours before the
                // food is given back.
                if (h.ActiveTask is TaskEat && now < t.RestoreAt + RestoreHours * Tuning.Hour)
                    return;   // the meal is still going

                // Food is returned only if it has not risen from where it was cut, plus a 0.01
                // margin. If any was eaten, what was taken stays off.
                if (h.Needs.GetNormalizedValue(NeedDecOf.Food) <= t.RestoreLevel + 0.01f)
                {
                    h.Needs.AddValue(NeedDecOf.Food, t.Restore);
                    MentalStatesMod.Log($"{Mind.Name(h)}: the meal never went in; food given back");
                }
            }
            catch { }
            // This is cleared on every path, including a failed check, so the food is given back
            // at most once.
            t.Restore = 0;
        }

        /// <summary>Seconds on the game's own clock.</summary>
        private static double Now() => World.Active?.Time?.CurrentTime.TotalSeconds ?? 0;

        private static Ascent.AI.Task FoodFor(Ascent.Entities.Agent a)
        {
            try { return EatWorker.TryGetTaskFor(a, out Ascent.AI.Task t) ? t : null; }
            catch { return null; }
        }

        /// <summary>
        /// Finds the game's own meal and takes off any food above <paramref name="room"/>, so the
        /// eating carries on past full. What was taken is returned in <paramref name="taken"/>.
        /// </summary>
        private static Ascent.AI.Task EatPastFull(Ascent.Entities.Agent a, float room, out float taken)
        {
            taken = 0;
            Ascent.AI.Task task = FoodFor(a);
            if (task == null) return null;
            float value = a.Needs.GetNormalizedValue(NeedDecOf.Food);
            if (value > room)
            {
                // Example: food at 0.90 with room 0.75 removes 0.15 × Max, so the game's meal sees
                // room to eat.
                taken = (value - room) * a.AgentDec.Needs[NeedDecOf.Food].Max;
                a.Needs.AddValue(NeedDecOf.Food, -taken);
            }
            return task;
        }

        internal static Ascent.AI.Task Snack(Human h, bool binge) { return Snack(h, binge, out _); }

        /// <summary>
        /// <paramref name="looked"/> is true when it was time to eat and a meal was looked for.
        /// </summary>
        internal static Ascent.AI.Task Snack(Human h, bool binge, out bool looked)
        {
            Track t = TrackOf(h);
            double now = Now();
            looked = false;
            // A binge may eat every hour and a comfort snack every two. LastAteAt starts at
            // negative infinity, so the first call always looks.
            if ((now - t.LastAteAt) / Tuning.Hour < (binge ? BingeEveryHours : SnackEveryHours)) return null;
            looked = true;
            float before = h.Needs.GetNormalizedValue(NeedDecOf.Food);
            var task = EatPastFull(h, binge ? BingeRoom : SnackRoom, out float given);
            // The time is stamped even when no meal is found, so a failed search also waits out
            // the interval.
            t.LastAteAt = now;
            if (given > 0)
            {
                t.Restore = given;
                t.RestoreLevel = h.Needs.GetNormalizedValue(NeedDecOf.Food);
                t.RestoreAt = now + 60;
            }
            if (task == null) { MentalStatesMod.Log($"{Mind.Name(h)} looks for something to eat and finds nothing"); return null; }
            MentalStatesMod.Log($"{Mind.Name(h)} {(binge ? "binges" : "eats for comfort")} (food {before:P0}): {task.InfoReadoutString}");
            return task;
        }

        /// <summary>
        /// A player colonist still eats below EatBelow food and sleeps below SleepBelow rest.
        /// </summary>
        internal static bool LooksAfterThemselves(Ascent.Entities.Agent a, out Ascent.AI.Task task)
        {
            task = null;
            try
            {
                // Only player colonists get this override: below 20% food they eat, and below 15%
                // rest they sleep.
                if (a.Faction == FactionDecOf.Player && a.Needs.GetNormalizedValue(NeedDecOf.Food) < EatBelow
                    && (task = FoodFor(a)) != null) return true;
                if (a.Faction == FactionDecOf.Player && a.Needs.GetNormalizedValue(NeedDecOf.Sleep) < SleepBelow
                    && SleepWorker.TryGetTaskFor(a, out task) && task != null) return true;
            }
            catch { }
            task = null;
            return false;
        }

        internal static Human TargetOf(Ascent.Entities.Agent a)
        {
            if (!(a is Human h)) return null;
            Human t = TrackOf(h).Target;
            // A stored target that is out of reach is treated as no target but is not cleared.
            // KeepGoing decides whether the break ends.
            return t == null || t.IsDeadOrDowned || !t.IsSpawned || t.Map != h.Map
                || !Reachable(h, t) ? null : t;
        }

        internal static bool Reachable(Ascent.Entities.Agent from, Ascent.Entities.Entity to)
        {
            try { return from.PathFinder.IsPathReachable(to.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.ExactGoalOrReachableNearestPos); }
            catch { return false; }
        }

        internal static bool HasFought(Ascent.Entities.Agent a)
        {
            return a is Human h && TrackOf(h).Fought;
        }

        /// <summary>A colonist mid-attack in one of this mod's fighting breaks.</summary>
        internal static bool FightsInBreak(Human h)
        {
            if (!(h.ActiveTask is TaskMeleeAttack)) return false;
            string id = TrackOf(h).Clock.Active?.Id;
            return id == "Tantrum" || id == "LashingOut" || id == "Fixation";
        }

        internal static bool IsSmashing(Human h, Ascent.Entities.Entity thing)
        {
            Track t = TrackOf(h);
            return t.Smashing != null && t.Smashing == thing && t.Clock.Active?.Id == "Tantrum";
        }

        /// <summary>
        /// What a colonist mid-tantrum goes for: the nearest reachable seat or eating surface within
        /// reach that is not structural. Nothing left, and the tantrum is done smashing.
        /// </summary>
        internal static Ascent.Entities.Entity SmashTarget(Ascent.Entities.Agent a)
        {
            if (!(a is Human h) || a.Map == null) return null;
            Track t = TrackOf(h);
            // Where smashing is not allowed, any current smash is dropped without counting it.
            if (!Sides.MaySmash(h.Faction == FactionDecOf.Player, a.Map == World.Active?.HomeMap)) { t.Smashing = null; return null; }
            if (t.Smashing != null)
            {
                bool wrecked = t.Smashing.IsDestroyed || !t.Smashing.IsSpawned;
                if (!wrecked && Reachable(a, t.Smashing)) return t.Smashing;
                if (wrecked) { MentalStatesMod.Log($"{Mind.Name(h)} smashed the {t.Smashing.ShortNameOrLabel} to pieces"); t.Smashed++; }
                else MentalStatesMod.Log($"{Mind.Name(h)} can't get at the {t.Smashing.ShortNameOrLabel} any more");
                t.Smashing = null;
            }
            if (t.Smashed >= SmashMax) return null;   // done for the day: eating and sleeping still happen
            var thing = a.Map.GetSpawnedEntities<StaticEntity>()
                .Where(e => e.GetType() == typeof(StaticEntity) && e.StaticEntityDec != null
                    && !e.StaticEntityDec.IsStructuralSupport
                    && (e.StaticEntityDec.IsSittable || e.StaticEntityDec.IsEatSurface)
                    && e.PositionWorld.DistanceSquaredTo(a.PositionWorld) <= 15f * 15f)
                .OrderBy(e => e.PositionWorld.DistanceSquaredTo(a.PositionWorld))
                .FirstOrDefault(e => a.PathFinder.IsPathReachable(e.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.ExactGoalOrReachableNearestPos));
            // With nothing in reach, the count is set to the cap, so the tantrum stops looking for
            // something to smash.
            if (thing == null) { t.Smashed = SmashMax; return null; }   // nothing to break: out of it, so the taskgiver moves on
            t.Smashing = thing;
            t.SmashingSince = Now();
            MentalStatesMod.Log($"{Mind.Name(h)} goes for the {thing.ShortNameOrLabel}");
            return thing;
        }

        /// <summary>The mood below which this colonist's breaks begin.</summary>
        private static double ThresholdOf(Human h, Track t)
        {
            bool optimist = HasTrait(h, "Optimist");
            bool pessimist = HasTrait(h, "Pessimist");
            Ties.Read(h, out double? temper, out bool amongFriends, out bool lonely, out bool enemy, out bool disliked);
            return Thresholds.Of(optimist, pessimist, temper ?? GameTemper(h), amongFriends, lonely,
                t.Clock.SinceLastBreakHours < Timing.RecentBreakHours, 0);
        }

        private static readonly FieldInfo TimerField = typeof(MentalStateTracker).GetField("duration",
            BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly TaskWorker_Eat EatWorker = new TaskWorker_Eat();
        private static readonly TaskWorker_Sleep SleepWorker = new TaskWorker_Sleep();

        /// <summary>
        /// This reads from a fresh copy of the built-in catalogue and throws at type load if no
        /// GivesUp entry exists.
        /// </summary>
        private static readonly double GivesUpHours = BreakCatalogue.Builtin().First(d => d.Id == "GivesUp").NeedsHoursUnderExtreme;

        private static BreakContext ContextOf(Human h, Track t, int colonists)
        {
            Ties.Read(h, out double? temper, out bool amongFriends, out bool lonely, out bool enemy, out bool disliked);
            // Only ties to someone still reachable on this map count.
            enemy = enemy && Ties.Enemy(h) != null;
            disliked = disliked && Ties.LeastLiked(h) != null;
            return new BreakContext
            {
                Temper = temper ?? GameTemper(h),
                Warmth = Ties.Warmth(h) ?? 0.5,
                Optimist = HasTrait(h, "Optimist"),
                Pessimist = HasTrait(h, "Pessimist"),
                HasTies = Ties.Present && h.Faction == FactionDecOf.Player,
                HasEnemy = enemy,
                HasDisliked = disliked,
                HasFurniture = true,
                HasFood = h.Faction == FactionDecOf.Player && FoodFor(h) != null,
                Visitor = Visitor(h),
                Colonists = colonists,
                LastBreak = t.Clock.LastBreak,
                HoursUnderExtreme = t.Clock.Below[(int)Tier.Extreme],
                HasWayOut = t.Clock.Below[(int)Tier.Extreme] >= GivesUpHours && ExitFor(h) != null,
            };
        }

        private static bool HasTrait(Human h, string name)
        {
            try { return h.Traits.GetAllTraits().Any(x => x != null && x.DecName == name); }
            catch { return false; }
        }

        /// <summary>
        /// The temper read from traits alone: 0.5 for a plain colonist, lower for Disciplined or
        /// Unfeeling, higher for Undisciplined or Emotional, kept within 0..1.
        /// </summary>
        internal static double GameTemper(Human h)
        {
            double x = 0.5;
            if (HasTrait(h, "Disciplined")) x -= 0.30;
            if (HasTrait(h, "Undisciplined")) x += 0.30;
            if (HasTrait(h, "Emotional")) x += 0.15;
            if (HasTrait(h, "Unfeeling")) x -= 0.10;
            // Example: Undisciplined plus Emotional gives 0.5 + 0.30 + 0.15 = 0.95. The clamp
            // keeps combined traits within 0..1.
            return Math.Max(0, Math.Min(1, x));
        }

        /// <summary>
        /// The label of the worst mood effect currently on a colonist: timed effects at their stacked
        /// magnitude, conditional effects at theirs. Null when nothing negative is left.
        /// </summary>
        private static string FinalStraw(Human h)
        {
            try
            {
                MoodTracker m = h.Mood;
                return m.TimedEffects.Keys.Select(e => (Label: e.Label, Weight: (double)m.GetStackMagnitudeFor(e)))
                           .Concat(m.ConditionalEffects.Select(e => (Label: e.Label, Weight: (double)e.Magnitude)))
                           .Where(e => e.Weight < 0)
                           .OrderBy(e => e.Weight)
                           .FirstOrDefault().Label;
            }
            catch { return null; }
        }

        /// <summary>
        /// What a colonist in a free-time break is doing with themselves.
        /// </summary>
        internal static Ascent.AI.Task FreeTimeTask(Human h, string breakId)
        {
            switch (breakId)
            {
                case "ComfortEating":
                    return Snack(h, binge: false);

                case "Withdrawn":
                    // Keeping to themselves: stay put rather than walking to someone else.
                    return new Ascent.AI.TaskIdle(h, h.PositionWorld.ToMapSpace(), 1);

                case "PickingFights":
                    // Hang about the nearest colonist of their own side.
                    Map map = h.Map;
                    Human nearest = map == null ? null : map.GetSpawnedEntities<Human>()
                        .Where(x => x != h && x.Faction == h.Faction && !x.IsDeadOrDowned)
                        .OrderBy(x => x.PositionWorld.DistanceSquaredTo(h.PositionWorld))
                        .FirstOrDefault();
                    // With no other member of their own side on the map, PickingFights returns no
                    // task.
                    if (nearest != null) return new Ascent.AI.TaskIdle(h, nearest, 3);
                    return null;

                case "HidingAway":
                    // A player colonist hides at the nearest bed; anyone else keeps away from others.
                    Map here = h.Map;
                    Bed bed = here != null && h.Faction == FactionDecOf.Player ? here.GetSpawnedEntities<Bed>()
                        .OrderBy(b => b.PositionWorld.DistanceSquaredTo(h.PositionWorld)).FirstOrDefault() : null;
                    if (bed != null) return new Ascent.AI.TaskIdle(h, bed, 1);
                    return AwayFromOthers(h, 4);
            }
            return AwayFromOthers(h, 6);
        }

        /// <summary>Stand away from the nearest other member of their own side.</summary>
        internal static Ascent.AI.Task AwayFromOthers(Ascent.Entities.Agent a, int range)
        {
            var nearest = a.Map == null ? null
                : a.Map.GetSpawnedEntities<Human>()
                    .Where(x => x != a && x.Faction == a.Faction && !x.IsDeadOrDowned)
                    .OrderBy(x => x.PositionWorld.DistanceSquaredTo(a.PositionWorld))
                    .FirstOrDefault();
            // Without anyone to move away from, or when standing on top of someone, they walk
            // along +X instead.
            Godot.Vector3 away = nearest == null ? new Godot.Vector3(1f, 0f, 0f)
                : (a.PositionWorld - nearest.PositionWorld);
            away.Y = 0;
            // The direction is normalised, so the spot is always 12 units away before being
            // clamped to the map.
            away = away.LengthSquared() < 0.01f ? new Godot.Vector3(1f, 0f, 0f) : away.Normalized();
            Godot.Vector3I mark = a.Map.PositionClampToBounds(
                (a.PositionWorld + away * 12f).ToMapSpace());
            return new Ascent.AI.TaskIdle(a, mark, range);
        }

        /// <summary>A random spot 15 to 30 away from the colonist, kept within the map.</summary>
        internal static Godot.Vector3I FarSpot(Ascent.Entities.Agent a)
        {
            double angle = Rng.NextDouble() * System.Math.PI * 2.0;
            Godot.Vector3 spot = a.PositionWorld + new Godot.Vector3(
                (float)System.Math.Cos(angle), 0f, (float)System.Math.Sin(angle)) * (15f + 15f * (float)Rng.NextDouble());
            return a.Map.PositionClampToBounds(spot.ToMapSpace());
        }

        /// <summary>
        /// The border spot a giving-up colonist walks to and steps off the map from. Kept while it
        /// stays reachable; found again only on the active map.
        /// </summary>
        internal static Godot.Vector3? ExitFor(Ascent.Entities.Human h)
        {
            if (h?.Map == null) return null;
            Track t = TrackOf(h);
            if (t.Exit is Godot.Vector3I cached)
            {
                // A cached exit must be reachable exactly, not just nearest-reachable.
                if (h.PathFinder.IsPathReachable(cached.ToWorldSpace(), Ascent.Maps.Pathfinder.PathEndBehavior.ExactGoal))
                    return cached.ToWorldSpace();
                t.Exit = null;   // no longer walkable from here
            }
            if (h.Map != World.Active?.ActiveMap) return null;   // background colony: try again when the player is back

            Godot.Vector3I cell = h.PositionWorld.ToMapSpace(),
                closest = Ascent.Engine.MapUtility.GetClosestReachableBorderMapPosition(cell);
            // Vector3I.Zero means no reachable border tile was found.
            if (closest == Godot.Vector3I.Zero && cell != Godot.Vector3I.Zero) return null;
            t.Exit = closest;
            return closest.ToWorldSpace();
        }

        private sealed class Track
        {
            public Tier Tier;
            public string FinalStraw;
            public Human Target;
            public bool Fought;
            public Ascent.Entities.Entity Smashing;
            public double SmashingSince;
            public int Smashed;
            public Godot.Vector3I? Exit;
            public float Restore;
            public float RestoreLevel;
            public double RestoreAt;
            public bool WasAsleep;
            public string EndedBy;
            public readonly BreakClock Clock = new BreakClock();
            public double LastAt = double.NaN;
            public double Threshold = Thresholds.Base;
            public double Effective = 1.0;
            public double LastAteAt = double.NegativeInfinity;
        }

        /// <summary>Colonist relationships, read from the shared social surface when it is there.</summary>
        private static class Ties
        {
            private static Dictionary<string, object> Surface()
            {
                // The shared surface is read each time through the "ties" channel, version 2.
                // Without it, every Ties call falls back to a neutral value.
                return RenriMex.NativeKit.Shared.TryRead("renrimex.social", "ties", 2, out Dictionary<string, object> surface) ? surface : null;
            }

            public static bool Present
            {
                get { return Surface() != null; }
            }

            public static double? Warmth(Human h)
            {
                try
                {
                    Dictionary<string, object> surface = Surface();
                    if (surface != null && surface.TryGetValue("Temperament", out object read)
                        && read is Func<object, double[]> temperament)
                    {
                        double[] values = temperament(h);
                        // The second value is warmth. Without it, ContextOf uses 0.5.
                        if (values != null && values.Length > 1) return values[1];
                    }
                    return null;
                }
                catch { return null; }
            }

            public static Human LeastLiked(Human h)
            {
                // Someone the colonist rates at −15 or below counts as disliked. Ties are ordered
                // from the lowest opinion up.
                return Pick(h, (label, opinion) => opinion <= -15, rows => rows.OrderBy(r => r.Opinion));
            }

            public static Human Enemy(Human h)
            {
                return Pick(h, (label, opinion) => label == "Enemy", rows => rows.OrderBy(r => r.Opinion));
            }

            private static Human Pick(Human h, Func<string, int, bool> keep,
                Func<IEnumerable<(Human Other, string Label, int Opinion)>, IEnumerable<(Human Other, string Label, int Opinion)>> order)
            {
                try
                {
                    Dictionary<string, object> surface = Surface();
                    if (surface == null || !surface.TryGetValue("Top", out object top)
                        || !(top is Func<object, int, List<KeyValuePair<object, int>>> topOf)) return null;
                    if (!surface.TryGetValue("Label", out object label)
                        || !(label is Func<object, object, string> labelOf)) return null;
                    IEnumerable<(Human Other, string Label, int Opinion)> rows = topOf(h, 24)
                        .Where(kv => kv.Key is Human other && other != h && other.Map == h.Map && other.IsSpawned && !other.IsDeadOrDowned)
                        .Select(kv => (Other: (Human)kv.Key, Label: labelOf(h, kv.Key), Opinion: kv.Value))
                        .Where(r => keep(r.Label, r.Opinion));
                    return order(rows).Select(r => r.Other).FirstOrDefault(x => Reachable(h, x));
                }
                catch { return null; }
            }

            public static void Read(Human h, out double? temper, out bool amongFriends, out bool lonely, out bool enemy, out bool disliked)
            {
                temper = null;
                amongFriends = lonely = enemy = disliked = false;
                try
                {
                    Dictionary<string, object> surface = Surface();
                    if (surface == null) return;
                    if (surface.TryGetValue("Temperament", out object read) && read is Func<object, double[]> temperament)
                    {
                        double[] values = temperament(h);
                        if (values != null && values.Length != 0) temper = values[0];
                    }
                    if (!surface.TryGetValue("Top", out object top)
                        || !(top is Func<object, int, List<KeyValuePair<object, int>>> topOf)) return;
                    if (!surface.TryGetValue("Label", out object label)
                        || !(label is Func<object, object, string> labelOf)) return;
                    List<KeyValuePair<object, int>> rows = topOf(h, 24);
                    int friends = rows.Count(kv =>
                    {
                        string l = labelOf(h, kv.Key);
                        return l == "Friend" || l == "CloseFriend";
                    });
                    // Amongst friends means two or more friends. Lonely means at least four ties
                    // and none of them friends.
                    amongFriends = friends >= 2;
                    lonely = rows.Count >= 4 && friends == 0;
                    enemy = rows.Any(kv => labelOf(h, kv.Key) == "Enemy");
                    disliked = rows.Any(kv => kv.Value <= -15);
                }
                catch { }
            }
        }
    }
}
