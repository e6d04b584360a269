/*
 * Turns a verva's configured effect list into effect calls. Apply looks up the verva definition
 * and stops a harmful one when the target's ward is active. For a player target, it reports
 * harmful poisoning to a witness hook. It then builds a VervaEffectContext for each list entry and
 * either runs the effect at once through Run or hands it to VervaPending with its delay. Effects
 * are found by code in a registry filled through Register.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using LHCore.Ui;

namespace AlvoLor
{
    /// <summary>
    /// Контекст применения эффекта вервы: цель, источник, режим, сила и спека эффекта.
    /// </summary>
    public class VervaEffectContext
    {
        public ICoreServerAPI Api;
        public Entity Target;
        public Entity Source;
        public string Verva;
        public string Mode;                 // plain | weapon
        public float Strength = 1f;
        public JsonObject Spec;
        public ITreeAttribute Data;         // строка длящегося эффекта

        /// <summary>
        /// Null when the target is not a player entity or its player is not a server player.
        /// </summary>
        public IServerPlayer TargetPlayer => (Target as EntityPlayer)?.Player as IServerPlayer;

        /// <summary>
        /// Reads a number from the spec with a default; Spec must be set before calling.
        /// </summary>
        public float F(string key, float def) => Spec[key].AsFloat(def);
    }

    /// <summary>
    /// Реестр эффектов вервы по коду; неизвестный код в спеке — предупреждение и пропуск, а не падение.
    /// </summary>
    public static class VervaEffects
    {
        private static readonly Dictionary<string, IVervaEffect> reg = new();
        /// <summary>
        /// Unknown effect codes already reported, so each one is logged only once.
        /// </summary>
        private static readonly HashSet<string> warned = new();

        public static void Register(string code, IVervaEffect effect)
        {
            // A later registration under the same code replaces the earlier one; timed effects
            // take the code so their rows can be keyed by it.
            reg[code] = effect;
            if (effect is VervaTimedEffect te) te.Code = code;
        }

        public static IVervaEffect Get(string code) => code != null && reg.TryGetValue(code, out var e) ? e : null;

        /// <summary>
        /// Применить эффекты режима [mode] вервы к цели. Без списка effects ничего не применяется;
        /// эффект с delay откладывается.
        /// </summary>
        public static void Apply(ICoreServerAPI api, Entity target, Entity source,
            string verva, string mode, float strength)
        {
            var m = AlvoLorSystem.Get(verva);
            if (m == null || target == null) return;
            var uses = m.Use(mode)["effects"].AsArray();
            // The ward check comes before the empty-list check, so a blocked harmful verva still
            // notifies the target even when no effects are listed.
            if (m.Polarity == "harmful" && VervaWardEffect.Active(target))   // оберег гасит вредную верву
            {
                LHNotice.Send((target as EntityPlayer)?.Player as IServerPlayer, "alvolor", "alvolor:msg-ward-block");
                api.Logger.Notification("[alvolor] {0} → {1}: оберег противоядия, не взяло", verva, target.Code);
                return;
            }
            if (uses == null) return;
            // об отравлении вредной вервой сообщается свидетелю
            if (m.Polarity == "harmful")
                if (target is EntityPlayer tep && tep.Player is IServerPlayer wp)
                    LHCore.LHBridge.WitnessPoison?.Invoke(wp, m.Name(wp.LanguageCode));
            foreach (JsonObject use in uses)
            {
                string code = use["effect"].AsString();
                var eff = Get(code);
                if (eff == null)
                {
                    if (code != null && warned.Add(code))
                        api.Logger.Notification("[alvolor] effect '{0}' (verva {1}) is not implemented yet, skipped", code, verva);
                    continue;
                }
                var ctx = new VervaEffectContext
                {
                    Api = api, Target = target, Source = source,
                    Verva = verva, Mode = mode, Strength = strength, Spec = use
                };
                // A positive delay defers the effect through VervaPending; zero or a missing delay
                // runs it at once.
                float delay = use["delay"].AsFloat(0f);
                if (delay <= 0f) Run(eff, ctx);
                else VervaPending.Add(ctx, code, delay);
            }
        }

        /// <summary>Применение эффекта с изоляцией: сбой одного эффекта не прерывает остальные.</summary>
        internal static void Run(IVervaEffect eff, VervaEffectContext ctx)
        {
            // The error log reads the effect code from the spec, so the spec must carry one.
            try { eff.Apply(ctx); }
            catch (Exception ex) { ctx.Api.Logger.Error("[alvolor] effect {0} of {1}: {2}", ctx.Spec["effect"].AsString(), ctx.Verva, ex); }
        }
    }
}
