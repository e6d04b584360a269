/*
 * Grinds a dried herb into its ground variant while a mortar is held in the left hand. Start
 * stamps the time and resets a sound counter in the entity's attributes. Each step advances the
 * overlay and plays a grind sound every 0.6 s, with particles on the client, until GrindSeconds is
 * reached. Only the server finishes the grind, and only if both the held time and the real time
 * since start are long enough. It then swaps one herb for one powder and wears the mortar by one.
 */
using System;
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

namespace AlvoLor
{
    /// <summary>Трава / сушёная смесь — миномётом в порошок; вариант — через state в коде вызова.</summary>
    public class ItemVervaHerb : Item
    {
        /// <summary>
        /// Entity attribute keys shared by start, step and stop, so the grind state lives on the
        /// entity and not on the item stack.
        /// </summary>
        private const string TickKey = "alvolorGrindTick", StartKey = "alvolorGrindStart";
        private static readonly AssetLocation GrindSound = new("game:sounds/block/gravel");
        private static readonly AssetLocation DoneSound = new("game:sounds/effect/stonecrush");

        public string State => Variant["state"];
        public bool Grindable => State == "dried";
        /// <summary>
        /// Falls back to 3 seconds when the item has no attributes or no grindSeconds value.
        /// </summary>
        public float GrindSeconds => Attributes?["grindSeconds"].AsFloat(3f) ?? 3f;

        /// <summary>
        /// Only the item coded alvolor:mortar counts; a null stack, collectible or code yields
        /// false.
        /// </summary>
        public static bool IsMortar(ItemStack s) => s?.Collectible?.Code?.Domain == "alvolor" && s.Collectible.Code.Path == "mortar";

        /// <summary>
        /// Only the left hand is checked, and the slot itself is returned so that stop can damage
        /// the mortar in place.
        /// </summary>
        private static ItemSlot MortarSlot(EntityAgent e) => IsMortar(e?.LeftHandItemSlot?.Itemstack) ? e.LeftHandItemSlot : null;

