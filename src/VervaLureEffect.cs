/*
 * Implements the lure effect and the Harmony postfixes it feeds. At onset, On writes the
 * multiplier to the entity's watched attributes, raises its animalSeekingRange stat by mul − 1 and
 * adds it to the static lured list, and OnEnd undoes all three. SeekRangePost scales a seek task's
 * range by the strongest lure within reach and records that factor for the task. CanSensePost
 * reads the record to hold players who are not lured to the unscaled range. The list is shared
 * static state, and Forget empties it in one go.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace AlvoLor;

// After the wait, creatures that seek entities notice the subject from farther off. The
// subject's animalSeekingRange stat is raised, and the seeking range of nearby creatures is
// multiplied while the effect lasts.
public class VervaLureEffect : VervaWaitEffect
{
    public const string Attr = "alvolorLure"; // the radius multiplier
    private const string Stat = "alvolor-lure";

    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 600f) + 1f;

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        // Only a resumed run that had already passed onset applies again, putting back the
        // attribute, the stat and the list entry.
        if (resumed && ctx.Data.GetBool("on", false)) On(ctx.Target, Mul(ctx));
    }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        // Onset happens once: after the wait, for a live target, and only while "on" is false.
        if (Elapsed(ctx, dt) - Wait(ctx) < 0f || !ctx.Target.Alive || ctx.Data.GetBool("on", false)) return;
        ctx.Data.SetBool("on", true);
        On(ctx.Target, Mul(ctx));
        Say(ctx, "msg");
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        var e = ctx.Target;
        VervaLure.Remove(e);
        e.Stats?.Remove("animalSeekingRange", Stat);
        if (e.WatchedAttributes.HasAttribute(Attr)) e.WatchedAttributes.RemoveAttribute(Attr);
        if (ctx.Data.GetBool("on", false) && e.Alive) Say(ctx, "endmsg");
    }

    /// <summary>
    /// The spec multiplier is scaled by strength, taken as at least 1, and clamped to 1 to 5: mul 3
    /// at strength 2 gives 6, which is clamped to 5.
    /// </summary>
    private static float Mul(VervaEffectContext ctx) => Math.Clamp(ctx.F("mul", 3f) * Math.Max(1f, ctx.Strength), 1f, 5f);

    private static void On(Entity e, float mul)
    {
        e.WatchedAttributes.SetFloat(Attr, mul);
        e.Stats?.Set("animalSeekingRange", Stat, mul - 1f, false);
        VervaLure.Add(e);
    }
}

// The entities that are lured now, and the patches that widen the seeking range of creatures
// near them. This runs on the server only.
public static class VervaLure
{
    private static readonly List<Entity> lured = new();
    /// <summary>
    /// Holds, for each task, the factor the last SeekRangePost applied. The weak table lets an
    /// entry go with its task, and CanSensePost reads it.
    /// </summary>
    private static readonly ConditionalWeakTable<AiTaskSeekEntity, StrongBox<float>> boost = new();

    /// <summary>
    /// Duplicates are ignored, so an entity is listed once however many times onset runs.
    /// </summary>
    internal static void Add(Entity e) { if (!lured.Contains(e)) lured.Add(e); }
    internal static void Remove(Entity e) => lured.Remove(e);
    internal static void Forget() => lured.Clear();
    public static int Count => lured.Count;
    public static bool Contains(Entity e) => lured.Contains(e);
    private static float MulOf(Entity e) => e?.WatchedAttributes?.GetFloat(VervaLureEffect.Attr) ?? 0f;

    // multiplies a seeking task's range by the strongest lure within that widened range, in the
    // same dimension. Lured entities that are gone, dead or no longer lured are dropped.
    public static void SeekRangePost(AiTaskSeekEntity __instance, EntityAgent ___entity, ref float __result)
    {
        try
        {
            // With nobody lured, a stored factor is reset to 1, so CanSensePost no longer narrows
            // this task.
            if (lured.Count == 0) { if (boost.TryGetValue(__instance, out var old)) old.Value = 1f; return; }
            if (___entity == null || ___entity.World.Side != EnumAppSide.Server) return;
            var pos = ___entity.Pos;
            float mul = 1f;
            // The loop walks backwards so RemoveAt skips no entry. A lure counts only if its
            // factor beats the best so far and the seeker is within the range that factor gives:
            // base 20 and m 3 reach 60, so a lured entity 50 away sets mul to 3.
            for (int i = lured.Count - 1; i >= 0; i--)
            {
                var e = lured[i];
                if (e == null || e.ShouldDespawn || !e.Alive) { lured.RemoveAt(i); continue; }
                float m = MulOf(e);
                if (m <= 1f) { lured.RemoveAt(i); continue; }
                if (e.Pos.Dimension != pos.Dimension || m <= mul) continue;
                double r = __result * m;
                if (e.Pos.SquareDistanceTo(pos.X, pos.Y, pos.Z) <= r * r) mul = m;
            }
            boost.GetValue(__instance, _ => new StrongBox<float>(1f)).Value = mul;
            if (mul > 1f) __result *= mul;
        }
        catch { /* a failed patch must never touch the game's own behaviour */ }
    }

    // a task whose range was widened still senses players who are not lured only within its
    // normal range
    public static void CanSensePost(AiTaskBaseTargetable __instance, EntityPlayer eplr, double range, EntityAgent ___entity, ref bool __result)
    {
        try
        {
            if (!__result || lured.Count == 0 || eplr == null || ___entity == null) return;
            if (__instance is not AiTaskSeekEntity task || !boost.TryGetValue(task, out var box) || box.Value <= 1f) return;
            if (MulOf(eplr) > 1f) return;
            // Divides the range by the stored factor: with range 60 and factor 3, a player more
            // than 20 away is no longer sensed.
            double r = range / box.Value;
            if (eplr.Pos.SquareDistanceTo(___entity.Pos.X, ___entity.Pos.Y, ___entity.Pos.Z) > r * r) __result = false;
        }
        catch { }
    }
}
