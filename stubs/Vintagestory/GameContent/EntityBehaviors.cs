// Stand-in for the game's entity behaviours (Vintagestory.GameContent): health with damage over time, hunger, breathing, body temperature.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public delegate float OnDamagedDelegate(float damage, DamageSource dmgSource);

    /// <summary>Compares with both int and EnumDamageOverTimeEffectType.</summary>
    public struct DoTEffectKind
    {
        readonly int v;
        public DoTEffectKind(int v) { this.v = v; }
        public static implicit operator int(DoTEffectKind k) => k.v;
        public static implicit operator EnumDamageOverTimeEffectType(DoTEffectKind k) => (EnumDamageOverTimeEffectType)k.v;
        public static implicit operator DoTEffectKind(EnumDamageOverTimeEffectType v) => new((int)v);
    }

    public class DamageOverTimeEffect
    {
        public EnumDamageSource DamageSource;
        public EnumDamageType DamageType;
        public int DamageTier;
        public float Damage;
        public TimeSpan TickDuration;
        public TimeSpan PreviousTickTime;
        public int TicksLeft;
        public DoTEffectKind EffectType;
    }

    /// <summary>Health in the watched "health" tree; damage over time is dealt tick by tick.</summary>
    public class EntityBehaviorHealth : EntityBehavior
    {
        public event OnDamagedDelegate onDamaged;
        public List<DamageOverTimeEffect> ActiveDoTEffects { get; } = new();

        public EntityBehaviorHealth(Entity entity) : base(entity) { }

        ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("health");
        public float BaseMaxHealth { get => Tree.GetFloat("basemaxhealth", 20); set { Tree.SetFloat("basemaxhealth", value); MarkDirty(); } }
        public float MaxHealth => BaseMaxHealth + entity.Stats.Sum("maxhealthExtraPoints");
        public float Health
        {
            get => Tree.GetFloat("currenthealth", MaxHealth);
            set { Tree.SetFloat("currenthealth", value); entity.WatchedAttributes.MarkPathDirty("health"); }
        }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            if (!Tree.HasAttribute("basemaxhealth")) Tree.SetFloat("basemaxhealth", attributes?["maxhealth"].AsFloat(20) ?? 20);
            if (!Tree.HasAttribute("currenthealth")) Tree.SetFloat("currenthealth", MaxHealth);
        }

        /// <summary>Keeps health within the (possibly changed) maximum and sends it.</summary>
        public void MarkDirty()
        {
            Tree.SetFloat("maxhealth", MaxHealth);
            if (Health > MaxHealth) Tree.SetFloat("currenthealth", MaxHealth);
            entity.WatchedAttributes.MarkPathDirty("health");
        }

        public int ApplyDoTEffect(EnumDamageSource damageSource, EnumDamageType damageType, int damageTier, float totalDamage, TimeSpan totalTime, int ticksNumber, EnumDamageOverTimeEffectType effectType = EnumDamageOverTimeEffectType.Unknown)
        {
            if (ticksNumber <= 0) return -1;
            ActiveDoTEffects.Add(new DamageOverTimeEffect
            {
                DamageSource = damageSource, DamageType = damageType, DamageTier = damageTier,
                Damage = totalDamage / ticksNumber, TickDuration = totalTime / ticksNumber, TicksLeft = ticksNumber,
                PreviousTickTime = TimeSpan.FromMilliseconds(entity.World.ElapsedMilliseconds), EffectType = effectType,
            });
            return ActiveDoTEffects.Count - 1;
        }

        /// <summary>Stops up to amount effects of that kind.</summary>
        public void StopDoTEffect(EnumDamageOverTimeEffectType effectType, int amount = int.MaxValue)
        {
            foreach (var e in ActiveDoTEffects.Where(e => (int)e.EffectType == (int)effectType).Take(amount).ToList())
                ActiveDoTEffects.Remove(e);
        }

        /// <summary>
        /// Only damage-over-time effects are ticked here; the game's health behaviour also
        /// regenerates health over time, which this stub never does.
        /// </summary>
        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
            var now = TimeSpan.FromMilliseconds(entity.World.ElapsedMilliseconds);
            foreach (var dot in ActiveDoTEffects.ToList())
            {
                if (now - dot.PreviousTickTime < dot.TickDuration) continue;
                dot.PreviousTickTime = now;
                dot.TicksLeft--;
                if (dot.TicksLeft <= 0) ActiveDoTEffects.Remove(dot);
                entity.ReceiveDamage(new DamageSource { Source = dot.DamageSource, Type = dot.DamageType, DamageTier = dot.DamageTier, IgnoreInvFrames = true }, dot.Damage);
            }
        }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            if (onDamaged != null) foreach (OnDamagedDelegate d in onDamaged.GetInvocationList()) damage = d(damage, damageSource);
            if (damageSource.Type == EnumDamageType.Heal) { Health = Math.Min(MaxHealth, Health + damage); return; }
            Health -= damage;
            if (Health <= 0) { Health = 0; entity.Die(EnumDespawnReason.Death, damageSource); }
        }

        public override void OnEntityDeath(DamageSource damageSourceForDeath) => ActiveDoTEffects.Clear();
    }

    /// <summary>Saturation in the watched "hunger" tree, drained faster by the hungerrate stat.</summary>
    public class EntityBehaviorHunger : EntityBehavior
    {
        public EntityBehaviorHunger(Entity entity) : base(entity) { }
        ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("hunger");
        public float MaxSaturation => Tree.GetFloat("maxsaturation", 1500);
        public float Saturation
        {
            get => Tree.GetFloat("currentsaturation", MaxSaturation);
            set { Tree.SetFloat("currentsaturation", GameMath.Clamp(value, 0, MaxSaturation)); entity.WatchedAttributes.MarkPathDirty("hunger"); }
        }
        /// <summary>Takes amount off (a negative amount feeds).</summary>
        public void ConsumeSaturation(float amount) => Saturation -= amount;

        /// <summary>
        /// Saturation falls at a flat rate scaled by hungerrate; the game's hunger also tracks
        /// nutrition levels per food group and pauses the loss for a while after eating, none of
        /// which happens in this stub.
        /// </summary>
        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
            ConsumeSaturation(deltaTime * 0.5f * entity.Stats.GetBlended("hungerrate"));
        }
    }

    /// <summary>Oxygen (milliseconds of breath) in the watched "oxygen" tree: drains without air, refills with it.</summary>
    public class EntityBehaviorBreathe : EntityBehavior
    {
        float damageAcc;
        public EntityBehaviorBreathe(Entity entity) : base(entity) { }
        ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("oxygen");
        public float MaxOxygen => Tree.GetFloat("maxoxygen", 40000);
        public float Oxygen
        {
            get => Tree.GetFloat("currentoxygen", MaxOxygen);
            set { Tree.SetFloat("currentoxygen", value); entity.WatchedAttributes.MarkPathDirty("oxygen"); }
        }
        /// <summary>No liquid block at eye height.</summary>
        public bool HasAir => entity.BlockAt(entity.EyeHeight)?.IsLiquid() != true;

        /// <summary>
        /// Only a liquid block at eye height cuts off air in this stub; the game's breathing
        /// behaviour also counts a solid block around the head as no air.
        /// </summary>
        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
            if (HasAir) { Oxygen = Math.Min(MaxOxygen, Oxygen + deltaTime * 10000); damageAcc = 0; return; }
            Oxygen = Math.Max(0, Oxygen - deltaTime * 1000);
            if (Oxygen > 0) return;
            damageAcc += deltaTime;
            if (damageAcc < 1) return;
            damageAcc = 0;
            entity.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Drown, Type = EnumDamageType.Suffocation }, 1);
        }
    }

    /// <summary>
    /// This stub only stores the temperature, 37 when unset, and nothing here changes it; the
    /// game's behaviour moves it with climate, wetness, clothing and nearby heat.
    /// </summary>
    public class EntityBehaviorBodyTemperature : EntityBehavior
    {
        public EntityBehaviorBodyTemperature(Entity entity) : base(entity) { }
        ITreeAttribute Tree => entity.WatchedAttributes.GetOrAddTreeAttribute("bodyTemp");
        public float CurBodyTemperature
        {
            get => Tree.GetFloat("bodytemp", 37);
            set { Tree.SetFloat("bodytemp", value); entity.WatchedAttributes.MarkPathDirty("bodyTemp"); }
        }
    }
}
