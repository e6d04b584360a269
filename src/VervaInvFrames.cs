/*
 * Shortens invulnerability after a hit: a melee attack that lands more than 550 ms after the last
 * recorded one passes even while the target is still invulnerable. A prefix on ReceiveDamage,
 * declared on three entity types, stamps the server time of each accepted attack into the entity's
 * attributes. A thread-static depth counter, raised by the prefix and lowered by the finalizer,
 * limits the check to the outermost call when these methods call one another.
 */
using HarmonyLib;
using System;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace AlvoLor
{
    /// <summary>
    /// Окно неуязвимости после удара сокращено до WindowMs: пока горит активность «invulnerable»,
    /// удар в пределах окна гасится как обычно, а удар позже окна проходит (IgnoreInvFrames).
    /// Реализация: префикс→финалайзер на ReceiveDamage, время последнего удара — в атрибутах сущности.
    /// </summary>
    public static class VervaInvFrames
    {
        private const string LastHitKey = "lhLastAttackMs";
        private const long WindowMs = 550;
        [ThreadStatic] private static int depth; // ReceiveDamage дёргается из ReceiveDamage (shield forward)
        public static void Apply(Harmony h, ILogger log)
        {
            int ok = 0;
            Type[] targets = { typeof(Entity), typeof(EntityAgent), typeof(EntityPlayer) };
            foreach (Type t in targets)
            {
                // DeclaredOnly limits the patch to each type's own override; a type without one is
                // skipped.
                MethodInfo m = t.GetMethod("ReceiveDamage",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly,
                    null, new[] { typeof(DamageSource), typeof(float) }, null);
                if (m == null) continue;
                try
                {
                    h.Patch(m,
                        prefix: new HarmonyMethod(typeof(VervaInvFrames), nameof(Prefix)),
                        finalizer: new HarmonyMethod(typeof(VervaInvFrames), nameof(Finalizer)));
                    ok++;
                }
                catch (Exception e) { log?.Warning("[alvolor] окно неуязвимости: патч {0} не лёг: {1}", t.Name, e.Message); }
            }
            if (ok == 0) log?.Warning("[alvolor] окно неуязвимости: ReceiveDamage не найден — удар в тик кровотечения может теряться");
        }

        private static bool IsAttack(EnumDamageType t) =>
            t == EnumDamageType.BluntAttack || t == EnumDamageType.SlashingAttack || t == EnumDamageType.PiercingAttack;

        private static void Prefix(Entity __instance, DamageSource damageSource)
        {
            if (depth++ > 0) return; // вложенный вызов ReceiveDamage: берём только внешний
            try
            {
                if (__instance == null || __instance.World?.Side != EnumAppSide.Server || damageSource == null || !IsAttack(damageSource.Type)) return;
                if (damageSource.Source == EnumDamageSource.Internal) return; // внутренний урон не продлевает окно
                long now = __instance.World.ElapsedMilliseconds;
                // With no stamp, −100000 places the last hit far in the past, so the first attack
                // is never held back.
                long last = __instance.Attributes.GetLong(LastHitKey, -100000);
                // ElapsedMilliseconds counts from the start of the session, so a stamp ahead of
                // now belongs to an earlier session and is discarded.
                if (last > now) last = -100000; // сохранение после рестарта — чужая шкала
                if (__instance.IsActivityRunning("invulnerable") && !damageSource.IgnoreInvFrames)
                {
                    // A blocked hit leaves the stamp unchanged, so the window runs from the last
                    // accepted hit: hits at 1000 and 1300 ms give a block, and a hit at 1600 gives
                    // 600 ms, which passes and restamps.
                    if (now - last < WindowMs) return; // в окне: обычная неуязвимость
                    damageSource.IgnoreInvFrames = true; // окно истекло, активность ещё горит: удар проходит
                }
                __instance.Attributes.SetLong(LastHitKey, now);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A finalizer runs even when ReceiveDamage throws, so depth stays balanced for the next
        /// call on this thread.
        /// </summary>
        private static void Finalizer() { if (depth > 0) depth--; }
    }
}
