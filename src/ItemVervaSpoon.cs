/*
 * Tests food or drink for silver-reactive substances and records the outcome by swapping the
 * spoon's state variant. Probe gathers the stacks to taste from the targeted block or the left
 * hand. SilverDoses reduces those stacks to the largest silver-reactive dose. OnHeldInteractStart
 * stamps the start time under StartKey, Step drives the client overlay until ProbeSeconds have
 * passed, and Stop rolls the result on the server, wears the spoon and changes its state. Cancel
 * and Stop both clear the stamp, so a Stop without a fresh Start does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace AlvoLor
{
    /// <summary>
    /// Ложка-пробник. Держишь её у пищи два счёта: серебро темнеет,
    /// если в пробе есть вещество, на которое оно отзывается. Состояние
    /// носит ложка в коде предмета, не в атрибуте.
    /// </summary>
    public class ItemVervaSpoon : Item
    {
        /// <summary>
        /// Hold time in seconds. Step ends the use once it is reached, and Stop accepts a release
        /// from 1.95 s on.
        /// </summary>
        public const float ProbeSeconds = 2f;
        /// <summary>
        /// Entity attribute that holds the world time in ms when a probe began; zero means no probe
        /// is running.
        /// </summary>
        const string StartKey = "lhspoonAt";

        /// <summary>
        /// A missing variant counts as clean, and only a clean spoon can probe.
        /// </summary>
        string State => Variant?["state"] ?? "clean";

        /// <summary>
        /// Если на выбранном блоке есть что пробовать и ложка чиста —
        /// анимация пробы.
        /// </summary>
        public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity)
        {
            // Probe gets no entity here, so its left-hand fallback adds nothing and only the
            // targeted block can trigger the probe animation.
            var sel = (byEntity as EntityPlayer)?.Player?.CurrentBlockSelection;
            return State == "clean" && sel != null && Probe(api.World, null, sel).Count > 0
                ? "lhprobe" : base.GetHeldTpUseAnimation(activeHotbarSlot, byEntity);
        }

        /// <summary>
        /// Uses the given language code for server messages sent to a player, and the local
        /// language when the code is null.
        /// </summary>
        static string L(string lc, string key, params object[] args) => lc != null
            ? Lang.GetL(lc, "alvolor:" + key, args) : Lang.Get("alvolor:" + key, args);

        /// <summary>
        /// Всё пробуемое под одним взором: жидкость в ёмкости на блоке,
        /// содержимое хранилища или контейнера, а если там ничего нет —
        /// то, что в левой руке.
        /// </summary>
        static List<ItemStack> Probe(IWorldAccessor w, EntityAgent by, BlockSelection sel)
        {
            var list = new List<ItemStack>();
            // A liquid container contributes its liquid, not itself. Any other stack counts only
            // if it is a meal, a cooked container, has nutrition, or passes VervaStamp.Has.
            void add(ItemStack st)
            {
                if (st == null) return;
                if (st.Collectible is BlockLiquidContainerBase bl) { var c = bl.GetContent(st); if (c != null) list.Add(c); return; }
                if (st.Collectible is BlockMeal || st.Collectible is BlockCookedContainerBase
                    || st.Collectible.GetNutritionProperties(w, st, by) != null || VervaStamp.Has(st)) list.Add(st);
            }
            // Block sources are read only when ItemVervaVial.Targetable accepts the selection.
            if (sel?.Position != null && ItemVervaVial.Targetable(w, sel))
            {
                var be = w.BlockAccessor.GetBlockEntity(sel.Position);
                // A liquid container block is probed by its contents alone and never through the
                // container branches below.
                if (w.BlockAccessor.GetBlock(sel.Position) is BlockLiquidContainerBase lc)
                {
                    var st = lc.GetContent(sel.Position);
                    if (st != null) list.Add(st);
                }
                else if (be is BlockEntityGroundStorage ge)
                {
                    ItemSlot one = null;
                    // An exception from GetSlotAt is swallowed and leaves one null, so every
                    // non-empty slot of the storage is scanned instead.
                    try { one = ge.GetSlotAt(sel); } catch (Exception) { }
                    if (one != null && !one.Empty) add(one.Itemstack);
                    else foreach (var sl in ge.Inventory) if (sl != null && !sl.Empty) add(sl.Itemstack);
                }
                else if (be is BlockEntityContainer bc)
                    foreach (var sl in bc.Inventory) if (sl != null && !sl.Empty) add(sl.Itemstack);
            }
            // The left hand is used only when the block gave nothing.
            if (list.Count == 0) add(by?.LeftHandItemSlot?.Itemstack);
            return list;
        }

        /// <summary>
        /// Наибольшая доза среди веществ, на которые отзывается серебро.
        /// </summary>
        static float SilverDoses(IWorldAccessor w, List<ItemStack> stacks)
        {
            // Example: stacks with silver doses 1.5 and 2.4 plus a non-silver dose of 5 give 2.4.
            // The result is 0 when nothing reacts.
            float m = 0;
            foreach (var st in stacks)
                foreach (var kv in VervaStamp.FoodDoses(w, st))
                {
                    // Substances that AlvoLorSystem does not return are skipped.
                    var d = AlvoLorSystem.Get(kv.Key);
                    if (d != null && d.Silver) m = Math.Max(m, kv.Value);
                }
            return m;
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // Only the first event of a press can start a probe.
            if (!firstEvent) return;
            var capi = api as ICoreClientAPI;
            // A tarnished spoon blocks default handling and shows a notice instead of probing.
            if (State != "clean") { handling = EnumHandHandling.PreventDefault; LHNotice.Show(capi, "lhspoon", L(null, "spoon-dirty")); return; }
            // With nothing to taste, the item falls back to default behaviour and no stamp is set.
            if (Probe(api.World, byEntity, blockSel).Count == 0) { base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling); return; }
            handling = EnumHandHandling.PreventDefault;
            // Step and Stop treat this nonzero stamp as the sign that the use is a probe.
            byEntity.Attributes.SetLong(StartKey, api.World.ElapsedMilliseconds);
            // Starts the client overlay just above zero; Step then sets it to the fraction done.
            if (capi != null) LHOverlay.Hold = 0.01f;
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel)
        {
            // A use that never passed the checks in Start has no stamp and ends at once.
            if (byEntity.Attributes.GetLong(StartKey) == 0) return false;
            if (api.Side == EnumAppSide.Client)
            {
                // Example: at 1.0 s of a 2 s probe the overlay shows 0.5, and it is capped at 1.
                LHOverlay.Hold = Math.Min(1f, secondsUsed / ProbeSeconds);
                // всплеск дважды в секунду, пока идёт проба
                if ((int)(secondsUsed * 2) != (int)((secondsUsed - 0.05f) * 2) && blockSel?.Position != null)
                    api.World.PlaySoundAt(new AssetLocation("game:sounds/environment/smallsplash"), blockSel.Position.X + .5, blockSel.Position.Y + .5, blockSel.Position.Z + .5, null, true, 8, 0.15f);
            }
            // Returning false at 2 s ends the use, and Stop follows.
            return secondsUsed < ProbeSeconds;
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            // Clearing the stamp makes any later Stop count as not started.
            byEntity.Attributes.SetLong(StartKey, 0);
            if (api.Side == EnumAppSide.Client) LHOverlay.Hold = 0f;
            return true;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel)
        {
            // The stamp is read before it is cleared, so exactly one Stop can use it.
            bool started = byEntity.Attributes.GetLong(StartKey) != 0;
            byEntity.Attributes.SetLong(StartKey, 0);
            // The client only resets the overlay; the roll and the state change happen on the
            // server.
            if (api.Side == EnumAppSide.Client) { LHOverlay.Hold = 0f; return; }
            // Rejects releases before 1.95 s, uses without a stamp, and spoons that are already
            // tarnished.
            if (!started || secondsUsed < ProbeSeconds - 0.05f || State != "clean") return;
            // The target is probed again at release, so the result reflects what is selected now.
            var stacks = Probe(api.World, byEntity, blockSel);
            if (stacks.Count == 0) return;
            float dose = SilverDoses(api.World, stacks);
            // Tarnish chance by dose: always from 3 up, 0.85 from 2 up, 0.6 above 0, and none at
            // 0.
            double chance = dose >= 3 ? 1.0 : dose >= 2 ? 0.85 : dose > 0 ? 0.6 : 0;
            // Example: dose 2.4 with a roll of 0.7 turns black, while dose 1 with the same roll
            // stays clean because 0.7 is not below 0.6. A clean result can therefore still hide a
            // small dose.
            string result = api.World.Rand.NextDouble() < chance ? (dose >= 2 ? "black" : "dull") : "clean";
            var p = (byEntity as EntityPlayer)?.Player as IServerPlayer;
            var lc = p?.LanguageCode;
            // журнал: кто пробовал, доза и итог
            api.Logger.Notification("[alvolor] ложка: {0} проба, доз {1:0.#}, итог {2}",
                p?.PlayerName, dose, result);
            // Every completed probe costs durability whatever its result. If this breaks the
            // spoon, the slot is empty and only the break message is sent.
            DamageItem(api.World, byEntity, slot);
            if (slot.Empty) { LHNotice.SendText(p, "lhspoon", L(lc, "spoon-broke")); return; }
            if (result != "clean") SetState(slot, result);
            LHNotice.SendText(p, "lhspoon", L(lc, "spoon-" + result));
            if (result != "clean")
                api.World.PlaySoundAt(new AssetLocation("game:sounds/sizzle"), byEntity, null, true, 8, 0.25f);
        }

        void SetState(ItemSlot slot, string state)
        {
            // Replaces the stack with the variant for the given state and carries over a clone of
            // the attributes. If no such item exists, the spoon is left as it is.
            var item = api.World.GetItem(CodeWithVariant("state", state));
            if (item == null) return;
            slot.Itemstack = new ItemStack(item) { Attributes = slot.Itemstack.Attributes.Clone() };
            slot.MarkDirty();
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            // The hint's lang key follows the state, so each state needs its own
            // spoon-howto-<state> entry.
            dsc.AppendLine("<font color=\"#c8b98a\">" + L(null, "spoon-howto-" + State) + "</font>");
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
            => ArrayExtensions.Append(new WorldInteraction[] { new WorldInteraction
            {
                ActionLangCode = "alvolor:heldhelp-spoon",
                MouseButton = EnumMouseButton.Right,
            } }, base.GetHeldInteractionHelp(inSlot));
    }
}
