/*
 * Keeps timed verva effects running as rows in a synced tree on the target, one subtree per
 * effect@verva key. Each row holds the effect, verva, mode, strength, remaining seconds and the
 * spec as JSON. Start creates or merges a row and calls OnStart or OnRepeat. Tick lowers each
 * row's time once a second and calls OnTick, or at zero or on death removes the row and calls
 * OnEnd. Read rebuilds a context from each row, parsing specs through SpecOf's cache; OnDeath,
 * Cure, Resume and Tick all go through it. Init must run first, since the entry points return
 * early while the API handle is unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace AlvoLor
{
    /// <summary>
    /// Активные длящиеся эффекты вервы.
    ///
    /// Состояние хранится в WatchedAttributes «alvolorActive» на цели, по строке на пару
    /// эффект@верва, и после релогина возвращается в работу через Resume.
    ///
    /// Тикер раз в секунду обходит отслеживаемые сущности; реестр хранит только их id.
    /// Смерть сущности снимает её эффекты с вызовом OnEnd.
    /// </summary>
    public static class VervaActive
    {
        /// <summary>
        /// Only entity ids are kept here; the rows live on the entity, so an id whose rows are gone
        /// is dropped on the next tick.
        /// </summary>
        private static readonly HashSet<long> tracked = new();
        // разобранные спеки по строке JSON: разбор — однажды на строку
        private static readonly Dictionary<string, JsonObject> specCache = new();

        public const string AttrKey = "alvolorActive";
        public const float MaxStrength = 3f;
        /// <summary>
        /// On a repeat, strength grows by half the new strength up to MaxStrength: with strength 1
        /// each time it goes 1, 1.5, 2, 2.5, 3 and stays at 3.
        /// </summary>
        public const float RepeatShare = 0.5f;

        private static ICoreServerAPI sapi;

        public static void Init(ICoreServerAPI api)
        {
            sapi = api;
            // Static state is reset on each Init so ids and parsed specs do not carry over between
            // runs.
            tracked.Clear();
            VervaLure.Forget();
            lock (specCache) specCache.Clear();
            api.Event.RegisterGameTickListener(LHCore.LHTicks.W("VervaEffects:141 Tick", Tick), 1000);
            // Both events lead to OnDeath; if both fire for one player, the second call finds no
            // rows and returns after clearing pending effects.
            api.Event.OnEntityDeath += (e, _) => OnDeath(e);
            api.Event.PlayerDeath += (p, _) => OnDeath(p?.Entity);
        }

        /// <summary>Эффекты не переживают смерть: строки снимаются, у каждого вызывается OnEnd.</summary>
        public static void OnDeath(Entity e)
        {
            if (e == null || sapi == null) return;
            try
            {
                VervaPending.Clear(e);          // вервы с задержкой не должны срабатывать после смерти
                var root = e.WatchedAttributes?.GetTreeAttribute(AttrKey);
                if (root == null || root.Count == 0) return;
                // All rows are read before any is removed, and each row is removed before its
                // OnEnd runs; a failing OnEnd is logged and the remaining rows still end.
                foreach (var (eff, ctx, _) in Read(e, root).ToList())
                {
                    root.RemoveAttribute(KeyOf(eff.Code, ctx.Verva));
                    try { eff.OnEnd(ctx); }
                    catch (Exception ex) { sapi.Logger.Error("[alvolor] death {0}: {1}", eff.Code, ex); }
                }
                e.WatchedAttributes.MarkPathDirty(AttrKey);
            }
            catch (Exception ex) { sapi.Logger.Error("[alvolor] death: {0}", ex); }
        }

        private static string KeyOf(string effect, string verva) => effect + "@" + verva;

        // -------- старт / повтор --------

        public static void Start(VervaEffectContext ctx, VervaTimedEffect eff)
        {
            var e = ctx.Target;
            var root = e.WatchedAttributes.GetOrAddTreeAttribute(AttrKey);
            string k = KeyOf(eff.Code, ctx.Verva);
            float dur = eff.DurationSeconds(ctx);
            // A row already under this key means a repeat: its time and strength are merged rather
            // than replaced.
            var existing = root.GetTreeAttribute(k);
            bool repeat = existing != null;
            // Remaining time is read before it is overwritten so OnRepeat can see what was left.
            float oldLeft = existing?.GetFloat("left", 0) ?? 0;
            if (existing == null) existing = root.GetOrAddTreeAttribute(k);
            existing.SetString("effect", eff.Code);
            existing.SetString("verva", ctx.Verva);
            existing.SetString("mode", ctx.Mode);
            existing.SetFloat("strength", repeat
                ? Math.Min(MaxStrength, existing.GetFloat("strength", 1f) + RepeatShare * ctx.Strength)
                : ctx.Strength);
            // Time is refreshed and never shortened: 20 s left with a 60 s duration becomes 60,
            // while 90 s left stays 90; a new row reads 0 and takes the duration.
            existing.SetFloat("left", Math.Max(existing.GetFloat("left", 0), dur));
            // The spec is stored as compact JSON, or "{}" when absent, so Read can rebuild the
            // context after a reload.
            existing.SetString("spec", ctx.Spec?.Token?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}");
            e.WatchedAttributes.MarkPathDirty(AttrKey);
            tracked.Add(e.EntityId);
            // Hooks get the row itself, so any values they write there persist with the effect.
            ctx.Data = existing;
            if (repeat) eff.OnRepeat(ctx, oldLeft); else eff.OnStart(ctx, false);
        }

        /// <summary>Старт после релогина/загрузки: сохранённые эффекты возвращаются в работу.</summary>
        public static void Resume(Entity e)
        {
            var root = e?.WatchedAttributes?.GetTreeAttribute(AttrKey);
            if (root == null || root.Count == 0 || sapi == null) return;
            // The entity is tracked again before the hooks run; each OnStart gets resumed true,
            // and the remaining time is left unchanged.
            tracked.Add(e.EntityId);
            foreach (var (eff, ctx, _) in Read(e, root).ToList())
                try { eff.OnStart(ctx, true); }
                catch (Exception ex) { sapi.Logger.Error("[alvolor] resume {0}: {1}", eff.Code, ex); }
        }

        // -------- лечение / противоядие --------

        /// <summary>
        /// Снять/ослабить вредные активные эффекты; исключения — по коду эффекта (антидотный бафф не должен
        /// стирать себя же). cut >= 0.999 — полное снятие.
        /// </summary>
        public static int Cure(Entity e, float cut, float weaken, ICollection<string> except)
        {
            // Returns the number of harmful effects removed or shortened, plus the pending ones
            // removed on a full cure.
            int cleared = 0;
            if (e?.WatchedAttributes == null || sapi == null) return 0;
            var root = e.WatchedAttributes.GetTreeAttribute(AttrKey);

            // активных эффектов нет: при полном снятии чистятся только отложенные вредные
            if (root == null || root.Count == 0)
            {
                return cut >= 0.999f ? VervaPending.CureHarmful(e, except) : 0;
            }

            bool changed = false;
            foreach (var (eff, ctx, a) in Read(e, root).ToList())
            {
                // Only effects whose verva is known and marked harmful are touched; unknown vervas
                // are skipped.
                if (AlvoLorSystem.Get(ctx.Verva)?.Polarity != "harmful") continue;
                if (except != null && except.Contains(eff.Code)) continue;
                cleared++;
                changed = true;
                if (cut >= 0.999f)
                {
                    root.RemoveAttribute(KeyOf(eff.Code, ctx.Verva));
                    try { eff.OnEnd(ctx); }
                    catch (Exception ex) { sapi.Logger.Error("[alvolor] cure {0}: {1}", eff.Code, ex); }
                }
                else
                {
                    // A partial cure keeps the rest of the time: cut 0.25 turns 40 s into 30 s;
                    // weaken applies only strictly between 0 and 1, so 0.5 halves strength 2 to 1.
                    a.SetFloat("left", a.GetFloat("left", 0) * (1f - cut));
                    if (weaken > 0 && weaken < 1)
                        a.SetFloat("strength", a.GetFloat("strength", 1f) * weaken);
                }
            }
            if (changed) e.WatchedAttributes.MarkPathDirty(AttrKey);
            // Pending harmful effects are removed only on a full cure, with the same exceptions.
            if (cut >= 0.999f) cleared += VervaPending.CureHarmful(e, except);
            return cleared;
        }

        private static IEnumerable<(VervaTimedEffect Eff, VervaEffectContext Ctx, ITreeAttribute Attr)> Read(
            Entity e, ITreeAttribute all)
        {
            // Walks a snapshot of the entries, so callers may remove rows while enumerating;
            // entries that are not subtrees or name no registered timed effect are skipped and
            // left in place.
            foreach (var kv in all.ToList())
            {
                if (kv.Value is not ITreeAttribute a) continue;
                if (VervaEffects.Get(a.GetString("effect")) is not VervaTimedEffect eff) continue;
                var spec = SpecOf(a.GetString("spec", "{}"));
                var ctx = new VervaEffectContext
                {
                    Api = sapi, Target = e,
                    Verva = a.GetString("verva"),
                    Mode = a.GetString("mode"),
                    Strength = a.GetFloat("strength", 1f),
                    Spec = spec, Data = a
                };
                yield return (eff, ctx, a);
            }
        }

        internal static JsonObject SpecOf(string json)
        {
            if (json == null) json = "{}";
            lock (specCache)
            {
                // Identical JSON strings share one parsed JsonObject across every context built
                // from them.
                if (specCache.TryGetValue(json, out var cached)) return cached;
                JsonObject spec;
                // Unparseable JSON becomes an empty object and is cached too; at 512 entries the
                // whole cache is emptied before the new entry is added.
                try { spec = new JsonObject(Newtonsoft.Json.Linq.JToken.Parse(json)); }
                catch { spec = new JsonObject(new Newtonsoft.Json.Linq.JObject()); }
                if (specCache.Count >= 512) specCache.Clear();   // грубая защита от разрастания кэша
                specCache[json] = spec;
                return spec;
            }
        }

        // -------- тик --------

        private static bool tickFailed;

        public static void Tick(float dt)
        {
            if (tracked.Count == 0) return;
            try
            {
                // Iterates a copy of the ids because entities are removed from tracked inside the
                // loop.
                foreach (var id in tracked.ToList())
                {
                    var e = sapi.World.GetEntityById(id);
                    if (e == null) { tracked.Remove(id); continue; }
                    // офлайн-игрок тоже EntityPlayer — его эффекты не тикают
                    if (e is EntityPlayer ep && ep.Player is not IServerPlayer { ConnectionState: EnumClientState.Playing })
                        continue;
                    var root = e.WatchedAttributes.GetTreeAttribute(AttrKey);
                    if (root == null || root.Count == 0) { tracked.Remove(id); continue; }

                    bool changed = false;
                    foreach (var (eff, ctx, a) in Read(e, root).ToList())
                    {
                        // устаревшая строка (её уже сняли) — не трогать
                        if (!ReferenceEquals(root.GetTreeAttribute(KeyOf(eff.Code, ctx.Verva)), a)) continue;
                        // dt is the tick interval of about one second; a row with 0.6 s left gets
                        // -0.4 and ends this tick.
                        float left = a.GetFloat("left", 0) - dt;
                        if (!e.Alive || left <= 0)
                        {
                            root.RemoveAttribute(KeyOf(eff.Code, ctx.Verva));
                            changed = true;
                            try { eff.OnEnd(ctx); }
                            catch (Exception ex) { sapi.Logger.Error("[alvolor] end {0}: {1}", eff.Code, ex); }
                            continue;
                        }
                        a.SetFloat("left", left);
                        try { eff.OnTick(ctx, dt); }
                        catch (Exception ex) { sapi.Logger.Error("[alvolor] tick {0}: {1}", eff.Code, ex); }
                    }
                    if (changed) e.WatchedAttributes.MarkPathDirty(AttrKey);
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged, since the flag is never reset; the rest of
                // this tick's loop is abandoned.
                if (!tickFailed) sapi.Logger.Error("[alvolor] tick: {0}", ex);
                tickFailed = true;
            }
        }
    }
}
