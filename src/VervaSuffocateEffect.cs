/*
 * Choking with no wait. OnStart writes rate, hold, damage and a one-second accumulator into a tree
 * on the watched attributes, slows walking and sets the "choke" level. BreathePre drains oxygen at
 * that rate, and once the breath is empty it counts the hold down, deals damage each whole second
 * and clears the tree when the hold runs out. Hold and Release drive the same tree without a timed
 * effect. Oxygen is read and written by reflection, and with no tree present the prefix hands over
 * to the breath effect's refund.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace AlvoLor;

// Choking. The breath drains over `drain` seconds. Once it is empty, drowning damage lands once a
// second for `hold` seconds, and then the hold clears. The subject walks slower while it lasts.
// The state lives in the entity's watched attributes and is applied by a prefix on the breathe tick.
public class VervaSuffocateEffect : VervaTimedEffect
{
    public const string Key = "alvolorSuffocate"; // the stash on the entity's watched attributes
    private const string Stat = "alvolor-choke";

    /// <summary>
    /// The properties are looked up once; if Oxygen is not found, OnStart and Hold return without
    /// doing anything.
    /// </summary>
    private static readonly PropertyInfo OxygenProp = AccessTools.Property(typeof(EntityBehaviorBreathe), "Oxygen");
    private static readonly PropertyInfo MaxOxygenProp = AccessTools.Property(typeof(EntityBehaviorBreathe), "MaxOxygen");

    /// <summary>
    /// A missing property reads as 0.
    /// </summary>
    private static float Get(PropertyInfo p, EntityBehaviorBreathe b) => p == null ? 0f : Convert.ToSingle(p.GetValue(b));

    /// <summary>
    /// drain 10 and hold 6 give 19 seconds, which is 3 beyond the drain and the hold.
    /// </summary>
    public override float DurationSeconds(VervaEffectContext ctx) => ctx.F("drain", 10f) + ctx.F("hold", 6f) + 3f;

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        var e = ctx.Target;
        var b = e.GetBehavior<EntityBehaviorBreathe>();
        if (b == null || OxygenProp == null) return;
        // drain is floored at 0.5 seconds and the breath at 1: a breath of 300 over 10 seconds
        // gives a rate of 30 per second.
        float rate = Math.Max(0.5f, ctx.F("drain", 10f));
        float oxy = resumed ? Get(MaxOxygenProp, b) : Get(OxygenProp, b); // a fresh run paces the drain by the breath left, a resumed one by a full breath
        var t = e.WatchedAttributes.GetOrAddTreeAttribute(Key);
        t.SetFloat("rate", Math.Max(1f, oxy) / rate);
        t.SetFloat("hold", ctx.F("hold", 6f));
        // Damage per second is the spec damage times strength.
        t.SetFloat("dmg", ctx.F("damage", 1f) * ctx.Strength);
        t.SetFloat("acc", 0f);
        e.WatchedAttributes.MarkPathDirty(Key);
        e.Stats?.Set("walkspeed", Stat, -ctx.F("slow", 0.4f), false);
        // The choke level is set to the effect's duration, so it stays positive while the effect
        // runs.
        VervaFx.Set(e, "choke", DurationSeconds(ctx));
        // Only a fresh run sends the notice. This class does not inherit Say, so it reads msg
        // itself.
        if (!resumed && ctx.TargetPlayer is IServerPlayer sp && ctx.Spec["msg"].AsString(null) is { } m) LHCore.Ui.LHNotice.Send(sp, "alvolor", m);
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        Clear(ctx.Target);
        ctx.Target.Stats?.Remove("walkspeed", Stat);
        VervaFx.Set(ctx.Target, "choke", 0f);
    }

    // the prefix on the breathe tick: while a hold is set, the drain and the damage are done here
    // and the game's own tick is skipped. Without a hold, the breath effect's slowdown applies.
    public static bool BreathePre(EntityBehaviorBreathe __instance, float deltaTime)
    {
        try
        {
            var e = __instance?.entity;
            var t = e?.WatchedAttributes?.GetTreeAttribute(Key);
            if (t == null)
            {
                if (e != null) VervaBreathEffect.Slow(__instance, e, deltaTime);
                return true;
            }
            if (e.World.Side != EnumAppSide.Server) return false; // the client follows the server's value
            // A dead entity loses the hold, and the game's own tick runs again.
            if (!e.Alive) { Clear(e); return true; }
            float oxy = Get(OxygenProp, __instance) - t.GetFloat("rate", 0f) * deltaTime;
            // While breath remains, only the drain applies, and the game's own tick is skipped
            // whether or not there is air.
            if (oxy > 0f) { OxygenProp.SetValue(__instance, oxy); return false; }
            OxygenProp.SetValue(__instance, 0f);
            float hold = t.GetFloat("hold", 0f) - deltaTime;
            float acc = t.GetFloat("acc", 0f) + deltaTime;
            // acc gathers time so damage lands once per whole second whatever the tick length;
            // with dt 0.25 it lands every fourth tick. Only one second is taken off per tick, so a
            // tick longer than a second deals one hit and carries the rest forward.
            if (acc >= 1f)
            {
                acc -= 1f;
                float dmg = t.GetFloat("dmg", 1f);
                if (dmg > 0f) e.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Drown, Type = EnumDamageType.Suffocation }, dmg);
            }
            t.SetFloat("acc", acc);
            t.SetFloat("hold", hold);
            // Clearing marks the path dirty, so the removal reaches clients as well.
            if (hold <= 0f) Clear(e);
            return false;
        }
        catch { return true; }
    }

    // starts a hold without a timed effect, draining a full breath over `drain` seconds
    public static void Hold(Entity e, float drain, float hold, float dmg)
    {
        // Unlike OnStart, this sets no slowdown or choke level, and it always paces the drain by a
        // full breath.
        var b = e?.GetBehavior<EntityBehaviorBreathe>();
        if (b == null || OxygenProp == null) return;
        var t = e.WatchedAttributes.GetOrAddTreeAttribute(Key);
        t.SetFloat("rate", Math.Max(1f, Get(MaxOxygenProp, b)) / Math.Max(0.5f, drain));
        t.SetFloat("hold", hold);
        t.SetFloat("dmg", dmg);
        t.SetFloat("acc", 0f);
        e.WatchedAttributes.MarkPathDirty(Key);
    }

    public static void Release(Entity e) => Clear(e);

    private static void Clear(Entity e)
    {
        if (e?.WatchedAttributes?.HasAttribute(Key) != true) return;
        e.WatchedAttributes.RemoveAttribute(Key);
        e.WatchedAttributes.MarkPathDirty(Key);
    }
}
