/*
 * Runs a timed throttle after a wait: each tick turns elapsed time into a fraction of the run from
 * 0 to 1, which drives narration, a growing walk-speed cut, the throttle VFX, a falling health
 * ceiling and, at 1, lethal damage. The "on" and "stage" values in the effect data carry the state
 * across ticks and reloads. OnStart takes the breath again for a resumed run, and OnEnd removes
 * the speed stat and the VFX and gives the breath back.
 */
namespace AlvoLor;

using System;
using LHCore;
using LHCore.Ui;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

// Throttle: after the wait a slow count runs, and the end of the count is death.
// While it runs the target is slowed more and more, held breathless, and its
// health is pulled down along a curve that drops fastest near the end.
public class VervaThrottleEffect : VervaWaitEffect
{
    private const string Stat = "alvolor-throttle";

    // Narration thresholds as fractions of the run; one message per crossing.
    private static readonly float[] Stages = { 0f, 0.3f, 0.6f, 0.85f };

    /// <summary>
    /// Never under 5 seconds, so the division by it in OnTick cannot be by zero.
    /// </summary>
    private static float Secs(VervaEffectContext ctx) => Math.Max(5f, ctx.F("seconds", 45f));

    /// <summary>
    /// The five extra seconds leave ticks where frac has reached 1, which is where the kill
    /// happens.
    /// </summary>
    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + Secs(ctx) + 5f;

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        if (resumed && ctx.Data.GetBool("on", false)) Grip(ctx);
    }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        var t = ctx.Target;
        if (t is null || !t.Alive) return;
        var elapsed = Elapsed(ctx, dt) - Wait(ctx);
        if (elapsed < 0f) return;

        var frac = Math.Min(1f, elapsed / Secs(ctx));

        // First tick of the run: take the breath.
        if (!ctx.Data.GetBool("on", false))
        {
            ctx.Data.SetBool("on", true);
            Grip(ctx);
        }

        // Narration fires once per threshold crossed; the stage is kept in the
        // effect data, so a reload does not repeat it.
        var stage = ctx.Data.GetInt("stage", 0);
        // Example: a first tick at frac 0.65 sends the messages for stages 0, 1 and 2 in one pass
        // and stores 3.
        while (stage < Stages.Length && frac >= Stages[stage])
        {
            // Stage 0 uses the spec's msg key; the later stages build msg-throttle-2 through
            // msg-throttle-4.
            Tell(ctx, stage == 0 ? ctx.Spec["msg"].AsString("alvolor:msg-throttle-1") : "alvolor:msg-throttle-" + (stage + 1));
            stage++;
        }
        ctx.Data.SetInt("stage", stage);

        // The slowdown only builds: 35% of its strength at the start, full by
        // the end.
        LHStats.SetIfChanged(t, "walkspeed", Stat, -ctx.F("slow", 0.6f) * Math.Min(1f, 0.35f + frac));
        // Example for the slowdown above: with slow 0.6, frac 0 gives -0.21 and frac 0.65 or more
        // gives -0.6. The VFX is floored at 0.01, the value Grip sets, so only OnEnd sets it to 0.
        VervaFx.Set(t, "throttle", Math.Max(0.01f, frac));

        var h = t.GetBehavior<EntityBehaviorHealth>();
        if (h is null) return;

        // At the end of the count the target dies.
        if (frac >= 1f) { Hurt(t, h.Health + 1000f); return; }

        // Health follows 1 - frac^1.7 of the maximum, so the closing seconds
        // land fast.
        var target = h.MaxHealth * (1f - (float)Math.Pow(frac, 1.7));
        // Example: a maximum of 20 at frac 0.5 gives 20 * (1 - 0.308), about 13.85; health above
        // that is cut down, health at or below it is left alone, so the curve only pulls health
        // down and never raises it.
        if (h.Health <= target + 0.01f) return;

        // Deal the difference as real damage; if handlers softened it, set the
        // health down to the curve.
        if (!Hurt(t, h.Health - target)) return;
        // Runs only if the damage was dealt and the target is alive but still more than 0.05 above
        // the curve; the 0.1 floor keeps this direct set from killing.
        if (t.Alive && h.Health > target + 0.05f) h.Health = Math.Max(0.1f, target);
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        var t = ctx.Target;
        if (t is null) return;
        t.Stats?.Remove("walkspeed", Stat);
        VervaFx.Set(t, "throttle", 0f);

        // Breath back, if it was taken.
        if (ctx.Data.GetBool("on", false)) VervaSuffocateEffect.Release(t);
    }

    // Holds the target's breath for the run and shows the throttle VFX.
    private static void Grip(VervaEffectContext ctx)
    {
        // The breath is held for the run plus five seconds, the same tail that DurationSeconds
        // adds.
        VervaSuffocateEffect.Hold(ctx.Target, 8f, Secs(ctx) + 5f, 0f);
        VervaFx.Set(ctx.Target, "throttle", 0.01f);
    }

    // Deal real damage through the entity's own damage handling. IgnoreInvFrames
    // so the steady trickle is never swallowed by the invulnerability window. The
    // return is whether the damage was dealt.
    private static bool Hurt(Entity e, float dmg)
    {
        // Zero or negative amounts count as dealt without calling ReceiveDamage.
        if (dmg <= 0f) return true;
        return e.ReceiveDamage(new DamageSource
        {
            Source = EnumDamageSource.Internal,
            Type = EnumDamageType.Suffocation,
            IgnoreInvFrames = true
        }, dmg);
    }

    private static void Tell(VervaEffectContext ctx, string key)
    {
        var p = ctx.TargetPlayer;
        // Targets that are not players get no narration.
        if (p is not null && key is not null) LHNotice.Send(p, "alvolor", key);
    }
}
