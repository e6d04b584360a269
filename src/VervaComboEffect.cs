/*
 * Runs a fixed array of parts as one timed effect. Each call builds a context per part with the
 * same target, source, mode and strength, a cached spec without msg, and the Data subtree "p0",
 * "p1" and so on. The duration is that of the longest part. OnTick sends the combo's msg once its
 * own wait is up and then drives each part, marking a part "ended" when its next tick would pass
 * that part's duration, taken once, so it is neither ticked nor ended again. OnEnd calls OnEnd on
 * every part not yet ended.
 */
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace AlvoLor;

// Several timed effects run as one. Each part keeps its own tunables and gets its own Data subtree
// and its own timer, and it ends on its own. The parts get the spec without `msg`. The combo says
// that message once, when its own wait is up.
public class VervaComboEffect : VervaWaitEffect
{
    /// <summary>
    /// The table is keyed weakly on the owning spec object, so a cached copy lives only as long as
    /// that spec. Every null spec maps to the one NoSpec key and shares one empty copy.
    /// </summary>
    private static readonly ConditionalWeakTable<object, JsonObject> subSpecs = new();
    private static readonly object NoSpec = new();
    private readonly VervaTimedEffect[] parts;

    public VervaComboEffect(params VervaTimedEffect[] parts) => this.parts = parts;

    // the part's spec: a copy with msg taken off, cached per owning spec so every tick gets the
    // same object back
    private static JsonObject SubSpec(JsonObject spec) => subSpecs.GetValue(spec ?? NoSpec, _ =>
    {
        var token = spec?.Token?.DeepClone() ?? new Newtonsoft.Json.Linq.JObject();
        if (token is Newtonsoft.Json.Linq.JObject o) o.Remove("msg");
        return new JsonObject(token);
    });

    /// <summary>
    /// A new context is built on each call, but Spec and Data resolve to the same cached object and
    /// subtree every time, so a part's state carries over between ticks.
    /// </summary>
    private VervaEffectContext Sub(VervaEffectContext ctx, int i) => new()
    {
        Api = ctx.Api, Target = ctx.Target, Source = ctx.Source, Verva = ctx.Verva, Mode = ctx.Mode,
        Strength = ctx.Strength,
        Spec = SubSpec(ctx.Spec),
        Data = ctx.Data?.GetOrAddTreeAttribute("p" + i),
    };

    public override float DurationSeconds(VervaEffectContext ctx)
    {
        float d = 0f;
        for (int i = 0; i < parts.Length; i++) d = Math.Max(d, parts[i].DurationSeconds(Sub(ctx, i)));
        return d;
    }

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        for (int i = 0; i < parts.Length; i++) parts[i].OnStart(Sub(ctx, i), resumed);
    }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        if (Elapsed(ctx, dt) - Wait(ctx) >= 0f && !ctx.Data.GetBool("said", false)) { ctx.Data.SetBool("said", true); Say(ctx, "msg"); }
        for (int i = 0; i < parts.Length; i++)
        {
            var s = Sub(ctx, i);
            if (s.Data.GetBool("ended", false)) continue;
            float t = s.Data.GetFloat("t", 0f);
            // The part's duration is taken once and kept in its Data, so a varied one is not
            // rolled again. The check comes before the tick: a part with duration 10, at t 9.9
            // and dt 0.2, gets OnEnd this tick instead of OnTick.
            if (!s.Data.HasAttribute("dur")) s.Data.SetFloat("dur", parts[i].DurationSeconds(s));
            if (t + dt > s.Data.GetFloat("dur"))
            {
                s.Data.SetBool("ended", true);
                parts[i].OnEnd(s);
                continue;
            }
            parts[i].OnTick(s, dt);
        }
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        for (int i = 0; i < parts.Length; i++) if (!Sub(ctx, i).Data.GetBool("ended", false)) parts[i].OnEnd(Sub(ctx, i));
    }
}
