// Stand-in for the game's entities (Vintagestory.API.Common / .Common.Entities): creatures, players, stats, damage.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public abstract class Entity
    {
        public long EntityId;
        public AssetLocation Code;
        public IWorldAccessor World;
        public ICoreAPI Api;
        public SyncedTreeAttribute WatchedAttributes = new();
        public SyncedTreeAttribute Attributes = new();
        public EntityStats Stats;
        public Cuboidf SelectionBox = new(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
        public bool Swimming;
        public bool FeetInLiquid;
        public EnumEntityState State = EnumEntityState.Active;
        public double EyeHeight = 1.6;
        public List<EntityBehavior> SidedBehaviors = new();
        /// <summary>Activity code → game time (ms) it runs until.</summary>
        public Dictionary<string, long> ActivityTimers = new();

        protected Entity() { Stats = new EntityStats(this); }

        public EntityPos Pos { get; } = new EntityPos();
        /// <summary>
        /// Always the same object as Pos in this stub, unlike the game, which returns ServerPos on
        /// the server side.
        /// </summary>
        public EntityPos SidedPos => Pos;
        public Vec3d LocalEyePos => new Vec3d(0, EyeHeight, 0);
        public EntityProperties Properties { get; set; } = new EntityProperties();
        public IAnimationManager AnimManager { get; set; }
        public bool Alive { get => WatchedAttributes.GetInt("entityDead") == 0; set => WatchedAttributes.SetInt("entityDead", value ? 0 : 1); }
        public virtual bool ShouldDespawn => !Alive;

        public T GetBehavior<T>() where T : EntityBehavior => SidedBehaviors.OfType<T>().FirstOrDefault();

        public virtual void OnGameTick(float dt)
        {
            FeetInLiquid = LiquidAt(0);
            Swimming = FeetInLiquid && LiquidAt(1);
            foreach (var bh in SidedBehaviors.ToArray()) bh.OnGameTick(dt);
        }
        bool LiquidAt(double dy) => BlockAt(dy)?.IsLiquid() == true;
        /// <summary>The block at the entity's position, dy blocks up.</summary>
        public Block BlockAt(double dy) => World?.BlockAccessor.GetBlock(new BlockPos((int)Math.Floor(Pos.X), (int)Math.Floor(Pos.Y + dy), (int)Math.Floor(Pos.Z)));

        public bool IsActivityRunning(string key) => ActivityTimers.TryGetValue(key, out var until) && until > World.ElapsedMilliseconds;
        public void SetActivityRunning(string key, int milliseconds) => ActivityTimers[key] = World.ElapsedMilliseconds + milliseconds;

        /// <summary>The game's damage path: invulnerability, the behaviours (health applies it), then a short invulnerability.</summary>
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive || World.Side != EnumAppSide.Server) return false;
            if (IsActivityRunning("invulnerable") && !damageSource.IgnoreInvFrames && damageSource.Type != EnumDamageType.Heal) return false;
            // Only the behaviours change the damage here, unlike the game, which also applies
            // knockback and records the hit on the entity.
            foreach (var bh in SidedBehaviors.ToArray()) bh.OnEntityReceiveDamage(damageSource, ref damage);
            if (damageSource.Type != EnumDamageType.Heal && damage > 0) SetActivityRunning("invulnerable", 1000);
            return damage > 0;
        }

        /// <summary>Kills the entity; the world then tells the death listeners.</summary>
        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            // The despawn reason is ignored in this stub, so every call is treated as a death,
            // unlike the game, which handles non-death reasons differently.
            if (!Alive) return;
            Alive = false;
            WatchedAttributes.MarkPathDirty("entityDead");
            foreach (var bh in SidedBehaviors.ToArray()) bh.OnEntityDeath(damageSourceForDeath);
            (World as Vintagestory.StandIn.GameWorld)?.EntityDied(this, damageSourceForDeath);
        }

        public virtual bool TryGiveItemStack(ItemStack itemstack) => false;
        public override string ToString() => Code + " #" + EntityId;
    }

    public enum EnumDespawnReason { Death, Combusted, OutOfRange, PickedUp, Unload, Disconnect, Expire, Removed }

    public class EntityPos
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public float Yaw, Pitch;
        public int Dimension;
        public Vec3d Motion = new();
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public EntityPos SetPos(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3f GetViewVector()
        {
            float cp = (float)Math.Cos(Pitch);
            return new Vec3f(-(float)Math.Sin(Yaw) * cp, -(float)Math.Sin(Pitch), -(float)Math.Cos(Yaw) * cp);
        }
        public float SquareDistanceTo(double x, double y, double z) => (float)((X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z));
        public double DistanceTo(Vec3d pos) => Math.Sqrt(SquareDistanceTo(pos.X, pos.Y, pos.Z));
    }

    public abstract class EntityBehavior
    {
        public Entity entity;
        protected EntityBehavior(Entity entity) { this.entity = entity; }
        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
        public virtual void OnEntityDeath(DamageSource damageSourceForDeath) { }
    }

    public class EntityProperties
    {
        public AssetLocation Code;
        public EntityClientProperties Client = new();
    }

    public class EntityClientProperties
    {
        public Dictionary<string, AnimationMetaData> AnimationsByMetaCode = new();
        public Dictionary<uint, AnimationMetaData> AnimationsByCrc32 = new();
    }

    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
    }

    public interface IProjectile
    {
        ItemStack ProjectileStack { get; }
        Entity FiredBy { get; }
    }
}

