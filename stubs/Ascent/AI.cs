// Stand-in for the game's API (Ascent.AI): tasks, task workers, decision nodes and mental-state decs; plain code written from the mod's calls.
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Ascent.AI
{
    /// <summary>Something an agent does, one step per game second, until it is done.</summary>
    public abstract class Task
    {
        public Agent Owner { get; }
        public int SecondsRun { get; private set; }
        protected bool Finished;

        protected Task(Agent owner) { Owner = owner; }

        public virtual bool IsDone => Finished;
        public abstract string InfoReadoutString { get; }

        /// <summary>One game second of the task.</summary>
        public void Step()
        {
            if (IsDone || Owner == null) return;
            SecondsRun++;
            OnStep();
        }

        protected abstract void OnStep();

        /// <summary>Walks up to <paramref name="speed"/> units towards the goal, stopping within <paramref name="stopWithin"/>; true once there.</summary>
        protected static bool WalkTowards(Agent a, Vector3 goal, float stopWithin, float speed)
        {
            var d = goal - a.PositionWorld;
            d.Y = 0;
            float dist = d.Length();
            if (dist <= stopWithin + 1e-4f) return true;
            float step = Math.Min(speed, dist - stopWithin);
            var p = a.PositionWorld + d.Normalized() * step;
            p.Y = 0;
            a.PositionWorld = p;
            return dist - step <= stopWithin + 1e-4f;
        }
    }

    /// <summary>Walks (3 units a second) to a cell, or to beside an entity, until within range; done after 30 s.</summary>
    public class TaskIdle : Task
    {
        public const int Seconds = 30;
        public const float WalkSpeed = 3f;
        public Vector3I Cell { get; }
        public Entity Near { get; }
        public int Range { get; }

        public TaskIdle(Agent owner, Vector3I cell, int range) : base(owner) { Cell = cell; Range = Math.Max(0, range); }
        public TaskIdle(Agent owner, Entity near, int range) : base(owner)
        {
            Near = near;
            Range = Math.Max(0, range);
            Cell = near?.PositionWorld.ToMapSpace() ?? default;
        }

        public override string InfoReadoutString => Near != null ? $"Idling near {Near.ShortNameOrLabel}." : $"Idling at {Cell}.";

        protected override void OnStep()
        {
            if (Near != null && (!Near.IsSpawned || Near.Map != Owner.Map)) { Finished = true; return; }
            Vector3 goal = Near != null ? Near.PositionWorld : Cell.ToWorldSpace();
            WalkTowards(Owner, goal, Near != null ? Math.Max(Range, 1) : Range, WalkSpeed);
            if (SecondsRun >= Seconds) Finished = true;
        }
    }

    internal static class Melee
    {
        internal static bool Gone(Agent owner, Entity target)
            => target == null || target.IsDestroyed || !target.IsSpawned || target.Map != owner.Map
               || (target is Agent a && a.IsDeadOrDowned);

        /// <summary>Steps onto a cell beside the target, then strikes it for 5 if the pawn may; true when a blow landed.</summary>
        internal static bool Strike(Agent owner, Entity target)
        {
            Beside(owner, target);
            if (!owner.Combat.PostureController.CanAttack || !owner.Combat.AttackController.CanAttackTarget(target, out _)) return false;
            target.Health?.Damage(new DamageData { Source = owner, Amount = 5f });
            return true;
        }

        private static void Beside(Agent owner, Entity target)
        {
            var tp = target.PositionWorld;
            var d = owner.PositionWorld - tp;
            int ox = Math.Abs(d.X) < 0.5f ? 0 : Math.Sign(d.X), oz = Math.Abs(d.Z) < 0.5f ? 0 : Math.Sign(d.Z);
            if (ox == 0 && oz == 0) ox = 1;
            var tries = new List<(int, int)> { (ox, oz) };
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                    if (x != 0 || z != 0) tries.Add((x, z));
            foreach (var (x, z) in tries)
            {
                var p = tp + new Vector3(x, 0, z);
                p.Y = 0;
                if (owner.Map == null || owner.Map.InBounds(p.ToMapSpace())) { owner.PositionWorld = p; return; }
            }
        }
    }

    /// <summary>
    /// Each second: beside the target, and a blow of 5 when PostureController and AttackController allow;
    /// done when the target is down, destroyed or gone, or after 30 s in a row without a blow allowed.
    /// </summary>
    public abstract class StrikeTask : Task
    {
        public const int GiveUpAfterRefusedSeconds = 30;
        private int _refused;
        public Entity Target { get; }
        protected StrikeTask(Agent owner, Entity target) : base(owner) { Target = target; }
        public override bool IsDone => Finished || Melee.Gone(Owner, Target);
        protected override void OnStep()
        {
            _refused = Melee.Strike(Owner, Target) ? 0 : _refused + 1;
            if (_refused >= GiveUpAfterRefusedSeconds) Finished = true;
        }
    }

    public class TaskMeleeAttack : StrikeTask
    {
        public TaskMeleeAttack(Agent owner, Entity target) : base(owner, target) { }
        public override string InfoReadoutString => $"Attacking {Target?.ShortNameOrLabel}.";
    }

    /// <summary>A fight (the game's own, or a berserker's).</summary>
    public class TaskFight : StrikeTask
    {
        public TaskFight(Agent owner, Entity target) : base(owner, target) { }
        public override string InfoReadoutString => $"Fighting {Target?.ShortNameOrLabel}.";
    }

    /// <summary>Eats where the pawn stands: a tenth of the food need each second, until full.</summary>
    public class TaskEat : Task
    {
        public TaskEat(Agent owner) : base(owner) { }
        public override string InfoReadoutString => "Eating.";
        protected override void OnStep()
        {
            if (Owner.AgentDec.Needs.TryGetValue(NeedDecOf.Food, out var spec)) Owner.Needs.AddValue(NeedDecOf.Food, spec.Max * 0.1f);
            if (Owner.Needs.GetNormalizedValue(NeedDecOf.Food) >= 0.999f || SecondsRun >= 60) Finished = true;
        }
    }

    /// <summary>Sleeps where the pawn stands: a hundredth of the sleep need each second, until full.</summary>
    public class TaskSleep : Task
    {
        public TaskSleep(Agent owner) : base(owner) { }
        public override string InfoReadoutString => "Sleeping.";
        protected override void OnStep()
        {
            if (Owner.AgentDec.Needs.TryGetValue(NeedDecOf.Sleep, out var spec)) Owner.Needs.AddValue(NeedDecOf.Sleep, spec.Max * 0.01f);
            if (Owner.Needs.GetNormalizedValue(NeedDecOf.Sleep) >= 0.999f || SecondsRun >= 200) Finished = true;
        }
    }

    /// <summary>Lies still: for as long as the pawn is downed, otherwise for 60 s.</summary>
    public class TaskIncapacitated : Task
    {
        public TaskIncapacitated(Agent owner) : base(owner) { }
        public override string InfoReadoutString => "Incapacitated.";
        protected override void OnStep()
        {
            if (!Owner.Health.IsDowned && SecondsRun >= 60) Finished = true;
        }
    }

    /// <summary>A talk with another pawn; nothing here starts one.</summary>
    public abstract class TaskTalk : Task
    {
        protected TaskTalk(Agent owner) : base(owner) { }
    }

    /// <summary>The stores always hold food: always a meal.</summary>
    public class TaskWorker_Eat
    {
        public bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = agent == null ? null : new TaskEat(agent);
            return task != null;
        }
    }

    /// <summary>Always a sleep where the pawn stands.</summary>
    public class TaskWorker_Sleep
    {
        public bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = agent == null ? null : new TaskSleep(agent);
            return task != null;
        }
    }

    /// <summary>A meal when food is under 0.3.</summary>
    public class DecisionNode_Eat
    {
        public const float HungryBelow = 0.3f;
        private static readonly TaskWorker_Eat Worker = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (agent == null || agent.Needs.GetNormalizedValue(NeedDecOf.Food) >= HungryBelow) return false;
            return Worker.TryGetTaskFor(agent, out task);
        }
    }

    /// <summary>Idling on a cell within 3 of where the pawn stands.</summary>
    public class DecisionNode_Idle
    {
        private static readonly Random Rng = new(1234);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (agent?.Map == null) return false;
            var here = agent.PositionWorld.ToMapSpace();
            int dx, dz;
            lock (Rng) { dx = Rng.Next(-3, 4); dz = Rng.Next(-3, 4); }
            task = new TaskIdle(agent, agent.Map.PositionClampToBounds(new Vector3I(here.X + dx, 0, here.Z + dz)), 0);
            return true;
        }
    }

    public struct FloatRange
    {
        public float Min, Max;
    }

    public class MentalStateDec : global::Dec.Dec
    {
        /// <summary>The state's length in game hours, drawn between Min and Max; a Max of 0 runs until the state is ended.</summary>
        public FloatRange DurationHours;
        /// <summary>A MentalStateWorker subclass; one instance per dec is made when first asked.</summary>
        public Type Worker;
        private MentalStateWorker _worker;

        public MentalStateWorker WorkerInstance
        {
            get
            {
                if (_worker == null && Worker != null && typeof(MentalStateWorker).IsAssignableFrom(Worker) && !Worker.IsAbstract)
                    _worker = (MentalStateWorker)Activator.CreateInstance(Worker);
                return _worker;
            }
        }

        public override void PostLoad(Action<string> reporter)
        {
            if (Worker == null) reporter?.Invoke($"{DecName}: no Worker");
            else if (!typeof(MentalStateWorker).IsAssignableFrom(Worker) || Worker.IsAbstract)
                reporter?.Invoke($"{DecName}: Worker {Worker.FullName} is not a concrete MentalStateWorker");
        }
    }

    public class MentalStateWorker
    {
        /// <summary>The task the state gives the agent; none by default.</summary>
        public virtual bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            return false;
        }
    }
}
