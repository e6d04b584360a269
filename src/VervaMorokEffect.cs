/*
 * Sets the morok level to 1 on every tick after the wait, and VervaFx.Set skips the write once
 * that level is stored; OnEnd removes it.
 */
using Vintagestory.API.Common.Entities;

namespace AlvoLor;

// After `wait`, this only sets a visual-effect line ("morok") for the client. It changes no game
// state and gives no notice.
public class VervaMorokEffect : VervaWaitEffect
{
    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 60f);

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        if (Elapsed(ctx, dt) < Wait(ctx)) return;
        VervaFx.Set(ctx.Target, "morok", 1f);
    }

    public override void OnEnd(VervaEffectContext ctx) => VervaFx.Set(ctx.Target, "morok", 0f);
}
