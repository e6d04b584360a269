/*
 * Turns raw brew into the matching finished brew, drops a rot item and wears the strainer. The raw
 * brew may sit in a liquid container block under the cursor or in a single liquid container held
 * in the left hand. OnHeldInteractStart checks for raw brew and claim access, then stamps the
 * start time under StartAttr; Step only drives client visuals and ends the use shortly after
 * Seconds. OnHeldInteractStop on the server checks the time, target and access again, builds the
 * result through Strained and writes it back. When both the block and the hand hold raw brew, the
 * block is strained.
 */
using System;
using System.Linq;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace AlvoLor
{
    /// <summary>
    /// Сетка: процеживает сырое варево в ёмкости на блоке или в левой
    /// руке. Выходит готовое варево, а наземь падает гниль.
    /// </summary>
    public class ItemVervaStrainer : Item
    {
        /// <summary>
        /// Raw brew codes are in the alvolor domain; the part of the path after this prefix names
        /// the recipe.
        /// </summary>
        public const string RawPrefix = "brewraw-";   // префикс кода сырого варева
        /// <summary>
        /// Hold time in seconds required before Stop strains.
        /// </summary>
        const float Seconds = 2.5f;
        /// <summary>
        /// Entity attribute that holds the start time in ms.
        /// </summary>
        const string StartAttr = "lhstrainStart";
        /// <summary>
        /// Какая часть сырого варева выходит готовым.
        /// </summary>
        const float Keep = 1f;

        /// <summary>
        /// Returns false for a null stack or collectible.
        /// </summary>
        public static bool IsRaw(ItemStack s)
        {
            var c = s?.Collectible?.Code;
            return c != null && c.Domain == "alvolor" && c.Path.StartsWith(RawPrefix);
        }

        /// <summary>
        /// Стоит ли на выбранном блоке ёмкость с сырым варевом.
        /// </summary>
        public static bool RawAt(IWorldAccessor w, BlockSelection sel)
            => sel?.Position != null && w.BlockAccessor.GetBlock(sel.Position) is BlockLiquidContainerBase bl
               && IsRaw(bl.GetContent(sel.Position));

        /// <summary>
        /// Requires a stack size of 1, so a held stack of several containers is never strained.
        /// </summary>
        static bool RawInHand(EntityAgent e)
        {
            var st = e?.LeftHandItemSlot?.Itemstack;
            return st != null && st.Collectible is BlockLiquidContainerBase bl
                && st.StackSize == 1 && IsRaw(bl.GetContent(st));
        }

        public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity byEntity)
        {
            var sel = (byEntity as EntityPlayer)?.Player?.CurrentBlockSelection;
            return RawAt(api.World, sel) || RawInHand(byEntity as EntityAgent)
                ? "lhstrain" : base.GetHeldTpUseAnimation(activeHotbarSlot, byEntity);
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // Either target is enough to start; the block is checked first.
            if (firstEvent && (RawAt(api.World, blockSel) || RawInHand(byEntity)))
            {
                var pl = (byEntity as EntityPlayer)?.Player;
                // Only the block target needs claim access. On refusal the method returns before
                // stamping, so no strain starts.
                if (blockSel != null && RawAt(api.World, blockSel) && pl != null
                    && !api.World.Claims.TryAccess(pl, blockSel.Position, EnumBlockAccessFlags.Use)) return;
                handling = EnumHandHandling.PreventDefault;
                byEntity.Attributes.SetLong(StartAttr, api.World.ElapsedMilliseconds);
                if (api.Side == EnumAppSide.Client) LHOverlay.Hold = 0.01f;
                return;
            }
            // A liquid container without raw brew gets a notice before default handling runs.
            if (firstEvent && blockSel != null
                && api.World.BlockAccessor.GetBlock(blockSel.Position) is BlockLiquidContainerBase)
                LHNotice.Show(api as ICoreClientAPI, "alvolor-strain", Lang.Get("alvolor:err-noraw"));
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel)
        {
            if (api.Side == EnumAppSide.Client)
            {
                // Example: 1.25 s of 2.5 s shows 0.5.
                LHOverlay.Hold = Math.Min(1f, secondsUsed / Seconds);
                // Drops fall above the block, or half a block ahead of the player's view when
                // straining from the hand.
                var at = blockSel != null && RawAt(api.World, blockSel)
                    ? blockSel.Position.ToVec3d().Add(.5, .75, .5)
                    : byEntity.Pos.XYZ.Add(0, 1.1, 0).Add(byEntity.Pos.GetViewVector().ToVec3d().Mul(0.5));
                // капли через раз
                if (api.World.Rand.NextDouble() < 0.5)
                    api.World.SpawnParticles(new SimpleParticleProperties(1, 2, ColorUtil.ToRgba(200, 90, 100, 60), at.AddCopy(-.1, 0, -.1), at.AddCopy(.1, 0, .1), new Vec3f(0, -.4f, 0), new Vec3f(0, -.1f, 0), 0.6f, 1f, 0.15f, 0.25f));
            }
            // The use runs 0.1 s past Seconds so that secondsUsed at Stop can pass the Seconds
            // check.
            return secondsUsed < (Seconds + 0.1f);
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel)
        {
            if (api.Side == EnumAppSide.Client) { LHOverlay.Hold = 0f; return; }
            if (secondsUsed < Seconds) return;
            // без отметки начала или раньше полутора секунд от неё — не процеживаем
            if (api.World.ElapsedMilliseconds - byEntity.Attributes.GetLong(StartAttr, long.MaxValue) < 1500) return;
            // The stamp is removed only once every timing check has passed.
            byEntity.Attributes.RemoveAttribute(StartAttr);
            var world = api.World;
            var player = (byEntity as EntityPlayer)?.Player as IServerPlayer;
            ItemStack strained = null;
            Vec3d poof;
            if (RawAt(world, blockSel))
            {
                var byPlayer = (byEntity as EntityPlayer)?.Player;
                // Claim access is checked again on the server when the strain completes.
                if (byPlayer != null && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use)) return;
                var block = (BlockLiquidContainerBase)world.BlockAccessor.GetBlock(blockSel.Position);
                // A null result means there is no finished item or no volume left; nothing changes
                // and the strainer is not worn.
                strained = Strained(world, block.GetContent(blockSel.Position));
                if (strained == null) return;
                // у блока-контейнера стек меняется прямо в слоте его инвентаря
                if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityContainer bec)
                {
                    // GetContainerSlotId gives the inventory slot that holds the liquid. The block
                    // entity is also marked dirty so the change reaches clients.
                    var psl = bec.Inventory[block.GetContainerSlotId(blockSel.Position)];
                    psl.Itemstack = strained;
                    psl.MarkDirty();
                    bec.MarkDirty(true, null);
                }
                else
                    block.SetContent(blockSel.Position, strained);
                poof = blockSel.Position.ToVec3d().Add(.5, 1, .5);
            }
            else if (RawInHand(byEntity))
            {
                var held = byEntity.LeftHandItemSlot;
                var block = (BlockLiquidContainerBase)held.Itemstack.Collectible;
                strained = Strained(world, block.GetContent(held.Itemstack));
                if (strained == null) return;
                // Writes the new contents into the held container stack itself.
                block.SetContent(held.Itemstack, strained);
                held.MarkDirty();
                poof = byEntity.Pos.XYZ.Add(0, .5, 0);
            }
            else return;
            // One rot item drops whatever the volume; nothing drops if the item is not registered.
            var rot = world.GetItem(new AssetLocation("game:rot"));
            if (rot != null)
                world.SpawnItemEntity(new ItemStack(rot), poof);
            world.PlaySoundAt(new AssetLocation("game:sounds/effect/water-pour"), byEntity, null, true, 8, 0.4f);
            // сетка изнашивается с каждым процеживанием
            DamageItem(world, byEntity, slot);
            slot.MarkDirty();
            // Only a server player gets the chat message naming the finished brew.
            if (player != null)
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.GetL(player.LanguageCode, "alvolor:msg-strained", strained.GetName()), EnumChatType.Notification);
        }

        /// <summary>
        /// Готовое варево из сырого: код "brew-" вместо "brewraw-", объём
        /// округляется до кратного пяти, атрибуты переносятся.
        /// </summary>
        static ItemStack Strained(IWorldAccessor w, ItemStack raw)
        {
            // Returns null for anything that is not raw brew.
            if (!IsRaw(raw)) return null;
            // Example: brewraw-abc gives recipe abc and looks up alvolor:brew-abc.
            string recipe = raw.Collectible.Code.Path.Substring(RawPrefix.Length);
            var item = w.GetItem(new AssetLocation("alvolor", "brew-" + recipe));
            if (item == null) return null;
            // Example: 23 becomes 20 and 7 becomes 5, while 1 to 4 stay as they are and 0 gives
            // null.
            int left = (int)(raw.StackSize * Keep);
            // от пяти и выше — до кратного пяти
            if (left >= 5) left = left / 5 * 5;
            if (left <= 0) return null;
            var st = new ItemStack(item, left);
            // Only the alvolor attribute subtree is carried over, cloned so the two stacks do not
            // share it.
            var attr = raw.Attributes?["alvolor"] as ITreeAttribute;
            if (attr != null) st.Attributes["alvolor"] = attr.Clone();
            return st;
        }

        // для тестов
        public static ItemStack StrainedForTest(IWorldAccessor w, ItemStack raw) => Strained(w, raw);

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
            => ArrayExtensions.Append(new WorldInteraction[] { new WorldInteraction
            {
                ActionLangCode = "alvolor:heldhelp-strain",
                MouseButton = EnumMouseButton.Right,
            } }, base.GetHeldInteractionHelp(inSlot));
    }
}
