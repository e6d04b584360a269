/*
 * Base for the wait-gated effects. Wait reads the delay from the spec, and Elapsed adds dt to Data
 * "t" and returns the new total, so it must run exactly once per tick. Say sends a spec string as
 * a notice to a server-side player.
 */
using Vintagestory.API.Server;

namespace AlvoLor;

// What these effects share: a wait counter in Data, and a notice that a spec key may ask for.
// A missing key stays quiet, and so does a target that is not a player.
public abstract class VervaWaitEffect : VervaTimedEffect
{
    protected static float Wait(VervaEffectContext ctx) => ctx.F("wait", 0f);

    // the time since onset, kept in Data
    protected static float Elapsed(VervaEffectContext ctx, float dt)
    {
        float t = ctx.Data.GetFloat("t", 0f) + dt;
        ctx.Data.SetFloat("t", t);
        return t;
    }

    protected static void Say(VervaEffectContext ctx, string key)
    {
        if (ctx.TargetPlayer is IServerPlayer sp && ctx.Spec[key].AsString(null) is { } msg) LHCore.Ui.LHNotice.Send(sp, "alvolor", msg);
    }
}
