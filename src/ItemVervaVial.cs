/*
 * Implements a held vial that adds one dose of its verva to a targeted container, an off-hand
 * stack or the holder. It can also be sealed over a heat source and later reopened, which changes
 * how long the stack stays fresh. The held-interaction callbacks share state through entity
 * attributes: Start picks a mode and records the start time, Step drives the client hold bar and
 * decides when holding ends, and Stop or Cancel clear the mode. On the server, Stop then runs the
 * chosen apply path, and Report removes a dose. Sealing and opening go through the Keep* methods,
 * which store stage, bonus hours and remembered freshness on the stack and shift its
 * transitionstate fresh windows. Crafting hooks advance the stage through recipes that carry a
 * keep attribute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LHCore;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace AlvoLor;

/// <summary>Флакон вервы. Shift+ПКМ по контейнеру — добавить дозу в его жидкость или еду;
/// ПКМ с предметом в левой руке — применить к нему (жидкость, трапеза, тряпица, стрелы, еда);
/// ПКМ без цели — выпить самому. Над источником тепла флакон можно запечатать,
/// продлив свежесть, а затем вскрыть. Пустой флакон не применяется.</summary>
public class ItemVervaVial : Item {
    /// <summary>
    /// Entity attribute read by GetHeldTpUseAnimation: the value "self" selects the eat animation
    /// and any other value selects the pour animation.
    /// </summary>
    private const string AnimAttr = "alvolorAnim";
    /// <summary>
    /// Entity attribute holding the current hold mode: "world", "offhand", "self", "seal" or
    /// "open". KeepMode recognises only the last two, which sends those holds into the Keep*
    /// methods.
    /// </summary>
    private const string ModeAttr = "alvolorUse";
    /// <summary>
    /// Server time in milliseconds of the last completed action. Both stop paths ignore a second
    /// completion within 600 ms of it.
    /// </summary>
    private const string LastAttr = "alvolorUseAt";
    /// <summary>
    /// Time in milliseconds when the hold began. The server refuses completion unless at least 60%
    /// of the required time has passed by its own clock.
    /// </summary>
    private const string StartAttr = "alvolorUseStart";
    /// <summary>
    /// Hold durations in seconds: drinking yourself uses DrinkSeconds, and every other apply mode
    /// uses PourSeconds.
    /// </summary>
    private const float PourSeconds = 0.95f, DrinkSeconds = 1.4f;

    // --- «Не дай пропасть» (lhkeep) ---
    public const string KeepAttr = "lhkeep";
    /// <summary>
    /// Total hours added to the fresh windows over all stages. It accumulates in SetStage, is added
    /// in GetTransitionableProperties and is subtracted again by Unseal.
    /// </summary>
    public const string KeepBonusAttr = "lhkeepBonus";
    /// <summary>
    /// When KeepAttr is absent, this flag alone makes the stack count as stage 2 with a 48-hour
    /// bonus. SetStage and Unseal both remove it.
    /// </summary>
    public const string PouchedAttr = "lhpouched";   // старые запечатанные стеки
    /// <summary>
    /// Count of finished seal attempts on this stack, used as the seed for SealParams so every
    /// attempt gets a different timing window. Unseal clears it.
    /// </summary>
    public const string TryAttr = "lhsealTry";

    /// <summary>Прибавка к свежести при запечатывании, часов.</summary>
    public const float SealHours = 72f;
    /// <summary>Наибольший запас свежести, возвращаемый при вскрытии, часов.</summary>
    public const float OpenGraceHours = 24f;
    /// <summary>
    /// LostAttr marks on the entity that the heat disappeared mid-hold. HeatAttr keeps the last
    /// heat seen by KeepStep so KeepStop can rebuild the same window.
    /// </summary>
    private const string LostAttr = "lhsealLost", HeatAttr = "lhsealHeat";
    /// <summary>Свежесть на момент запечатывания, часов — возврат при вскрытии.</summary>
    public const string LeftAttr = "lhkeepLeft";

    /// <summary>
    /// The "verva" variant of the item code; the value "empty" marks a vial with nothing to apply.
    /// </summary>
    public string Verva => Variant["verva"];
    public bool IsEmpty => Verva == null || Verva == "empty";

    /// <summary>Полный запас доз во флаконе: атрибут doses, иначе значение по умолчанию.</summary>
    public int MaxDoses => Attributes?["doses"].AsInt(AlvoLorSystem.DosesPerVial) ?? AlvoLorSystem.DosesPerVial;
    /// <summary>
    /// A stack without a "doses" attribute counts as full, at MaxDoses. A null stack counts as 0.
    /// </summary>
    public int Doses(ItemStack s) => s?.Attributes?.GetInt("doses", MaxDoses) ?? 0;

    public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity) {
        // Empty vials fall back to the default held animation.
        if (IsEmpty) return base.GetHeldTpUseAnimation(activeHotbarSlot, byEntity);
        return byEntity?.Attributes?.GetString(AnimAttr) == "self" ? "eat" : "lhvial-pour";
    }

    /// <summary>
    /// Stops both the third-person and first-person variants of both use animations, so neither
    /// keeps playing after a cancel or a stop.
    /// </summary>
    private static void StopUseAnims(EntityAgent e) {
        var am = e?.AnimManager;
        if (am == null) return;
        foreach (var a in new[] { "eat", "eat-fp", "lhvial-pour", "lhvial-pour-fp" })
            if (am.IsAnimationActive(a)) am.StopAnimation(a);
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity,
        BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) {
        // Only the first event of a hold chooses the mode; repeated events go straight to the base
        // handler.
        if (!firstEvent) { base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling); return; }
        bool shift = byEntity.Controls.ShiftKey;
        // At most one of the three flags can be true. Target needs shift and a container under the
        // cursor. Bank needs no shift and a non-empty off-hand. Self needs no shift, an empty
        // off-hand and no container under the cursor.
        bool target = shift && Targetable(api.World, blockSel);
        bool bank = !shift && byEntity.LeftHandItemSlot is { Empty: false };
        bool self = !shift && !bank && !IsEmpty && !Targetable(api.World, blockSel);
        var capi = api as ICoreClientAPI;
        // An empty vial shows a notice only when the player tried to pour into a container or onto
        // the off-hand item; trying to drink from it is silent.
        if (IsEmpty) {
            if (target || bank) LHNotice.Show(capi, "alvolor-empty", Lang.Get("alvolor:vial-empty"));
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            return;
        }
        // Запечатка и вскрытие — первыми: запечатанный флакон не применяется.
        if (KeepStart(slot, byEntity, blockSel, ref handling)) return;
        // PreventDefault keeps the hold alive, so Step and Stop are called with these attributes
        // in place.
        if (target || bank || self) {
            byEntity.Attributes.SetString(ModeAttr, target ? "world" : bank ? "offhand" : "self");
            byEntity.Attributes.SetString(AnimAttr, self ? "self" : "pour");
            byEntity.Attributes.SetLong(StartAttr, api.World.ElapsedMilliseconds);
            handling = EnumHandHandling.PreventDefault;
            if (api.Side == EnumAppSide.Client) LHOverlay.Hold = 0.01f;
        } else {
            // Цели нет: без shift по контейнеру — подсказка про shift, иначе — «нечего».
            LHNotice.Show(capi, "alvolor-none", Lang.Get(Targetable(api.World, blockSel) ? "alvolor:err-needctrl" : "alvolor:err-nothing"));
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }
    }

    public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
        BlockSelection blockSel, EntitySelection entitySel) {
        // Seal and open holds are handled entirely by KeepStep.
        if (KeepMode(byEntity) != null) return KeepStep(secondsUsed, slot, byEntity, blockSel);
        float need = byEntity.Attributes.GetString(ModeAttr) == "self" ? DrinkSeconds : PourSeconds;
        // The client bar shows the fraction of the required time, capped at 1. For example, 0.5 s
        // into a 0.95 s pour shows about 0.53.
        if (api.Side == EnumAppSide.Client && !IsEmpty) LHOverlay.Hold = Math.Min(1f, secondsUsed / need);
        // Returning false ends the hold. The extra 0.1 s lets Stop receive secondsUsed at or above
        // the requirement, so a pour ends on its own at 1.05 s.
        return !IsEmpty && secondsUsed < need + 0.1f;
    }

    public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
        BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason) {
        // Clears the hold bar and its zone and drops the mode, so nothing is applied after a
        // cancel.
        if (api.Side == EnumAppSide.Client) { LHOverlay.Hold = 0f; LHOverlay.HoldZone = null; }
        byEntity.Attributes.RemoveAttribute(ModeAttr);
        StopUseAnims(byEntity);
        return true;
    }

    public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
        BlockSelection blockSel, EntitySelection entitySel) {
        // The overlay and animations are reset before branching, so the keep path and the apply
        // path both start from a cleared state.
        if (api.Side == EnumAppSide.Client) { LHOverlay.Hold = 0f; LHOverlay.HoldZone = null; }
        StopUseAnims(byEntity);
        if (KeepMode(byEntity) != null) { KeepStop(secondsUsed, slot, byEntity); return; }
        string mode = byEntity.Attributes.GetString(ModeAttr);
        float need = mode == "self" ? DrinkSeconds : PourSeconds;
        // Releasing before the required time, or with no mode recorded, applies nothing and spends
        // no dose.
        if (IsEmpty || string.IsNullOrEmpty(mode) || secondsUsed < need) return;
        // The mode is removed on both sides before the server-only work below.
        byEntity.Attributes.RemoveAttribute(ModeAttr);
        if (api.Side != EnumAppSide.Server) return;
        long now = api.World.ElapsedMilliseconds;
        // The default of -100000 lets the first use through; after that, completions closer than
        // 600 ms apart are dropped.
        if (now - byEntity.Attributes.GetLong(LastAttr, -100000) < 600) return;
        // The server's own clock must show at least 60% of the required time since Start; for
        // drinking, 1.4 s × 1000 × 0.6 = 840 ms.
        if (now - byEntity.Attributes.GetLong(StartAttr, 0) < need * 1000f * 0.6f) return;
        byEntity.Attributes.SetLong(LastAttr, now);
        // sp is null when the user is not a player; messages then use the current locale and go to
        // no one.
        var sp = (byEntity as EntityPlayer)?.Player as IServerPlayer;
        string lc = sp?.LanguageCode ?? Lang.CurrentLocale;
        var def = AlvoLorSystem.Get(Verva);
        // An unknown verva code reports an error without touching the vial.
        if (def == null) { LHNotice.SendText(sp, "alvolor", L(lc, "err-unknown-verva")); return; }
        string ok = null, err = null;
        bool done;
        if (mode == "self") {
            done = DrinkSelf(def, byEntity, lc, ref ok, ref err);
            if (done) byEntity.World.PlaySoundAt(new AssetLocation("game:sounds/player/drink1"), byEntity, null, true, 12f);
        } else {
            // World mode works on the aimed block. Off-hand mode works on the left-hand slot with
            // fromHand set, which chooses the final error text in TryApplyStack.
            done = mode == "world"
                ? TryApplyWorld(def, byEntity, blockSel, lc, ref ok, ref err)
                : TryApplyStack(def, byEntity.LeftHandItemSlot, byEntity, lc, true, ref ok, ref err);
        }
        // Report alone decides whether a dose is consumed, based on done.
        Report(slot, byEntity, sp, done, ok, err);
    }

    /// <summary>Выпить флакон самому: эффект как от питья, а если его нет — как от еды.</summary>
    private bool DrinkSelf(VervaDef def, EntityAgent byEntity, string lc, ref string ok, ref string err) {
        // The drink effect is preferred, and food is used only when the verva has no drink use.
        string use = def.Has("drink") ? "drink" : def.Has("food") ? "food" : null;
        if (use == null) { err = L(lc, "err-nouse-self"); return false; }
        // Effects are applied only through the server API; on any other side this returns false
        // and no dose is spent.
        if (api is not ICoreServerAPI sapi) return false;
        VervaEffects.Apply(sapi, byEntity, null, def.Code, use, 1f);
        ok = L(lc, "msg-self", def.Name(lc));
        return true;
    }

    /// <summary>Итог применения: при успехе — минус доза (без доз флакон становится пустым),
    /// звук и сообщение игроку; иначе — текст ошибки.</summary>
    public void Report(ItemSlot vialSlot, EntityAgent byEntity, IServerPlayer sp, bool done, string ok, string err) {
        if (done) {
            // A vial with no doses attribute and a MaxDoses of 3 drops to 2, which is then written
            // explicitly. At 1 the vial is replaced by a new empty-variant stack, which drops all
            // of its attributes, keep stage included.
            int left = Doses(vialSlot.Itemstack) - 1;
            if (left <= 0)
                vialSlot.Itemstack = new ItemStack(api.World.GetItem(CodeWithVariant("verva", "empty")), 1);
            else
                vialSlot.Itemstack.Attributes.SetInt("doses", left);
            vialSlot.MarkDirty();
            byEntity.World.PlaySoundAt(new AssetLocation("game:sounds/effect/water-pour"), byEntity, null, true, 8f, 0.5f);
            // The success text goes to chat only for a player; failures go through LHNotice
            // instead.
            if (ok != null && sp != null) sp.SendMessage(GlobalConstants.GeneralChatGroup, ok, EnumChatType.Notification);
        } else if (err != null) LHNotice.SendText(sp, "alvolor", err);
    }

    /// <summary>Цель — блок с контейнером: жидкостный блок или обычный контейнер
    /// (кроме типовых сундуков).</summary>
    public static bool Targetable(IWorldAccessor w, BlockSelection sel) {
        // A liquid container block qualifies whenever it has a container entity. Any other block
        // must have a container entity that is not a generic typed container.
        if (sel?.Position == null || w == null) return false;
        var be = w.BlockAccessor.GetBlockEntity(sel.Position);
        if (be == null) return false;
        if (w.BlockAccessor.GetBlock(sel.Position) is BlockLiquidContainerBase) return be is BlockEntityContainer;
        return be is BlockEntityContainer and not BlockEntityGenericTypedContainer;
    }

    /// <summary>Котёл — особый случай: дозировать в него нельзя.</summary>
    private static bool IsCauldron(IWorldAccessor w, BlockSelection sel) =>
        sel?.Position != null && w?.BlockAccessor.GetBlockEntity(sel.Position) is BECauldron;

    /// <summary>Есть ли в цели, куда дозировать: жидкость в жидкостном блоке или
    /// жидкость/еда в слотах контейнера (котёл — нет). Та же проверка, что в
    /// <see cref="TryApplyWorld"/>, но без изменений.</summary>
    public static bool HasDoseTarget(IWorldAccessor w, BlockSelection sel) {
        if (!Targetable(w, sel)) return false;
        // Cauldrons pass Targetable but never count as a dose target.
        if (IsCauldron(w, sel)) return false;
        var pos = sel.Position;
        // For a liquid block, the target exists exactly when it currently holds content.
        if (w.BlockAccessor.GetBlock(pos) is BlockLiquidContainerBase bl) return bl.GetContent(pos) != null;
        if (w.BlockAccessor.GetBlockEntity(pos) is not BlockEntityContainer cont) return false;
        // Only the aimed slot is examined when ground storage has one; otherwise every slot is.
        foreach (var slot in Aimed(cont, sel)) {
            var content = slot?.Itemstack;
            if (content == null) continue;
            // A liquid vessel in a slot counts only if it has content; an empty vessel is skipped
            // rather than tested as food.
            if (content.Collectible is BlockLiquidContainerBase bl2) { if (bl2.GetContent(content) != null) return true; continue; }
            // Exceptions from an item's edibility check are swallowed, so that item simply does
            // not count.
            try { if (Edible(w, content, null)) return true; } catch (Exception) { }
        }
        return false;
    }

    /// <summary>Слоты для дозирования: у наземного хранилища — слот под прицелом,
    /// если он не пуст; иначе все.</summary>
    private static IEnumerable<ItemSlot> Aimed(BlockEntityContainer cont, BlockSelection sel) {
        if (cont is BlockEntityGroundStorage gs) {
            ItemSlot aimed = null;
            // Any exception from the aimed-slot lookup is treated as no aimed slot.
            try { aimed = gs.GetSlotAt(sel); } catch (Exception) { }
            // An empty or missing aimed slot falls back to the whole inventory.
            if (aimed != null && !aimed.Empty) return new[] { aimed };
        }
        return cont.Inventory;
    }

    /// <summary>
    /// Meal and cooked-container blocks count as edible whatever their nutrition; anything else
    /// needs nutrition properties.
    /// </summary>
    private static bool Edible(IWorldAccessor w, ItemStack st, EntityAgent by) => st?.Collectible != null &&
        (st.Collectible is BlockMeal or BlockCookedContainerBase ||
         st.Collectible.GetNutritionProperties(w, st, by) != null);

    /// <summary>Применение к блоку-цели: жидкость жидкостного блока, иначе первый
    /// подходящий слот контейнера (жидкость или еда).</summary>
    private bool TryApplyWorld(VervaDef def, EntityAgent byEntity, BlockSelection sel, string lc,
        ref string ok, ref string err) {
        var w = byEntity.World;
        // The player UID is recorded with each dose and is null for non-player entities.
        string byUid = (byEntity as EntityPlayer)?.Player?.PlayerUID;
        if (sel == null) { err = L(lc, "err-nothing"); return false; }
        var pos = sel.Position;
        var pl = (byEntity as EntityPlayer)?.Player;
        // A failed claim check returns false with no error text, so Report shows nothing and no
        // dose is spent.
        if (pl != null && !w.Claims.TryAccess(pl, pos, EnumBlockAccessFlags.Use)) return false;
        var be = w.BlockAccessor.GetBlockEntity(pos);
        // Cauldrons are refused with the err-nothing text, matching HasDoseTarget.
        if (be is BECauldron) { err = L(lc, "err-nothing"); return false; }
        // Liquid blocks are dosed directly: a drink use is required, empty content is refused, and
        // the mix limit is checked before stamping.
        if (w.BlockAccessor.GetBlock(pos) is BlockLiquidContainerBase liqBlock
            && be is BlockEntityContainer liqBe) {
            var content = liqBlock.GetContent(pos);
            if (!def.Has("drink")) { err = L(lc, "err-nouse-drink"); return false; }
            if (content == null) { err = L(lc, "err-empty"); return false; }
            if (Limit(w, content, def, lc, ref err)) return false;
            VervaStamp.AddDose(content, def.Code, 1f, byUid);
            // Marks the block entity dirty so the stamped contents are saved and sent to clients.
            liqBe.MarkDirty(true);
            ok = L(lc, "msg-drink", content.GetName()) + DoseNote(w, content, def, lc);
            return true;
        }
        if (be is not BlockEntityContainer cont || !Targetable(w, sel)) { err = L(lc, "err-nothing"); return false; }
        // Slots are tried in order, and the first one that accepts the dose wins. A liquid slot
        // without a drink use records its error and moves on, so a later food slot can still take
        // the dose.
        foreach (var slot in Aimed(cont, sel)) {
            if (slot == null || slot.Empty) continue;
            var content = slot.Itemstack;
            if (content.Collectible is BlockLiquidContainerBase bl) {
                var liqContent = bl.GetContent(content);
                if (liqContent != null) {
                    if (!def.Has("drink")) { err = L(lc, "err-nouse-drink"); continue; }
                    if (Limit(w, liqContent, def, lc, ref err)) return false;
                    VervaStamp.AddDose(liqContent, def.Code, 1f, byUid);
                    // Writes the stamped liquid back into the container stack, since GetContent's
                    // result is stored separately from it.
                    bl.SetContent(content, liqContent);
                    slot.MarkDirty();
                    cont.MarkDirty(true);
                    ok = L(lc, "msg-drink", liqContent.GetName()) + DoseNote(w, liqContent, def, lc);
                    return true;
                }
            }
            // A vessel without content falls through to this check and is dosed only if it counts
            // as edible.
            if (Edible(w, content, byEntity)) {
                // Edible content without a food use stops the scan at once, unlike the liquid
                // case.
                if (!def.Has("food")) { err = L(lc, "err-nouse-food"); return false; }
                if (Limit(w, content, def, lc, ref err)) return false;
                // Трапеза — одна порция; из стопки еды помечается не больше FoodPerDose штук.
                int part = 1;
                if (content.Collectible is BlockMeal or BlockCookedContainerBase) StampMeal(w, content, def.Code, byUid);
                else {
                    // With a stack of 10 and FoodPerDose 4, part is 4 and AddDose is passed 4.
                    // With a stack of 3, part is 3 and AddDose is passed 0. A FoodPerDose of 0 is
                    // treated as 1.
                    part = Math.Min(content.StackSize, Math.Max(1, def.FoodPerDose));
                    VervaStamp.AddDose(content, def.Code, 1f, byUid, content.StackSize > part ? part : 0);
                }
                slot.MarkDirty();
                cont.MarkDirty(true);
                ok = L(lc, "msg-food", part) + DoseNote(w, content, def, lc);
                return true;
            }
        }
        // An error recorded by an earlier slot takes precedence over the generic texts below.
        if (err != null) return false;
        var have = new StringBuilder();
        foreach (var slot in cont.Inventory)
            if (slot != null && !slot.Empty) have.Append(slot.Itemstack.Collectible.Code).Append(' ');
        // err-empty is used when every slot is empty, and err-nofood when something is there but
        // nothing fitted.
        err = L(lc, have.Length == 0 ? "err-empty" : "err-nofood");
        return false;
    }

    /// <summary>Применение к стаку в слоте: жидкость в сосуде, трапеза, тряпица,
    /// стрелы или еда.</summary>
    public bool TryApplyStack(VervaDef def, ItemSlot off, EntityAgent byEntity, string lc, bool fromHand,
        ref string ok, ref string err) {
        var w = byEntity.World;
        string byUid = (byEntity as EntityPlayer)?.Player?.PlayerUID;
        var st = off?.Itemstack;
        if (st == null) { err = L(lc, "err-nothing"); return false; }
        var col = st.Collectible;
        // The checks run in this order: liquid vessel, meal, rag, melee weapon, arrows, then
        // nutritious food. Melee comes before arrows and food so a weapon gets the rag hint.
        if (col is BlockLiquidContainerBase) {
            // Stacked vessels are refused because one GetContent/SetContent pair covers the whole
            // stack.
            if (st.StackSize > 1) { err = L(lc, "err-onestack"); return false; }
            if (!def.Has("drink")) { err = L(lc, "err-nouse-drink"); return false; }
            var content = ((BlockLiquidContainerBase)col).GetContent(st);
            if (content == null) { err = L(lc, "err-empty"); return false; }
            if (Limit(w, content, def, lc, ref err)) return false;
            VervaStamp.AddDose(content, def.Code, 1f, byUid);
            ((BlockLiquidContainerBase)col).SetContent(st, content);
            off.MarkDirty();
            ok = L(lc, "msg-drink", content.GetName()) + DoseNote(w, content, def, lc);
            return true;
        }
        if (col is BlockMeal or BlockCookedContainerBase) {
            if (st.StackSize > 1) { err = L(lc, "err-onestack"); return false; }
            if (!def.Has("food")) { err = L(lc, "err-nouse-food"); return false; }
            var inv = ((BlockContainer)col).GetContents(w, st);
            // Missing contents, or contents that are all null, count as an empty meal.
            if (inv == null || Array.TrueForAll(inv, v => v == null)) { err = L(lc, "err-empty"); return false; }
            if (Limit(w, st, def, lc, ref err)) return false;
            StampMeal(w, st, def.Code, byUid);
            off.MarkDirty();
            ok = L(lc, "msg-food", 1) + DoseNote(w, st, def, lc);
            return true;
        }
        if (col is ItemVervaRag) {
            if (!def.Has("weapon")) { err = L(lc, "err-nouse-weapon"); return false; }
            // The soak lasts until the current total game hours plus CoatHours; only one rag is
            // split off and soaked.
            double soakUntil = w.Calendar.TotalHours + def.CoatHours;
            Split(off, byEntity, 1, s => ItemVervaRag.Soak(s, def.Code, soakUntil, byUid));
            ok = L(lc, "msg-rag", def.Name(lc), Math.Round(def.CoatHours));
            return true;
        }
        if (IsMelee(st)) {
            // Melee weapons are never dosed here. If the verva has a weapon use, the message
            // points to the rag instead.
            err = L(lc, def.Has("weapon") ? "err-userag" : "err-nouse-weapon");
            return false;
        }
        if (IsArrow(st)) {
            if (!def.Has("weapon")) { err = L(lc, "err-nouse-weapon"); return false; }
            double until = w.Calendar.TotalHours + def.CoatHours;
            // Coats up to ArrowsPerDose arrows; the message reports how many were actually coated.
            int part = Split(off, byEntity, def.ArrowsPerDose, s => VervaStamp.Coat(s, def.Code, until, 1));
            ok = L(lc, "msg-arrows", part);
            return true;
        }
        if (col.GetNutritionProperties(w, st, byEntity) != null) {
            if (!def.Has("food")) { err = L(lc, "err-nouse-food"); return false; }
            if (Limit(w, st, def, lc, ref err)) return false;
            ItemStack last = null;
            // last holds the stamped stack so DoseNote can read its dose totals afterwards.
            int part = Split(off, byEntity, def.FoodPerDose, s => { VervaStamp.AddDose(s, def.Code, 1f, byUid); last = s; });
            ok = L(lc, "msg-food", part) + DoseNote(w, last, def, lc);
            return true;
        }
        // The off-hand path ends with err-nothing; other callers get err-nofood.
        err = L(lc, fromHand ? "err-nothing" : "err-nofood");
        return false;
    }

    /// <summary>Знак вервы в содержимом трапезы.</summary>
    private void StampMeal(IWorldAccessor w, ItemStack meal, string code, string byUid) =>
        VervaStamp.StampMeal(w, meal, code, 1f, byUid);

    /// <summary>Проверка предела добавок: true — добавить нельзя, текст ошибки в err.</summary>
    private static bool Limit(IWorldAccessor w, ItemStack s, VervaDef def, string lc, ref string err) {
        // CanAdd returns null when the dose may be added, or otherwise an error key that is
        // localised here.
        string bad = VervaStamp.CanAdd(w, s, def.Code);
        if (bad == null) return false;
        err = bad == "err-full" ? L(lc, bad, def.Name(lc), VervaStamp.DoseCap) : L(lc, bad, VervaStamp.MaxKinds);
        return true;
    }

    /// <summary>Пометка, сколько доз этой добавки уже в стаке, и её концентрация.</summary>
    private static string DoseNote(IWorldAccessor w, ItemStack s, VervaDef def, string lc) {
        // Returns an empty string when the stack records no dose of this verva. Otherwise it shows
        // the rounded dose count and the strength, formatted invariantly with up to two decimals.
        if (s == null || !VervaStamp.FoodDoses(w, s).TryGetValue(def.Code, out float d))
            return "";
        return " " + L(lc, "msg-dosed", def.Name(lc), (int)Math.Round(d),
            VervaStamp.StrengthOf(d).ToString("0.##", CultureInfo.InvariantCulture));
    }

    /// <summary>Забрать n из слота: если там больше — отделить n, пометить их и отдать
    /// игроку (или бросить у ног). Возвращает реально помеченное число.</summary>
    private static int Split(ItemSlot slot, EntityAgent byEntity, int n, Action<ItemStack> stamp) {
        // n is at least 1, so a stamp always marks something.
        n = Math.Max(1, n);
        // For example, with 3 arrows and ArrowsPerDose 5, all 3 are stamped in place and 3 is
        // returned.
        if (slot.Itemstack.StackSize <= n) {
            int all = slot.Itemstack.StackSize;
            stamp(slot.Itemstack);
            slot.MarkDirty();
            return all;
        }
        // With 10 arrows and n of 5, 5 are taken out, stamped and handed over, and the other 5
        // stay unstamped in the slot.
        var part = slot.TakeOut(n);
        stamp(part);
        slot.MarkDirty();
        // If the entity cannot take the stamped part, it is dropped at the entity's position.
        if (!byEntity.TryGiveItemStack(part)) byEntity.World.SpawnItemEntity(part, byEntity.Pos.XYZ);
        return n;
    }

    /// <summary>Стрела: класс LHInsignia.Arrow или код arrow-*.</summary>
    public static bool IsArrow(ItemStack s) =>
        s.Collectible.Class == "LHInsignia.Arrow" ||
        (s.Collectible.Code?.Path?.StartsWith("arrow-") ?? false);

    /// <summary>Нож, топор, меч, копьё или предмет с атрибутом lhweapon: поить вервой
    /// напрямую нельзя — нужна тряпица.</summary>
    public static bool IsMelee(ItemStack s) {
        var col = s.Collectible;
        // The lhweapon attribute is checked first, so any item can opt into the melee rule
        // whatever its tool type.
        if (col.Attributes?["lhweapon"].Exists == true) return true;
        return col.Tool is EnumTool.Knife or EnumTool.Axe or EnumTool.Sword or EnumTool.Spear;
    }

    /// <summary>
    /// Prefixes the alvolor domain and localises for the given language code, not the client
    /// locale.
    /// </summary>
    private static string L(string lc, string key, params object[] args) => Lang.GetL(lc, "alvolor:" + key, args);

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world,
        bool withDebugInfo) {
        // The next-step hint goes first, above the base item info.
        string hint = NextHint(inSlot?.Itemstack);
        if (hint != null) dsc.AppendLine($"<font color=\"#c8b98a\">{hint}</font>");
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        if (IsEmpty) return;
        var def = AlvoLorSystem.Get(Verva);
        // Doses are shown as remaining over MaxDoses, and the keep-stage lines follow.
        dsc.AppendLine(Lang.Get("alvolor:vial-doses", Doses(inSlot.Itemstack), MaxDoses));
        KeepInfo(inSlot.Itemstack, dsc);
        if (def == null) return;
        dsc.AppendLine(Lang.Get($"alvolor:polarity-{def.Polarity}"));
        var uses = new List<string>();
        foreach (string u in new[] { "weapon", "drink", "food" })
            if (def.Has(u)) uses.Add(Lang.Get($"alvolor:use-{u}"));
        if (uses.Count > 0) dsc.AppendLine(Lang.Get("alvolor:vial-uses", string.Join(", ", uses)));
        // The mix rule line appears only for vervas that can go into food or drink.
        if (def.Has("food") || def.Has("drink"))
            dsc.AppendLine(Lang.Get("alvolor:vial-mixrule", VervaStamp.MaxKinds));
    }

    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) {
        if (IsEmpty) return base.GetHeldInteractionHelp(inSlot);
        // A sealed vial offers only the open action, matching KeepStart, which turns every use of
        // a sealed vial into opening.
        if (KeepStage(inSlot?.Itemstack) > 0)
            return new[] {
                new WorldInteraction { ActionLangCode = "alvolor:heldhelp-vial-open", MouseButton = EnumMouseButton.Right },
            }.Append(base.GetHeldInteractionHelp(inSlot));
        return new[] {
            new WorldInteraction {
                // Each hint's ShouldApply mirrors a branch of OnHeldInteractStart and KeepStart.
                // Pour needs a non-cauldron container. Seal needs heat and nothing to dose there.
                // The no-fire hint shows when there is no heat and no container.
                ActionLangCode = "alvolor:heldhelp-vial-pour",
                MouseButton = EnumMouseButton.Right, HotKeyCode = "shift",
                ShouldApply = (wi, bs, es) => Targetable(api?.World, bs) && !IsCauldron(api?.World, bs)
            },
            new WorldInteraction { ActionLangCode = "alvolor:heldhelp-vial-offhand", MouseButton = EnumMouseButton.Right },
            new WorldInteraction {
                ActionLangCode = "alvolor:heldhelp-vial-seal", MouseButton = EnumMouseButton.Right,
                HotKeyCode = "shift", ShouldApply = (wi, bs, es) => HeatAt(api?.World, bs) > 0 && !HasDoseTarget(api?.World, bs)
            },
            new WorldInteraction {
                ActionLangCode = "alvolor:heldhelp-vial-seal-nofire", MouseButton = EnumMouseButton.Right,
                HotKeyCode = "shift", ShouldApply = (wi, bs, es) => HeatAt(api?.World, bs) <= 0 && !Targetable(api?.World, bs)
            },
        }.Append(base.GetHeldInteractionHelp(inSlot));
    }

    // ---------- «Не дай пропасть» (lhkeep) ----------

    /// <summary>Стадия «не дай пропасть» (0/1..4). Стеки, запечатанные в прежних сборках
    /// (флаг pouched), считаются стадией 2 с бонусом 48 ч.</summary>
    public static int KeepStage(ItemStack s) {
        var attrs = s?.Attributes;
        if (attrs == null) return 0;
        // A KeepAttr value always wins; without it, the pouched flag gives stage 2 and otherwise
        // stage 0.
        if (!attrs.HasAttribute(KeepAttr)) return attrs.GetBool(PouchedAttr) ? 2 : 0;
        return attrs.GetInt(KeepAttr);
    }

    private static float KeepBonus(ItemStack s) {
        var attrs = s?.Attributes;
        if (attrs == null) return 0f;
        // Mirrors KeepStage: the pouched flag alone means a 48-hour bonus.
        if (!attrs.HasAttribute(KeepBonusAttr)) return attrs.GetBool(PouchedAttr) ? 48f : 0f;
        return attrs.GetFloat(KeepBonusAttr);
    }

    /// <summary>Наименьший остаток свежести (ч) по окнам transitionstate стака, не меньше 0.
    /// Стак без окон свежести — -1.</summary>
    public static float FreshLeft(ItemStack s) {
        // With freshHours [100, 80] and transitionedHours [30, 70], the result is min(70, 10) =
        // 10. Missing transitioned entries count as 0.
        var ts = s?.Attributes?["transitionstate"] as ITreeAttribute;
        if (ts?["freshHours"] is not FloatArrayAttribute fresh || fresh.value == null || fresh.value.Length == 0) return -1f;
        var done = (ts["transitionedHours"] as FloatArrayAttribute)?.value;
        float left = float.MaxValue;
        for (int i = 0; i < fresh.value.Length; i++)
            left = Math.Min(left, fresh.value[i] - (done != null && i < done.Length ? done[i] : 0f));
        return Math.Max(0, left);
    }

    /// <summary>Запечатка: стадия 1 и +<see cref="SealHours"/> к свежести. Запоминает
    /// остаток свежести — по нему считается возврат при вскрытии.</summary>
    public static void Seal(ItemStack s) {
        float left = FreshLeft(s);
        // The remaining freshness is stored before the bonus shift. A stack with no fresh windows
        // stores nothing, so Unseal later returns the full grace period.
        if (left >= 0) s.Attributes.SetFloat(LeftAttr, left);
        else s.Attributes.RemoveAttribute(LeftAttr);
        // Stage 1 adds SealHours to both the bonus and every fresh window.
        SetStage(s, 1, SealHours);
    }

    /// <summary>Вскрытие: бонус снимается, но свежести остаётся не меньше возврата —
    /// остатка на момент запечатывания, не больше <see cref="OpenGraceHours"/>
    /// (без запомненного остатка — полный). Возвращает этот возврат.</summary>
    public static float Unseal(ItemStack s) {
        var attrs = s.Attributes;
        // A remembered 10 h returns 10; a remembered 50 h is capped at OpenGraceHours, 24; no
        // remembered value returns 24.
        float ret = OpenGraceHours;
        if (attrs.HasAttribute(LeftAttr))
            ret = Math.Min(ret, Math.Max(0, attrs.GetFloat(LeftAttr)));
        // Removes the whole bonus from every window, but floors each window at transitioned hours
        // plus the return. With 72 h of bonus and 10 h remembered, a window never ends up less
        // than 10 h ahead.
        ShiftFresh(attrs, -KeepBonus(s), ret);
        // Every keep attribute is cleared, so the stack returns to stage 0 with no bonus.
        foreach (string k in new[] { KeepAttr, KeepBonusAttr, PouchedAttr, TryAttr, LeftAttr })
            attrs.RemoveAttribute(k);
        return ret;
    }

    /// <summary>Новая стадия: бонус растёт на addHours, каждое окно свежести сдвигается на столько же.</summary>
    private static void SetStage(ItemStack s, int stage, float addHours) {
        // Bonuses accumulate: 72 h from sealing plus a recipe's 48 h stores 120 h.
        float total = KeepBonus(s) + addHours;
        s.Attributes.RemoveAttribute(PouchedAttr);
        s.Attributes.SetInt(KeepAttr, stage);
        s.Attributes.SetFloat(KeepBonusAttr, total);
        // A minLeft of -1 disables the floor, so the windows move by exactly addHours.
        ShiftFresh(s.Attributes, addHours, -1f);
    }

    /// <summary>Режим запечатки у игрока: "seal", "open" или null.</summary>
    private static string KeepMode(EntityAgent e) {
        string mode = e?.Attributes?.GetString(ModeAttr);
        // Apply modes return null here, which keeps them out of the Keep* paths.
        return mode == "seal" || mode == "open" ? mode : null;
    }

    /// <summary>Окна свежести в transitionstate сдвинуть на delta часов; minLeft >= 0 —
    /// не опускать окно ниже уже прошедшего плюс этот остаток.</summary>
    private static void ShiftFresh(ITreeAttribute attrs, float delta, float minLeft) {
        var ts = attrs?["transitionstate"] as ITreeAttribute;
        // Does nothing when the stack has no transitionstate or no fresh windows.
        if (ts?["freshHours"] is not FloatArrayAttribute fresh || fresh.value == null) return;
        // The array is cloned and the attribute replaced, rather than edited in place.
        var f = (float[])fresh.value.Clone();
        var done = (ts["transitionedHours"] as FloatArrayAttribute)?.value;
        for (int i = 0; i < f.Length; i++) {
            float nf = f[i] + delta;
            // Example of the floor: a window of 100 shifted by -72 becomes 28, but with 30 h
            // transitioned and a minLeft of 10 it is raised to 40.
            if (minLeft >= 0 && done != null && i < done.Length) nf = Math.Max(nf, done[i] + minLeft);
            // A window never goes below 0.
            f[i] = Math.Max(0, nf);
        }
        ts["freshHours"] = new FloatArrayAttribute(f);
    }

    /// <summary>Тепло источника в блоке цели — блок или его BlockEntity как IHeatSource; 0 — не греет.</summary>
    private static float HeatAt(IWorldAccessor w, BlockSelection sel) {
        if (sel?.Position == null || w == null) return 0f;
        try {
            var pos = sel.Position;
            // The block's own heat is used when it is positive; otherwise the block entity is
            // asked. Any exception counts as no heat.
            if (w.BlockAccessor.GetBlock(pos) is IHeatSource bh) {
                float bheat = bh.GetHeatStrength(w, pos, pos);
                if (bheat > 0) return bheat;
            }
            return Math.Max(0, (w.BlockAccessor.GetBlockEntity(pos) as IHeatSource)
                ?.GetHeatStrength(w, pos, pos) ?? 0);
        } catch { return 0f; }
    }

    /// <summary>Детерминированная дробь [0,1) по номеру.</summary>
    private static float Frac(int n) {
        // Uses unchecked integer multiplies and unsigned right shifts, then an unsigned remainder
        // of 10000. The result is a multiple of 0.0001 between 0 and 0.9999, and the same n always
        // gives the same value.
        int h = (n * unchecked((int)0x9E3779B1)) ^ (n * unchecked((int)0x9E3779B1) >>> 15);
        h *= unchecked((int)0x85EBCA77);
        return (float)((uint)(h ^ (h >>> 13)) % 10000u) / 10000f;
    }

    /// <summary>Параметры запечатки для текущей попытки: полное время и окно [lo, hi]
    /// в его долях; чем сильнее жар, тем быстрее. Зависят от счётчика попыток.</summary>
    private static void SealParams(ItemStack s, float heat, out float full, out float lo, out float hi) {
        // Both sides read the same attempt count from the stack, so client and server compute the
        // same window.
        int n = s?.Attributes?.GetInt(TryAttr) ?? 0;
        // Heat 10 gives rate 1. Heat 3 is clamped to 0.6 and heat 20 is clamped to 1.5.
        float rate = GameMath.Clamp(heat / 10f, 0.6f, 1.5f);
        // At rate 1 the full time ranges from 4.125 s to 6.875 s; a Frac of 0.5 gives 5.5 s.
        // Hotter sources shorten it.
        full = 5.5f / rate * (0.75f + 0.5f * Frac(n * 7 + 1));
        // lo falls in [0.55, 0.72) of the full time, and the window is 0.12 to 0.16 wide. With
        // full 5.5, lo 0.6 and hi 0.74, a good release falls between 3.3 s and about 4.07 s.
        lo = 0.55f + 0.17f * Frac(n * 7 + 3);
        hi = lo + 0.12f + 0.04f * Frac(n * 7 + 5);
    }

    /// <summary>
    /// Returns true when the hold becomes a seal or open hold, so the caller skips the apply modes.
    /// </summary>
    private bool KeepStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, ref EnumHandHandling handling) {
        int stage = KeepStage(slot.Itemstack);
        // Either shift or the sneak control counts as the heat gesture.
        bool heatGesture = byEntity.Controls.ShiftKey || byEntity.Controls.Sneak;
        float heat = HeatAt(api.World, blockSel);
        var capi = api as ICoreClientAPI;
        if (stage > 0) {
            // A sealed vial cannot be sealed again; over heat with the gesture, it only shows a
            // notice.
            if (heatGesture && heat > 0) {
                LHNotice.Show(capi, "alvolor-keep", Lang.Get("alvolor:keep-err-sealed"));
                handling = EnumHandHandling.PreventDefault;
                return true;
            }
            // Otherwise a sealed vial enters open mode wherever it is used, with or without shift.
            byEntity.Attributes.SetString(ModeAttr, "open");
            byEntity.Attributes.SetString(AnimAttr, "pour");
            byEntity.Attributes.SetLong(StartAttr, api.World.ElapsedMilliseconds);
            handling = EnumHandHandling.PreventDefault;
            if (capi != null) {
                LHOverlay.Hold = 0.01f;
                LHOverlay.HoldZone = null;
                LHOverlay.HoldCaption = Lang.Get("alvolor:keep-cap-open");
                LHOverlay.HoldCaptionColor = null;
            }
            return true;
        }
        // Sealing needs the gesture, a positive heat and nothing dosable at that block. Otherwise
        // false lets the caller continue with the apply logic.
        if (!heatGesture || heat <= 0 || HasDoseTarget(api.World, blockSel)) return false;
        byEntity.Attributes.SetString(ModeAttr, "seal");
        byEntity.Attributes.SetString(AnimAttr, "pour");
        // Clears a lost flag left over from an earlier attempt.
        byEntity.Attributes.RemoveAttribute(LostAttr);
        handling = EnumHandHandling.PreventDefault;
        if (capi != null) {
            // The client shows the window immediately, using the same attempt count the server
            // will use on release.
            SealParams(slot.Itemstack, heat, out _, out float zlo, out float zhi);
            LHOverlay.Hold = 0.01f;
            LHOverlay.HoldZone = new[] { zlo, zhi };
            SealCaption(0f, zlo, zhi);
        }
        return true;
    }

    /// <summary>Подпись над полоской запечатки по фазе: рано/пора/поздно.</summary>
    private static void SealCaption(float t, float lo, float hi) {
        // Captions are chosen by fraction: before lo is early, from lo to hi inclusive is the good
        // phase, and past hi is late.
        if (t < lo) {
            LHOverlay.HoldCaption = Lang.Get("alvolor:keep-cap-early");
            LHOverlay.HoldCaptionColor = null;
        } else if (t <= hi) {
            LHOverlay.HoldCaption = Lang.Get("alvolor:keep-cap-now");
            LHOverlay.HoldCaptionColor = LHCore.Ui.Pal.Good;
        } else {
            LHOverlay.HoldCaption = Lang.Get("alvolor:keep-cap-late");
            LHOverlay.HoldCaptionColor = LHCore.Ui.Pal.Danger;
        }
    }

    /// <summary>Время удержания для вскрытия: растёт со стадией.</summary>
    private static float OpenSeconds(int stage) => 1.2f + 0.8f * stage;

    private bool KeepStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel) {
        if (KeepMode(byEntity) == "open") {
            // Open hold time is 1.2 + 0.8 × stage seconds: 2.0 s at stage 1 and 4.4 s at stage 4.
            float want = OpenSeconds(KeepStage(slot.Itemstack));
            if (api.Side == EnumAppSide.Client) {
                LHOverlay.Hold = Math.Max(0.01f, Math.Min(1f, secondsUsed / want));
                LHOverlay.HoldCaption = Lang.Get("alvolor:keep-cap-open");
            }
            // As in the apply path, the extra 0.1 s lets the hold end just past the requirement.
            return secondsUsed < want + 0.1f;
        }
        float heat = HeatAt(api.World, blockSel);
        // If the heat is gone, the lost flag is set and the hold ends; KeepStop then reports that
        // the vial was taken away.
        if (heat <= 0) { byEntity.Attributes.SetBool(LostAttr, true); return false; }
        // The heat is remembered so KeepStop rebuilds the window with the strength seen during the
        // hold.
        byEntity.Attributes.SetFloat(HeatAttr, heat);
        SealParams(slot.Itemstack, heat, out float full, out float lo, out float hi);
        float t = secondsUsed / full;
        if (api.Side == EnumAppSide.Client) {
            LHOverlay.Hold = Math.Max(0.01f, Math.Min(1f, t));
            LHOverlay.HoldZone = new[] { lo, hi };
            SealCaption(t, lo, hi);
            // About one tick in four spawns a particle half a block ahead of the eyes. Its green
            // channel rises from 140 towards 240 as t approaches 1.
            if (api.World.Rand.NextDouble() < 0.25) {
                var p = byEntity.Pos.XYZ
                    .Add(byEntity.LocalEyePos)
                    .Add(byEntity.Pos.GetViewVector().ToVec3d().Mul(0.5))
                    .Add(0, -0.25, 0);
                api.World.SpawnParticles(1f,
                    ColorUtil.ToRgba(180, 255, (int)(140f + 100f * Math.Min(1f, t)), 60),
                    p, p, new Vec3f(-0.05f, 0.05f, -0.05f), new Vec3f(0.05f, 0.25f, 0.05f),
                    0.6f, -0.05f, 0.3f, EnumParticleModel.Quad);
            }
        }
        // The hold ends on its own at t = 1, and KeepStop then treats t ≥ 1 as overheated.
        return t < 1f;
    }

    private void KeepStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity) {
        // The mode is read before removal so it can still pick the branch below.
        string mode = KeepMode(byEntity);
        byEntity.Attributes.RemoveAttribute(ModeAttr);
        if (api.Side != EnumAppSide.Server || slot?.Itemstack == null) return;
        long now = api.World.ElapsedMilliseconds;
        // The 600 ms debounce is shared with the apply path through the same attribute.
        if (now - byEntity.Attributes.GetLong(LastAttr, -100000) < 600) return;
        byEntity.Attributes.SetLong(LastAttr, now);
        var sp = (byEntity as EntityPlayer)?.Player as IServerPlayer;
        string lc = sp?.LanguageCode ?? Lang.CurrentLocale;
        var s = slot.Itemstack;
        if (mode == "open") {
            int stage = KeepStage(s);
            // Opening needs the full open time in secondsUsed and at least 60% of it by the
            // server's clock since Start.
            if (stage <= 0 || secondsUsed < OpenSeconds(stage)) return;
            if (now - byEntity.Attributes.GetLong(StartAttr, 0) < OpenSeconds(stage) * 1000f * 0.6f) return;
            float ret = Unseal(s);
            slot.MarkDirty();
            // Stage 4 or above also gives 4 lead bits, dropped at the player's feet if their
            // inventory is full.
            if (stage >= 4) {
                var lead = api.World.GetItem(new AssetLocation("game:metalbit-lead"));
                if (lead != null && !byEntity.TryGiveItemStack(new ItemStack(lead, 4)))
                    api.World.SpawnItemEntity(new ItemStack(lead, 4), byEntity.Pos.XYZ);
            }
            byEntity.World.PlaySoundAt(new AssetLocation(stage >= 3 ? "game:sounds/block/gravel" : "game:sounds/effect/clothrip"),
                byEntity, null, true, 8f, 0.7f);
            // The message key is clamped to stage 4, and the returned hours are rounded up.
            LHNotice.SendText(sp, "alvolor", L(lc, "keep-opened-" + System.Math.Min(stage, 4), (int)System.Math.Ceiling(ret)));
            return;
        }
        bool lost = byEntity.Attributes.GetBool(LostAttr);
        byEntity.Attributes.RemoveAttribute(LostAttr);
        // A missing heat value defaults to 10, which gives rate 1 in SealParams.
        float heat = byEntity.Attributes.GetFloat(HeatAttr, 10f);
        // The window is computed before the attempt count is raised, so it matches the one shown
        // during the hold.
        SealParams(s, heat, out float full, out float lo, out float hi);
        float t = secondsUsed / full;
        // Every finished seal attempt counts, whatever its outcome, so each retry gets a new
        // window.
        s.Attributes.SetInt(TryAttr, s.Attributes.GetInt(TryAttr) + 1);
        if (t >= 1f) {
            // Перегрел — флакон лопнул.
            slot.Itemstack = null;
            slot.MarkDirty();
            byEntity.World.PlaySoundAt(new AssetLocation("game:sounds/block/glass"), byEntity, null, true, 12f);
            LHNotice.SendText(sp, "alvolor", L(lc, "keep-seal-crack"));
        } else if (lost || t < lo) {
            slot.MarkDirty();
            LHNotice.SendText(sp, "alvolor", L(lc, lost ? "keep-seal-away" : "keep-seal-cold"));
        } else if (t > hi) {
            // Передержал — запечатка не удалась.
            slot.MarkDirty();
            byEntity.World.PlaySoundAt(new AssetLocation("game:sounds/sizzle"), byEntity, null, true, 8f, 0.6f);
            LHNotice.SendText(sp, "alvolor", L(lc, "keep-seal-hot"));
        } else {
            // Сначала обновить порчу: если флакон пропал целиком, запечатывать нечего.
            try { s.Collectible.UpdateAndGetTransitionStates(api.World, slot); } catch { }
            if (slot.Itemstack == null) return;
            // Seal reads the freshness left after that update, which is the value Unseal later
            // returns.
            Seal(slot.Itemstack);
            slot.MarkDirty();
            byEntity.World.PlaySoundAt(new AssetLocation("game:sounds/sizzle"), byEntity, null, true, 8f);
            // The argument is SealHours / 24 = 72 / 24 = 3.
            LHNotice.SendText(sp, "alvolor", L(lc, "keep-seal-ok", (int)System.Math.Round(SealHours / 24f)));
        }
    }

    private static JsonObject KeepRecipe(IRecipeBase r) {
        // Only recipes that are RecipeBase and carry a keep attribute count as stage recipes.
        var o = (r as RecipeBase)?.Attributes?[KeepAttr];
        return o?.Exists == true ? o : null;
    }

    public override bool MatchesForCrafting(ItemStack inputStack, IRecipeBase recipe, IRecipeIngredient ingredient) {
        var keep = KeepRecipe(recipe);
        // A stage recipe accepts only a non-empty vial one stage below its target. A stage 3
        // recipe needs stage 2, which a pouched stack also satisfies.
        if (keep != null && (IsEmpty || KeepStage(inputStack) != keep["stage"].AsInt(1) - 1)) return false;
        return base.MatchesForCrafting(inputStack, recipe, ingredient);
    }

    public override void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe) {
        base.OnCreatedByCrafting(allInputslots, outputSlot, byRecipe);
        var keep = KeepRecipe(byRecipe);
        if (outputSlot?.Itemstack == null || allInputslots == null || keep == null) return;
        try {
            ItemStack inp = null;
            foreach (var slot in allInputslots)
                if (slot?.Itemstack?.Collectible is ItemVervaVial) { inp = slot.Itemstack; break; }
            int newStage = keep["stage"].AsInt(1);
            // The stage is checked again here, and a vial at the wrong stage leaves the output
            // unchanged.
            if (inp == null || KeepStage(inp) != newStage - 1) return;
            // Атрибуты входного флакона с новой стадией и бонусом переходят на результат.
            var backing = inp.Clone();
            backing.StackSize = 1;
            SetStage(backing, newStage, keep["hours"].AsFloat(0));
            outputSlot.Itemstack.Attributes = backing.Attributes;
        } catch (Exception ex) {
            // On failure the output keeps its base attributes and a warning is logged.
            api?.Logger?.Warning("[alvolor] консервация флакона: {0}", ex.Message);
        }
    }

    public override TransitionableProperties[] GetTransitionableProperties(IWorldAccessor world,
        ItemStack itemstack, Entity forEntity) {
        var props = base.GetTransitionableProperties(world, itemstack, forEntity);
        float bonus = KeepBonus(itemstack);
        // Stacks without a bonus get the base properties unchanged.
        if (props == null || bonus <= 0) return props;
        // Запечатанному флакону — +бонус к каждому окну свежести.
        var result = new TransitionableProperties[props.Length];
        for (int i = 0; i < props.Length; i++) {
            var p = props[i];
            // Entries without FreshHours are copied as they are. Otherwise the average is raised
            // by the bonus, with variance and distribution kept: an average of 240 with 72 h of
            // bonus becomes 312.
            result[i] = p?.FreshHours == null ? p : new TransitionableProperties {
                Type = p.Type,
                FreshHours = new NatFloat(p.FreshHours.avg + bonus, p.FreshHours.var, p.FreshHours.dist),
                TransitionHours = p.TransitionHours, TransitionedStack = p.TransitionedStack,
                TransitionRatio = p.TransitionRatio,
            };
        }
        return result;
    }

    private string NextHint(ItemStack s) {
        if (IsEmpty) return Lang.Get("alvolor:next-vial-fill");
        int stage = KeepStage(s);
        // Empty vials get the fill hint and unsealed ones the open hint; stage 4 gets no hint
        // here, because KeepInfo prints it.
        if (stage <= 0) return Lang.Get("alvolor:keep-info-open");
        return stage >= 4 ? null : Lang.Get("alvolor:keep-info-next-" + stage);
    }

    private void KeepInfo(ItemStack s, StringBuilder dsc) {
        int stage = KeepStage(s);
        if (stage <= 0) return;
        // Prints one line for every stage reached, up to 4.
        for (int i = 1; i <= System.Math.Min(stage, 4); i++)
            dsc.AppendLine(Lang.Get("alvolor:keep-info-" + i));
        // The bonus is shown in days of 24 h, so 120 h shows as 5.
        dsc.AppendLine(Lang.Get("alvolor:keep-info-bonus", (int)System.Math.Round(KeepBonus(s) / 24f)));
        if (stage >= 4) dsc.AppendLine(Lang.Get("alvolor:keep-info-next-4"));
    }
}
