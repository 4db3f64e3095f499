// Stand-in for the game's API (Ascent.Worlds, Ascent.Maps): the world and its tick, time, factions, maps; plain code written from the mod's calls.
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;
using Task = Ascent.AI.Task;

namespace Ascent.Worlds
{
    public class GameTime
    {
        public TimeSpan CurrentTime { get; set; }
    }

    public class World
    {
        public static World Active { get; set; }

        public Map HomeMap { get; }
        public Map ActiveMap => HomeMap;
        public FactionManager FactionManager { get; } = new();
        public GameTime Time { get; } = new();

        /// <summary>A world whose home map is also the active one. Set <see cref="Active"/> to use it.</summary>
        public World(Map home)
        {
            HomeMap = home;
        }

        /// <summary>One game second: time, each spawned agent of the active map, then one frame of the scene tree.</summary>
        public void Tick()
        {
            Time.CurrentTime += TimeSpan.FromSeconds(1);
            Map map = ActiveMap;
            if (map != null)
            {
                foreach (Agent agent in map.GetSpawnedEntities<Agent>())
                    TickAgent(agent, map);
            }
            (Godot.Engine.GetMainLoop() as SceneTree)?.RunFrame();
        }

        private void TickAgent(Agent agent, Map map)
        {
            bool Here() => agent.Map == map && !agent.IsDestroyed && !agent.Health.IsDead;
            if (!Here()) return;
            agent.Mental.Update();
            if (!Here()) return;
            agent.Needs.Fall(1f);
            if (agent is Human h) h.Mood.RunDown(1f / 3600f);
            if (agent.NeedsNewTask) agent.RefreshActiveTask();
            if (!Here()) return;
            agent.ActiveTask?.Step();
            if (!Here() || agent.IsDeadOrDowned) return;
            // Drafted pawns and anyone not of the player's faction fight whoever is hostile to them.
            if ((agent.Combat.IsDrafted || agent.Faction != FactionDecOf.Player)
                && agent.ActiveTask is not TaskFight && agent.ActiveTask is not TaskMeleeAttack
                && agent.Combat.AttackController.TryFindTarget(out Entity target) && target != null)
                agent.StartTask(new TaskFight(agent, target));
        }
    }

    public class FactionDec : global::Dec.Dec
    {
    }

    public static class FactionDecOf
    {
        public static readonly FactionDec Player = new() { DecName = "Player" };
    }

    public enum FactionRelationship { Hostile, Neutral, Friendly }

    public class FactionManager
    {
        private readonly Dictionary<(FactionDec, FactionDec), FactionRelationship> _rel = new();

        /// <summary>How <paramref name="from"/> stands towards <paramref name="to"/>: Friendly to itself, Neutral unless set.</summary>
        public FactionRelationship GetRelationship(FactionDec from, FactionDec to)
        {
            if (from == null || to == null) return FactionRelationship.Neutral;
            if (from == to) return FactionRelationship.Friendly;
            return _rel.TryGetValue((from, to), out var r) ? r : FactionRelationship.Neutral;
        }

        /// <summary>Hostile when either side is hostile to the other.</summary>
        public bool IsRelationshipHostile(FactionDec a, FactionDec b)
            => GetRelationship(a, b) == FactionRelationship.Hostile || GetRelationship(b, a) == FactionRelationship.Hostile;

        /// <summary>The host's call: sets one direction only.</summary>
        public void SetRelationship(FactionDec from, FactionDec to, FactionRelationship relationship)
            => _rel[(from, to)] = relationship;

        /// <summary>The host's call: sets both directions.</summary>
        public void SetRelationshipBothWays(FactionDec a, FactionDec b, FactionRelationship relationship)
        {
            SetRelationship(a, b, relationship);
            SetRelationship(b, a, relationship);
        }
    }
}

namespace Ascent.Maps
{
    /// <summary>A flat grid of Width × Depth cells; 1 cell is 1 world unit, Y is ignored.</summary>
    public class Map
    {
        private readonly List<Entity> _spawned = new();
        public int Width { get; }
        public int Depth { get; }

        public Map(int width, int depth)
        {
            Width = Math.Max(1, width);
            Depth = Math.Max(1, depth);
        }

        /// <summary>Puts the entity on the cell (kept within bounds), taking it off any map it was on.</summary>
        public void Spawn(Entity entity, Vector3I cell)
        {
            if (entity == null || entity.IsDestroyed) return;
            entity.Map?._spawned.Remove(entity);
            entity.Map = this;
            entity.PositionWorld = PositionClampToBounds(cell).ToWorldSpace();
            _spawned.Add(entity);
        }

        internal void Remove(Entity entity) => _spawned.Remove(entity);

        /// <summary>A fresh list of the spawned entities of this type.</summary>
        public List<T> GetSpawnedEntities<T>() where T : Entity => _spawned.OfType<T>().ToList();

        public Vector3I PositionClampToBounds(Vector3I cell)
            => new(Math.Clamp(cell.X, 0, Width - 1), 0, Math.Clamp(cell.Z, 0, Depth - 1));

        public bool InBounds(Vector3I cell) => cell.X >= 0 && cell.X < Width && cell.Z >= 0 && cell.Z < Depth;
    }

    /// <summary>No paths are found; every spot inside the map counts as reachable.</summary>
    public class Pathfinder
    {
        public enum PathEndBehavior { ExactGoal, ExactGoalOrReachableNearestPos }

        private readonly Agent _owner;
        public Pathfinder(Agent owner) { _owner = owner; }

        public bool IsPathReachable(Vector3 position, PathEndBehavior behavior)
            => _owner?.Map != null && _owner.Map.InBounds(position.ToMapSpace());
    }
}
