// Stand-in for the game's creature AI (Vintagestory.GameContent): a task runner and the seek-entity task.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public abstract class AiTaskBase
    {
        public EntityAgent entity;
        public bool Active;
        /// <summary>
        /// The config is ignored here. The game's task base reads settings such as the task's
        /// priority from it.
        /// </summary>
        protected AiTaskBase(EntityAgent entity, JsonObject config) { this.entity = entity; }
        public abstract bool ShouldExecute();
        public virtual void StartExecute() => Active = true;
        public virtual bool ContinueExecute(float dt) => true;
        public virtual void FinishExecute() => Active = false;
    }

    public abstract class AiTaskBaseTargetable : AiTaskBase
    {
        public Entity targetEntity;
        protected AiTaskBaseTargetable(EntityAgent entity, JsonObject config) : base(entity, config) { }

        /// <summary>A living, non-creative player within range.</summary>
        public virtual bool CanSensePlayer(EntityPlayer eplr, double range)
        {
            if (eplr == null || !eplr.Alive) return false;
            var mode = eplr.Player?.WorldData?.CurrentGameMode;
            if (mode == EnumGameMode.Creative || mode == EnumGameMode.Spectator) return false;
            return eplr.Pos.SquareDistanceTo(entity.Pos.X, entity.Pos.Y, entity.Pos.Z) <= range * range;
        }
    }

    /// <summary>Seeks the nearest player it can sense within its seeking range and walks to it.</summary>
    public class AiTaskSeekEntity : AiTaskBaseTargetable
    {
        readonly float seekingRange;
        public AiTaskSeekEntity(EntityAgent entity, JsonObject config) : base(entity, config)
        {
            seekingRange = config?["seekingRange"].AsFloat(20) ?? 20;
        }

        public float getSeekRange() => seekingRange;

        public override bool ShouldExecute()
        {
            float range = getSeekRange();
            targetEntity = entity.World.AllOnlinePlayers.Select(p => p.Entity)
                .Where(e => e != null && CanSensePlayer(e, range))
                .OrderBy(e => e.Pos.SquareDistanceTo(entity.Pos.X, entity.Pos.Y, entity.Pos.Z)).FirstOrDefault();
            return targetEntity != null;
        }

        /// <summary>Walks toward the target (2 blocks a second) until it is within 1.5 blocks or lost.</summary>
        public override bool ContinueExecute(float dt)
        {
            if (targetEntity == null || !targetEntity.Alive) return false;
            double dx = targetEntity.Pos.X - entity.Pos.X, dz = targetEntity.Pos.Z - entity.Pos.Z;
            double dist = Math.Sqrt(dx * dx + dz * dz);
            if (dist <= 1.5 || dist > getSeekRange() * 1.5) return false;
            double step = Math.Min(dist - 1.5, 2 * dt);
            // Moves in a straight line on X and Z, with no path finding and no collisions. The
            // game's seek task walks along a path it has found.
            entity.Pos.X += dx / dist * step;
            entity.Pos.Z += dz / dist * step;
            return true;
        }
    }

    /// <summary>Runs a creature's AI tasks on the server: starts one that should execute, keeps it while it continues.</summary>
    public class EntityBehaviorTaskAI : EntityBehavior
    {
        public readonly List<AiTaskBase> Tasks = new();
        public EntityBehaviorTaskAI(Entity entity) : base(entity) { }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            foreach (var t in attributes?["aitasks"].AsArray() ?? Array.Empty<JsonObject>())
                if (t["code"].AsString() == "seekentity") Tasks.Add(new AiTaskSeekEntity((EntityAgent)entity, t));
        }

        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
            foreach (var t in Tasks)
            {
                if (t.Active) { if (!t.ContinueExecute(deltaTime)) t.FinishExecute(); }
                else if (t.ShouldExecute()) t.StartExecute();
            }
        }
    }
}
