/*
 * Affects only players. After the wait, each tick scales the slow and the haze by f, the share of
 * `seconds` that has passed. Nods are scheduled through "nodIn" and "nodLeft", and horizontal
 * movement is tracked to build up "still". When stillness reaches `still` seconds or half a second
 * remains, FallAsleep sets "done", clears the stat and the levels, and passes the `sleep` length
 * to the knock-out. "done" stops every later tick.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace AlvoLor;

// A gradual nodding-off. The walk gets slower, a drowsy haze creeps in, and the player nods off
// (brief freezes) more and more often. Once the player has stood still long enough, or the time
// is nearly up, they fall asleep through the shared knock-out.
public class VervaDrowseEffect : VervaWaitEffect
{
    private const string Stat = "alvolor-drowse";

    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 60f) + 1f;

    // a resumed run says its notice again and starts without a nod in progress
    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        if (!resumed) return;
        ctx.Data.SetBool("said", false);
        ctx.Data.SetFloat("nodLeft", 0f);
        ctx.Target.Stats?.Remove("walkspeed", Stat);
        VervaFx.Set(ctx.Target, "nod", 0f);
    }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        var e = ctx.Target;
        // A non-player returns before Elapsed, so its clock never runs.
        if (e is not EntityPlayer || ctx.Data.GetBool("done", false)) return;
        float t = Elapsed(ctx, dt) - Wait(ctx);
        if (t < 0f) return;
        if (!ctx.Data.GetBool("said", false))
        {
            ctx.Data.SetBool("said", true);
            Say(ctx, "msg");
            ctx.Data.SetFloat("nodIn", NextNod(ctx));
        }
        // a knocked-out body does not nod, slow or fall asleep
        if (LHCore.LHKeys.IsKnockedOut(e)) return;
        float total = Math.Max(1f, ctx.F("seconds", 60f));
        // f runs from 0 to 1: at 30 of 60 seconds it is 0.5, which gives a slow of 0.5 × (0.3 +
        // 0.35) = 0.325 and makes the next gap between nods NextNod times 0.95.
        float f = Math.Min(1f, t / total);
        float left = ctx.Data.GetFloat("nodLeft", 0f);
        if (left > 0f)
        {
            left -= dt; ctx.Data.SetFloat("nodLeft", left);
            if (left <= 0f) VervaFx.Set(e, "nod", 0f);
        }
        else
        {
            float nodIn = ctx.Data.GetFloat("nodIn", 0f) - dt;
            if (nodIn <= 0f)
            {
                float len = ctx.F("nod", 1.5f);
                ctx.Data.SetFloat("nodLeft", len);
                VervaFx.Set(e, "nod", len);
                nodIn = NextNod(ctx) * (1.2f - 0.5f * f); // nods come closer together towards the end
            }
            ctx.Data.SetFloat("nodIn", nodIn);
        }
        // a nod is a hard stop; between nods the slow creeps in
        float slow = ctx.F("slow", 0.5f) * (0.3f + 0.7f * f);
        // During a nod the full −1 applies; otherwise the scaled slow applies.
        e.Stats?.Set("walkspeed", Stat, ctx.Data.GetFloat("nodLeft", 0f) > 0f ? -1f : -slow, false);
        double x = e.Pos.X, z = e.Pos.Z;
        // The first tick measures from 0,0, so it counts as movement and still starts at 0.
        double dx = x - ctx.Data.GetDouble("x", 0d), dz = z - ctx.Data.GetDouble("z", 0d);
        ctx.Data.SetDouble("x", x); ctx.Data.SetDouble("z", z);
        float need = Math.Max(1f, ctx.F("still", 5f));
        // Moving more than 0.3 (0.09 squared) since the last tick resets still, except during a
        // nod, when the time keeps counting.
        float still = ctx.Data.GetFloat("nodLeft", 0f) <= 0f && dx * dx + dz * dz > 0.09 ? 0f : ctx.Data.GetFloat("still", 0f) + dt;
        // For the haze, f 0.5 with still 2.5 of a needed 5 gives 0.25 + 0.225 + 0.3 = 0.775,
        // capped at 1.
        ctx.Data.SetFloat("still", still);
        // the haze grows with time and with standing still
        VervaFx.Set(e, "drowsy", Math.Min(1f, 0.25f + 0.45f * f + 0.6f * still / need));
        if (still >= need || t >= total - 0.5f) FallAsleep(ctx, e);
    }

    /// <summary>
    /// The gap is nodEvery, at least 3, times a random factor from 0.75 to 1.25: nodEvery 10 gives
    /// 7.5 to 12.5 seconds.
    /// </summary>
    private static float NextNod(VervaEffectContext ctx) => Math.Max(3f, ctx.F("nodEvery", 10f)) * (0.75f + 0.5f * (float)ctx.Api.World.Rand.NextDouble());

    private static void FallAsleep(VervaEffectContext ctx, Entity e)
    {
        ctx.Data.SetBool("done", true);
        Clear(e);
        // If KnockOut is unset, only the clearing and "done" take effect.
        LHCore.LHBridge.KnockOut?.Invoke(e, ctx.F("sleep", 30f));
    }

    private static void Clear(Entity e)
    {
        e.Stats?.Remove("walkspeed", Stat);
        VervaFx.Set(e, "drowsy", 0f);
        VervaFx.Set(e, "nod", 0f);
    }

    public override void OnEnd(VervaEffectContext ctx) => Clear(ctx.Target);
}
