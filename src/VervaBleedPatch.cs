/*
 * Harmony hooks that change damage over time and fire damage. Apply wraps every seven-parameter
 * EntityBehaviorHealth.ApplyDoTEffect in a prefix that can cancel or lengthen one kind of effect.
 * ApplyFire wraps ReceiveDamage on three entity classes to reduce fire damage on the server. Each
 * prefix is paired with a finalizer that lowers a per-thread depth counter, so nested calls pass
 * through unchanged and an exception thrown in the original still rebalances the counter.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace AlvoLor;

/// <summary>
/// Кровянка и студёнка. ApplyDoTEffect (7 параметров) оборачивается префиксом: при атрибуте
/// lhclot кровотечение не накладывается, при lhbloodrot &gt; 1 урон, длительность и число тиков
/// кровотечения умножаются. ReceiveDamage на сервере: огненный урон умножается на lhcoldblood (0..1).
/// </summary>
public static class VervaBleedPatch
{
    /// <summary>
    /// Per-thread nesting depth; only a call that finds it at 0 is adjusted, and ThreadStatic keeps
    /// threads from sharing the count.
    /// </summary>
    [ThreadStatic] private static int depth;
    [ThreadStatic] private static int fireDepth;

    public static void Apply(Harmony h, ILogger log)
    {
        int patched = 0;
        foreach (MethodInfo m in typeof(EntityBehaviorHealth).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            // Only seven-parameter overloads are patched, because Prefix reads the seventh
            // argument as the effect type.
            if (m.Name != "ApplyDoTEffect" || m.GetParameters().Length != 7) continue;
            try
            {
                h.Patch(m, prefix: new HarmonyMethod(typeof(VervaBleedPatch), nameof(Prefix)),
                    finalizer: new HarmonyMethod(typeof(VervaBleedPatch), nameof(Finalizer)));
                patched++;
            }
            catch (Exception e) { log?.Warning("[alvolor] кровянка: патч ApplyDoTEffect не лёг: {0}", e.Message); }
        }
        if (patched == 0) log?.Warning("[alvolor] кровянка: EntityBehaviorHealth.ApplyDoTEffect не найден — кровотечение не усиливается");
    }

    private static bool Prefix(EntityBehaviorHealth __instance, ref float totalDamage, ref TimeSpan totalTime,
                               ref int ticksNumber, object[] __args)
    {
        // The increment comes before every return, so each prefix run is matched by exactly one
        // decrement in the finalizer.
        if (depth++ > 0) return true;
        try
        {
            Entity e = __instance?.entity;
            if (e == null || __args == null || __args.Length < 7) return true;
            // Only type 2 is affected by lhclot and lhbloodrot; every other type is still passed
            // to VervaDoTFx.OnApplied.
            int type = Convert.ToInt32(__args[6]);
            // Returning false skips the original, so no effect is applied and OnApplied is not
            // called.
            if (type == (int)EnumDamageOverTimeEffectType.Bleeding && e.WatchedAttributes.GetBool("lhclot")) return false;
            VervaDoTFx.OnApplied(e, type);
            if (type != (int)EnumDamageOverTimeEffectType.Bleeding) return true;
            float mult = e.WatchedAttributes.GetFloat("lhbloodrot", 1f);
            // Multipliers at or below 1 change nothing, so the attribute can only strengthen the
            // effect.
            if (mult <= 1f) return true;
            totalDamage *= mult;
            totalTime = TimeSpan.FromSeconds(totalTime.TotalSeconds * mult);
            // Example with lhbloodrot 1.5: 10 damage over 6 seconds in 4 ticks becomes 15 damage
            // over 9 seconds in 6 ticks; Max keeps at least one tick.
            ticksNumber = Math.Max(1, (int)Math.Round(ticksNumber * mult));
            __args[3] = totalDamage; __args[4] = totalTime; __args[5] = ticksNumber; // Harmony writes __args back over the arguments
        }
        catch (Exception) { /* не срывать ванильный ДоТ */ }
        return true;
    }

    private static void Finalizer()
    {
        if (depth > 0) depth--;
    }

    public static void ApplyFire(Harmony h, ILogger log)
    {
        int patched = 0;
        foreach (Type t in new[] { typeof(Entity), typeof(EntityAgent), typeof(EntityPlayer) })
        {
            // DeclaredOnly finds the method only on the class that declares it, so each override
            // in the chain is patched on its own and classes without one are skipped.
            MethodInfo m = t.GetMethod("ReceiveDamage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly,
                null, new[] { typeof(DamageSource), typeof(float) }, null);
            if (m == null) continue;
            try
            {
                h.Patch(m, prefix: new HarmonyMethod(typeof(VervaBleedPatch), nameof(FirePrefix)),
                    finalizer: new HarmonyMethod(typeof(VervaBleedPatch), nameof(FireFinalizer)));
                patched++;
            }
            catch (Exception e) { log?.Warning("[alvolor] студёнка: патч ReceiveDamage ({0}) не лёг: {1}", t.Name, e.Message); }
        }
        if (patched == 0) log?.Warning("[alvolor] студёнка: ReceiveDamage не найден — огонь жжёт как обычно");
    }

    private static void FirePrefix(Entity __instance, DamageSource damageSource, ref float damage)
    {
        // An override that calls its base would run the prefix twice; the counter lets only the
        // outermost call scale damage, so it is multiplied once.
        if (fireDepth++ > 0) return;
        try
        {
            if (damageSource == null || damageSource.Type != EnumDamageType.Fire || __instance?.World?.Side != EnumAppSide.Server) return;
            float f = __instance.WatchedAttributes.GetFloat("lhcoldblood", 0f);
            // Only values strictly between 0 and 1 act; for example, 0.25 turns 8 fire damage into
            // 2, while the default 0, and 1 or more, leave it whole.
            if (f > 0f && f < 1f) damage *= f;
        }
        catch (Exception) { }
    }

    private static void FireFinalizer()
    {
        if (fireDepth > 0) fireDepth--;
    }
}
