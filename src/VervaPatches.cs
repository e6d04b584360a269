/*
 * Installs Harmony hooks on eating, drinking, meal finishing, tooltip building, slot activation,
 * breathing and AI seeking, first on the base game methods and later on every override that a
 * loaded collectible or block class declares. The eat and meal prefixes record the doses stamped
 * on the stack in an EatState. The matching postfixes compare the stack afterwards and fire
 * effects only when something was really consumed, and the finalizers unwind the per-thread depth
 * counters so that nested calls count once. The patchedMethods set, keyed by declaring type full
 * name plus method name, makes sure each method is patched at most once across Apply,
 * PatchOverrides and PatchShiftYield; Forget empties it so that a later pass patches again. The
 * tooltip postfixes show coatings to anyone but show stamped doses only to the player whose UID
 * the stamp carries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace AlvoLor;

/// <summary>
/// Два прохода по Collectibles после того, как все моды загружены. На каждый класс
/// патчатся его ОБЪЯВЛЕННЫЕ переопределения.
/// </summary>
public static class VervaPatches
{
    /// <summary>
    /// Also passed to LHNotice as the channel id for the player messages sent from SlotPre.
    /// </summary>
    public const string HarmonyId = "alvolor";

    // EatPre может вызваться вложенно (BlockCookedContainerBase кладёт содержимое
    // в слот и зовёт GetFoodEaten) — тогда дозы не двоим.
    [ThreadStatic] static int eatDepth, mealDepth;

    /// <summary>
    /// A key here means that declared method already carries our patch. Every patching path checks
    /// or adds the key first, so a shared base method is never patched twice.
    /// </summary>
    static readonly HashSet<string> patchedMethods = new();
    static readonly object patchLock = new();

    /// <summary>
    /// Patches the base definitions. PatchOne logs a missing or failing target and carries on, so
    /// one absent method does not stop the remaining hooks.
    /// </summary>
    public static void Apply(Harmony h, ILogger log)
    {
        void PatchOne(MethodBase? target, string what, HarmonyMethod? pre = null, HarmonyMethod? post = null, HarmonyMethod? fin = null)
        {
            try
            {
                if (target == null) { log?.Warning("[alvolor] patch {0}: метод не найден", what); return; }
                // Recording the base keys here makes the later subclass walk in PatchOverrides
                // stop re-patching at these classes. For example, a liquid container subclass
                // without its own tryEatStop reaches BlockLiquidContainerBase.tryEatStop and skips
                // it.
                if (target.DeclaringType != null) patchedMethods.Add(target.DeclaringType.FullName + "." + target.Name);
                h.Patch(target, pre, post, null, fin);
            }
            catch (Exception ex) { log?.Warning("[alvolor] patch {0} не лёг: {1}", what, ex.Message); }
        }

        // DeclaredMethod finds only a method declared on that exact type, so the hook lands on the
        // base definition. Overrides that a subclass declares without calling base are reached by
        // PatchOverrides instead.
        PatchOne(AccessTools.DeclaredMethod(typeof(CollectibleObject), nameof(CollectibleObject.tryEatStop)),
            "tryEatStop", M(nameof(EatPre)), M(nameof(EatPost)), M(nameof(EatFin)));
        PatchOne(AccessTools.DeclaredMethod(typeof(BlockLiquidContainerBase), nameof(BlockLiquidContainerBase.tryEatStop)),
            "liquid.tryEatStop", M(nameof(EatPre)), M(nameof(EatPost)), M(nameof(EatFin)));
        PatchOne(AccessTools.DeclaredMethod(typeof(BlockMeal), nameof(BlockMeal.tryFinishEatMeal)),
            "BlockMeal.tryFinishEatMeal", M(nameof(MealPre)), M(nameof(MealPost)), M(nameof(MealFin)));
        PatchOne(AccessTools.Method(typeof(CollectibleObject), nameof(CollectibleObject.GetHeldItemInfo)),
            "GetHeldItemInfo", null, M(nameof(InfoPost)), null);
        // блок в мире — через Block
        PatchOne(AccessTools.Method(typeof(Block), nameof(Block.GetPlacedBlockInfo)),
            "Block.GetPlacedBlockInfo", null, M(nameof(BlockInfoPost)), null);
        // ПКМ флаконом по чужому сосуду в окне его держателя — префиксом на активацию слота
        PatchOne(AccessTools.Method(typeof(ItemSlot), nameof(ItemSlot.ActivateSlot)), "ItemSlot.ActivateSlot", M(nameof(SlotPre)));
        // Удушье: префикс на OnGameTick дыхания
        PatchOne(AccessTools.DeclaredMethod(typeof(EntityBehaviorBreathe), "OnGameTick"),
            "EntityBehaviorBreathe.OnGameTick",
            new HarmonyMethod(typeof(VervaSuffocateEffect).GetMethod(nameof(VervaSuffocateEffect.BreathePre), BindingFlags.Public | BindingFlags.Static)));
        // Приманка: даль поиска — постфиксом
        PatchOne(AccessTools.DeclaredMethod(typeof(AiTaskSeekEntity), nameof(AiTaskSeekEntity.getSeekRange)),
            "AiTaskSeekEntity.getSeekRange", null,
            new HarmonyMethod(typeof(VervaLure).GetMethod(nameof(VervaLure.SeekRangePost), BindingFlags.Public | BindingFlags.Static)));
        PatchOne(AccessTools.DeclaredMethod(typeof(AiTaskBaseTargetable), nameof(AiTaskBaseTargetable.CanSensePlayer)),
            "AiTaskBaseTargetable.CanSensePlayer", null,
            new HarmonyMethod(typeof(VervaLure).GetMethod(nameof(VervaLure.CanSensePost), BindingFlags.Public | BindingFlags.Static)));
    }

    /// <summary>
    /// Number of method keys recorded so far, read under the same lock that the patching passes
    /// hold.
    /// </summary>
    public static int Remembered { get { lock (patchLock) return patchedMethods.Count; } }

    /// <summary>Пустить классы заново.</summary>
    public static void Forget() { lock (patchLock) patchedMethods.Clear(); }

    /// <summary>
    /// Walks from the object's runtime type up to, but not including, CollectibleObject, and
    /// patches each hook method that the type declares itself. Returns how many patches were newly
    /// applied for this object.
    /// </summary>
    static int PatchOverrides(ICoreAPI api, CollectibleObject obj, Harmony h, ILogger? log)
    {
        int done = 0;
        void Try(Type t, string name, HarmonyMethod? pre, HarmonyMethod? post, HarmonyMethod? fin)
        {
            string key = t.FullName + "." + name;
            if (patchedMethods.Contains(key)) return;                  // уже работает на классе выше
            MethodInfo? decl;
            try { decl = AccessTools.DeclaredMethod(t, name); }
            catch (Exception) { return; }
            // Skips inherited or abstract members. Only a body declared on t can take a patch for
            // that class.
            if (decl == null || decl.IsAbstract || decl.DeclaringType != t) return;
            // The key is added before patching, so a patch that throws is logged once and never
            // retried on later objects of the same class.
            patchedMethods.Add(key);
            try { h.Patch(decl, pre, post, null, fin); log?.VerboseDebug("[alvolor] патч {0}", key); done++; }
            catch (Exception ex) { log?.Warning("[alvolor] не лёг патч {0}: {1}", key, ex.Message); }
        }

        // Both flags are computed once per object. The tooltip hooks are attached only to classes
        // whose instances can carry stamps or whose placed blocks can hold stamped stacks.
        bool stampable = Stampable(obj);
        bool hasScan = obj is Block tb && PlacedTarget(api, tb);
        // остановка на CollectibleObject
        for (Type? t = obj.GetType(); t != null && t != typeof(CollectibleObject) && t != typeof(object); t = t.BaseType)
        {
            // Stops the walk at the vial class, so neither it nor its base types are patched
            // through this path.
            if (t == typeof(ItemVervaVial)) break;
            Try(t, nameof(CollectibleObject.tryEatStop), M(nameof(EatPre)), M(nameof(EatPost)), M(nameof(EatFin)));
            // tryFinishEatMeal exists only on BlockMeal and its subclasses, so other types are not
            // searched for it.
            if (typeof(BlockMeal).IsAssignableFrom(t))
                Try(t, nameof(BlockMeal.tryFinishEatMeal), M(nameof(MealPre)), M(nameof(MealPost)), M(nameof(MealFin)));
            if (stampable)
                Try(t, nameof(CollectibleObject.GetHeldItemInfo), null, M(nameof(InfoPost)), null);
            if (hasScan && typeof(Block).IsAssignableFrom(t))
                Try(t, nameof(Block.GetPlacedBlockInfo), null, M(nameof(BlockInfoPost)), null);
        }
        return done;
    }

    /// <summary>
    /// True for anything with nutrition, any container, meal ingredients, items with the lhweapon
    /// attribute, knives, axes, swords, spears and arrows; never true for the rag. For example, a
    /// code path "arrow-flint" qualifies through its prefix alone.
    /// </summary>
    public static bool Stampable(CollectibleObject? c) =>
        c != null && c is not ItemVervaRag &&
        (c.NutritionProps != null || c is BlockContainer ||
         (c.Attributes?["nutritionPropsWhenInMeal"].Exists ?? false) ||
         (c.Attributes?["lhweapon"].Exists ?? false) ||
         c.Tool is EnumTool.Knife or EnumTool.Axe or EnumTool.Sword or EnumTool.Spear ||
         c.Class == "LHInsignia.Arrow" || c.Code?.Path?.StartsWith("arrow-") == true);

    /// <summary>
    /// Liquid containers always qualify. Any other block qualifies only when its registered block
    /// entity type derives from BlockEntityContainer but not from BlockEntityGenericTypedContainer.
    /// A failing registry lookup counts as no.
    /// </summary>
    public static bool PlacedTarget(ICoreAPI api, Block b)
    {
        if (b is BlockLiquidContainerBase)
            return true;
        if (string.IsNullOrEmpty(b.EntityClass)) return false;
        Type? be;
        try { be = api.ClassRegistry.GetBlockEntity(b.EntityClass); } catch (Exception) { return false; }
        return be != null && typeof(BlockEntityContainer).IsAssignableFrom(be)
            && !typeof(BlockEntityGenericTypedContainer).IsAssignableFrom(be);
    }

    /// <summary>
    /// Expects every collectible to be registered already. Both passes hold patchLock for their
    /// whole loop.
    /// </summary>
    public static void PatchModOverrides(ICoreAPI api, Harmony h, ILogger? log)
    {
        if (api?.World?.Collectibles == null || h == null) return;
        int n = 0;
        // Свои предметы мода не трогаем — блоки берём все.
        lock (patchLock)
            foreach (CollectibleObject? obj in api.World.Collectibles)
                if (obj != null && (obj.GetType().Assembly != typeof(VervaPatches).Assembly || obj is Block))
                {
                    // A failure on one collectible is logged and the loop continues with the next.
                    try { n += PatchOverrides(api, obj, h, log); }
                    catch (Exception ex) { log?.Warning("[alvolor] переопределения {0}: {1}", obj.Code, ex.Message); }
                }
        if (n > 0) log?.Notification("[alvolor] переопределения еды и подсказок: пропатчено {0} (список — VerboseDebug)", n);

        // Shift+ПКМ флаконом у блоков-ёмкостей с PlacedPriorityInteract.
        int planned = 0;
        // The second pass covers only placed container blocks that take priority on interaction,
        // so a Shift+right-click with a vial can reach them.
        lock (patchLock)
            foreach (Block? b in api.World.Blocks)
                if (b != null && b.PlacedPriorityInteract && PlacedTarget(api, b))
                    try { planned += PatchShiftYield(b.GetType(), h, log); }
                    catch (Exception ex) { log?.Warning("[alvolor] Shift+ПКМ {0}: {1}", b.Code, ex.Message); }
        if (planned > 0) log?.Notification("[alvolor] Shift+ПКМ флаконом: уступают {0} класс(а) блоков с PlacedPriorityInteract", planned);
    }

    /// <summary>
    /// Finds the nearest non-abstract OnBlockInteractStart, declared with exactly the world, player
    /// and selection parameters, between t and Block, and patches only that method. Returns 1 for a
    /// new patch and 0 when that method was already patched or no override exists below Block.
    /// </summary>
    static int PatchShiftYield(Type t, Harmony h, ILogger? log)
    {
        // ближайшее объявленное в цепочке переопределение OnBlockInteractStart
        for (; t != null && t != typeof(Block); t = t.BaseType)
        {
            MethodInfo? md = AccessTools.DeclaredMethod(t, nameof(Block.OnBlockInteractStart),
                new[] { typeof(IWorldAccessor), typeof(IPlayer), typeof(BlockSelection) });
            if (md == null || md.IsAbstract) continue;
            string key = t.FullName + "." + nameof(Block.OnBlockInteractStart);
            // Sibling classes that share a base override resolve to the same key, so only the
            // first of them applies the patch.
            if (!patchedMethods.Add(key)) return 0;                  // уже носит патч
            h.Patch(md, prefix: M(nameof(ShiftYield)));
            log?.VerboseDebug("[alvolor] патч {0}", key);
            return 1;
        }
        return 0;
    }

    /// <summary>Shift+ПКМ непустым флаконом по цели для дозы — блок уступает взаимодействие.</summary>
    public static bool ShiftYield(IPlayer __1, BlockSelection __2)
    {
        EntityPlayer? pl = __1?.Entity;
        if (pl?.Controls == null || !pl.Controls.ShiftKey || pl.Controls.CtrlKey) return true;
        if (__1!.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible is not ItemVervaVial vial || vial.IsEmpty) return true;
        return !ItemVervaVial.HasDoseTarget(pl.World, __2);
    }

    /// <summary>
    /// Every name passed here must be a public static method of VervaPatches.
    /// </summary>
    static HarmonyMethod M(string name) => new(typeof(VervaPatches).GetMethod(name, BindingFlags.Public | BindingFlags.Static)!);

    /// <summary>
    /// False when the entity or its world is null.
    /// </summary>
    static bool Server(EntityAgent? e) => e?.World?.Side == EnumAppSide.Server;

    /// <summary>Флакон в чужом окне: ПКМ флаконом по слоту с подходящим предметом наносит дозу на этот предмет.</summary>
    public static bool SlotPre(ItemSlot __instance, ItemSlot sourceSlot, ref ItemStackMoveOperation op)
    {
        try
        {
            if (op.MouseButton != EnumMouseButton.Right || __instance == null || __instance.Empty) return true;
            if (sourceSlot?.Itemstack?.Collectible is not ItemVervaVial vial || vial.IsEmpty) return true;
            // A vial is never dosed with another vial.
            if (__instance.Itemstack.Collectible is ItemVervaVial) return true;
            IPlayer? byPlayer = op.ActingPlayer;
            EntityPlayer? pl = byPlayer?.Entity;
            if (pl == null) return true;
            if (!Appliable(__instance.Itemstack, pl)) return true;
            if (pl.World.Side != EnumAppSide.Server) return false;
            // A packed vial, meaning a positive KeepStage, refuses with a notice and still cancels
            // the slot action.
            if (ItemVervaVial.KeepStage(sourceSlot.Itemstack) > 0)
            {
                LHNotice.SendText(byPlayer as IServerPlayer, HarmonyId,
                    Lang.GetL((byPlayer as IServerPlayer)?.LanguageCode ?? Lang.CurrentLocale, "alvolor:keep-err-packed"), null);
                return false;
            }
            IServerPlayer? sp = byPlayer as IServerPlayer;
            VervaDef? def = AlvoLorSystem.Get(vial.Verva);
            if (def == null)
            {
                LHNotice.Send(sp, HarmonyId, "alvolor:err-unknown-verva");
                return false;
            }
            BlockPos? pos = __instance.Inventory?.Pos;
            // When the inventory has a world position and the player lacks Use access to the claim
            // there, the click is consumed silently.
            if (pos != null && !pl.World.Claims.TryAccess(byPlayer, pos, EnumBlockAccessFlags.Use)) return false;
            string lang = sp?.LanguageCode ?? Lang.CurrentLocale;
            string? msg = null, err = null;
            bool ok = vial.TryApplyStack(def, __instance, pl, lang, false, ref msg, ref err);
            vial.Report(sourceSlot, pl, sp, ok, msg, err);
            // The target slot is synced whether or not the application succeeded.
            __instance.MarkDirty();
            return false;
        }
        catch (Exception ex)
        {
            // On any exception the error is logged and the vanilla slot action runs as if the hook
            // were absent.
            op.ActingPlayer?.Entity?.Api?.Logger?.Error("[alvolor] флакон в окне: {0}", ex);
            return true;
        }
    }

    /// <summary>
    /// Liquid containers, meals, cooked containers, rags, arrows and melee weapons always accept a
    /// dose. Anything else accepts one only if it yields nutrition for this entity.
    /// </summary>
    static bool Appliable(ItemStack st, EntityAgent e)
    {
        CollectibleObject c = st.Collectible;
        if (c is BlockLiquidContainerBase || c is BlockMeal || c is BlockCookedContainerBase || c is ItemVervaRag) return true;
        if (ItemVervaVial.IsArrow(st) || ItemVervaVial.IsMelee(st)) return true;
        return c.GetNutritionProperties(e.World, st, e) != null;
    }

    /// <summary>
    /// Collects only stamp entries without a positive until, which are doses rather than timed
    /// coatings. An entry with until 0 and dose 4 yields (pt, 4).
    /// </summary>
    static List<(string Pt, float Dose)> DosesOf(ItemStack s)
    {
        var list = new List<(string Pt, float Dose)>();
        foreach ((string pt, ITreeAttribute tr) in VervaStamp.Entries(s))
            if (tr.GetDouble("until", 0) <= 0) list.Add((pt, VervaStamp.Dose(tr)));
        return list;
    }

    /// <summary>
    /// Server-only. For each substance only the largest dose fires, so entries of 3 and 5 for the
    /// same pt give one application at strength StrengthOf(5).
    /// </summary>
    static void Fire(EntityAgent? eater, EatState st, string mode)
    {
        if (eater?.World?.Api is not ICoreServerAPI sapi) return;
        var best = new Dictionary<string, float>();
        foreach ((string pt, float dose) in st.Doses)
            best[pt] = Math.Max(best.TryGetValue(pt, out float was) ? was : 0f, dose);
        foreach (KeyValuePair<string, float> kv in best)
            VervaEffects.Apply(sapi, eater!, null, kv.Key, mode, VervaStamp.StrengthOf(kv.Value));
    }

    /// <summary>
    /// mealDepth is raised before any early return, so MealFin always has one increment to undo.
    /// Nested calls leave __state null and fire nothing.
    /// </summary>
    public static void MealPre(object __instance, ItemSlot __1, EntityAgent __2, out EatState? __state)
    {
        __state = null;
        if (++mealDepth > 1) return;
        try
        {
            ItemStack? st = __1?.Itemstack;
            if (st == null || !Server(__2)) return;
            var s = new EatState();
            foreach (KeyValuePair<string, float> d in VervaStamp.FoodDoses(__2!.World, st))
                s.Doses.Add((d.Key, d.Value));
            if (s.Doses.Count > 0) __state = s;
        }
        catch (Exception) { __state = null; }
    }

    /// <summary>
    /// Fires only when the original reported the meal as finished.
    /// </summary>
    public static void MealPost(bool __result, EntityAgent __2, EatState? __state)
    { if (__result && __state != null) Fire(__2, __state, "food"); }

    /// <summary>
    /// Postfix that appends coating and dose lines to the held item tooltip. Meals and cooked
    /// containers are read even without their own stamp, because their contents may carry stamps.
    /// </summary>
    public static void InfoPost(ItemSlot? __0, StringBuilder? __1, IWorldAccessor? __2)
    {
        ItemSlot? slot = __0;
        StringBuilder? dsc = __1;
        IWorldAccessor? world = __2;
        ItemStack? st = slot?.Itemstack;
        if (st == null || dsc == null || st.Collectible is ItemVervaRag) return;
        if (st.Collectible is not BlockMeal && st.Collectible is not BlockCookedContainerBase
            && !VervaStamp.Has(st)) return;

        // The until values are absolute game hours. With until 105.2 and TotalHours 100, the
        // tooltip shows Ceiling(5.2) = 6 hours left.
        double totalHours = world?.Calendar?.TotalHours ?? 0;
        string? me = (world?.Api as ICoreClientAPI)?.World?.Player?.PlayerUID;
        var entries = new List<(string Pt, ITreeAttribute tr)>(VervaStamp.Entries(st));
        // A failure while reading the contents only drops those lines. Entries already gathered
        // from the stack itself are still shown.
        try
        {
            if (st.Collectible is BlockMeal meal)
                foreach (ItemStack? it in meal.GetNonEmptyContents(world, st))
                    entries.AddRange(VervaStamp.Entries(it));
            else if (st.Collectible is BlockCookedContainerBase cooked)
                foreach (ItemStack? it in cooked.GetContents(world, st) ?? Array.Empty<ItemStack>())
                    if (it != null) entries.AddRange(VervaStamp.Entries(it));
        }
        catch (Exception) { }

        if (entries.Count == 0) return;
        string had = dsc.ToString();
        var added = new HashSet<string>();
        // AddOnce adds a line only once per call and only if the text did not already contain it, so
        // a second run of this postfix over the same builder adds nothing.
        void AddOnce(string line) { if (added.Add(line) && !had.Contains(line)) dsc.AppendLine(line); }
        foreach ((string pt, ITreeAttribute tr) in entries)
        {
            string name = AlvoLorSystem.Get(pt)?.Name(null) ?? pt;
            double until = tr.GetDouble("until", 0);
            // A positive until marks a timed coating, shown to everyone as dry once past, or else
            // with hours left and hits, which default to 1. Otherwise the entry is a dose shown
            // only when its "by" matches the local player's UID, with the "left" count when one is
            // stored.
            if (until > 0)
                if (until < totalHours) AddOnce(Lang.Get("alvolor:coated-dry", name));
                else AddOnce(Lang.Get("alvolor:coated", name, Math.Ceiling(until - totalHours), tr.GetInt("hits", 1)));
            else if (me != null && tr.GetString("by") == me)
                 if (tr.HasAttribute("left"))
                    AddOnce(Lang.Get("alvolor:stamped-left", name, (int)Math.Round(VervaStamp.Dose(tr)), tr.GetInt("left", 0)));
                else AddOnce(Lang.Get("alvolor:stamped-food", name, (int)Math.Round(VervaStamp.Dose(tr)))); // только свою
        }
    }

    /// <summary>
    /// Postfix on the placed block's info text. For a container block entity it appends this
    /// player's own stamped doses from every slot, skips timed coatings, and leaves out any line
    /// already present in the result.
    /// </summary>
    public static void BlockInfoPost(IWorldAccessor __0, BlockPos __1, IPlayer __2, ref string? __result)
    {
        IWorldAccessor? world = __0;
        BlockPos? pos = __1;
        IPlayer? player = __2;
        if (player == null || player.PlayerUID == null) return;
        if (world?.BlockAccessor == null || pos == null) return;
        if (world.BlockAccessor.GetBlockEntity(pos) is not BlockEntityContainer be) return;

        foreach (ItemSlot? slot in be.Inventory)
        {
            ItemStack? st = slot?.Itemstack;
            if (st == null || !VervaStamp.Has(st)) continue;
            foreach ((string pt, ITreeAttribute tr) in VervaStamp.Entries(st))
            {
                if (tr.GetDouble("until", 0) > 0) continue;
                if (tr.GetString("by") != player.PlayerUID) continue;
                string name = AlvoLorSystem.Get(pt)?.Name(null) ?? pt;
                string line = Lang.Get("alvolor:stamped-food", name, (int)Math.Round(VervaStamp.Dose(tr)));
                if (__result == null || !__result.Contains(line))
                    __result += "\n" + line;
            }
        }
    }

    /// <summary>
    /// eatDepth is raised before anything else, so the finalizer stays balanced even when the
    /// method throws. For a liquid container the doses come from the content stack and the litres
    /// are recorded; otherwise the stack size is recorded.
    /// </summary>
    public static void EatPre(object? __instance, ItemSlot? __1, EntityAgent? __2, out EatState? __state)
    {
        __state = null;
        if (++eatDepth > 1) return;                       // вложенный вызов: дозы считает внешний
        try
        {
            ItemStack? st = __1?.Itemstack;
            if (st == null || !Server(__2)) return;

            if (__instance is BlockLiquidContainerBase jug)
            {
                ItemStack? content = jug.GetContent(st);
                if (!VervaStamp.Has(content)) return;
                List<(string Pt, float Dose)> doses = DosesOf(content);
                if (doses.Count > 0) __state = new() { Stack = st, Litres = jug.GetCurrentLitres(st), Doses = doses, Liquid = true };
            }
            else
            {
                if (!VervaStamp.Has(st)) return;
                List<(string Pt, float Dose)> d = DosesOf(st);
                if (d.Count > 0)
                    __state = new() { Stack = st, Size = st.StackSize, Doses = d };
            }
        }
        catch (Exception) { __state = null; }
    }

    /// <summary>
    /// A liquid drink counts as consumed when the slot now holds a different stack object or the
    /// litres fell by more than 0.0001, as in 1.0 to 0.9. For solids, the same stack with an
    /// unchanged or larger size means nothing was eaten.
    /// </summary>
    public static void EatPost(object? __instance, ItemSlot? __1, EntityAgent? __2, EatState? __state)
    {
        if (__state == null) return;
        ItemStack? st = __1?.Itemstack;
        if (__state.Liquid)
        {
            bool left = st != __state.Stack ||
                        ((__instance as BlockLiquidContainerBase)?.GetCurrentLitres(st) is float now &&
                         now < __state.Litres - 0.0001f);
            if (left) Fire(__2, __state, "drink");
            return;
        }
        if (st == __state.Stack && st!.StackSize >= __state.Size) return;  // не съели
        Fire(__2, __state, "food");

        // When the same stack object remains, the stamp is told how many items were eaten. For
        // example, a size change from 5 to 4 passes 1.
        if (st == __state.Stack) { VervaStamp.EatenFrom(st!, __state.Size - st!.StackSize); __1!.MarkDirty(); }
    }

    /// <summary>
    /// Harmony finalizer that runs even when the original throws. Returning the exception unchanged
    /// lets it propagate, and the check for a positive count keeps the counter from going negative.
    /// </summary>
    public static Exception? EatFin(Exception? __exception)
    {
        if (eatDepth > 0) eatDepth--;
        return __exception;
    }

    public static Exception? MealFin(Exception? __exception)
    {
        if (mealDepth > 0) mealDepth--;
        return __exception;
    }

    /// <summary>
    /// Passed from prefix to postfix through __state. Stack is compared by reference to detect a
    /// replaced stack, Size applies to solids, Litres applies to liquids, and Liquid selects which
    /// of the two is used.
    /// </summary>
    public class EatState
    {
        public ItemStack? Stack;
        public int Size;
        public float Litres;
        public bool Liquid;
        public List<(string Pt, float Dose)> Doses = new();
    }
}
