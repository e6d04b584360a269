/*
 * Bleeds health in fixed steps after the wait. Data "n" counts the steps taken and "hp" remembers
 * the health the last step left. Each tick works out from elapsed time how many steps are due and
 * catches up in one go, so a slow tick rate loses no damage. Spared players still advance "n", so
 * steps missed while spared are never dealt later.
 */
using System;
using HarmonyLib;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace AlvoLor;

// The long bleed. After the wait, it takes total/perTick ticks of perTick health each, one every
// `interval` seconds. The tick that would empty the health deals the killing blow as damage.
public class VervaSlowBleedEffect : VervaWaitEffect
{
    /// <summary>
    /// total 5 and perTick 0.5 give 10 steps. perTick is floored at 0.01 so the division stays
    /// finite.
    /// </summary>
    private static int Ticks(VervaEffectContext ctx) => (int)Math.Ceiling(ctx.F("total", 5f) / Math.Max(0.01f, ctx.F("perTick", 0.1f)));

    /// <summary>
    /// With 10 steps, interval 5 and wait 0, the run lasts 0 + 50 + 2 = 52 seconds.
    /// </summary>
    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + Ticks(ctx) * ctx.F("interval", 5f) + 2f;

    // a resumed run reads the health afresh
    public override void OnStart(VervaEffectContext ctx, bool resumed) { if (resumed) ctx.Data.RemoveAttribute("hp"); }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        float e = Elapsed(ctx, dt) - Wait(ctx);
        if (e < 0f || !ctx.Target.Alive) return;
        var behaviour = ctx.Target.GetBehavior<EntityBehaviorHealth>();
        if (behaviour == null) return;
        if (!Vulnerable(ctx.Target))
        {
            ctx.Data.SetInt("n", Math.Max(ctx.Data.GetInt("n", 0), Math.Min(Ticks(ctx), (int)(e / Math.Max(0.1f, ctx.F("interval", 5f))) + 1)));
            ctx.Data.RemoveAttribute("hp");
            return;
        }
        // healing since the last tick does not undo the bleed: start from the lower of the
        // current health and the level the last tick left
        float h = behaviour.Health;
        if (ctx.Data.HasAttribute("hp")) { float rest = ctx.Data.GetFloat("hp", 0f); if (h > rest + 0.001f) h = rest; }
        int total = Ticks(ctx), n = ctx.Data.GetInt("n", 0);
        // Step k is due at (k − 1) × interval after onset: with interval 5, e = 12 gives due 3,
        // for steps at 0, 5 and 10.
        int due = Math.Min(total, (int)(e / Math.Max(0.1f, ctx.F("interval", 5f))) + 1);
        // Strength scales the damage per step but not the number of steps: strength 2 with 10
        // steps of 0.5 takes 10 health.
        float dmg = ctx.F("perTick", 0.1f) * ctx.Strength;
        while (n < due && h > 0f) { h -= dmg; n++; }
        ctx.Data.SetInt("n", n);
        // A lethal step sets health to 0.01 and deals 1 poison damage, so the death goes through
        // ReceiveDamage. If the damage is refused and the target lives, the health is put back and
        // "hp" is dropped.
        if (h <= 0.01f)
        {
            float top = behaviour.Health;
            behaviour.Health = 0.01f;
            if (!ctx.Target.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Machine, Type = EnumDamageType.Poison }, 1f) && ctx.Target.Alive) { behaviour.Health = top; ctx.Data.RemoveAttribute("hp"); }
            return;
        }
        if (Math.Abs(behaviour.Health - h) > 0.0001f) behaviour.Health = h;
        ctx.Data.SetFloat("hp", h);
    }

    // players in creative or spectator mode are spared
    public static bool Vulnerable(Entity e) => e is not EntityPlayer ep || ep.Player?.WorldData is not { } wd || wd.CurrentGameMode is not (EnumGameMode.Creative or EnumGameMode.Spectator);
}
