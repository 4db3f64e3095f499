// Stand-in for the game's API (Ascent.Entities): entities, health, agents and humans, combat, mental states, needs, moods, traits and stats; plain code written from the mod's calls.
using System.Runtime.CompilerServices;
using System.Text;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using Task = Ascent.AI.Task;

namespace Ascent.Entities
{
    // ---------------------------------------------------------------- things on a map

    public class Entity
    {
        public Vector3 PositionWorld { get; set; }
        public Map Map { get; internal set; }
        public bool IsSpawned => Map != null;
        public bool IsDestroyed { get; private set; }
        public string Label { get; set; } = "thing";
        public virtual string ShortNameOrLabel => Label;
        public SimpleHealthTracker Health { get; protected set; }
        public StatHolder Stats { get; }

        public Entity() { Stats = new StatHolder(this); }

        /// <summary>Takes the entity off its map (nothing happens to one not spawned).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Despawn()
        {
            if (Map == null) return;
            Map.Remove(this);
            Map = null;
            OnDespawned();
        }

        /// <summary>Marks it destroyed and despawns it.</summary>
        public void Destroy()
        {
            if (IsDestroyed) return;
            IsDestroyed = true;
            Despawn();
        }

        protected virtual void OnDespawned() { }
    }

    public class StaticEntityDec : global::Dec.Dec
    {
        public string Label;
        public bool IsStructuralSupport;
        public bool IsSittable;
        public bool IsEatSurface;
        public float MaxHitPoints = 100f;
    }

    /// <summary>Furniture and other things that stand still: chairs and tables are plain StaticEntity.</summary>
    public class StaticEntity : Entity
    {
        public StaticEntityDec StaticEntityDec { get; }

        public StaticEntity(StaticEntityDec dec)
        {
            StaticEntityDec = dec ?? throw new ArgumentNullException(nameof(dec));
            Label = dec.Label ?? dec.DecName;
            Health = new SimpleHealthTracker(this, dec.MaxHitPoints);
        }
    }

    public class Bed : StaticEntity
    {
        public static readonly StaticEntityDec DefaultDec = new() { DecName = "Bed", Label = "bed", IsSittable = false };
        public Bed(StaticEntityDec dec = null) : base(dec ?? DefaultDec) { }
    }

    public struct DamageData
    {
        public Entity Source;
        public float Amount;
    }

    public class SimpleHealthTracker
    {
        public Entity Owner;
        public float MaxHitPoints;
        public float HitPoints;
        public bool IsDead { get; private set; }
        public bool IsDowned { get; private set; }

        public SimpleHealthTracker(Entity owner, float maxHitPoints = 100f)
        {
            Owner = owner;
            MaxHitPoints = HitPoints = maxHitPoints;
        }

        /// <summary>A thing brought to 0 is destroyed and despawned; an agent brought to 0 is downed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Damage(DamageData data)
        {
            if (IsDead || Owner == null || Owner.IsDestroyed || data.Amount <= 0) return;
            HitPoints = Math.Max(0f, HitPoints - data.Amount);
            if (HitPoints > 0) return;
            if (Owner is Agent) Down();
            else Owner.Destroy();
        }

        /// <summary>The host's call: the agent falls (hit points are left as they are).</summary>
        public void Down()
        {
            if (IsDead) return;
            IsDowned = true;
            (Owner as Agent)?.RefreshActiveTask();
        }

    }

    // ---------------------------------------------------------------- agents

    public enum Gender { Male, Female }

    public class NeedDec : global::Dec.Dec
    {
    }

    public static class NeedDecOf
    {
        public static readonly NeedDec Food = new() { DecName = "Food" };
        public static readonly NeedDec Sleep = new() { DecName = "Sleep" };
        public static readonly NeedDec Comfort = new() { DecName = "Comfort" };
    }

    public class AgentNeed
    {
        public float Max = 100f;
        /// <summary>Game hours for a full need to fall to empty.</summary>
        public float HoursToEmpty = 24f;
    }

    public class AgentDec : global::Dec.Dec
    {
        public Dictionary<NeedDec, AgentNeed> Needs = new();

        /// <summary>A human: food empties in 16 h, sleep in 20 h, comfort in 24 h; each has a Max of 100.</summary>
        public static readonly AgentDec DefaultHuman = new()
        {
            DecName = "Human",
            Needs =
            {
                [NeedDecOf.Food] = new AgentNeed { Max = 100f, HoursToEmpty = 16f },
                [NeedDecOf.Sleep] = new AgentNeed { Max = 100f, HoursToEmpty = 20f },
                [NeedDecOf.Comfort] = new AgentNeed { Max = 100f, HoursToEmpty = 24f },
            },
        };
    }

