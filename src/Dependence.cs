/*
 * Tracks substance dependence from dose times that another mod publishes. Link reads that mod's
 * shared surface once, taking a dose-list reader and a clock in hours. StepsAt and PhaseAt turn an
 * ascending dose list into dependence steps and a phase under a per-substance Rule. Tick, run on
 * the active map, puts withdrawing colonists' mood effects on and takes them off, adds strain per
 * elapsed hour, and caches a work-speed factor that Multiplier serves to stat queries. Publish
 * shares the readings back, and Report logs them.
 */
using Ascent.Entities;
using Ascent.Worlds;

namespace AshMentalStates;

/// <summary>
/// Dependence on the substances another mod doses humans with: enough doses close together make
/// a human dependent, and going without brings craving, then withdrawal with a mood effect,
/// slower work and strain.
/// </summary>
internal static class Dependence
{
    /// <summary>Hours for one step of dependence to fade.</summary>
    internal const double FadeHours = 72;
    /// <summary>Hours without a dose after which a human is clean.</summary>
    internal const double CleanHours = 144;

    /// <summary>
    /// Returns a human's dose times for a substance kind; StepsAt and PhaseAt treat the list as
    /// ascending.
    /// </summary>
    static Func<object, string, double[]> _dosesOf;
    static Func<double> _now;
    /// <summary>
    /// Set only after a successful read; until then Link retries on every call.
    /// </summary>
    static bool _linked;
    /// <summary>
    /// Limits the read-failure log to a single message.
    /// </summary>
    static bool _said;

    internal sealed class Rule
    {
        public int DependentAt;
        public double OnsetHours;
        public double CraveHours;
        public string Mood;
        public double WorkSpeed;
        public double StrainPerHour;
    }

    internal enum Phase { None, Dependent, Craving, Withdrawal }

    /// <summary>
    /// Keyed by the kind string passed to the dose reader. DependentAt is a step count, and
    /// OnsetHours and CraveHours are hours since the last dose. WorkSpeed multiplies across
    /// substances, and StrainPerHour scales with elapsed hours.
    /// </summary>
    internal static readonly Dictionary<string, Rule> Rules = new()
    {
        ["rootfire"] = new Rule { DependentAt = 3, OnsetHours = 48, CraveHours = 24, Mood = "AshMind_Withdrawal_Rootfire", WorkSpeed = 0.9, StrainPerHour = 0.01 },
        ["spirit"] = new Rule { DependentAt = 5, OnsetHours = 36, CraveHours = 10, Mood = "AshMind_Withdrawal_Spirit", WorkSpeed = 0.95, StrainPerHour = 0.005 },
        ["smoke"] = new Rule { DependentAt = 6, OnsetHours = 24, CraveHours = 6, Mood = "AshMind_Withdrawal_Smoke", WorkSpeed = 0.97, StrainPerHour = 0.003 }
    };

    /// <summary>
    /// Work-speed factor of each player human now in withdrawal, written by Tick and read by
    /// Multiplier.
    /// </summary>
    static readonly Dictionary<Human, double> _withdrawing = new();
    /// <summary>
    /// Clock reading at the previous Tick, or NaN when there is none, so the first tick adds no
    /// strain.
    /// </summary>
    static double _lastTick = double.NaN;

    /// <summary>Steps of dependence now, and at the last dose, from the dose times up to now.</summary>
    internal static (int Now, int AtLastDose) StepsAt(IReadOnlyList<double> doses, double now)
    {
        int steps = 0;
        double last = double.NaN;
        foreach (var dose in doses)
        {
            // Doses after now are ignored, along with everything after them, which relies on
            // ascending order.
            if (dose > now) break;
            // Each full FadeHours between doses takes one step off before the new dose adds one.
            // Example: doses at 0, 10 and 20 h give 3 steps; doses at 0 and 80 h give 1, because
            // the 80 h gap removes the first.
            if (!double.IsNaN(last)) steps = Math.Max(0, steps - (int)Math.Floor((dose - last) / FadeHours));
            steps++;
            last = dose;
        }
        if (double.IsNaN(last)) return (0, 0);
        // The same fade runs from the last dose to now. Example: doses at 0, 10 and 20 h read at
        // 100 h give (2, 3).
        return (Math.Max(0, steps - (int)Math.Floor((now - last) / FadeHours)), steps);
    }

