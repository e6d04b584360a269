/*
 * Shifts maximum health after a wait, in the direction given by the subclass's Sign, through an
 * LHStats entry whose key differs for Vigor and Frailty, so both can stand at once. The "on",
 * "healed", "t" and "left" values in the effect data tie the hooks together. OnTick switches the
 * shift on and reapplies it, OnStart restores it on a resume, OnRepeat resets or extends the
 * count, and OnEnd removes it, caps health and announces the end. Every change to the stat marks
 * the health behavior dirty.
 */
namespace AlvoLor;

using System;
using LHCore;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

// Frailty and Vigor: a timed shift of the maximum health pool by a flat number
// of points (LHStats category "maxhealthExtraPoints"). The shift is re-derived
// every tick and written only when it differs, so a resumed effect cannot
// double-apply. Vigor also grants its points as current health, once per effect.
public abstract class VervaHealthPoolEffect : VervaWaitEffect
{
    private const string Category = "maxhealthExtraPoints";

    // An older stat key in the same category; cleared on start and at the end.
    private const string LegacyStat = "alvolor";

    protected abstract float Sign { get; } // +1 vigor, -1 frailty

    private string Stat => Sign > 0f ? "alvolor-vigor" : "alvolor-frailty";

    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 600f) + 1f;

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        DropLegacy(ctx.Target);
        if (!resumed || !ctx.Data.GetBool("on", false)) return;
        ctx.Data.SetBool("healed", true); // a resume is not a fresh landing - no double heal
        Shift(ctx);
    }

    // A repeat restarts the count instead of summing. A running Vigor only
    // renews its time left; otherwise a running shift is removed and the
    // effect starts over from the wait.
    public override void OnRepeat(VervaEffectContext ctx, float oldLeft)
    {
        var d = ctx.Data;
        var wait = Wait(ctx);
        var seconds = ctx.F("seconds", 600f);
        // dwelling means the stored time t has reached the wait, so the shift may already be
        // applied.
        var dwelling = d.GetFloat("t", 0f) >= wait;
        // Example: Vigor with seconds 600 and 200 left is renewed to 601, and with 700 left it
        // keeps 700. Because t, on and healed are untouched, there is no second heal.
        if (dwelling && Sign > 0f) { d.SetFloat("left", Math.Max(oldLeft, seconds + 1f)); return; }
        // A Frailty in its run falls through with its shift removed; either effect still in its
        // wait just restarts.
        if (dwelling) Remove(ctx.Target);

        d.SetFloat("t", 0f);
        d.SetBool("on", false);
        // Clearing healed lets a restarted Vigor heal again once its new wait ends.
        d.SetBool("healed", false);
        d.SetFloat("left", DurationSeconds(ctx));
    }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        var t = ctx.Target;
        if (Elapsed(ctx, dt) - Wait(ctx) < 0f || !t.Alive) return;

        // The shift starts after the wait, with the message.
        if (!ctx.Data.GetBool("on", false))
        {
            ctx.Data.SetBool("on", true);
            Say(ctx, "msg");
        }

        // Called on every tick after the wait; Shift writes only on a difference, so repeating it
        // is cheap and it rewrites a missing entry.
        Shift(ctx);
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        var t = ctx.Target;
        var wasOn = ctx.Data.GetBool("on", false);
        // Runs even when the shift never started; Remove does nothing when no entry is present.
        Remove(t);
        DropLegacy(t);

        // The maximum fell back: cap the health that was riding the shifted pool.
        var hb = t.GetBehavior<EntityBehaviorHealth>();
        // Example: Vigor 7 on a base of 20, with health 25 of 27, is set to 20 once the maximum
        // falls back.
        if (hb is not null && hb.Health > hb.MaxHealth) hb.Health = hb.MaxHealth;
        if (wasOn) Say(ctx, "endmsg");
    }

    private void Remove(Entity e)
    {
        // Presence is checked first, so Dirty runs only when an entry was really removed.
        if (e is null || !LHStats.TryGet(e, Category, Stat, out float _)) return;
        LHStats.RemoveIfPresent(e, Category, Stat);
        Dirty(e);
    }

    private static void DropLegacy(Entity e)
    {
        if (e?.Stats is null || !LHStats.TryGet(e, Category, LegacyStat, out float _)) return;
        LHStats.RemoveIfPresent(e, Category, LegacyStat);
        Dirty(e);
    }

    // The flat shift amount, re-derived and written only when it changes.
    private void Shift(VervaEffectContext ctx)
    {
        var t = ctx.Target;
        if (t?.Stats is null) return;
        var amount = ctx.F("amount", 7f);
        var val = Sign * amount;
        // Example: amount 7 gives +7 for Vigor and -7 for Frailty; a stored value within 0.001 of
        // that is left untouched.
        if (!LHStats.TryGet(t, Category, Stat, out var cur) || Math.Abs(cur - val) >= 0.001f)
        {
            LHStats.SetIfChanged(t, Category, Stat, val);
            Dirty(t);
        }

        // Vigor grants its amount as health once, on the first applied tick.
        if (Sign > 0f && !ctx.Data.GetBool("healed", false))
        {
            ctx.Data.SetBool("healed", true);
            var hb = t.GetBehavior<EntityBehaviorHealth>();
            // Capped at MaxHealth: with amount 7, health 24 of 27 becomes 27, not 31.
            if (hb is not null) hb.Health = Math.Min(hb.MaxHealth, hb.Health + amount);
        }
    }

    private static void Dirty(Entity e) => e.GetBehavior<EntityBehaviorHealth>()?.MarkDirty();
}