    public class NeedTracker
    {
        private readonly Agent _owner;
        private readonly Dictionary<NeedDec, float> _values = new();

        public NeedTracker(Agent owner)
        {
            _owner = owner;
            foreach (var (need, spec) in owner.AgentDec.Needs) _values[need] = spec.Max;
        }

        /// <summary>0..1; a need the agent does not have reads 1.</summary>
        public float GetNormalizedValue(NeedDec need)
            => need != null && _values.TryGetValue(need, out var v) && _owner.AgentDec.Needs.TryGetValue(need, out var spec) && spec.Max > 0
                ? v / spec.Max : 1f;

        /// <summary>Adds (or with a negative amount takes) to the need, kept within 0..Max.</summary>
        public void AddValue(NeedDec need, float amount)
        {
            if (need == null || !_values.TryGetValue(need, out var v)) return;
            _values[need] = Math.Clamp(v + amount, 0f, _owner.AgentDec.Needs[need].Max);
        }

        /// <summary>The host's call: sets a need as a fraction of its Max.</summary>
        public void SetNormalizedValue(NeedDec need, float fraction)
        {
            if (need == null || !_values.ContainsKey(need)) return;
            _values[need] = Math.Clamp(fraction, 0f, 1f) * _owner.AgentDec.Needs[need].Max;
        }

        internal void Fall(float seconds)
        {
            foreach (var (need, spec) in _owner.AgentDec.Needs)
                if (spec.HoursToEmpty > 0) AddValue(need, -spec.Max * seconds / (spec.HoursToEmpty * 3600f));
        }
    }

    public class Agent : Entity
    {
        private static readonly DecisionNode_Eat EatNode = new();
        private static readonly DecisionNode_Idle IdleNode = new();
        private MentalStateDec _taskState;

        public string Name { get; set; }
        public override string ShortNameOrLabel => Name ?? Label;
        public FactionDec Faction { get; set; }
        public Gender Gender { get; set; }
        public AgentDec AgentDec { get; }
        public NeedTracker Needs { get; }
        public MentalStateTracker Mental { get; }
        public CombatTracker Combat { get; }
        public Pathfinder PathFinder { get; }
        public Task ActiveTask { get; private set; }
        public bool IsDeadOrDowned => Health.IsDead || Health.IsDowned;

        public Agent(string name, FactionDec faction, Gender gender, AgentDec dec)
        {
            Name = name;
            Label = name;
            Faction = faction;
            Gender = gender;
            AgentDec = dec ?? AgentDec.DefaultHuman;
            Health = new SimpleHealthTracker(this, 100f);
            Needs = new NeedTracker(this);
            Mental = new MentalStateTracker(this);
            Combat = new CombatTracker(this);
            PathFinder = new Pathfinder(this);
        }

        public void ClearAllTasks() => ActiveTask = null;

        /// <summary>The host's (and the world's) call: this task now, whatever came before.</summary>
        public void StartTask(Task task)
        {
            ActiveTask = task;
            _taskState = Mental.State;
        }

        /// <summary>
        /// Chooses the task: lying still while downed; in a mental state, that state's worker; when the
        /// worker gives none, a meal when hungry (DecisionNode_Eat), else idling (DecisionNode_Idle).
        /// </summary>
        public void RefreshActiveTask()
        {
            if (Health.IsDead) { ClearAllTasks(); return; }
            Task task = null;
            if (Health.IsDowned) task = new TaskIncapacitated(this);
            else
            {
                var worker = Mental.State?.WorkerInstance;
                if (worker != null && (!worker.TryGetTaskFor(this, out task) || task == null)) task = null;
                if (task == null && (!EatNode.TryGetTaskFor(this, out task) || task == null)) task = null;
                if (task == null && (!IdleNode.TryGetTaskFor(this, out task) || task == null)) task = null;
            }
            StartTask(task);
        }

        /// <summary>No task, a finished one, one chosen under another mental state, or up while downed.</summary>
        internal bool NeedsNewTask => ActiveTask == null || ActiveTask.IsDone || _taskState != Mental.State
                                      || (Health.IsDowned && ActiveTask is not TaskIncapacitated);

        protected override void OnDespawned() => ClearAllTasks();
    }

    public class TraitDec : global::Dec.Dec
    {
    }

    public class TraitTracker
    {
        private readonly List<TraitDec> _traits = new();
        public List<TraitDec> GetAllTraits() => _traits.ToList();

