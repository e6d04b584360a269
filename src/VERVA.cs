/*
 * Keeps delayed potion effects on creatures, sets up the mod, reads potion definitions and records
 * potion doses on item stacks. Each delayed effect is a numbered subtree in an entity's watched
 * attributes, and a set of entity ids tells a 250 ms server tick which entities to scan. When a
 * countdown reaches zero, the entry is removed and its effect runs, unless the effect is harmful
 * and a ward is active. The mod system registers item and block classes, patches once per process
 * and loads the config in AssetsLoaded; on the server it registers the built-in effects and starts
 * the pending tracker. The stamp helpers store doses per potion code under one stack attribute,
 * with caps per kind and on the number of kinds, for both food and weapon coatings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Widgets.Framework;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using LHCore;
using LHCore.Ui;
using AlvoLor.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace AlvoLor
{
    // ---- отложенные эффекты ----

    /// <summary>Отложенные эффекты верв на сущности: хранятся в WatchedAttributes и срабатывают по таймеру.</summary>
    public static class VervaPending
    {
        /// <summary>
        /// Slots are named "p0", "p1" and so on. Each holds the effect code, potion code, mode,
        /// strength, spec JSON, seconds left and an optional source entity id.
        /// </summary>
        public const string AttrKey = "alvolorPending";
        /// <summary>
        /// Once an entity already holds this many slots, Add drops any new entry.
        /// </summary>
        public const int MaxPerEntity = 64;

        /// <summary>
        /// Set by Init. While it is null, Resume and Tick do nothing.
        /// </summary>
        static ICoreServerAPI sapi;
        /// <summary>
        /// These flags make the tick error and the full-list warning log only once per Init.
        /// </summary>
        static bool tickFailed, fullWarned;

        /// <summary>
        /// Clears the static id set so ids from an earlier Init do not carry over. The listener
        /// passes dt in seconds, so "left" counts seconds.
        /// </summary>
        public static void Init(ICoreServerAPI api)
        {
            sapi = api;
            tracked.Clear();
            tickFailed = fullWarned = false;
            api.Event.RegisterGameTickListener(LHTicks.W("VervaPending Tick", Tick), 250);
        }

        /// <summary>
        /// Returns 0 for a null entity or when no tree exists.
        /// </summary>
        public static int Count(Entity e) => e?.WatchedAttributes?.GetTreeAttribute(AttrKey)?.Count ?? 0;

        /// <summary>
        /// The target must have WatchedAttributes. The spec is saved as compact JSON ("{}" when
        /// absent) so Fire can rebuild it. The source is saved only as an id, and Fire looks it up
        /// again.
        /// </summary>
        public static void Add(VervaEffectContext ctx, string code, float delay)
        {
            var e = ctx.Target;
            if (e?.WatchedAttributes == null) return;
            var root = e.WatchedAttributes.GetOrAddTreeAttribute(AttrKey);
            // The warning fires once per Init for any entity. After that, further overflowing
            // entries are skipped silently.
            if (root.Count >= MaxPerEntity) { if (!fullWarned) { fullWarned = true; ctx.Api?.Logger.Warning("[alvolor] на {0} уже {1} отложенных эффектов — новый ({2}) пропущен", e.Code, root.Count, code); } return; }
            // первый свободный слот
            int n = 0;
            while (root.HasAttribute("p" + n)) n++;
            // Takes the lowest free index. For example, with p0 and p2 present, the new entry goes
            // to p1.
            var t = root.GetOrAddTreeAttribute("p" + n);
            t.SetString("effect", code);
            t.SetString("verva", ctx.Verva);
            t.SetString("mode", ctx.Mode);
            t.SetFloat("strength", ctx.Strength);
            t.SetString("spec", ctx.Spec?.Token?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}");
            t.SetFloat("left", delay);
            if (ctx.Source != null) t.SetLong("src", ctx.Source.EntityId);
            // Marks the tree for sync so clients see the new entry.
            e.WatchedAttributes.MarkPathDirty(AttrKey);
            // Without this id, Tick never visits the entity. The set ignores duplicates.
            tracked.Add(e.EntityId);
        }

        /// <summary>После загрузки сущности трекинг теряется — подбираем по наличию отложенных эффектов.</summary>
        public static void Resume(Entity e)
        {
            // Does nothing before Init or when nothing is pending.
            if (sapi == null || Count(e) == 0) return;
            tracked.Add(e.EntityId);
        }

        public static void Clear(Entity e)
        {
            if (e == null) return;
            // Removes the id even when the entity has no tree, so Tick stops visiting it.
            tracked.Remove(e.EntityId);
            if (e.WatchedAttributes?.HasAttribute(AttrKey) != true) return;
            // Drops every pending entry at once. The path is marked dirty only when something was
            // actually removed.
            e.WatchedAttributes.RemoveAttribute(AttrKey);
            e.WatchedAttributes.MarkPathDirty(AttrKey);
        }

        public static void Tick(float dt)
        {
            // Loops over a copy of the id set, because the loop removes ids.
            if (tracked.Count == 0 || sapi == null) return;
            try
            {
                foreach (var id in tracked.ToList())
                {
                    var e = sapi.World.GetEntityById(id);
                    // Only the id is dropped; an unloaded entity keeps its tree, and Resume must
                    // add it back after loading.
                    if (e == null) { tracked.Remove(id); continue; }
                    // Players not in the Playing state stay tracked but are skipped, so their
                    // timers pause until they are in game.
                    if (e is EntityPlayer pl && !(pl.Player is IServerPlayer sp && sp.ConnectionState == EnumClientState.Playing)) continue;   // игрок не в игре: ждём
                    // A dead entity loses all of its pending effects.
                    if (!e.Alive) { Clear(e); continue; }
                    var root = e.WatchedAttributes.GetTreeAttribute(AttrKey);
                    if (root == null || root.Count == 0) { tracked.Remove(id); continue; }
                    var dirty = false;
                // ToList: сработавший эффект может менять дерево во время обхода
                foreach (var kv in root.ToList())
                {
                    // дерево заменили во время обхода — дальше не трогаем
                    if (e.WatchedAttributes.GetTreeAttribute(AttrKey) != root) { dirty = false; break; }
                    // Anything in the tree that is not a subtree is discarded.
                    if (kv.Value is not ITreeAttribute d) { root.RemoveAttribute(kv.Key); dirty = true; continue; }
                    // Skips entries that an earlier Fire in this pass removed or replaced.
                    if (root.GetTreeAttribute(kv.Key) != d) continue;
                    // Example: with left 0.3 and dt 0.25, 0.05 remains and the entry waits; on the
                    // next tick it reaches -0.2, so the entry is removed and fires. A countdown
                    // change alone does not mark the tree dirty.
                    var left = d.GetFloat("left") - dt;
                    if (left > 0) d.SetFloat("left", left);
                    else { root.RemoveAttribute(kv.Key); dirty = true; Fire(e, d); }
                }
                // Removal happens before Fire, so an effect that queues a new delayed effect may
                // reuse the freed slot without that slot being deleted here.
                if (dirty)
                {
                    // An emptied tree is removed and the id untracked. Sync is marked only once
                    // per entity per pass.
                    if (root.Count == 0) { e.WatchedAttributes.RemoveAttribute(AttrKey); tracked.Remove(id); }
                    e.WatchedAttributes.MarkPathDirty(AttrKey);
                }
                }
            }
            catch (Exception ex)
            {
                // Only the first exception is logged. Any exception ends that pass for every
                // remaining entity, while the listener keeps running.
                if (!tickFailed) sapi.Logger.Error("[alvolor] pending tick: {0}", ex);
                tickFailed = true;
            }
        }

        /// <summary>Снимает отложенные harmful-эффекты (кроме перечисленных в except), возвращает число снятых.</summary>
        public static int CureHarmful(Entity e, ICollection<string> except)
        {
            // Returns the number removed, or 0 when there is no tree. The tracked set is left
            // alone; Tick untracks the entity later when it finds the tree missing or empty.
            var root = e?.WatchedAttributes?.GetTreeAttribute(AttrKey);
            if (root == null || root.Count == 0) return 0;
            var n = 0;
            foreach (var kv in root.ToList())
            {
                if (kv.Value is not ITreeAttribute d) continue;
                // Polarity comes from the potion definition, so entries whose potion is missing
                // from Defs are kept.
                if (AlvoLorSystem.Get(d.GetString("verva"))?.Polarity != "harmful") continue;
                // except is matched against effect codes, not potion codes.
                if (except != null && except.Contains(d.GetString("effect"))) continue;
                root.RemoveAttribute(kv.Key);
                n++;
            }
            if (n == 0) return 0;
            if (root.Count == 0) e.WatchedAttributes.RemoveAttribute(AttrKey);
            e.WatchedAttributes.MarkPathDirty(AttrKey);
            return n;
        }

        /// <summary>
        /// Tick has already removed the entry, so an unknown effect code, a dead target or a ward
        /// block all consume it without running it.
        /// </summary>
        static void Fire(Entity e, ITreeAttribute d)
        {
            var fx = VervaEffects.Get(d.GetString("effect"));
            if (fx == null || !e.Alive) return;
            // govnozolotok-щит блокирует отложенный негатив (кровянку/студёнку), иначе он открывал бы окно и щит не спасал бы от DoT.
            if (AlvoLorSystem.Get(d.GetString("verva"))?.Polarity == "harmful" && VervaWardEffect.Active(e))
            {
                // The notice text is looked up in the player's own language.
                var sp = (e as EntityPlayer)?.Player as IServerPlayer;
                if (sp != null) LHNotice.SendText(sp, AlvoLorSystem.Domain, Lang.GetL(sp.LanguageCode, "alvolor:msg-ward-block"));
                return;
            }
            // -1 means no source was recorded. The lookup happens at fire time and yields null if
            // that entity is gone.
            var srcId = d.GetLong("src", -1);
            var ctx = new VervaEffectContext
            {
                Api = sapi, Target = e,
                Source = srcId >= 0 ? sapi.World.GetEntityById(srcId) : null,
                Verva = d.GetString("verva"), Mode = d.GetString("mode"),
                Strength = d.GetFloat("strength", 1f),
                Spec = VervaActive.SpecOf(d.GetString("spec", "{}")),
            };
            // Strength defaults to 1, and an empty spec string becomes "{}".
            VervaEffects.Run(fx, ctx);
        }

        static readonly HashSet<long> tracked = new HashSet<long>();
    }

    // ---- систем ----

    public class AlvoLorSystem : ModSystem
    {
        /// <summary>
        /// Serves as the Harmony id, the asset domain and the language-key prefix.
        /// </summary>
        public const string Domain = "alvolor";
        /// <summary>
        /// LoadDefs replaces the whole map at once, so readers see either the old map or the new
        /// one.
        /// </summary>
        public static Dictionary<string, VervaDef> Defs { get; private set; } = new Dictionary<string, VervaDef>();
        /// <summary>
        /// Set from the config's "dosesPerVial" key, with 3 when the key is missing.
        /// </summary>
        public static int DosesPerVial = 3;

        /// <summary>Патчим один раз за процесс: повторный патч тем же Harmony-id ломает загрузку.</summary>
        static bool patched;
        /// <summary>
        /// Only the instance that applied the patches removes them in Dispose.
        /// </summary>
        bool patchedHere;
        Harmony harmony;
        /// <summary>
        /// A static copy of the Harmony instance, used by PatchModOverrides on both sides.
        /// </summary>
        public static Harmony Patcher;

        /// <summary>
        /// Maps the effect codes used in config to handler instances. "antidote" and "cure" get
        /// separate instances of one class, and the two combo codes each wrap two timed effects.
        /// Runs only on server start.
        /// </summary>
        static void RegisterBuiltinEffects()
        {
            VervaEffects.Register("poison", new VervaPoisonEffect());
            VervaEffects.Register("message", new VervaMessageEffect());
            VervaEffects.Register("slowbleed", new VervaSlowBleedEffect());
            VervaEffects.Register("suffocate", new VervaSuffocateEffect());
            VervaEffects.Register("hunger", new VervaHungerEffect());
            VervaEffects.Register("drowse", new VervaDrowseEffect());
            VervaEffects.Register("morok", new VervaMorokEffect());
            VervaEffects.Register("nausea", new VervaNauseaEffect());
            VervaEffects.Register("blind", new VervaBlindEffect());
            VervaEffects.Register("tremor", new VervaTremorEffect());
            VervaEffects.Register("bloodrot", new VervaBloodrotEffect());
            VervaEffects.Register("fever", new VervaFeverEffect());
            VervaEffects.Register("ague", new VervaComboEffect(new VervaTimedEffect[] { new VervaFeverEffect(), new VervaTremorEffect() }));
            VervaEffects.Register("haze", new VervaComboEffect(new VervaTimedEffect[] { new VervaBlindEffect(), new VervaMorokEffect() }));
            VervaEffects.Register("antidote", new VervaAntidoteEffect());
            VervaEffects.Register("cure", new VervaAntidoteEffect());
            VervaEffects.Register("ward", new VervaWardEffect());        // govnozolotok: одноразовый щит
            VervaEffects.Register("nightvision", new VervaNightVisionEffect());   // kognivret: настой
            VervaEffects.Register("sated", new VervaSatedEffect());      // kursnyak: «я-здоров»
            VervaEffects.Register("brave", new VervaBraveEffect());      // kursnyak: «нет боли»
            VervaEffects.Register("coldblood", new VervaColdBloodEffect());
            VervaEffects.Register("pardon", new VervaPardonEffect());
            VervaEffects.Register("clot", new VervaClotEffect());        // chervetsa: «хлюпающе зашить»
            VervaEffects.Register("vigor", new VervaVigorEffect());      // podagret
            VervaEffects.Register("frailty", new VervaFrailtyEffect());  // podagret
            VervaEffects.Register("throttle", new VervaThrottleEffect());
            VervaEffects.Register("breath", new VervaBreathEffect());
            VervaEffects.Register("lure", new VervaLureEffect());        // govnozherka: приманка
        }

        /// <summary>
        /// Runs on both client and server. It registers classes, sets the melee-hit bridge and then
        /// patches.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            api.RegisterItemClass("AlvoLor.Vial", typeof(ItemVervaVial));
            api.RegisterItemClass("AlvoLor.Herb", typeof(ItemVervaHerb));
            api.RegisterItemClass("AlvoLor.Strainer", typeof(ItemVervaStrainer));
            api.RegisterItemClass("AlvoLor.Book", typeof(ItemVervaBook));
            api.RegisterItemClass("AlvoLor.Stirrer", typeof(ItemVervaStirrer));
            api.RegisterItemClass("AlvoLor.Spoon", typeof(ItemVervaSpoon));
            api.RegisterBlockClass("AlvoLor.Cauldron", typeof(BlockVervaCauldron));
            api.RegisterBlockEntityClass("AlvoLor.Cauldron", typeof(BECauldron));
            api.RegisterBlockClass("AlvoLor.DryingRack", typeof(BlockLHDryingRack));
            api.RegisterBlockEntityClass("AlvoLor.DryingRack", typeof(BELHDryingRack));
            api.RegisterBlockClass("AlvoLor.HangHerbs", typeof(BlockLHHangHerbs));
            api.RegisterBlockEntityClass("AlvoLor.HangHerbs", typeof(BELHHangHerbs));
            LHOwnAnimSyncSystem.Register(new[] { "lhmortar", "lhvial", "lhstrain", "lhprobe", "lhcoat" });
            LHBridge.MeleeHit = VervaHits.MeleeHit;
            api.RegisterCollectibleBehaviorClass("AlvoLor.Hang", typeof(CollectibleBehaviorLHHang));
            PatchAll(api);
        }

        // единственная точка патчинга — первый стартовавший api, сервер или клиент
        public void PatchAll(ICoreAPI api)
        {
            // Client and server systems can share one process, so only the first call patches.
            // Each Apply has its own try block, so one failing patch set does not stop the rest.
            if (patched) return;
            patched = patchedHere = true;
            harmony = Patcher = new Harmony(Domain);
            try { VervaPatches.Apply(harmony, api.Logger); } catch (Exception ex) { api.Logger.Error("[alvolor] harmony patches failed: {0}", ex); }
            try { VervaBleedPatch.ApplyFire(harmony, api.Logger); } catch (Exception ex) { api.Logger.Error("[alvolor] студёнка: {0}", ex); }
            try { VervaBleedPatch.Apply(harmony, api.Logger); } catch (Exception ex) { api.Logger.Error("[alvolor] кровянка: {0}", ex); }
            try { VervaInvFrames.Apply(harmony, api.Logger); } catch (Exception ex) { api.Logger.Error("[alvolor] окно неуязвимости: {0}", ex); }
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            // Definitions are loaded here on both sides.
            LoadDefs(api);
        }

        /// <summary>Сушка под потолком: вешает behavior на подходящие травы и грибы.</summary>
        public override void AssetsFinalize(ICoreAPI api)
        {
            // Appends the hang behavior to every collectible that passes IsHangType and lacks one,
            // counting how many were added. A failure on one collectible logs a warning and the
            // loop continues.
            base.AssetsFinalize(api);
            var n = 0;
            foreach (var c in api.World.Collectibles)
            {
                try
                {
                    if (!LHHang.IsHangType(c) || c.HasBehavior<CollectibleBehaviorLHHang>(false)) continue;
                    c.CollectibleBehaviors = (c.CollectibleBehaviors ?? Array.Empty<CollectibleBehavior>()).Append(new CollectibleBehaviorLHHang(c));
                    n++;
                }
                catch (Exception ex) { api.Logger.Warning("[alvolor] сушка: {0}: {1}", c?.Code, ex.Message); }
            }
            api.Logger.Notification("[alvolor] сушка под потолком: {0} видов трав и грибов", n);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            LHOverlay.Init(api);
            // Registers the cauldron panel provider with the shared HUD.
            LhHud.Add(api, () => CauldronHud.Panel(api), 10);
            VervaClientFx.Init(api);
            VervaDoTFx.InitClient(api);
            // The first animation error is logged once per client session; later errors are
            // swallowed.
            var animWarnedC = false;
            api.Event.RegisterGameTickListener(LHTicks.W("VervaSystem:98 EnsureAll", _ =>
            {
                try { VervaAnims.EnsureAll(api.World); }
                catch (Exception e) { if (!animWarnedC) { animWarnedC = true; api.Logger.Error("[alvolor] анимации (клиент): {0}", e); } }
            }), 1000);
            // Re-runs the overrides patch after the level is ready, when other mods are loaded.
            api.Event.LevelFinalize += () => VervaPatches.PatchModOverrides(api, Patcher, api.Logger);
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            // к LevelFinalize все моды загружены
            sapi.Event.ServerRunPhase(EnumServerRunPhase.LevelFinalize, () => VervaPatches.PatchModOverrides(sapi, Patcher, sapi.Logger));
            // Same once-only logging as on the client, with a 2000 ms period.
            var animWarned = false;
            sapi.Event.RegisterGameTickListener(LHTicks.W("VervaSystem:124 EnsureAll", _ =>
            {
                try { VervaAnims.EnsureAll(sapi.World); }
                catch (Exception e) { if (!animWarned) { animWarned = true; sapi.Logger.Error("[alvolor] анимации: {0}", e); } }
            }), 2000);
            // Effects are registered before the trackers that run them start.
            RegisterBuiltinEffects();
            VervaActive.Init(sapi);
            VervaPending.Init(sapi);
            VervaHits.Init(sapi);
            VervaDoTFx.InitServer(sapi);
        }

        /// <summary>
        /// Builds a fresh map and publishes it at the end. After an exception only the message is
        /// logged, and any entries read before the failure are published.
        /// </summary>
        public static void LoadDefs(ICoreAPI api)
        {
            var defs = new Dictionary<string, VervaDef>();
            try
            {
                var asset = api.Assets.TryGet(new AssetLocation(Domain, "config/vervas.json"));
                // When the asset is missing, Defs becomes empty and DosesPerVial keeps its earlier
                // value.
                if (asset == null) api.Logger.Warning("[alvolor] config/vervas.json not found");
                else
                {
                    var json = JObject.Parse(asset.ToText());
                    DosesPerVial = json["dosesPerVial"]?.Value<int>() ?? 3;
                    if (json["vervas"] is JObject vervas)
                        foreach (var p in vervas.Properties())
                            defs[p.Name] = new VervaDef(p.Name, new JsonObject(p.Value));
                    api.Logger.Notification("[alvolor] loaded {0} vervas", defs.Count);
                    // Brewing data is read from the same JSON, and only when the asset was found.
                    VervaBrew.Load(json, api.Logger);
                }
            }
            catch (Exception e) { api.Logger.Error("[alvolor] config/vervas.json: {0}", e.Message); }
            Defs = defs;
        }

        /// <summary>
        /// Returns null for a null code or an unknown code.
        /// </summary>
        public static VervaDef Get(string code)
            => code != null && Defs.TryGetValue(code, out var d) ? d : null;

        /// <summary>
        /// Only the patching instance unpatches and resets the flag, so a later world in the same
        /// process patches again.
        /// </summary>
        public override void Dispose()
        {
            if (patchedHere)
            {
                harmony?.UnpatchAll(Domain);
                VervaPatches.Forget();
                VervaLure.Forget();
                patched = patchedHere = false;
            }
        }
    }

    // ---- определение вервы ----

    public class VervaDef
    {
        public readonly string Code;
        public readonly JsonObject Json;

        public VervaDef(string code, JsonObject json) { Code = code; Json = json; }

        /// <summary>
        /// Defaults to "mixed" when the config gives no polarity.
        /// </summary>
        public string Polarity => Json["polarity"].AsString("mixed");
        /// <summary>
        /// Unless the config says otherwise, this defaults to true exactly when the polarity is
        /// harmful.
        /// </summary>
        public bool Silver => Json["silver"].AsBool(Polarity == "harmful");

        /// <summary>
        /// Reads uses.&lt;mode&gt;; Has is true only when that node exists.
        /// </summary>
        public JsonObject Use(string mode) => Json["uses"][mode];
        public bool Has(string mode) => Use(mode).Exists;

        /// <summary>
        /// Weapon defaults are 8 hours of coating and 3 hits. Below, arrows default to 4 per dose
        /// and food to 1 per dose.
        /// </summary>
        public float CoatHours => Use("weapon")["coatHours"].AsFloat(8f);
        public int Hits => Use("weapon")["hits"].AsInt(3);

        public int ArrowsPerDose => Use("weapon")["arrowsPerDose"].AsInt(4);
        public int FoodPerDose => Use("food")["perDose"].AsInt(1);

        /// <summary>
        /// The key is "alvolor:verva-&lt;code&gt;". Passing a language code gives that language
        /// instead of the current one.
        /// </summary>
        public string Name(string langCode = null)
            => langCode == null ? Lang.Get(AlvoLorSystem.Domain + ":verva-" + Code) : Lang.GetL(langCode, AlvoLorSystem.Domain + ":verva-" + Code);
    }

    // ---- штамп на ItemStack (атрибут) ----

    /// <summary>Вервы на ItemStack: атрибут "alvolor" → код вервы → дерево с дозой.</summary>
    public static class VervaStamp
    {
        public const string Key = "alvolor";
        public const float DoseCap = 6f;       // эффект растёт до шестой дозы
        public const int MaxKinds = 2;         // не больше двух видов верв в одном блюде
        /// <summary>
        /// Strength examples: 1 dose gives 1.0, 3 doses give 1.5, and 6 doses give 2.25. Values
        /// below 1 are held at 1.0 by Math.Max.
        /// </summary>
        public const float StrengthPerDose = 0.25f;

        /// <summary>Сила эффекта: 1.0 на одну дозу, +25% за каждую следующую (6 доз → ×2.25).</summary>
        public static float StrengthOf(float doses) => 1f + StrengthPerDose * Math.Max(0, doses - 1);

        /// <summary>Дозы в блюде: штамп самого стека и его содержимого (для контейнеров); покрытия с until не считаются.</summary>
        public static Dictionary<string, float> FoodDoses(IWorldAccessor w, ItemStack s)
        {
            // Each code keeps the highest dose seen across the stack and its contents; doses are
            // not summed. For example, a stack dose of 2 and a content dose of 3 give 3.
            var map = new Dictionary<string, float>();
            void add(ItemStack st)
            {
                foreach (var (code, d) in Entries(st))
                    if (d.GetDouble("until") <= 0)
                        map[code] = Math.Max(map.TryGetValue(code, out var m) ? m : 0, Dose(d));
            }
            if (s == null) return map;
            add(s);
            try
            {
                // If reading the contents throws, the map holds only the stack's own stamp.
                if (w != null && s.Collectible is BlockContainer cont)
                    foreach (var ps in cont.GetContents(w, s) ?? Array.Empty<ItemStack>())
                        if (ps != null) add(ps);
            }
            catch (Exception) { }
            return map;
        }

        /// <summary>Единый гейт блюд: null = можно; иначе код ключа err-*.
        /// World нужен для чтения содержимого контейнера.</summary>
        public static string CanAdd(IWorldAccessor w, ItemStack s, string verva)
        {
            // Example: an existing dose of 6 gives err-full, while 5.5 is allowed and AddDose
            // clips the result to 6. A third kind added to two existing kinds gives err-twokinds.
            var m = FoodDoses(w, s);
            if (m.TryGetValue(verva, out var d)) return d >= DoseCap ? "err-full" : null;
            return m.Count >= MaxKinds ? "err-twokinds" : null;
        }

        public static ITreeAttribute Tree(ItemStack s) => s?.Attributes?.GetTreeAttribute(Key);
        public static bool Has(ItemStack s) => (Tree(s)?.Count ?? 0) > 0;

        /// <summary>
        /// Only subtrees count. Other values under the key are ignored.
        /// </summary>
        public static List<(string code, ITreeAttribute d)> Entries(ItemStack s)
        {
            var list = new List<(string, ITreeAttribute)>();
            var t = Tree(s);
            if (t != null)
                foreach (var kv in t)
                    if (kv.Value is ITreeAttribute d) list.Add((kv.Key, d));
            return list;
        }

        public static void AddDose(ItemStack s, string verva, float dose = 1f, string byUid = null, int portions = 0)
        {
            // Creates the tree when it is missing. The dose is capped at DoseCap, so 5.5 plus 1
            // stores 6.
            var d = s.Attributes.GetOrAddTreeAttribute(Key).GetOrAddTreeAttribute(verva);
            var fresh = !d.HasAttribute("dose");
            d.SetFloat("dose", Math.Min(DoseCap, d.GetFloat("dose") + dose));
            if (byUid != null) d.SetString("by", byUid);
            // порции добавляются только к свежему штампу или к штампу, у которого уже есть счётчик порций
            if (portions > 0 && (fresh || d.HasAttribute("left")))
                d.SetInt("left", Math.Min(s.StackSize, d.GetInt("left") + portions));
            else if (portions <= 0) d.RemoveAttribute("left");
        }

        /// <summary>Съели `eaten` порций из стека — уменьшаем счётчики порций, исчерпанные штампы снимаем.</summary>
        public static void EatenFrom(ItemStack s, int eaten)
        {
            // StackSize is the count after eating, which is why eaten is added back before
            // subtracting.
            if (s == null || eaten <= 0) return;
            foreach (var (code, d) in Entries(s))
            {
                if (!d.HasAttribute("left")) continue;
                // Example: the stack went from 5 to 3, so eaten is 2; a left of 4 gives min(4, 5)
                // - 2 = 2, and the store is min(2, 3) = 2. A left of 1 gives -1, so the stamp is
                // removed.
                var left = Math.Min(d.GetInt("left"), s.StackSize + eaten) - eaten;
                if (left <= 0) Remove(s, code);
                else d.SetInt("left", Math.Min(left, s.StackSize));
            }
        }

        /// <summary>Блюдо в контейнере: ставим дозу на сам стек и на каждую ячейку содержимого.</summary>
        public static void StampMeal(IWorldAccessor w, ItemStack meal, string code, float dose = 1f, string byUid = null)
        {
            if (meal == null) return;
            // без счётчика порций
            AddDose(meal, code, dose, byUid, 0);
            if (!(meal.Collectible is BlockContainer cont)) return;
            try
            {
                var contents = cont.GetContents(w, meal);
                if (contents == null) return;
                foreach (var ps in contents)
                    if (ps != null) AddDose(ps, code, dose, byUid, 0);
                // Writes the stamped contents back onto the meal. If this throws, only the meal's
                // own stamp remains.
                cont.SetContents(meal, contents);
            }
            catch (Exception) { }
        }

        /// <summary>Покрытие оружия: заменяет прежний штамп одной вервой с датой истечения и числом ударов.</summary>
        public static void Coat(ItemStack s, string verva, double untilHours, int hits)
        {
            // Removing the whole key first also wipes any food doses and earlier coatings.
            s.Attributes.RemoveAttribute(Key);
            var d = s.Attributes.GetOrAddTreeAttribute(Key).GetOrAddTreeAttribute(verva);
            d.SetFloat("dose", 1f);
            // The expiry is stored in hours. FoodDoses ignores any entry whose until is above 0.
            d.SetDouble("until", untilHours);
            d.SetInt("hits", hits);
        }

        public static void Remove(ItemStack s, string verva)
        {
            var t = Tree(s);
            if (t == null) return;
            t.RemoveAttribute(verva);
            // Drops the key once the tree is empty, so Has returns false.
            if (t.Count == 0) s.Attributes.RemoveAttribute(Key);
        }

        public static void Clear(ItemStack s) => s?.Attributes?.RemoveAttribute(Key);

        /// <summary>
        /// A missing dose reads as 1, and any stored value is raised to at least 0.1.
        /// </summary>
        public static float Dose(ITreeAttribute d) => Math.Max(0.1f, d.GetFloat("dose", 1f));
    }

    // ---- эффекты ----

    public static class VervaMode { public const string Weapon = "weapon", Drink = "drink", Food = "food"; }

    /// <summary>
    /// Handler contract for registered effect codes. Apply receives the target, the source, the
    /// potion code, the mode, the strength and the spec.
    /// </summary>
    public interface IVervaEffect
    {
        void Apply(VervaEffectContext ctx);
    }
}