namespace Vintagestory.API.Common
{
    public class EntityAgent : Entity
    {
        /// <summary>Hand slots of a creature; a player's come from its inventory.</summary>
        readonly InventoryGeneric hands = new(2, "hands", null);
        public virtual ItemSlot LeftHandItemSlot => hands[0];
        public virtual ItemSlot RightHandItemSlot => hands[1];
        public EntityControls Controls { get; } = new EntityControls();
        public override bool ReceiveDamage(DamageSource damageSource, float damage) => base.ReceiveDamage(damageSource, damage);
    }

    public class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public IPlayer Player => World?.PlayerByUid(PlayerUID);
        public override ItemSlot LeftHandItemSlot => (Player?.InventoryManager as IHandsInventoryManager)?.LeftHandSlot;
        public override ItemSlot RightHandItemSlot => Player?.InventoryManager?.ActiveHotbarSlot;
        public override bool TryGiveItemStack(ItemStack itemstack) => Player?.InventoryManager?.TryGiveItemstack(itemstack) ?? false;

        /// <summary>Intoxication wears off, one whole level in two minutes.</summary>
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            float intox = WatchedAttributes.GetFloat("intoxication");
            if (intox > 0) { WatchedAttributes.SetFloat("intoxication", Math.Max(0, intox - dt / 120)); WatchedAttributes.MarkPathDirty("intoxication"); }
        }
    }

    /// <summary>What the stand-in player's inventory manager adds to the interface: the left hand.</summary>
    public interface IHandsInventoryManager { ItemSlot LeftHandSlot { get; } }

    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
    }

    public class EntityControls
    {
        public bool ShiftKey { get; set; }
        public bool CtrlKey { get; set; }
        public bool Sneak { get; set; }
    }

    /// <summary>Keyed modifiers per stat category, kept in the watched "stats" tree so the client sees them.</summary>
    public class EntityStats
    {
        readonly Entity entity;
        public EntityStats(Entity entity) { this.entity = entity; }
        ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("stats");

        /// <summary>
        /// The persistent flag is ignored here, unlike the game, which uses it to decide whether
        /// the modifier is saved with the entity.
        /// </summary>
        public EntityStats Set(string category, string code, float value, bool persistent = false)
        {
            Tree.GetOrAddTreeAttribute(category).SetFloat(code, value);
            entity.WatchedAttributes.MarkPathDirty("stats");
            return this;
        }
        public EntityStats Remove(string category, string code)
        {
            Tree.GetTreeAttribute(category)?.RemoveAttribute(code);
            entity.WatchedAttributes.MarkPathDirty("stats");
            return this;
        }
        public bool TryGetValue(string category, string code, out float value)
        {
            var cat = Tree.GetTreeAttribute(category);
            value = cat?.GetFloat(code) ?? 0;
            return cat?.HasAttribute(code) == true;
        }
        /// <summary>The sum of a category's modifiers.</summary>
        public float Sum(string category) => Tree.GetTreeAttribute(category)?.Sum(kv => kv.Value.GetValue() is float f ? f : 0) ?? 0;
        /// <summary>Base 1 plus every modifier, as the game blends multipliers like walkspeed or hungerrate; extra points (maxhealthExtraPoints) start at 0.</summary>
        public float GetBlended(string category) => (category.EndsWith("ExtraPoints") ? 0 : 1) + Sum(category);
        public IEnumerable<string> Categories => Tree.Select(kv => kv.Key);
    }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public int DamageTier;
        public bool IgnoreInvFrames;
        public Entity SourceEntity;
        public Entity CauseEntity;
        public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }

    public interface IAnimationManager
    {
        bool StartAnimation(string configCode);
        void StopAnimation(string code);
        bool IsAnimationActive(params string[] anims);
    }

    public class AnimationMetaData
    {
        public string Code;
        public string Animation;
        public EnumAnimationBlendMode BlendMode;
        public float EaseInSpeed = 10, EaseOutSpeed = 10;
        public Dictionary<string, float> ElementWeight = new();
        public Dictionary<string, EnumAnimationBlendMode> ElementBlendMode = new();
        public uint CodeCrc32;
        public AnimationMetaData Clone() => new()
        {
            Code = Code, Animation = Animation, BlendMode = BlendMode, EaseInSpeed = EaseInSpeed, EaseOutSpeed = EaseOutSpeed,
            ElementWeight = new(ElementWeight), ElementBlendMode = new(ElementBlendMode), CodeCrc32 = CodeCrc32,
        };
        public AnimationMetaData Init()
        {
            // The hash of the lower-cased code stored here is not the game's CRC-32, so these
            // values will not match the ones the game computes for the same code.
            uint h = 2166136261;
            foreach (char c in (Code ?? "").ToLowerInvariant()) h = (h ^ c) * 16777619;
            CodeCrc32 = h;
            return this;
        }
    }
}
