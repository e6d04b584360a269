/*
 * Mirrors the health behavior's damage-over-time effects into synced watched-attribute markers and
 * turns the bleeding marker into blood particles on the client. On the server, OnApplied or
 * Revalidate sets or finds a marker and adds the entity id to tracked. Once a second, ServerTick
 * removes each marker as soon as no effect of that type has ticks left, and forgets the entity
 * when neither marker remains. On the client, ClientTick finds nearby living entities with a
 * positive bleeding marker and spawns drops around them. InitServer and InitClient must run first,
 * since they store the API handles the other methods use.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace AlvoLor
{
    /// <summary>
    /// Видимые эффекты DoT (кровотечение / отравление через DamageOverTimeEffect
    /// встроенного EntityBehaviorHealth).
    ///
    /// Сервер: следит за сущностями с активным кровотечением/отравлением и пишет в их
    /// WatchedAttributes маркер lhbleed / lhpoisoned > 0 — ровно пока DoT идёт.
    /// Клиент по маркеру кровотечения рисует капли крови у сущностей рядом с игроком.
    /// </summary>
    public static class VervaDoTFx
    {
        public const string BleedKey = "lhbleed";
        public const string PoisonKey = "lhpoisoned";
        /// <summary>
        /// Ids of server entities whose markers still have to be checked; every read and write of
        /// this set happens under a lock on it.
        /// </summary>
        private static readonly HashSet<long> tracked = new();

        private static ICoreServerAPI sapi;
        private static ICoreClientAPI capi;

        /// <summary>
        /// Ids to forget are collected here while tracked is enumerated and removed afterwards,
        /// because a HashSet cannot be changed during foreach; the list is cleared at the start of
        /// every tick.
        /// </summary>
        private static readonly List<long> drop = new();

        public static void InitServer(ICoreServerAPI api)
        {
            sapi = api;
            // Checks run every 1000 ms, so a marker can outlast its effect by up to about a
            // second.
            api.Event.RegisterGameTickListener(LHCore.LHTicks.W("VervaDoTFx:31 ServerTick", _ => ServerTick()), 1000);
        }

        /// <summary>Сразу пометить и взять на учёт сущность после наложения DoT (2 — кровотечение, 1 — отравление).</summary>
        public static void OnApplied(Entity e, int effectType)
        {
            if (sapi == null || e == null || e.World is not { Side: EnumAppSide.Server }) return;
            var key = effectType == (int)EnumDamageOverTimeEffectType.Bleeding ? BleedKey : effectType == (int)EnumDamageOverTimeEffectType.Poison ? PoisonKey : null;
            if (key == null) return;
            // An existing positive value is kept; only a missing or non-positive marker is set to
            // 1.
            if (e.WatchedAttributes.GetFloat(key) <= 0) e.WatchedAttributes.SetFloat(key, 1);
            lock (tracked) tracked.Add(e.EntityId);
        }

        /// <summary>Взять сущность на учёт, если на ней уже стоит маркер кровотечения или отравления.</summary>
        public static void Revalidate(Entity e)
        {
            if (sapi == null || e?.WatchedAttributes == null || e.World is not { Side: EnumAppSide.Server }) return;
            // Only a positive marker counts, so an entity that has no marker left is never added.
            if (e.WatchedAttributes.GetFloat(BleedKey) <= 0 && e.WatchedAttributes.GetFloat(PoisonKey) <= 0) return;
            lock (tracked) tracked.Add(e.EntityId);
        }

        private static void ServerTick()
        {
            try
            {
                drop.Clear();
                lock (tracked)
                {
                    foreach (var id in tracked)
                    {
                        var e = sapi.World.GetEntityById(id);
                        // An entity that is no longer loaded is dropped without touching its
                        // attributes.
                        if (e == null) { drop.Add(id); continue; }
                        bool bleeding = false, poisoned = false;
                        // A dead entity gets no health behavior here, so both flags stay false and
                        // both markers are cleared below.
                        var hb = e.Alive ? e.GetBehavior<EntityBehaviorHealth>() : null;
                        if (hb != null)
                            foreach (var eff in hb.ActiveDoTEffects)
                                if (eff.TicksLeft > 0)
                                {
                                    if (eff.EffectType == EnumDamageOverTimeEffectType.Bleeding) bleeding = true;
                                    else if (eff.EffectType == EnumDamageOverTimeEffectType.Poison) poisoned = true;
                                }
                        // маркер снимается, как только соответствующий DoT закончился
                        if (!bleeding && e.WatchedAttributes.GetFloat(BleedKey) > 0) e.WatchedAttributes.RemoveAttribute(BleedKey);
                        if (!poisoned && e.WatchedAttributes.GetFloat(PoisonKey) > 0) e.WatchedAttributes.RemoveAttribute(PoisonKey);
                        // The entity stays tracked while at least one of the two effects is still
                        // running.
                        if (!bleeding && !poisoned) drop.Add(id);
                    }
                    foreach (var id in drop) tracked.Remove(id);
                }
            }
            catch (Exception ex) { sapi.Logger.Warning("[alvolor] кровь/яд: {0}", ex.Message); }
        }

        // ---------------- клиент: частицы по маркеру ----------------

        private static SimpleParticleProperties dropFall;
        private static SimpleParticleProperties dropSpray;
        private static bool anyBleeding;
        private static float idleAcc;
        private static readonly Random rnd = new();

        public static void InitClient(ICoreClientAPI api)
        {
            capi = api;
            clientWarned = false;
            // Both particle templates are shared and changed in place: ClientTick rewrites their
            // position and velocity before every spawn.
            dropFall = new SimpleParticleProperties            // падающие капли
            {
                MinQuantity = 1f, AddQuantity = 0f,
                Color = ColorUtil.ToRgba(255, 110, 8, 10),
                MinPos = new Vec3d(), AddPos = new Vec3d(),
                MinVelocity = new Vec3f(), AddVelocity = new Vec3f(),
                LifeLength = 5f, addLifeLength = 3f,
                MinSize = 0.18f, MaxSize = 0.32f,
                GravityEffect = 1f, ParticleModel = EnumParticleModel.Quad,
                WithTerrainCollision = true, ShouldDieInLiquid = true, SelfPropelled = false
            };
            dropSpray = new SimpleParticleProperties           // брызги при движении
            {
                MinQuantity = 2f, AddQuantity = 2f,
                Color = ColorUtil.ToRgba(255, 140, 10, 12),
                MinPos = new Vec3d(), AddPos = new Vec3d(),
                MinVelocity = new Vec3f(), AddVelocity = new Vec3f(),
                LifeLength = 1.2f, addLifeLength = 1.5f,
                MinSize = 0.1f, MaxSize = 0.2f,
                GravityEffect = 1f, ParticleModel = EnumParticleModel.Quad,
                WithTerrainCollision = true, ShouldDieInLiquid = true
            };
            // Runs every 100 ms; the chance and idle checks below scale with the dt passed in, in
            // seconds.
            api.Event.RegisterGameTickListener(LHCore.LHTicks.W("VervaDoTFx:100 ClientTick", ClientTick), 100);
        }

        private static bool clientWarned;

        private static void ClientTick(float dt)
        {
            try
            {
                var player = capi.World?.Player?.Entity;
                if (player == null) return;
                // While no bleeding entity was seen, idleAcc collects dt and the world is scanned
                // only once it reaches a second, about every tenth tick; after a hit, anyBleeding
                // skips this wait.
                if (!anyBleeding) { idleAcc += dt; if (idleAcc < 1f) return; idleAcc = 0; }   // не сканируем мир каждый такт
                // Searches 40 blocks horizontally and 24 vertically around the player for living
                // entities with a positive bleeding marker.
                var targets = capi.World.GetEntitiesAround(player.Pos.XYZ, 40f, 24f,
                    x => x.Alive && x.WatchedAttributes.GetFloat(BleedKey) > 0);
                anyBleeding = targets != null && targets.Length > 0;
                if (!anyBleeding) return;
                foreach (var e in targets)
                {
                    float h = Math.Max(0.6f, e.SelectionBox?.Y2 ?? 1.6f);
                    // Height falls back to 1.6 and is at least 0.6; the radius is 40 percent of
                    // the box width, at least 0.2, so a 0.6-wide box gives 0.24 and a 0.48-wide
                    // spawn square.
                    float rad = Math.Max(0.2f, (e.SelectionBox?.XSize ?? 0.6f) * 0.4f);
                    // редкие падающие капли
                    if (rnd.NextDouble() < 3 * dt)
                    {
                        // A drop spawns with chance 3·dt per entity per tick, 0.3 at dt 0.1, so
                        // about three a second; it starts 35 to 75 percent of h above the feet,
                        // 0.56 to 1.2 for h 1.6.
                        double yy = e.Pos.Y + h * (0.35 + 0.4 * rnd.NextDouble());
                        dropFall.MinPos.Set(e.Pos.X - rad, yy, e.Pos.Z - rad);
                        dropFall.AddPos.Set(2 * rad, 0.05, 2 * rad);
                        dropFall.MinVelocity.Set(-0.15f, -0.2f, -0.15f);
                        dropFall.AddVelocity.Set(0.3f, 0.1f, 0.3f);
                        capi.World.SpawnParticles(dropFall);
                    }
                    // брызги, когда сущность движется
                    if (e.Pos.Motion.Length() > 0.06 && rnd.NextDouble() < 4 * dt)
                    {
                        // Spray needs motion above 0.06 and passes a 4·dt chance; it starts at
                        // half height and spreads over the next 30 percent of h.
                        dropSpray.MinPos.Set(e.Pos.X - rad, e.Pos.Y + h * 0.5, e.Pos.Z - rad);
                        dropSpray.AddPos.Set(2 * rad, h * 0.3, 2 * rad);
                        // Horizontal velocity points against the motion at twice its size; with
                        // Motion.X 0.1, mx is -0.2 and the X velocity ranges from -0.6 to 0.2.
                        float mx = (float)(-e.Pos.Motion.X) * 2f, mz = (float)(-e.Pos.Motion.Z) * 2f;
                        dropSpray.MinVelocity.Set(mx - 0.4f, 0.1f, mz - 0.4f);
                        dropSpray.AddVelocity.Set(0.8f, 0.6f, 0.8f);
                        capi.World.SpawnParticles(dropSpray);
                    }
                }
            }
            catch (Exception ex) { if (!clientWarned) { clientWarned = true; capi?.Logger.Warning("[alvolor] капли крови: {0}", ex); } }
        }
    }
}