        /// <summary>The host's call: adds the trait of this name (made and registered if no dec has it).</summary>
        public TraitDec Add(string decName)
        {
            var dec = global::Dec.Database<TraitDec>.Get(decName);
            if (dec == null) { dec = new TraitDec { DecName = decName }; global::Dec.Database.Register(dec); }
            if (!_traits.Contains(dec)) _traits.Add(dec);
            return dec;
        }

    }

    public class Human : Agent
    {
        public MoodTracker Mood { get; }
        public TraitTracker Traits { get; } = new();
        /// <summary>Set for a visiting group.</summary>
        public object Group { get; set; }

        public Human(string name, FactionDec faction, Gender gender = Gender.Male, AgentDec dec = null)
            : base(name, faction, gender, dec ?? AgentDec.DefaultHuman)
        {
            Mood = new MoodTracker();
        }
    }

    // ---------------------------------------------------------------- combat

    public class CombatTracker
    {
        private readonly Agent _owner;
        public bool IsDrafted { get; set; }
        public AttackController AttackController { get; }
        public PostureController PostureController { get; }

        public CombatTracker(Agent owner)
        {
            _owner = owner;
            AttackController = new AttackController(owner);
            PostureController = new PostureController(owner);
        }

        /// <summary>Drops any fight under way.</summary>
        public void ClearAttackTarget()
        {
            if (_owner.ActiveTask is TaskFight) _owner.ClearAllTasks();
        }
    }

    public class AttackController
    {
        private readonly Agent owner;
        public AttackController(Agent owner) { this.owner = owner; }

        /// <summary>The nearest hostile agent within 25 that is not dead or downed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryFindTarget(out Entity target)
        {
            target = null;
            var map = owner?.Map;
            var factions = World.Active?.FactionManager;
            if (map == null || factions == null || owner.Faction == null) return false;
            float best = 25f * 25f;
            foreach (var other in map.GetSpawnedEntities<Agent>())
            {
                if (other == owner || other.Faction == null || other.IsDeadOrDowned) continue;
                if (!factions.IsRelationshipHostile(owner.Faction, other.Faction)) continue;
                float d = other.PositionWorld.DistanceSquaredTo(owner.PositionWorld);
                if (d <= best) { best = d; target = other; }
            }
            return target != null;
        }

        /// <summary>An agent on the same map within 1.5 units; never a static thing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAttackTarget(Entity target, out Vector3 aimPoint)
        {
            aimPoint = default;
            if (target is not Agent || !target.IsSpawned || target.Map != owner?.Map) return false;
            if (target.PositionWorld.DistanceTo(owner.PositionWorld) > 1.5f) return false;
            aimPoint = target.PositionWorld;
            return true;
        }
    }

    public class PostureController
    {
        private readonly Agent owner;
        public PostureController(Agent owner) { this.owner = owner; }

