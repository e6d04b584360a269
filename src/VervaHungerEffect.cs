/*
 * Once the wait is up, adds rate − 1 to the hungerrate stat under a key for each verva, and
 * removes that key at the end; rate 4 gives +3.
 */
namespace AlvoLor;

// After the wait, the hunger rate is raised to `rate` times normal until the effect ends. The
// notice is given once, at onset.
public class VervaHungerEffect : VervaWaitEffect
{
    // one stat key per verva, so that different causes do not overwrite each other
    private static string StatKey(VervaEffectContext ctx) => "alvolor-" + ctx.Verva;

    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 300f);

    /// <summary>
    /// A resumed run clears "on", so the next tick sets the stat again and repeats the notice.
    /// </summary>
    public override void OnStart(VervaEffectContext ctx, bool resumed) { if (resumed) ctx.Data.SetBool("on", false); }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        if (Elapsed(ctx, dt) < Wait(ctx) || ctx.Data.GetBool("on", false)) return;
        ctx.Target.Stats?.Set("hungerrate", StatKey(ctx), ctx.F("rate", 4f) - 1f, false);
        ctx.Data.SetBool("on", true);
        Say(ctx, "msg");
    }

    public override void OnEnd(VervaEffectContext ctx) => ctx.Target.Stats?.Remove("hungerrate", StatKey(ctx));
}
