/*
 * Schedules a delayed clot: the duration is the wait plus a randomly varied span, the tick frees
 * the clot once the wait has passed, and the end clears it again. The "on" flag in the effect data
 * is the state the hooks share: OnTick sets it once, OnStart uses it to put the attribute and VFX
 * back after a reload, and OnEnd uses it to decide whether the end message is sent.
 */
namespace AlvoLor;

using System;
using LHCore.Ui;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

// Blood clot: nothing happens at bite time. After the wait the clot comes free:
// the lhclot attribute and the clot VFX switch on for the rest of the effect,
// and the target is told.
public class VervaClotEffect : VervaWaitEffect
{
    public const string Attr = "lhclot";

    public override float DurationSeconds(VervaEffectContext ctx)
    {
        var vary = Math.Max(0f, ctx.F("secondsVar", 60f));
        // Rand gives 0 to 1, which is mapped to -1 to 1 and scaled by vary; with no RNG the 0.5
        // fallback gives no offset. Example with a wait of 10, seconds 240 and secondsVar 60: 10 +
        // 240 + between -60 and 60 + 1, so 191 to 311 seconds.
        return Wait(ctx) + ctx.F("seconds", 240f) + (float)(((ctx.Api?.World?.Rand?.NextDouble() ?? 0.5) * 2.0 - 1.0) * vary) + 1f;
    }

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        // Only a resumed clot that was already freed needs its attribute and VFX restored; a fresh
        // one waits for OnTick.
        if (resumed && ctx.Data.GetBool("on", false))
        {
            ctx.Target.WatchedAttributes.SetBool(Attr, true);
            VervaFx.Set(ctx.Target, "clot", 1f);
        }
    }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        var t = ctx.Target;
        if (Elapsed(ctx, dt) - Wait(ctx) < 0f || !t.Alive) return;
        if (ctx.Data.GetBool("on", false)) return;

        ctx.Data.SetBool("on", true);
        t.WatchedAttributes.SetBool(Attr, true);
        VervaFx.Set(t, "clot", 1f);

        // Stop any bleeding already running on the target.
        var h = t.GetBehavior<EntityBehaviorHealth>();
        if (h != null)
        {
            var n = 0;
            // Only bleeding effects with ticks left are counted, and that count is what
            // StopDoTEffect is given.
            foreach (var f in h.ActiveDoTEffects)
            {
                if (f.EffectType == EnumDamageOverTimeEffectType.Bleeding && f.TicksLeft > 0) n++;
            }
            if (n > 0) h.StopDoTEffect(EnumDamageOverTimeEffectType.Bleeding, n);
        }
        Say(ctx, "msg");
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        ctx.Target.WatchedAttributes.RemoveAttribute(Attr);
        VervaFx.Set(ctx.Target, "clot", 0f);
        if (!ctx.Data.GetBool("on", false) || !ctx.Target.Alive) return;
        LHNotice.Send(ctx.TargetPlayer, "alvolor", "alvolor:msg-clot-end");
    }
}
