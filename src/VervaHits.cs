/*
 * Delivers weapon coatings when a hooked entity takes damage. Init subscribes to spawn, load, join
 * and despawn events. Hook attaches one onDamaged handler to each entity with health, and that
 * handler sends projectile hits to a delivery one tick later and melee hits to MeleeHit. Both
 * paths read stamp entries through VervaStamp and pass each live one to VervaEffects.Apply,
 * credited to the shooter or wielder. Until Init has run, sapi is null and MeleeHit returns early.
 */
namespace AlvoLor;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LHCore.Ui;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

// Poisoned weapons take effect on hit, reading the stamps the coatings wrote.
//
// A projectile's stamps are read off its stack and delivered on the next server
// tick, unless the bridge reports that armour stopped the shot; the stamps are
// then cleared. A melee hit reads the wielder's right-hand stack and spends one
// hit from each timed coat. Each damage source is handled only once.
public static class VervaHits
{
    private static ICoreServerAPI sapi;
    /// <summary>
    /// Set after the first handler exception, so only one warning is ever logged.
    /// </summary>
    private static bool warned;

    // Weak tables: a mark dies with its entity or damage source, so the sets
    // cannot grow with every creature or blow seen.
    private static readonly ConditionalWeakTable<Entity, object> hooked = new();
    /// <summary>
    /// The one value stored in both weak tables; only whether a key is present matters.
    /// </summary>
    private static readonly object Mark = new();
    private static readonly ConditionalWeakTable<DamageSource, object> applied = new();

    public static void Init(ICoreServerAPI api)
    {
        sapi = api;
        api.Event.OnEntitySpawn += Hook;
        // Load and join also call the Resume and Revalidate methods on the entity; the table check
        // in Hook stops an entity that goes through several of these events from getting a second
        // handler.
        api.Event.OnEntityLoaded += e => { Hook(e); VervaActive.Resume(e); VervaPending.Resume(e); VervaDoTFx.Revalidate(e); };
        api.Event.PlayerNowPlaying += p => { Hook(p.Entity); VervaActive.Resume(p.Entity); VervaPending.Resume(p.Entity); VervaDoTFx.Revalidate(p.Entity); };

        // The Lure pull drives its captives; despawning stops that.
        api.Event.OnEntityDespawn += (e, _) => VervaLure.Remove(e);
    }

    private static void Hook(Entity e)
    {
        if (e is null || hooked.TryGetValue(e, out _)) return;
        var h = e.GetBehavior<EntityBehaviorHealth>();
        // Entities without health are not marked, so they are checked again on their next event.
        if (h is null) return;
        hooked.Add(e, Mark);

        h.onDamaged += (dmg, src) =>
        {
            try { OnDamaged(e, dmg, src); }
            catch (Exception ex) { if (!warned) { sapi.Logger.Warning("[alvolor] on hit: {0}", ex); } warned = true; }
            // The handler always returns dmg unchanged, and the catch keeps an error here from
            // stopping the damage.
            return dmg;
        };
    }

    private static void OnDamaged(Entity target, float dmg, DamageSource src)
    {
        if (dmg <= 0f || src is null || !target.Alive || src.Type == EnumDamageType.Heal) return;

        var se = src.SourceEntity;
        if (se is IProjectile proj)
        {
            var stack = proj.ProjectileStack;
            if (!VervaStamp.Has(stack)) return;
            // The entries and the time are taken when the hit lands, so the callback applies what
            // the stack held then and judges expiry against that moment.
            var entries = VervaStamp.Entries(stack);
            var cause = src.CauseEntity ?? proj.FiredBy; // the shooter, for attribution
            var now = sapi.World.Calendar.TotalHours;
            // If armour stopped the shot, deliver nothing.
            sapi.Event.RegisterCallback(_ =>
            {
                // A null ArmorStopped, or a null result from it, counts as not stopped.
                if (LHCore.LHBridge.ArmorStopped?.Invoke(se) == true) return;
                // Re-check the stamp when the callback runs: it may have been
                // cleared in the meantime.
                if (!VervaStamp.Has(stack)) return;
                // Cleared even when the target has died, so a stamp is spent on one landed shot.
                VervaStamp.Clear(stack);
                if (!target.Alive) return;
                foreach (var (path, ta) in entries)
                {
                    var until = ta.GetDouble("until", 0d);
                    // Entries with no until, or one already past at hit time, are skipped; unlike
                    // melee, there is no hits count here.
                    if (until <= 0d || until < now) continue;
                    VervaEffects.Apply(sapi, target, cause, path, "weapon", VervaStamp.Dose(ta));
                }
            }, 0);
        }
        else if (se is EntityAgent ag && src.Type is EnumDamageType.BluntAttack or EnumDamageType.SlashingAttack or EnumDamageType.PiercingAttack)
        {
            MeleeHit(ag, target, src);
        }
    }

    public static void MeleeHit(EntityAgent ag, Entity target, DamageSource src)
    {
        if (sapi is null || ag is null || target is null || src is null || !target.Alive) return;
        // Internal damage, such as the throttle's, is ignored, and the attacker must be the source
        // or the cause of the damage.
        if (src.Source == EnumDamageSource.Internal || SrcEntity(src) != ag) return;

        if (applied.TryGetValue(src, out _)) return; // this damage source was already handled
        // A player counts only when connected and playing.
        if (ag is EntityPlayer p && (p.Player is not IServerPlayer sp || sp.ConnectionState != EnumClientState.Playing)) return;

        var hand = ag.RightHandItemSlot;
        var stack = hand?.Itemstack;
        // A source that fails these checks is not marked, so it can still be handled if MeleeHit
        // gets it again.
        if (!VervaStamp.Has(stack) || stack.Collectible is ItemVervaRag) return;
        applied.Add(src, Mark);

        var now = sapi.World.Calendar.TotalHours;

        foreach (var (path, ta) in VervaStamp.Entries(stack))
        {
            var until = ta.GetDouble("until", 0d);
            if (until <= 0d) continue;
            var hits = ta.GetInt("hits", 1);
            // Example: an entry with hits 2 and still in time is applied and stored as 1, and the
            // next hit applies it and removes it. Expired or spent entries are removed without
            // applying, and entries with no until are kept and ignored.
            if (until < now || hits <= 0) { VervaStamp.Remove(stack, path); continue; }
            VervaEffects.Apply(sapi, target, ag, path, "weapon", VervaStamp.Dose(ta));
            hits--;
            if (hits <= 0) VervaStamp.Remove(stack, path);
            else ta.SetInt("hits", hits);
        }
        // Marks the slot dirty after the loop may have changed or removed entries.
        hand.MarkDirty();
    }

    /// <summary>
    /// Falls back to the cause entity when no direct source is set.
    /// </summary>
    private static Entity SrcEntity(DamageSource src) => src.SourceEntity ?? src.GetCauseEntity();
}
