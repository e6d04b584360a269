/*
 * Defines a set of status effects: the timed ones are driven through DurationSeconds, OnStart,
 * OnTick and OnEnd, while the instant ones run a single Apply call. A timed effect does nothing
 * until Wait(ctx) has passed. On its first active tick it sets a flag in ctx.Data ('said' or
 * 'on'), lays its stat modifiers, entity attributes or VervaFx view values, and announces itself
 * through Say. Later ticks keep or re-check that state. Per-course state lives in ctx.Data, so
 * OnStart with resumed true rebuilds what a stored flag says was on, and OnEnd removes every stat
 * key, attribute and view value the effect set. Stat modifiers use a per-effect key, so removing
 * them leaves other modifiers on the same stat alone.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace AlvoLor;

/// <summary>
/// The <c>alvolor:nausea</c> effect: after <c>waitSeconds</c> the target retches every <c>interval</c>
/// seconds while it lasts. Each retch eats <c>saturation</c> off the hunger, stops the walking
/// for <c>stun</c> seconds, and lays a vomit cloud in front of the target.
/// </summary>
public class VervaNauseaEffect : VervaWaitEffect
{
    const string Stat = "alvolor-nausea";   // the walking slow's stat key

    // Saturation is written through the property, so its setter keeps the dependent counters in step.
    private static readonly System.Reflection.PropertyInfo SatProp = AccessTools.Property(typeof(EntityBehaviorHunger), "Saturation");

    /// <summary>The wait plus the asked-in seconds.</summary>
    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 180f);

    /// <summary>
    /// Only a resumed course acts here: the stored stun clock, the walkspeed modifier and the retch
    /// view are reset, so it starts with walking free, while the stored retch count n is kept.
    /// </summary>
    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        // resumed: a slow left over from before is cleared.
        if (resumed) { ctx.Target.Stats?.Remove("walkspeed", Stat); ctx.Data.SetFloat("stun", 0f); VervaFx.Set(ctx.Target, "retch", 0f); }
    }

    /// <summary>
    /// Each tick first runs down any stagger, then, once the wait is over, works out how many
    /// retches are due by now and fires at most one when the stored count n is behind.
    /// </summary>
    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        Entity e = ctx.Target;
        // The slow's own clock runs out.
        float stun = ctx.Data.GetFloat("stun");
        // The stagger is run down before the wait and Alive checks, so a slow already laid is
        // still lifted on ticks that return early.
        if (stun > 0f)
        {
            stun -= dt; ctx.Data.SetFloat("stun", stun);
            if (stun <= 0f) { e.Stats?.Remove("walkspeed", Stat); VervaFx.Set(e, "retch", 0f); }
        }

        float elapsed = Elapsed(ctx, dt) - Wait(ctx);
        if (elapsed < 0f || !e.Alive) return;
        if (!ctx.Data.GetBool("said"))
        {
            ctx.Data.SetBool("said", true);
            Say(ctx, "msg");
        }
        // Intervals below 3 seconds are raised to 3. due is the number of the beat the elapsed
        // time falls in, starting at 1: with interval 20, elapsed 0 and 19.9 both give 1 and 20
        // gives 2, so the first retch comes as soon as the wait ends and then one comes every 20
        // seconds.
        float every = Math.Max(3f, ctx.F("interval", 20f));
        int due = (int)(elapsed / every) + 1;
        // n is set straight to due rather than counted up, so if several beats pass within one
        // tick only one retch fires and the missed ones are not replayed.
        if (ctx.Data.GetInt("n") >= due) return;
        ctx.Data.SetInt("n", due);
        Retch(ctx, e);
    }

    /// <summary>One vomit moment: lose some saturation, stagger, and make a mess on the ground.</summary>
    private void Retch(VervaEffectContext ctx, Entity e)
    {
        EntityBehaviorHunger? hb = e.GetBehavior<EntityBehaviorHunger>();
        // Saturation is floored at 0; a target without hunger, or a failed property lookup, loses
        // nothing but still staggers. Example: 1000 saturation, the default 120 and strength 1.5
        // give 1000 - 180 = 820.
        if (hb != null && SatProp != null)
        {
            float hs = Convert.ToSingle(SatProp.GetValue(hb));
            SatProp.SetValue(hb, Math.Max(0f, hs - ctx.F("saturation", 120f) * ctx.Strength));
        }

        // The slow: walkspeed is cut for the whole beat, and the tick clears it
        // when its clock runs out (or OnEnd strips it).
        float stun = ctx.F("stun", 2.4f);
        // The -1 walkspeed modifier stays until the tick's stun clock or OnEnd removes it. The
        // stored clock is one second longer than the value sent to VervaFx: with the default 2.4,
        // walking stays stopped for 3.4 seconds while the retch view gets 2.4.
        e.Stats?.Set("walkspeed", Stat, -1f, false);
        ctx.Data.SetFloat("stun", stun + 1f);
        VervaFx.Set(e, "retch", stun);

        IServerWorldAccessor world = ctx.Api.World;
        world.PlaySoundAt(new AssetLocation("game:sounds/player/hurt2"), e, null, true, 16f, 0.8f);

        // The mess, in three waves over a second or so.
        int[] waves = { 450, 950, 1420 };
        for (int i = 0; i < waves.Length; i++)
        {
            // The loop variable is copied so each callback keeps its own index; a captured i would
            // read 3 in every callback once the loop had finished. Alive is checked when the
            // callback runs, because the target may die within that second and a half.
            int wave = i;
            ctx.Api.Event.RegisterCallback(_ => { if (e.Alive) Wave(world, e, wave); }, waves[i]);
        }
    }

    /// <summary>One retch wave. The particle directions are derived from the flat view vector,
    /// so the cloud spreads along the target's front.</summary>
    private static void Wave(IWorldAccessor world, Entity e, int wave)
    {
        // The view vector is flattened onto X and Z and scaled to length 1, so looking up or down
        // does not shorten the spread. Near straight up or down, flat falls below the threshold,
        // both directions become 0 and the cloud falls in place.
        Vec3f view = e.Pos.GetViewVector();
        double flat = Math.Sqrt(view.X * view.X + view.Z * view.Z);
        float dirX = flat > 0.0001 ? (float)(view.X / flat) : 0f;
        float dirZ = flat > 0.0001 ? (float)(view.Z / flat) : 0f;
        // mouth is 0.45 blocks ahead and 1.05 up; floor is 0.85 ahead and just above the feet.
        Vec3d mouth = e.Pos.XYZ.Add(dirX * 0.45, 1.05, dirZ * 0.45);
        Vec3d floor = e.Pos.XYZ.Add(dirX * 0.85, 0.05, dirZ * 0.85);
        float mul = wave == 1 ? 1.3f : 1f;   // the middle wave is the fattest

        // The direct gout out of the mouth...
        SimpleParticleProperties burst = new SimpleParticleProperties(
            26f * mul, 36f * mul, ColorUtil.ToRgba(235, 150, 165, 55),
            mouth.AddCopy(-0.06, -0.06, -0.06), mouth.AddCopy(0.06, 0.06, 0.06),
            new Vec3f(dirX * 1.2f - 0.25f, -1.4f, dirZ * 1.2f - 0.25f),
            new Vec3f(dirX * 2.4f + 0.25f, -0.2f, dirZ * 2.4f + 0.25f),
            0.9f, 1.1f, 0.1f, 0.22f, EnumParticleModel.Cube);
        // Each velocity is drawn between the two vectors. Facing +X (dirX 1, dirZ 0), the burst
        // moves 0.95 to 2.65 forward, -0.25 to 0.25 sideways and 0.2 to 1.4 downward.
        world.SpawnParticles(burst);

        // ...a second puff behind it...
        SimpleParticleProperties puff = new SimpleParticleProperties(
            14f * mul, 20f * mul, ColorUtil.ToRgba(225, 120, 128, 40),
            mouth.AddCopy(-0.05, -0.05, -0.05), mouth.AddCopy(0.05, 0.05, 0.05),
            new Vec3f(dirX * 1f - 0.2f, -1.2f, dirZ * 1f - 0.2f),
            new Vec3f(dirX * 2f + 0.2f, -0.1f, dirZ * 2f + 0.2f),
            0.9f, 1.1f, 0.12f, 0.26f, EnumParticleModel.Cube);
        world.SpawnParticles(puff);

        // A few sparks on the same line.
        SimpleParticleProperties sparks = new SimpleParticleProperties(
            4f * mul, 8f * mul, ColorUtil.ToRgba(255, 112, 84, 46),
            mouth.AddCopy(-0.04, -0.04, -0.04), mouth.AddCopy(0.04, 0.04, 0.04),
            new Vec3f(dirX * 0.8f - 0.2f, -1f, dirZ * 0.8f - 0.2f),
            new Vec3f(dirX * 1.8f + 0.2f, 0.1f, dirZ * 1.8f + 0.2f),
            1.2f, 1.2f, 0.28f, 0.45f, EnumParticleModel.Cube);
        world.SpawnParticles(sparks);

        // Then the puddle: a wide, low pool on the floor in front of the target.
        SimpleParticleProperties pool = new SimpleParticleProperties(
            16f * mul, 24f * mul, ColorUtil.ToRgba(220, 140, 152, 52),
            floor.AddCopy(-0.25, 0.0, -0.25), floor.AddCopy(0.25, 0.05, 0.25),
            new Vec3f(-0.9f, 0.4f, -0.9f), new Vec3f(0.9f, 1.4f, 0.9f),
            0.7f, 1.2f, 0.06f, 0.14f, EnumParticleModel.Cube);
        // The pool spawns in a box 0.5 blocks square around floor, and its velocities spread
        // evenly in X and Z instead of following the facing, with an upward kick of 0.4 to 1.4.
        world.SpawnParticles(pool);
        // ...and a slow trickle across the floor.
        SimpleParticleProperties drool = new SimpleParticleProperties(
            10f * mul, 14f * mul, ColorUtil.ToRgba(210, 128, 140, 48),
            floor.AddCopy(-0.35, 0.01, -0.35), floor.AddCopy(0.35, 0.02, 0.35),
            new Vec3f(-0.05f, 0f, -0.05f), new Vec3f(0.05f, 0f, 0.05f),
            5f, 0.5f, 0.3f, 0.55f, EnumParticleModel.Quad);
        // The drool barely moves, has a life length of 5 and half gravity, and uses flat quads, so
        // it lingers on the floor after the cube bursts.
        world.SpawnParticles(drool);

        world.PlaySoundAt(new AssetLocation("game:sounds/player/drink1"), e, null, true, 16f, 1f);   // the heave
        // The pour sound plays at the floor point; its volume is 0.7 on the outer waves and 0.76
        // on the middle one.
        world.PlaySoundAt(new AssetLocation("game:sounds/effect/water-pour"), floor.X, floor.Y, floor.Z, null, true, 14f, 0.5f + 0.2f * mul);
    }

    /// <summary>
    /// Removes the slow and the retch view whether or not a stagger is running, so a course that
    /// ends mid-stagger leaves walking free.
    /// </summary>
    public override void OnEnd(VervaEffectContext ctx)
    {
        ctx.Target.Stats?.Remove("walkspeed", Stat);
        VervaFx.Set(ctx.Target, "retch", 0f);
    }
}

/// <summary>
/// The <c>alvolor:blind</c> effect: after <c>waitSeconds</c> the client darkens the surroundings,
/// fading in and out at the ends. <c>range</c> is the darkness's radius in blocks.
/// </summary>
public class VervaBlindEffect : VervaWaitEffect
{
    /// <summary>The wait plus the asked-in seconds.</summary>
    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 90f) + 1f;

    /// <summary>
    /// After the wait, the darkness value is recomputed every tick as a ramp: up over the first 3
    /// seconds, down over the last 5.
    /// </summary>
    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        float elapsed = Elapsed(ctx, dt) - Wait(ctx);
        if (elapsed < 0f) return;
        if (!ctx.Data.GetBool("said"))
        {
            ctx.Data.SetBool("said", true);
            Say(ctx, "msg");
        }
        float left = ctx.F("seconds", 90f) - elapsed;
        // Example with seconds 90: elapsed 1.5 gives 0.5, elapsed 40 gives 1, and elapsed 87.5
        // leaves 2.5 and so gives 0.5. The extra second in DurationSeconds runs past 90, where
        // left turns negative, and the floor of 0.01 holds the value there.
        float fade = Math.Min(1f, Math.Min(elapsed / 3f, left / 5f));   // fades in and out at the ends
        VervaFx.Set(ctx.Target, "blind", Math.Max(0.01f, fade));
        VervaFx.Set(ctx.Target, "blindRange", ctx.F("range", 5f));
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        // Both values are zeroed, ending the darkness at whatever level the fade had reached.
        VervaFx.Set(ctx.Target, "blind", 0f);
        VervaFx.Set(ctx.Target, "blindRange", 0f);
    }
}
/// <summary>
/// The <c>alvolor:tremor</c> effect: shaking hands - lowered aiming, drawing, melee and mining,
/// and every <c>dropEvery</c>-or-so seconds (at <c>dropChance</c>) the item in the active
/// hotbar slot is dropped in front of the target.
/// </summary>
public class VervaTremorEffect : VervaWaitEffect
{
    const string Stat = "alvolor-tremor";

    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 180f) + 1f;

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        if (resumed && ctx.Data.GetBool("on")) Stats(ctx, true);   // a resumed course gets its stats back
    }

    /// <summary>
    /// Applies or strips the four negative modifiers under this effect's key; with on false only
    /// removal happens. The defaults take 0.8 off ranged accuracy, 0.4 off bow draw, 0.3 off melee
    /// damage and 0.3 off mining speed. A target without stats gets nothing.
    /// </summary>
    private void Stats(VervaEffectContext ctx, bool on)
    {
        EntityStats? stats = ctx.Target.Stats;
        if (stats == null) return;
        if (!on) { foreach (string k in new[] { "rangedWeaponsAcc", "bowDrawingStrength", "meleeWeaponsDamage", "miningSpeedMul" }) stats.Remove(k, Stat); return; }
        stats.Set("rangedWeaponsAcc", Stat, -ctx.F("aim", 0.8f), false);
        stats.Set("bowDrawingStrength", Stat, -ctx.F("draw", 0.4f), false);
        stats.Set("meleeWeaponsDamage", Stat, -ctx.F("melee", 0.3f), false);
        stats.Set("miningSpeedMul", Stat, -ctx.F("mine", 0.3f), false);
    }

    /// <summary>
    /// The first active tick, marked by the on flag, lays the stats, sends the onset line and draws
    /// the first drop gap. The tremor view value is set again every tick.
    /// </summary>
    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        Entity e = ctx.Target;
        float elapsed = Elapsed(ctx, dt) - Wait(ctx);
        if (elapsed < 0f || !e.Alive) return;

        if (!ctx.Data.GetBool("on"))
        {
            ctx.Data.SetBool("on", true);
            Stats(ctx, true);
            Say(ctx, "msg");
            // NextDrop floors the mean at 5 seconds and scales it by 0.6 to 1.4, so the default 25
            // gives gaps of 15 to 35 seconds.
            ctx.Data.SetFloat("dropIn", NextDrop(ctx));
        }
        VervaFx.Set(e, "tremor", 1f);

        // The drop clock counts down, so a reload keeps the current gap.
        float dropIn = ctx.Data.GetFloat("dropIn", 0f) - dt;
        // When a gap runs out, a new one is drawn whether or not the roll hits, so a miss still
        // waits a full gap before the next try; with the default 0.6, about three gaps in five end
        // in a drop.
        if (dropIn <= 0f)
        {
            dropIn = NextDrop(ctx);                                             // next gap, hit or miss
            if (ctx.Api.World.Rand.NextDouble() < ctx.F("dropChance", 0.6f)) Drop(ctx, e);
        }
        ctx.Data.SetFloat("dropIn", dropIn);
    }

    /// <summary>The next gap, spread ±40% around the asked-for mean.</summary>
    private float NextDrop(VervaEffectContext ctx) =>
        Math.Max(5f, ctx.F("dropEvery", 25f)) * (0.6f + 0.8f * (float)ctx.Api.World.Rand.NextDouble());

    /// <summary>One drop: one item off the active hotbar slot (the whole stack of an unstackable item),
    /// dropped in front of the target, with a message. Locked items (<c>lhlocked</c>) are never dropped.</summary>
    private static void Drop(VervaEffectContext ctx, Entity e)
    {
        // Only a player target with a server player can drop anything; other entities keep their
        // items.
        if (e is not EntityPlayer ep || ctx.TargetPlayer == null) return;
        ItemSlot? slot = ctx.TargetPlayer.InventoryManager?.ActiveHotbarSlot;
        ItemStack? taken = slot?.Itemstack;
        // An empty slot or a stack flagged lhlocked ends the drop with nothing taken and no
        // message.
        if (taken == null || taken.Attributes.GetBool("lhlocked")) return;
        // A stackable item loses one unit, while an unstackable one (max stack 1) goes whole.
        // MarkDirty sends the changed slot to the client.
        ItemStack stack = slot!.TakeOut(taken.Collectible.MaxStackSize > 1 ? 1 : taken.StackSize);
        slot.MarkDirty();
        // If TakeOut hands back nothing, no item entity spawns and no message is sent.
        if (stack == null) return;
        // The view vector is used unflattened here, so looking steeply up or down brings the drop
        // point closer to the body.
        Vec3f view = ep.Pos.GetViewVector();
        Vec3d where = ep.Pos.XYZ.Add(view.X * 0.6, 1.0, view.Z * 0.6);                              // a step out, waist high
        ctx.Api.World.SpawnItemEntity(stack, where, new Vec3d(view.X * 0.08, 0.05, view.Z * 0.08)); // a gentle push
        ctx.Api.World.PlaySoundAt(new AssetLocation("game:sounds/player/throw"), ep, null, true, 12f, 0.6f);
        LHNotice.Send(ctx.TargetPlayer, "alvolor", "alvolor:msg-tremor-drop", stack.GetName());
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        // Strips all four modifiers, whether or not the course ever reached its on state.
        Stats(ctx, false);
        VervaFx.Set(ctx.Target, "tremor", 0f);
    }
}
/// <summary>
/// The <c>alvolor:bloodrot</c> effect: health cannot climb while it lasts, and the
/// <c>lhbloodrot</c> attribute carries the bleed multiplier.
/// </summary>
public class VervaBloodrotEffect : VervaWaitEffect
{
    public const string Attr = "lhbloodrot";

    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 240f) + 1f;

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        // Dropping hp means the first tick records current health instead of pulling it back to a
        // reading stored before the reload. The bleed attribute is laid again only if the course
        // had started.
        if (resumed) ctx.Data.RemoveAttribute("hp");   // the health floor starts clean
        if (resumed && ctx.Data.GetBool("on")) ctx.Target.WatchedAttributes.SetFloat(Attr, Mul(ctx));
    }

    /// <summary>
    /// The multiplier is floored at 1, so the attribute never carries a value below 1: 0.8 reads as
    /// 1.
    /// </summary>
    private static float Mul(VervaEffectContext ctx) => Math.Max(1f, ctx.F("bleedMul", 1.5f));

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        Entity e = ctx.Target;
        float elapsed = Elapsed(ctx, dt) - Wait(ctx);
        if (elapsed < 0f || !e.Alive) return;
        EntityBehaviorHealth? hb = e.GetBehavior<EntityBehaviorHealth>();
        // A target without a health behaviour returns here before the on block, so it never gets
        // the attribute, the message or the view value.
        if (hb == null) return;

        if (!ctx.Data.GetBool("on"))
        {
            ctx.Data.SetBool("on", true);
            Say(ctx, "msg");
            e.WatchedAttributes.SetFloat(Attr, Mul(ctx));
            VervaFx.Set(e, "bloodrot", 1f);
        }

        // No climb this tick: any healing since the last tick is taken back.
        float hp = hb.Health;
        // The first reading after a start or resume only stores health. After that, with 12
        // stored, healing to 12.3 is put back to 12, while a hit to 9 stores 9 as the new ceiling,
        // so health can only fall or hold. Rises within 0.001 are stored as they are.
        if (!ctx.Data.HasAttribute("hp")) { ctx.Data.SetFloat("hp", hp); return; }
        float last = ctx.Data.GetFloat("hp");
        if (hp > last + 0.001f) { hb.Health = last; hp = last; }
        ctx.Data.SetFloat("hp", hp);
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        ctx.Target.WatchedAttributes.RemoveAttribute(Attr);
        VervaFx.Set(ctx.Target, "bloodrot", 0f);
    }
}
/// <summary>
/// The <c>alvolor:fever</c> effect: swings between chill (slower walking) and heat (faster hunger)
/// every <c>phase</c> seconds.
/// </summary>
public class VervaFeverEffect : VervaWaitEffect
{
    /// <summary>
    /// The key joins a fixed prefix with ctx.Verva, so modifiers laid under different Verva values
    /// keep separate keys.
    /// </summary>
    private static string Stat(VervaEffectContext ctx) => "alvolor-fever-" + ctx.Verva;

    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 300f) + 1f;

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        // Removing ph makes the next active tick see a phase change and lay the stats again, since
        // GetInt then returns 0, which is never 1 or 2.
        if (resumed) ctx.Data.RemoveAttribute("ph");   // the phase is set afresh
    }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        Entity e = ctx.Target;
        float elapsed = Elapsed(ctx, dt) - Wait(ctx);
        if (elapsed < 0f || !e.Alive) return;
        if (!ctx.Data.GetBool("said"))
        {
            ctx.Data.SetBool("said", true);
            Say(ctx, "msg");   // the onset line, once
        }

        // The phase length is floored at 5 seconds. An even number of whole phases gives chill (1)
        // and an odd number gives heat (2): with 20, chill runs from 0 to 20, heat from 20 to 40,
        // and chill again from 40 to 60.
        int phase = (int)(elapsed / Math.Max(5f, ctx.F("phase", 20f))) % 2 == 0 ? 1 : 2;   // chill then heat
        if (ctx.Data.GetInt("ph") == phase)
        {
            if (VervaFx.Get(e, "fever") <= 0f) VervaFx.Set(e, "fever", phase);   // put the view value back if it was lost
            return;
        }
        ctx.Data.SetInt("ph", phase);
        // Both phase modifiers are cleared before the new one goes on, so at most one is active.
        // The default chillSlow takes 0.25 off walkspeed; heatHunger 3 adds 2 to hungerrate.
        Clear(e, ctx);
        if (phase == 1) e.Stats?.Set("walkspeed", Stat(ctx), -ctx.F("chillSlow", 0.25f), false);
        else e.Stats?.Set("hungerrate", Stat(ctx), ctx.F("heatHunger", 3f) - 1f, false);
        VervaFx.Set(e, "fever", phase);
        IServerPlayer? sp = ctx.TargetPlayer;
        // The phase message goes only to player targets, once per change.
        if (sp != null) LHNotice.Send(sp, "alvolor", phase == 1 ? "alvolor:msg-fever-chill" : "alvolor:msg-fever-heat");
    }

    private static void Clear(Entity e, VervaEffectContext ctx)
    {
        e.Stats?.Remove("walkspeed", Stat(ctx));
        e.Stats?.Remove("hungerrate", Stat(ctx));
        e.Stats?.Remove("walkspeed", "alvolor-fever");   // the older, unlabelled stat key
        e.Stats?.Remove("hungerrate", "alvolor-fever");
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        Clear(ctx.Target, ctx);
        VervaFx.Set(ctx.Target, "fever", 0f);
    }
}

/// <summary>
/// The <c>alvolor:antidote</c> effect: cuts the asked share (<c>cut</c>) off the active effects on
/// the target, except the listed ones, and stops up to <c>poison</c> poison damage-over-time effects.
/// Instantaneous.
/// </summary>
public class VervaAntidoteEffect : IVervaEffect
{
    /// <summary>
    /// Runs once: collects the exempt effect ids, has VervaActive.Cure cut the active effects,
    /// counts a poison stop as one more cure, then picks the message by whether anything was cured.
    /// </summary>
    public void Apply(VervaEffectContext ctx)
    {
        Entity? e = ctx.Target;
        if (e == null || !e.Alive) return;
        HashSet<string> except = new HashSet<string>();
        string[]? keep = ctx.Spec["except"].AsArray<string>(null); // the exempt effects
        // Null entries are skipped; a missing list means nothing is exempt.
        if (keep != null) foreach (string code in keep) if (code != null) except.Add(code);
        // The cut share is scaled by strength and clamped: cut 0.5 with strength 1.5 gives 0.75,
        // and with strength 3 it caps at 1.
        int cured = VervaActive.Cure(e, GameMath.Clamp(ctx.F("cut", 0.5f) * ctx.Strength, 0f, 1f), ctx.F("weaken", 0f), except);
        // Poison damage over time is stopped too, up to the asked count.
        int stop = (int)ctx.F("poison", 0f);
        EntityBehaviorHealth? hb = e.GetBehavior<EntityBehaviorHealth>();
        if (hb != null && stop > 0)
        {
            int n = 0;
            foreach (DamageOverTimeEffect d in hb.ActiveDoTEffects) if (d.EffectType == EnumDamageOverTimeEffectType.Poison && d.TicksLeft > 0) n++;
            // Only poison effects with ticks left are counted, and no more than that many are
            // asked to stop; however many stop, cured grows by just one.
            if (n > 0) { hb.StopDoTEffect(EnumDamageOverTimeEffectType.Poison, Math.Min(n, stop)); cured++; }
        }

        IServerPlayer? sp = ctx.TargetPlayer;
        // After a cure the msg key is used, and if it is absent nothing is sent; without a cure,
        // msgNone falls back to a fixed key.
        string? msg = cured > 0 ? ctx.Spec["msg"].AsString(null) : ctx.Spec["msgNone"].AsString("alvolor:msg-antidote-none");
        if (sp != null && msg != null) LHNotice.Send(sp, "alvolor", msg);
    }
}

/// <summary>
/// The <c>alvolor:pardon</c> effect: clears the player's punishment penalties through
/// <see cref="LHBridge.ClearPunish"/>, and logs it when it worked. Instantaneous.
/// </summary>
public class VervaPardonEffect : IVervaEffect
{
    public void Apply(VervaEffectContext ctx)
    {
        IServerPlayer? sp = ctx.TargetPlayer;
        if (sp == null || ctx.Target == null || !ctx.Target.Alive) return;
        // A missing ClearPunish delegate reads as not cleared, so the none message goes out and
        // nothing is logged.
        bool cleared = LHBridge.ClearPunish?.Invoke(sp.PlayerUID) ?? false;
        string? msg = cleared ? ctx.Spec["msg"].AsString(null) : ctx.Spec["none"].AsString(null);
        if (msg != null) LHNotice.Send(sp, "alvolor", msg);
        if (cleared) ctx.Api.World.Logger.Audit("{0}: Zhivitsa cleared punishment penalties", sp.PlayerName);
    }
}

/// <summary>
/// The <c>alvolor:ward</c> effect: holds the target's <c>alvolorWard</c> attribute while it lasts.
/// </summary>
public class VervaWardEffect : VervaTimedEffect
{
    public const string Attr = "alvolorWard";

    /// <summary>Is <c>e</c> warded right now? A null entity or a missing attribute reads as not warded.</summary>
    public static bool Active(Entity? e) => e?.WatchedAttributes?.GetBool(Attr) == true;

    /// <summary>
    /// Set on both fresh and resumed starts, so a reloaded course is warded again; OnEnd's removal
    /// makes Active read false.
    /// </summary>
    public override void OnStart(VervaEffectContext ctx, bool resumed) => ctx.Target.WatchedAttributes.SetBool(Attr, true);
    public override void OnEnd(VervaEffectContext ctx) => ctx.Target.WatchedAttributes.RemoveAttribute(Attr);
}

/// <summary>
/// The <c>alvolor:night-vision</c> effect: the client's night vision value, fading in and out
/// at the ends. Asked-in seconds.
/// </summary>
public class VervaNightVisionEffect : VervaWaitEffect
{
    /// <summary>The wait plus the asked-in seconds.</summary>
    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 600f) + 1f;

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        float elapsed = Elapsed(ctx, dt) - Wait(ctx);
        if (elapsed < 0f) return;
        if (!ctx.Data.GetBool("said"))
        {
            ctx.Data.SetBool("said", true);
            Say(ctx, "msg");
        }
        float left = ctx.F("seconds", 600f) - elapsed;
        // Uses the same ramp as the blindness (3 seconds in, 5 out), with the floor of 0.01
        // holding through the extra second.
        VervaFx.Set(ctx.Target, "owl", Math.Max(0.01f, Math.Min(1f, Math.Min(elapsed / 3f, left / 5f))));
    }

    public override void OnEnd(VervaEffectContext ctx) => VervaFx.Set(ctx.Target, "owl", 0f);
}

/// <summary>
/// The <c>alvolor:sated</c> effect: an own "hungerrate" stat (<c>rate</c>) makes saturation fall
/// slower, while each real top-up is cut to <c>foodMul</c> of its size. At the end, if it was on,
/// <c>crash</c> saturation is lost at once.
/// </summary>
public class VervaSatedEffect : VervaWaitEffect
{
    const string Stat = "alvolor-sated";

    /// <summary>The wait plus the asked-in seconds.</summary>
    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 2400f) + 1f;

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        // Cleared on every start, not only a resumed one, so the first active tick just records
        // saturation, and food eaten before that tick is never cut.
        ctx.Data.RemoveAttribute("sat");   // the saturation reading starts clean
        // The default rate 0.05 becomes a -0.95 modifier on hungerrate.
        if (resumed && ctx.Data.GetBool("on")) ctx.Target.Stats?.Set("hungerrate", Stat, ctx.F("rate", 0.05f) - 1f, false);
    }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        Entity e = ctx.Target;
        if (Elapsed(ctx, dt) - Wait(ctx) < 0f || !e.Alive) return;
        EntityBehaviorHunger? hb = e.GetBehavior<EntityBehaviorHunger>();
        if (!ctx.Data.GetBool("on"))
        {
            ctx.Data.SetBool("on", true);
            e.Stats?.Set("hungerrate", Stat, ctx.F("rate", 0.05f) - 1f, false);
            Say(ctx, "msg");   // the onset line
        }
        // The modifier and message go on even for a target without hunger; only the top-up cut
        // needs the behaviour.
        if (hb == null) return;
        float sat = hb.Saturation;
        if (ctx.Data.HasAttribute("sat"))
        {
            float last = ctx.Data.GetFloat("sat");
            // Example: 500 stored, and a meal lifts it to 900 with foodMul 0.5, so 500 + 400 × 0.5
            // = 700 is written back. Falls, and rises of 0.5 or less, are only recorded.
            if (sat > last + 0.5f)   // a real top-up (hysteresis against read noise)
            {
                sat = last + (sat - last) * GameMath.Clamp(ctx.F("foodMul", 0.5f), 0f, 1f);   // only a share of the top-up stays
                hb.Saturation = sat;
            }
        }
        ctx.Data.SetFloat("sat", sat);
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        Entity e = ctx.Target;
        e.Stats?.Remove("hungerrate", Stat);
        // The modifier is always removed, but the crash and the message need a course that had
        // started and a living target. With the default, 1000 saturation drops to 300, and 500
        // drops to 0.
        if (!ctx.Data.GetBool("on") || !e.Alive) return;
        EntityBehaviorHunger? hb = e.GetBehavior<EntityBehaviorHunger>();
        if (hb != null) hb.Saturation = Math.Max(0f, hb.Saturation - ctx.F("crash", 700f));   // the crash, floored at empty
        LHNotice.Send(ctx.TargetPlayer, "alvolor", "alvolor:msg-sated-end");
    }
}

/// <summary>
/// The <c>alvolor:brave</c> effect: lowered aiming and melee, knockout immunity renewed each tick
/// (a knocked-out target is woken), and intoxication held at least at <c>intox</c>.
/// </summary>
public class VervaBraveEffect : VervaWaitEffect
{
    const string Stat = "alvolor-brave";

    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 300f) + 1f;

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        if (resumed && ctx.Data.GetBool("on")) Stats(ctx, true);   // a resumed course gets its stats back
    }

    private void Stats(VervaEffectContext ctx, bool on)
    {
        EntityStats? stats = ctx.Target.Stats;
        if (stats == null) return;
        if (!on) { stats.Remove("rangedWeaponsAcc", Stat); stats.Remove("meleeWeaponsDamage", Stat); return; }
        stats.Set("rangedWeaponsAcc", Stat, -ctx.F("aim", 0.35f), false);
        stats.Set("meleeWeaponsDamage", Stat, -ctx.F("melee", 0.15f), false);
    }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        Entity e = ctx.Target;
        if (Elapsed(ctx, dt) - Wait(ctx) < 0f || !e.Alive) return;

        if (!ctx.Data.GetBool("on"))
        {
            ctx.Data.SetBool("on", true);
            Stats(ctx, true);
            Say(ctx, "msg");   // the onset line
            VervaFx.Set(e, "brave", 1f);
        }

        // Knockout immunity, renewed each tick a little past now.
        IServerWorldAccessor world = ctx.Api.World;
        // The deadline is 2.5 seconds past now and only moves forward: Max keeps a later deadline
        // already stored.
        long until = world.ElapsedMilliseconds + 2500;
        long cur = e.Attributes.GetLong("lhkoImmuneUntil");
        e.Attributes.SetLong("lhkoImmuneUntil", Math.Max(cur, until));

        // A knocked-out target is woken on any tick it is found that way, provided Wake is set.
        if (LHKeys.IsKnockedOut(e) && LHBridge.Wake != null) LHBridge.Wake(e, false);

        // Intoxication is held at least at the asked level.
        float want = ctx.F("intox", 0.55f);
        // Intoxication is only raised to the floor; a higher level is left as it is.
        if (e.WatchedAttributes.GetFloat("intoxication", 0f) < want) e.WatchedAttributes.SetFloat("intoxication", want);
    }

    public override void OnEnd(VervaEffectContext ctx)
    {
        Stats(ctx, false);
        VervaFx.Set(ctx.Target, "brave", 0f);
    }
}

/// <summary>The <c>alvolor:cold-blood</c> effect: the <c>lhcoldblood</c> attribute carries the fire
/// multiplier, and the body temperature is kept from falling below normal while it lasts.</summary>
public class VervaColdBloodEffect : VervaWaitEffect
{
    public const string Attr = "lhcoldblood";

    private const float NormalTemp = 37f;

    public override float DurationSeconds(VervaEffectContext ctx) => Wait(ctx) + ctx.F("seconds", 600f) + 1f;

    public override void OnStart(VervaEffectContext ctx, bool resumed)
    {
        if (resumed && ctx.Data.GetBool("on")) ctx.Target.WatchedAttributes.SetFloat(Attr, ctx.F("fireMul", 0.5f));   // the mark comes back with the course
    }

    public override void OnTick(VervaEffectContext ctx, float dt)
    {
        Entity e = ctx.Target;
        if (Elapsed(ctx, dt) - Wait(ctx) < 0f || !e.Alive) return;
        if (!ctx.Data.GetBool("on"))
        {
            ctx.Data.SetBool("on", true);
            // The fire multiplier defaults to 0.5 and is written once, on the first active tick.
            e.WatchedAttributes.SetFloat(Attr, ctx.F("fireMul", 0.5f));
            Say(ctx, "msg");   // the onset line
        }
        // The body stays at least at normal temperature.
        EntityBehaviorBodyTemperature? btb = e.GetBehavior<EntityBehaviorBodyTemperature>();
        // Only raises a temperature below 37; a warmer body is not cooled.
        if (btb != null && btb.CurBodyTemperature < NormalTemp) btb.CurBodyTemperature = NormalTemp;
    }

    /// <summary>
    /// Only the attribute is removed; the temperature is left wherever it stands.
    /// </summary>
    public override void OnEnd(VervaEffectContext ctx) => ctx.Target.WatchedAttributes.RemoveAttribute(Attr);
}