    internal static Phase PhaseAt(Rule rule, IReadOnlyList<double> doses, double now)
    {
        // Dependence is judged on steps at the last dose, not the faded count, so a human stays
        // dependent until CleanHours pass. With no dose at or before now the count is 0, which is
        // below every DependentAt in Rules, so the Last call below always finds a dose.
        if (StepsAt(doses, now).AtLastDose < rule.DependentAt) return Phase.None;
        double since = now - doses.Last(t => t <= now);
        if (since >= CleanHours) return Phase.None;
        if (since >= rule.OnsetHours) return Phase.Withdrawal;
        // Phases by hours since the last dose. Example for rootfire: 10 h is Dependent, 30 h
        // Craving, 50 h Withdrawal and 144 h None. A NaN gap lands in Dependent.
        if (!(since >= rule.CraveHours)) return Phase.Dependent;
        return Phase.Craving;
    }

    static bool Link()
    {
        // After a completed read, the answer is fixed: the reader if both delegates were found,
        // and nothing otherwise.
        if (_linked) return _dosesOf != null;
        try
        {
            // An absent or null surface returns false without setting _linked, so later calls try
            // again.
            if (!RenriMex.NativeKit.Shared.TryRead<Dictionary<string, object>>("renrimex.farming", "doses", 1, out var surface) || surface == null)
                return false;
            _dosesOf = surface.TryGetValue("DosesOf", out var dosesOf) ? dosesOf as Func<object, string, double[]> : null;
            _now = surface.TryGetValue("NowHours", out var nowHours) ? nowHours as Func<double> : null;
            _linked = true;
            MentalStatesMod.Log(_dosesOf != null && _now != null
                ? "dependence: reading Hearth & Harvest's doses"
                : "dependence: Hearth & Harvest's doses have no DosesOf/NowHours here: no dependence");
            // A reader without a clock is dropped, so callers need only test _dosesOf.
            if (_now == null) _dosesOf = null;
        }
        catch (Exception e)
        {
            // An exception leaves _linked false, so the read is retried on each call but logged
            // only once.
            if (!_said)
            {
                _said = true;
                MentalStatesMod.Log("dependence: could not read the doses: " + e.Message);
            }
        }
        return _dosesOf != null;
    }

    internal static Phase Of(Human h, string kind)
    {
        // Unknown kinds, a null human or no link answer None before the other mod is called.
        if (h is null || kind == null || !Rules.TryGetValue(kind, out var rule) || !Link()) return Phase.None;
        try
        {
            // Calls into the other mod. A throw from either delegate is caught below and read as
            // None.
            var doses = _dosesOf(h, kind);
            return doses == null || doses.Length == 0 ? Phase.None : PhaseAt(rule, doses, _now());
        }
        catch
        {
            return Phase.None;
        }
    }

