/*
 * Stretches held breath for a timed spell. Once the wait is up, the multiplier goes onto the
 * entity's watched attributes, where Slow reads it during the breathe tick and gives oxygen back.
 * A walkspeed penalty is switched on and off as the subject leaves or enters liquid. Data keeps
 * "t" for elapsed time, "on" once onset has happened and "land" for the last footing seen, so each
 * change is applied only when that footing changes. OnEnd removes both the stat and the attribute,
 * so Slow does nothing from then on.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace AlvoLor;

// After the wait, held breath lasts `mul` times longer. While the subject is out of the water it
// walks slower. Both end with the effect.
public class VervaBreathEffect : VervaWaitEffect
{
    public const string Attr = "alvolorBreath"; // the multiplier
    private const string Stat = "alvolor-breath";

    /// <summary>
    /// One second of slack follows wait plus seconds: wait 30 and seconds 600 give 631.
    /// </summary>
    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 600f) + 1f;

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        // A resumed run resets "land" to false and drops the stat, so the next tick applies the
        // slowdown again if the subject is on land. The multiplier is put back only if onset had
        // already happened.
        if (!resumed) return;
        ctx.Data.SetBool("land", false);
        ctx.Target.Stats?.Remove("walkspeed", Stat);
        if (ctx.Data.GetBool("on", false)) SetMul(ctx.Target, Mul(ctx));
    }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        var e = ctx.Target;
        if (Elapsed(ctx, dt) - Wait(ctx) < 0f || !e.Alive) return;
        if (!ctx.Data.GetBool("on", false))
        {
            ctx.Data.SetBool("on", true);
            SetMul(e, Mul(ctx));
            Say(ctx, "msg");
        }
        bool land = !e.Swimming && !e.FeetInLiquid;
        if (land == ctx.Data.GetBool("land", false)) return;
        ctx.Data.SetBool("land", land);
        if (land) e.Stats?.Set("walkspeed", Stat, -ctx.F("landSlow", 0.15f), false);
        else e.Stats?.Remove("walkspeed", Stat);
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        var e = ctx.Target;
        e.Stats?.Remove("walkspeed", Stat);
        if (e.WatchedAttributes.HasAttribute(Attr)) { e.WatchedAttributes.RemoveAttribute(Attr); e.WatchedAttributes.MarkPathDirty(Attr); }
        if (ctx.Data.GetBool("on", false) && e.Alive) Say(ctx, "endmsg");
    }

    /// <summary>
    /// The multiplier defaults to 4 and is kept within 1 to 20, and a value of 1 makes Slow return
    /// at once.
    /// </summary>
    private static float Mul(VervaEffectContext ctx) => Math.Clamp(ctx.F("mul", 4f), 1f, 20f);
    private static void SetMul(Entity e, float mul) { e.WatchedAttributes.SetFloat(Attr, mul); e.WatchedAttributes.MarkPathDirty(Attr); }

    // runs before the breathe tick: while the subject is without air, gives back part of the
    // oxygen the tick is about to take, so the loss is divided by the multiplier
    internal static void Slow(EntityBehaviorBreathe b, Entity e, float deltaTime)
    {
        float f = e.WatchedAttributes.GetFloat(Attr, 0f);
        if (f <= 1f || b.HasAir || e.State == EnumEntityState.Inactive) return;
        float o = b.Oxygen;
        if (o <= 0f) return;
        // With f 4 and deltaTime 0.1, 0.1 × 1000 × 0.75 = 75 is added back, so a tick that takes
        // deltaTime × 1000 = 100 leaves a net loss of 25. The result is capped at MaxOxygen.
        b.Oxygen = Math.Min(b.MaxOxygen, o + deltaTime * 1000f * (1f - 1f / f));
    }
}
