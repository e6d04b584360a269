/*
 * Defines the effect kinds a verva can apply. VervaTimedEffect passes Apply to VervaActive.Start,
 * which stores the row and later calls the OnStart, OnRepeat, OnTick and OnEnd hooks; subclasses
 * override only the hooks they need. VervaPoisonEffect applies the health behavior's built-in
 * poison damage-over-time directly, and VervaMessageEffect sends a translated chat line to a
 * player target.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using LHCore.Ui;

namespace AlvoLor
{
    /// <summary>
    /// Базовый длящийся эффект вервы: применение запускает его через VervaActive,
    /// дальше — OnStart / OnRepeat / OnTick / OnEnd.
    /// </summary>
    public abstract class VervaTimedEffect : IVervaEffect
    {
        public string Code { get; internal set; }
        /// <summary>
        /// When true, duration scales with strength: seconds 30 at strength 1.5 gives 45.
        /// </summary>
        protected virtual bool ScaleDurationByStrength => false;

        /// <summary>Длительность из спеки (seconds, по умолчанию 60 с), при ScaleDurationByStrength — умноженная на силу.</summary>
        public virtual float DurationSeconds(VervaEffectContext ctx)
            => ctx.F("seconds", 60f) * (ScaleDurationByStrength ? ctx.Strength : 1f);

        public void Apply(VervaEffectContext ctx) => VervaActive.Start(ctx, this);

        public virtual void OnStart(VervaEffectContext ctx, bool resumed) { }
        public virtual void OnRepeat(VervaEffectContext ctx, float oldLeft) { }
        public virtual void OnTick(VervaEffectContext ctx, float dt) { }
        public virtual void OnEnd(VervaEffectContext ctx) { }
    }

    /// <summary>Отравление через встроенный DoT здоровья: до MaxStack стопок, повтор — вполсилы, оружие повторно не травит.</summary>
    public class VervaPoisonEffect : IVervaEffect
    {
        public const int MaxStack = 3;

        public void Apply(VervaEffectContext ctx)
        {
            var e = ctx.Target;
            if (!e.Alive || LHCore.LHKeys.IsMechanical(e)) return;
            var hb = e.GetBehavior<EntityBehaviorHealth>();
            if (hb == null) return;
            // Counts poison effects on the target that still have ticks left.
            int n = 0;
            foreach (var eff in hb.ActiveDoTEffects)
                if (eff.EffectType == (int)EnumDamageOverTimeEffectType.Poison && eff.TicksLeft > 0) n++;
            bool already = n > 0;
            // A weapon hit never adds to poison that is already running; other modes stack until
            // MaxStack.
            if (already && ctx.Mode == "weapon") return;
            if (n >= MaxStack) return;
            // Damage defaults to 5, is scaled by strength and is halved on a stack: strength 2
            // gives 10, or 5 if the target is already poisoned.
            float dmg = ctx.F("damage", 5f) * ctx.Strength * (already ? 0.5f : 1f);
            float sec = ctx.F("seconds", 12f);
            // About one tick per 1.5 s, at least one: 12 s gives 8 ticks and 1 s gives 1.
            int ticks = Math.Max(1, (int)Math.Round(sec / 1.5f));
            hb.ApplyDoTEffect(EnumDamageSource.Internal, EnumDamageType.Poison, 0, dmg,
                TimeSpan.FromSeconds(sec), ticks, EnumDamageOverTimeEffectType.Poison);
            LHNotice.Send(ctx.TargetPlayer, "lhpoison", "alvolor:msg-poison");
        }
    }

    /// <summary>Сообщение цели в общий чат по ключу перевода.</summary>
    public class VervaMessageEffect : IVervaEffect
    {
        public void Apply(VervaEffectContext ctx)
        {
            var p = ctx.TargetPlayer;
            string text = ctx.Spec["text"].AsString();
            // Nothing is sent to a non-player target or when the spec has no text key.
            if (p == null || text == null) return;
            // The text is a translation key resolved in the player's own language.
            p.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(p.LanguageCode, text), EnumChatType.Notification);
        }
    }
}
