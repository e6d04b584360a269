// Stand-in for the game's containers (Vintagestory.GameContent): contents on stacks, liquid containers, meals, container block entities.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public interface ILiquidInterface { }

    public class WaterTightContainableProps
    {
        public float ItemsPerLitre = 1;
        public CompositeTexture Texture;
        public FoodNutritionProperties NutritionPropsPerLitre;
    }

    /// <summary>A block whose stacks carry contents in the "contents" tree.</summary>
    public class BlockContainer : Block
    {
        public virtual ItemStack[] GetContents(IWorldAccessor world, ItemStack itemstack)
        {
            var tree = itemstack?.Attributes.GetTreeAttribute("contents");
            if (tree == null) return Array.Empty<ItemStack>();
            var stacks = new ItemStack[tree.Count];
            foreach (var kv in tree)
                if (int.TryParse(kv.Key, out int i) && i < stacks.Length) stacks[i] = (kv.Value as ItemstackAttribute)?.value;
            return stacks;
        }
        public virtual void SetContents(ItemStack containerStack, ItemStack[] stacks)
        {
            var tree = new TreeAttribute();
            for (int i = 0; i < (stacks?.Length ?? 0); i++) tree.SetItemstack(i.ToString(), stacks[i]);
            containerStack.Attributes["contents"] = tree;
        }
        public virtual ItemStack[] GetNonEmptyContents(IWorldAccessor world, ItemStack itemstack)
            => GetContents(world, itemstack)?.Where(s => s != null).ToArray();
    }

    /// <summary>A liquid container: held (contents on the stack) or placed (contents in the block entity's slot).</summary>
    public abstract class BlockLiquidContainerBase : BlockContainer, ILiquidInterface
    {
        public virtual float CapacityLitres => Attributes?["capacityLitres"].AsInt(10) ?? 10;
        public virtual bool AllowHeldLiquidTransfer => true;
        public virtual int GetContainerSlotId(BlockPos pos) => 0;
        public virtual int GetContainerSlotId(ItemStack containerStack) => 0;
        /// <summary>
        /// An empty body, so nothing is filled. In the game, a container lying as an item entity
        /// can fill itself from a liquid block at that position.
        /// </summary>
        public virtual void TryFillFromBlock(EntityItem byEntityItem, BlockPos pos) { }

        public static WaterTightContainableProps GetContainableProps(ItemStack stack)
            => stack?.ItemAttributes?["waterTightContainerProps"].AsObject<WaterTightContainableProps>(null, stack.Collectible.Code.Domain);

        public ItemStack GetContent(BlockPos pos)
            => (api.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityContainer)?.Inventory[GetContainerSlotId(pos)]?.Itemstack;
        public ItemStack GetContent(ItemStack containerStack)
        {
            var st = GetContents(api.World, containerStack);
            int id = GetContainerSlotId(containerStack);
            return st != null && id < st.Length ? st[id] : null;
        }
        public void SetContent(ItemStack containerStack, ItemStack content)
        {
            if (content == null || content.StackSize <= 0) containerStack.Attributes.RemoveAttribute("contents");
            else SetContents(containerStack, new[] { content });
        }
        public void SetContent(BlockPos pos, ItemStack content)
        {
            if (api.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityContainer be) return;
            be.Inventory[GetContainerSlotId(pos)].Itemstack = content is { StackSize: > 0 } ? content : null;
            be.MarkDirty(true);
        }
        public float GetCurrentLitres(ItemStack containerStack)
        {
            var c = GetContent(containerStack);
            return c == null ? 0 : c.StackSize / (GetContainableProps(c)?.ItemsPerLitre ?? 1);
        }

        /// <summary>Pours the held container into this placed one, or fills the held one from it.</summary>
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (hand?.Itemstack?.Collectible is not BlockLiquidContainerBase held || hand.StackSize != 1) return false;
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityContainer be) return false;
            var slot = be.Inventory[GetContainerSlotId(blockSel.Position)];
            var from = held.GetContent(hand.Itemstack);
            if (from != null)
            {
                var src = new DummySlot(from);
                int moved = src.TryPutInto(world, slot, from.StackSize);
                if (moved <= 0) return false;
                held.SetContent(hand.Itemstack, src.Itemstack);
            }
            else
            {
                if (slot.Empty) return false;
                var ipl = GetContainableProps(slot.Itemstack)?.ItemsPerLitre ?? 1;
                var taken = slot.TakeOut((int)Math.Min(slot.StackSize, held.CapacityLitres * ipl));
                held.SetContent(hand.Itemstack, taken);
            }
            hand.MarkDirty();
            be.MarkDirty(true);
            return true;
        }

        // drinking from a held container whose liquid feeds
        public override void tryEatBegin(ItemSlot slot, EntityAgent byEntity, ref EnumHandHandling handling)
        {
            if (DrinkProps(slot) != null) handling = EnumHandHandling.PreventDefault;
        }
        public override bool tryEatStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity) => DrinkProps(slot) != null && secondsUsed < 1.5f;
        /// <summary>Drinks up to one litre: the entity gains that share of the liquid's satiety.</summary>
        public override void tryEatStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity)
        {
            var props = DrinkProps(slot);
            if (byEntity.World.Side != EnumAppSide.Server || props == null || secondsUsed < 0.95f) return;
            var content = GetContent(slot.Itemstack);
            int items = (int)Math.Min(content.StackSize, props.ItemsPerLitre);
            byEntity.GetBehavior<EntityBehaviorHunger>()?.ConsumeSaturation(-props.NutritionPropsPerLitre.Satiety * items / props.ItemsPerLitre);
            content.StackSize -= items;
            SetContent(slot.Itemstack, content);
            slot.MarkDirty();
        }
        WaterTightContainableProps DrinkProps(ItemSlot slot)
        {
            var props = GetContainableProps(slot?.Itemstack == null ? null : GetContent(slot.Itemstack));
            return props?.NutritionPropsPerLitre != null ? props : null;
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            var c = GetContent(inSlot.Itemstack);
            dsc.AppendLine(c == null ? Lang.Get("Empty") : Lang.Get("{0} litres of {1}", GetCurrentLitres(inSlot.Itemstack), c.GetName()));
        }
    }

    /// <summary>The game's bucket: a liquid container open at the top.</summary>
    public class BlockLiquidContainerTopOpened : BlockLiquidContainerBase { }

    /// <summary>A meal in a bowl: servings of the contents, eaten one at a time.</summary>
    public class BlockMeal : BlockContainer
    {
        /// <summary>A new bowl comes filled with the servings and contents its type names.</summary>
        void EnsureFilled(ItemStack stack)
        {
            if (stack == null || stack.Attributes.HasAttribute("quantityServings")) return;
            stack.Attributes.SetFloat("quantityServings", Attributes?["servings"].AsFloat(1) ?? 1);
            var list = Attributes?["contents"].AsObject<JsonItemStack[]>(null, Code.Domain);
            if (list != null) base.SetContents(stack, list.Select(j => j.Resolve(api.World)).ToArray());
        }
        public override ItemStack[] GetContents(IWorldAccessor world, ItemStack itemstack)
        {
            EnsureFilled(itemstack);
            return base.GetContents(world, itemstack);
        }
        public float GetQuantityServings(IWorldAccessor world, ItemStack stack)
        {
            EnsureFilled(stack);
            return stack.Attributes.GetFloat("quantityServings", 1);
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (GetQuantityServings(byEntity.World, slot.Itemstack) > 0) handling = EnumHandHandling.PreventDefault;
        }
        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => secondsUsed < 1.5f;
        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
            => tryFinishEatMeal(secondsUsed, slot, byEntity, true);

        /// <summary>Eats one serving: the contents' satiety; the last serving empties the bowl. True when a serving was eaten.</summary>
        public virtual bool tryFinishEatMeal(float secondsUsed, ItemSlot slot, EntityAgent byEntity, bool handleAllServingsConsumed)
        {
            if (byEntity.World.Side != EnumAppSide.Server || secondsUsed < 0.95f || slot?.Itemstack == null) return false;
            float servings = GetQuantityServings(byEntity.World, slot.Itemstack);
            if (servings <= 0) return false;
            float sat = GetNonEmptyContents(byEntity.World, slot.Itemstack).Sum(s => (s.Collectible.NutritionProps?.Satiety ?? 0) * s.StackSize);
            byEntity.GetBehavior<EntityBehaviorHunger>()?.ConsumeSaturation(-sat);
            servings--;
            slot.Itemstack.Attributes.SetFloat("quantityServings", servings);
            if (servings <= 0 && handleAllServingsConsumed)
            {
                if (Attributes?["emptiedBlockCode"].AsString() is string empty) slot.Itemstack = new ItemStack(byEntity.World.GetBlock(new AssetLocation(empty)));
                else slot.Itemstack.Attributes.RemoveAttribute("contents");
            }
            slot.MarkDirty();
            return true;
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            dsc.AppendLine(Lang.Get("{0} servings of {1}", GetQuantityServings(world, inSlot.Itemstack),
                string.Join(", ", GetNonEmptyContents(world, inSlot.Itemstack).Select(s => s.GetName()))));
        }
    }

    /// <summary>A pot with a cooked meal in it.</summary>
    public class BlockCookedContainerBase : BlockContainer { }

    /// <summary>A block entity with an inventory, saved and synced with its tree.</summary>
    public abstract class BlockEntityContainer : BlockEntity
    {
        protected BlockEntityContainer() { }
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
            Inventory.Pos = Pos;
        }
        /// <summary>Drops what the inventory holds.</summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api.Side != EnumAppSide.Server) return;
            foreach (var slot in Inventory)
                if (!slot.Empty) Api.World.SpawnItemEntity(slot.TakeOut(slot.StackSize), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            Inventory.ToTreeAttributes(tree.GetOrAddTreeAttribute("inventory"));
        }
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            if (tree.GetTreeAttribute("inventory") is { } inv) Inventory.FromTreeAttributes(inv, worldAccessForResolve);
        }
        /// <summary>Lists what the slots hold (ground storage and liquid containers show it).</summary>
        protected void ListContents(StringBuilder dsc)
        {
            foreach (var slot in Inventory) if (!slot.Empty) dsc.AppendLine(slot.Itemstack.StackSize + "x " + slot.Itemstack.GetName());
        }
    }

    /// <summary>The placed liquid container's entity: one liquid slot.</summary>
    public abstract class BlockEntityLiquidContainer : BlockEntityContainer
    {
        protected InventoryGeneric inventory;
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "liquidcontainer";
        protected BlockEntityLiquidContainer() { }
        protected virtual ItemSlot GetAutoPushIntoSlot(BlockFacing atBlockFace, ItemSlot fromSlot) => inventory?[0];
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) => ListContents(dsc);
    }

    /// <summary>The bucket's entity.</summary>
    public class BlockEntityBucket : BlockEntityLiquidContainer
    {
        public BlockEntityBucket() { inventory = new InventoryGeneric(1, null, null, (id, self) => new ItemSlotLiquidOnly(self, 10)); }
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            ((ItemSlotLiquidOnly)inventory[0]).CapacityLitres = (Block as BlockLiquidContainerBase)?.CapacityLitres ?? 10;
        }
    }

    /// <summary>A chest-like container.</summary>
    public class BlockEntityGenericTypedContainer : BlockEntityContainer
    {
        readonly InventoryGeneric inventory;
        public BlockEntityGenericTypedContainer()
        {
            // Always eight slots, unlike the game, where a typed container takes its slot count
            // from its block's attributes.
            inventory = new InventoryGeneric(8, null, null);
            inventory.SlotModified += _ => MarkDirty();
        }
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "chest";
        /// <summary>Clicks on the slots of its open window.</summary>
        public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
        {
            if (packetid < 1000) inventory.InvNetworkUtil.HandleClientPacket(fromPlayer, packetid, data);
        }
    }

    /// <summary>Items set on the ground: a right click with an empty hand takes the aimed stack.</summary>
    public class BlockGroundStorage : Block
    {
        /// <summary>
        /// Only taking is handled here. A stack in hand is never set down, while the game also uses
        /// ground storage to place held items on the ground.
        /// </summary>
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (!hand.Empty || world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityGroundStorage be) return false;
            var slot = be.GetSlotAt(blockSel);
            if (slot.Empty) return false;
            hand.Itemstack = slot.TakeOutWhole();
            hand.MarkDirty();
            be.MarkDirty(true);
            return true;
        }
    }

    /// <summary>Items set on the ground: four slots, one per quarter of the block.</summary>
    public class BlockEntityGroundStorage : BlockEntityContainer
    {
        readonly InventoryGeneric inventory;
        public BlockEntityGroundStorage() { inventory = new InventoryGeneric(4, null, null); }
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "groundstorage";
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) => ListContents(dsc);
        public ItemSlot GetSlotAt(BlockSelection bs)
        {
            var hit = bs?.HitPosition;
            if (hit == null) return inventory[0];
            return inventory[(hit.X > 0.5 ? 1 : 0) + (hit.Z > 0.5 ? 2 : 0)];
        }
    }

    /// <summary>Takes only liquids, up to its capacity.</summary>
    public class ItemSlotLiquidOnly : ItemSlot
    {
        public float CapacityLitres;
        public ItemSlotLiquidOnly(InventoryBase inventory, float capacityLitres) : base(inventory) { CapacityLitres = capacityLitres; }
        public override int GetRemainingSlotSpace(ItemStack forItemstack)
            => Math.Max(0, (int)(CapacityLitres * (BlockLiquidContainerBase.GetContainableProps(forItemstack)?.ItemsPerLitre ?? 1)) - StackSize);
        public override bool CanHold(ItemSlot sourceSlot) => BlockLiquidContainerBase.GetContainableProps(sourceSlot?.Itemstack) != null;
    }

    public class ContainerTextureSource : ITexPositionSource
    {
        /// <summary>
        /// All three arguments are ignored.
        /// </summary>
        public ContainerTextureSource(ICoreClientAPI capi, ItemStack forContents, CompositeTexture contentTexture) { }
        /// <summary>
        /// Every texture code gets a new, empty atlas position, and the atlas size below is fixed.
        /// The game looks up where the texture actually sits in the atlas.
        /// </summary>
        public TextureAtlasPosition this[string textureCode] => new TextureAtlasPosition();
        public Size2i AtlasSize => new Size2i(1024, 1024);
    }
}