        public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity) =>
            Grindable && byEntity is EntityAgent ea && MortarSlot(ea) != null ? "lhmortar-grind" : base.GetHeldTpUseAnimation(activeHotbarSlot, byEntity);

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (Grindable)
            {
                if (MortarSlot(byEntity) != null)
                {
                    handling = EnumHandHandling.PreventDefault;
                    // -1 can never equal a computed tick, so the first step at tick 0 always plays
                    // a sound.
                    byEntity.Attributes.SetInt(TickKey, -1);
                    // Stop compares against this stamp to reject a grind finished faster than real
                    // time allows.
                    byEntity.Attributes.SetLong(StartKey, api.World.ElapsedMilliseconds);
                    // A small nonzero value makes the overlay appear at once instead of waiting
                    // for the first step.
                    if (api.Side == EnumAppSide.Client) LHOverlay.Hold = 0.01f;
                    return;
                }
                // Only on the first event and a click into the air, so the hint is not repeated
                // every frame or on block clicks.
                if (firstEvent && blockSel == null) // клик в воздух при сухой траве без миномёта — подсказать
                    LHNotice.Show(api as ICoreClientAPI, "alvolor-nomortar", Lang.Get("alvolor:err-nomortar"), null);
            }
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            if (!Grindable) return base.OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel);
            var mortar = MortarSlot(byEntity);
            if (mortar == null) return false;
            float need = GrindSeconds;
            // Example: need 3 s, held 1.5 s gives 0.5; the bar is clamped at 1 past the end.
            if (api.Side == EnumAppSide.Client) LHOverlay.Hold = Math.Min(1f, secondsUsed / need);
            // The tick changes every 0.6 s, e.g. 1.3 s gives tick 2, so sound and particles fire
            // once per period, not per frame.
            int tick = (int)(secondsUsed / 0.6f);
            if (tick != byEntity.Attributes.GetInt(TickKey, -1))
            {
                byEntity.Attributes.SetInt(TickKey, tick);
                var plr = (byEntity as EntityPlayer)?.Player;
                // On the server the holding player is passed so they are not sent a second copy of
                // the sound their client already plays.
                byEntity.World.PlaySoundAt(GrindSound, byEntity, api.Side == EnumAppSide.Server ? plr : null, true, 10f, 0.45f);
                if (api.Side == EnumAppSide.Client)
                    byEntity.World.SpawnCubeParticles(OverMortar(byEntity), slot.Itemstack, 0.08f, 3, 0.35f, null, new Vec3f(0f, 0.4f, 0f));
            }
            // Returning false once the time is reached ends the use and leads to
            // OnHeldInteractStop.
            return secondsUsed < need;
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            if (api.Side == EnumAppSide.Client) LHOverlay.Hold = 0f;
            return base.OnHeldInteractCancel(secondsUsed, slot, byEntity, blockSel, entitySel, cancelReason);
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            if (api.Side == EnumAppSide.Client) LHOverlay.Hold = 0f;
            if (!Grindable) { base.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel); return; }
            // The 0.05 s margin absorbs frame timing; clients only clear the overlay and never
            // hand out items.
            if (secondsUsed < GrindSeconds - 0.05f || api.Side != EnumAppSide.Server) return;
            long start = byEntity.Attributes.GetLong(StartKey, long.MaxValue);
            // Example: with 3 s grind time at least 1800 ms must have passed since start; with no
            // stamp the start is long.MaxValue, the difference is negative and nothing happens.
            if (api.World.ElapsedMilliseconds - start < GrindSeconds * 1000 * 0.6f) return;
            // Clearing the stamp means a repeated stop without a new start fails the check above.
            byEntity.Attributes.RemoveAttribute(StartKey);
            var mortar = MortarSlot(byEntity);
            if (mortar == null || slot.Empty) return;
            // The powder is the same item code with the state variant replaced by ground; if no
            // such item exists, nothing is consumed.
            var ground = api.World.GetItem(CodeWithVariant("state", "ground"));
            if (ground == null) { api.Logger.Warning("[alvolor] нет порошка для {0}", Code); return; }
            slot.TakeOut(1); slot.MarkDirty();
            var give = new ItemStack(ground, 1);
            // When the inventory has no room, the powder is dropped half a block above the entity.
            if (!byEntity.TryGiveItemStack(give)) byEntity.World.SpawnItemEntity(give, byEntity.SidedPos.XYZ.Add(0, 0.5, 0), null);
            mortar.Itemstack.Collectible.DamageItem(byEntity.World, byEntity, mortar, 1, true);
            mortar.MarkDirty();
            var plr = (byEntity as EntityPlayer)?.Player;
            byEntity.World.PlaySoundAt(DoneSound, byEntity, null, true, 10f, 0.35f);
            byEntity.World.SpawnCubeParticles(OverMortar(byEntity), give, 0.1f, 8, 0.4f, null, new Vec3f(0f, 0.6f, 0f));
            (plr as IServerPlayer)?.InventoryManager?.BroadcastHotbarSlot();
        }

        // гравитация размолота и партиклов — над поднятым миномётом, а не по центру блока под ним
        private static Vec3d OverMortar(EntityAgent e)
        {
            // Only the horizontal part of the view direction is used, normalised, so looking up or
            // down does not shift the point forward or back.
            var f = e.SidedPos.GetViewVector();
            // When looking straight up or down the horizontal length is near zero, so the offset
            // is zero and the point sits straight above.
            double n = Math.Sqrt(f.X * f.X + f.Z * f.Z), dx = n > 1e-4 ? f.X / n : 0, dz = n > 1e-4 ? f.Z / n : 0;
            // 0.42 blocks ahead in the facing direction and 1.12 up from the feet.
            return e.SidedPos.XYZ.Add(dx * 0.42, 1.12, dz * 0.42);
        }

        // ---------- подсказки ----------
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            // Grind time shown rounded to one decimal.
            if (Grindable) dsc.AppendLine(Lang.Get("alvolor:grind-time", Math.Round(GrindSeconds, 1)));
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            if (!Grindable) return base.GetHeldInteractionHelp(inSlot);
            // The grind hint is listed before the base item's hints.
            return new WorldInteraction[]
            {
                new() { ActionLangCode = "alvolor:heldhelp-grind", MouseButton = EnumMouseButton.Right }
            }.Append(base.GetHeldInteractionHelp(inSlot));
        }
    }
}