        /// <summary>A drafted pawn, anyone not of the player's faction, or a pawn whose task is a fight (TaskFight).</summary>
        public bool CanAttack
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => owner != null && (owner.Combat.IsDrafted || owner.Faction != FactionDecOf.Player || owner.ActiveTask is TaskFight);
        }
    }

    // ---------------------------------------------------------------- mental states

    public class MentalStateTracker
    {
        private static readonly Random Rng = new();
        private readonly Agent owner;
        /// <summary>Seconds left; a dec with DurationHours.Max of 0 or less runs until ended.</summary>
        private float duration;
        private bool unlimited;

        public MentalStateDec State { get; private set; }

        public MentalStateTracker(Agent owner) { this.owner = owner; }

        /// <summary>Enters the state, draws its length from DurationHours and chooses the agent's task at once.</summary>
        public void StartMentalState(MentalStateDec dec)
        {
            if (dec == null) return;
            State = dec;
            float min = Math.Max(0f, dec.DurationHours.Min), max = Math.Max(min, dec.DurationHours.Max);
            unlimited = max <= 0f;
            duration = (float)(min + (max - min) * Rng.NextDouble()) * 3600f;
            owner.RefreshActiveTask();
        }

        public void EndMentalState()
        {
            State = null;
            duration = 0f;
            unlimited = false;
        }

        /// <summary>One game second: counts the duration down and ends the state at 0.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (State == null || unlimited) return;
            duration -= 1f;
            if (duration <= 0f) EndMentalState();
        }
    }

    // ---------------------------------------------------------------- moods

    public class MoodEffectDec : global::Dec.Dec
    {
        public string Label;
        public float DurationHours;
        public float Magnitude;
    }

    public class ConditionalMoodEffect
    {
        public string Label;
        public float Magnitude;
    }

    public class MoodTracker
    {
        /// <summary>The mood before any effect; the host sets it.</summary>
        public float BaseMood { get; set; } = 0.5f;
        /// <summary>Each timed effect and its hours left.</summary>
        public Dictionary<MoodEffectDec, float> TimedEffects { get; } = new();
        public List<ConditionalMoodEffect> ConditionalEffects { get; } = new();

        /// <summary>The base mood plus every effect's magnitude, kept within 0..1.</summary>
        public float CurrentMood
            => Math.Clamp(BaseMood + TimedEffects.Keys.Sum(e => GetStackMagnitudeFor(e)) + ConditionalEffects.Sum(e => e?.Magnitude ?? 0f), 0f, 1f);

        public float GetStackMagnitudeFor(MoodEffectDec dec)
            => dec != null && TimedEffects.ContainsKey(dec) ? dec.Magnitude : 0f;

        /// <summary>Adds the effect for this many hours, or refreshes it to the longer of the two.</summary>
        public void AddTimedMoodEffect(MoodEffectDec dec, float hours)
        {
            if (dec == null || !(hours > 0)) return;
            TimedEffects[dec] = TimedEffects.TryGetValue(dec, out var left) ? Math.Max(left, hours) : hours;
        }

        /// <summary>Re-reads the mood: effects with no time left are dropped.</summary>
        public void ResetCurrentMood()
        {
            foreach (var dec in TimedEffects.Where(kv => kv.Value <= 0f).Select(kv => kv.Key).ToList())
                TimedEffects.Remove(dec);
        }

        internal void RunDown(float hours)
        {
            foreach (var dec in TimedEffects.Keys.ToList()) TimedEffects[dec] -= hours;
            ResetCurrentMood();
        }
    }

    // ---------------------------------------------------------------- stats

    public class StatDec : global::Dec.Dec
    {
        public string Label;
        public float BaseValue = 1f;
        private StatWorker _worker;
        public StatWorker Worker => _worker ??= new StatWorker(this);

        /// <summary>The stat's value for the entity: its base value.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual float CalculateValueFor(Entity entity) => BaseValue;
    }

    public class StatWorker
    {
        public StatDec Dec { get; set; }
        public StatWorker(StatDec dec) { Dec = dec; }

        /// <summary>Appends the base line of the stat's readout.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void GetReadoutFor(Entity entity, StringBuilder stringBuilder)
        {
            if (Dec == null) return;
            stringBuilder.AppendLine($"Base value: {Dec.BaseValue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}");
        }
    }

    public static class StatDecOf
    {
        public static readonly StatDec GlobalWorkSpeed = new() { DecName = "GlobalWorkSpeed", Label = "global work speed" };
        public static readonly StatDec ShootingAccuracy = new() { DecName = "ShootingAccuracy", Label = "shooting accuracy" };
        public static readonly StatDec MeleeHitChance = new() { DecName = "MeleeHitChance", Label = "melee hit chance" };
        public static readonly StatDec IntelGatherChance = new() { DecName = "IntelGatherChance", Label = "intel gather chance" };
        public static readonly StatDec TreatmentQuality = new() { DecName = "TreatmentQuality", Label = "treatment quality" };
        public static readonly StatDec PlantWorkingSpeed = new() { DecName = "PlantWorkingSpeed", Label = "plant working speed" };
        public static IReadOnlyList<StatDec> All => new[] { GlobalWorkSpeed, ShootingAccuracy, MeleeHitChance, IntelGatherChance, TreatmentQuality, PlantWorkingSpeed };
    }

    /// <summary>An entity's stats: each value is read once through StatDec.CalculateValueFor and kept until Recalculate.</summary>
    public class StatHolder
    {
        private readonly Entity _owner;
        private readonly Dictionary<StatDec, float> _cache = new();
        public StatHolder(Entity owner) { _owner = owner; }

        public float GetValue(StatDec stat)
        {
            if (!_cache.TryGetValue(stat, out var v)) _cache[stat] = v = stat.CalculateValueFor(_owner);
            return v;
        }

        /// <summary>Recomputes every value read so far.</summary>
        public void Recalculate()
        {
            foreach (var stat in _cache.Keys.ToList()) _cache[stat] = stat.CalculateValueFor(_owner);
        }

        /// <summary>The stat's readout through its worker.</summary>
        public string GetReadout(StatDec stat)
        {
            var sb = new StringBuilder();
            stat.Worker.GetReadoutFor(_owner, sb);
            return sb.ToString();
        }
    }
}