    internal static int StepsOf(Human h, string kind)
    {
        // Unlike Of, this passes an unknown kind straight to the dose reader.
        if (h is null || kind == null || !Link()) return 0;
        try
        {
            var doses = _dosesOf(h, kind);
            return doses == null || doses.Length == 0 ? 0 : StepsAt(doses, _now()).Now;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>The work speed factor of a human in withdrawal.</summary>
    internal static double Multiplier(Human h, string stat)
    {
        // Only the GlobalWorkSpeed stat is affected, and only from the cache Tick fills, so stat
        // queries never call the other mod.
        if (stat != "GlobalWorkSpeed" || _withdrawing.Count == 0 || h is null) return 1;
        return _withdrawing.TryGetValue(h, out var factor) ? factor : 1;
    }

    internal static void Tick()
    {
        if (!Link()) return;
        var map = World.Active?.ActiveMap;
        if (map is null)
        {
            // With no active map the cache empties and the clock restarts, so the next tick adds
            // no strain for the gap; stats are recalculated without the factor.
            var held = _withdrawing.Keys.ToList();
            _withdrawing.Clear();
            foreach (var h in held) Recalculate(h);
            _lastTick = double.NaN;
            return;
        }
        double now = _now();
        if (double.IsNaN(now)) return;
        // Elapsed hours are capped at 1, and a clock that went backwards gives 0. Example: ticks
        // at 10.0 and 10.25 h give 0.25, so rootfire withdrawal adds 0.0025 strain; a 5 h gap
        // still adds only 0.01.
        double elapsed = double.IsNaN(_lastTick) || now < _lastTick ? 0 : Math.Min(1, now - _lastTick);
        _lastTick = now;

        foreach (var h in map.GetSpawnedEntities<Human>())
        {
            // Only spawned, living humans of the player's faction are processed; the faction is
            // compared by reference to the faction def.
            if (h is null || h.IsDestroyed || (object)h.Faction != FactionDecOf.Player) continue;
            if (h.Health?.IsDead ?? false) continue;

            // Factors multiply across substances: rootfire and spirit withdrawal together give 0.9
            // times 0.95 = 0.855.
            double speed = 1;
            bool withdrawing = false;
            foreach (var (kind, rule) in Rules)
            {
                double[] doses;
                // A throw from the reader skips only that substance for this human.
                try { doses = _dosesOf(h, kind); }
                catch { continue; }

                var mood = Dec.Database<MoodEffectDec>.Get(rule.Mood);
                // shown means the withdrawal mood effect is already on the human, so it is added
                // once and removed once.
                bool shown = mood is not null && h.Mood is not null && h.Mood.TimedEffects.ContainsKey(mood);
                if (doses != null && doses.Length > 0 && PhaseAt(rule, doses, now) == Phase.Withdrawal)
                {
                    withdrawing = true;
                    speed *= rule.WorkSpeed;
                    if (!shown && mood is not null && h.Mood is not null)
                    {
                        // The effect lasts until the human would be clean. Example: 60 h after the
                        // last dose, 84 h remain; at least 1 h is always given.
                        double left = CleanHours - (now - doses.Last(t => t <= now));
                        h.Mood.AddTimedMoodEffect(mood, (float)Math.Max(1, left));
                        MentalStatesMod.Log($"dependence: {Mind.Name(h)} is in {kind} withdrawal ({left:0} h unless they take it again)");
                    }
                    // No strain is added on a tick with no elapsed time, such as the first.
                    if (elapsed > 0)
                    {
                        // A failure here is swallowed, so the loop carries on to the next
                        // substance and human.
                        try { MindBreaks.AddStrain(h, rule.StrainPerHour * elapsed, kind + " withdrawal"); }
                        catch { }
                    }
                }
                else if (shown)
                {
                    // When the phase is not Withdrawal but the effect is on, the effect is removed
                    // and the mood recomputed. This also runs when the human has no doses.
                    try
                    {
                        h.Mood.TimedEffects.Remove(mood);
                        h.Mood.ResetCurrentMood();
                    }
                    catch { }
                    MentalStatesMod.Log($"dependence: {Mind.Name(h)}'s {kind} withdrawal is over");
                }
            }

            bool had = _withdrawing.TryGetValue(h, out var was);
            if (withdrawing)
            {
                // Stats are recalculated only when the factor first appears, changes by more than
                // 1e-6, or goes away, not on every tick.
                if (!had || Math.Abs(was - speed) > 1e-6)
                {
                    _withdrawing[h] = speed;
                    Recalculate(h);
                }
            }
            else if (had)
            {
                _withdrawing.Remove(h);
                Recalculate(h);
            }
        }

        // Destroyed or unmapped humans are dropped from the cache after the pass, and their stats
        // recalculated without the factor.
        foreach (var gone in _withdrawing.Keys.Where(k => k.IsDestroyed || k.Map is null).ToList())
        {
            _withdrawing.Remove(gone);
            Recalculate(gone);
        }
    }

    static void Recalculate(Human h)
    {
        try { h.Stats.Recalculate(); }
        catch { }
    }

    /// <summary>Offer the dependence readings to other mods.</summary>
    internal static void Publish()
    {
        // Each reader takes an object and casts it with as, so anything that is not a Human gets 0
        // or false.
        var surface = new Dictionary<string, object>
        {
            ["Kinds"] = Rules.Keys.ToArray(),
            ["StepsOf"] = new Func<object, string, int>((p, k) => StepsOf(p as Human, k)),
            ["Dependent"] = new Func<object, string, bool>((p, k) => Of(p as Human, k) != Phase.None),
            ["Withdrawing"] = new Func<object, string, bool>((p, k) => Of(p as Human, k) == Phase.Withdrawal),
            ["Craves"] = new Func<object, string, bool>((p, k) => Of(p as Human, k) is Phase.Craving or Phase.Withdrawal)
        };
        // Published under a key with version 1, as a factory that always returns this same
        // dictionary.
        RenriMex.NativeKit.Shared.Publish("renrimex.mind", "dependence", 1, new Func<object>(() => surface));
    }

    /// <summary>Log every colonist's dependence steps and phase.</summary>
    internal static void Report()
    {
        var map = World.Active?.ActiveMap;
        if (map is null) return;
        // Forces a link attempt so the log says whether dose data is available.
        if (!Link())
        {
            MentalStatesMod.Log("  dependence: Hearth & Harvest's doses are not published here");
            return;
        }
        foreach (var h in map.GetSpawnedEntities<Human>().Where(x => (object)x.Faction == FactionDecOf.Player))
            MentalStatesMod.Log("  dependence " + Mind.Name(h) + ": "
                + string.Join(", ", Rules.Keys.Select(k => $"{k} {StepsOf(h, k)} steps ({Of(h, k)})")));
    }
}
