// Stand-in for the game's item stacks, slots and inventories (Vintagestory.API.Common).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public class ItemStack
    {
        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible ?? throw new ArgumentNullException(nameof(collectible));
            StackSize = stacksize;
        }

        public CollectibleObject Collectible { get; private set; }
        public EnumItemClass Class => Collectible.ItemClass;
        public Item Item => Collectible as Item;
        public Block Block => Collectible as Block;
        public int StackSize { get; set; }
        public ITreeAttribute Attributes { get; set; } = new TreeAttribute();
        public JsonObject ItemAttributes => Collectible.Attributes;

        public string GetName() => Collectible.GetHeldItemName(this);

        public ItemStack Clone() => new ItemStack(Collectible, StackSize) { Attributes = Attributes.Clone() };

        /// <summary>Same collectible and same attributes, leaving out the named subtrees.</summary>
        public bool Equals(IWorldAccessor worldForResolve, ItemStack sourceStack, params string[] ignoreAttributeSubTrees)
            => sourceStack != null && sourceStack.Collectible.Code.Equals(Collectible.Code) && sourceStack.Class == Class
               && ((TreeAttribute)Attributes).Equals(sourceStack.Attributes, ignoreAttributeSubTrees ?? Array.Empty<string>());

        /// <summary>Points a stack made on one side at the same collectible of another world.</summary>
        public bool ResolveBlockOrItem(IWorldAccessor world)
        {
            CollectibleObject c = Class == EnumItemClass.Block ? world.GetBlock(Collectible.Code) : world.GetItem(Collectible.Code);
            if (c == null) return false;
            Collectible = c;
            ResolveTree(Attributes, world);
            return true;
        }
        static void ResolveTree(ITreeAttribute tree, IWorldAccessor world)
        {
            foreach (var kv in tree)
                if (kv.Value is ItemstackAttribute sa) sa.value?.ResolveBlockOrItem(world);
                else if (kv.Value is ITreeAttribute t) ResolveTree(t, world);
        }

        public override string ToString() => StackSize + "x " + Collectible.Code;
    }

    public class ItemSlot
    {
        protected InventoryBase inventory;
        protected ItemStack itemstack;
        public ItemSlot(InventoryBase inventory) { this.inventory = inventory; }

        public InventoryBase Inventory => inventory;
        public ItemStack Itemstack { get => itemstack; set => itemstack = value; }
        public int StackSize => itemstack?.StackSize ?? 0;
        public virtual bool Empty => itemstack == null;
        public virtual int MaxSlotStackSize => 999999;

        public virtual ItemStack TakeOut(int quantity)
        {
            if (itemstack == null) return null;
            if (quantity >= itemstack.StackSize) { var all = itemstack; itemstack = null; return all; }
            var part = itemstack.Clone();
            part.StackSize = quantity;
            itemstack.StackSize -= quantity;
            return part;
        }
        public virtual ItemStack TakeOutWhole() => TakeOut(StackSize);

        /// <summary>Moves up to quantity into the sink slot, merging with a like stack there; returns how many moved.</summary>
        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            if (itemstack == null || sinkSlot == null || !CanTake() || !sinkSlot.CanTakeFrom(this)) return 0;
            var sink = sinkSlot.Itemstack;
            // Whether the two stacks merge is decided here by Equals, leaving out
            // GlobalConstants.IgnoredStackAttributes. The game's ItemSlot instead asks the
            // collectible through GetMergableQuantity and TryMergeStacks, so no
            // collectible-specific merge rules run in this class.
            int room = sink == null || sink.Equals(world, itemstack, GlobalConstants.IgnoredStackAttributes) ? sinkSlot.GetRemainingSlotSpace(itemstack) : 0;
            int n = Math.Min(Math.Min(quantity, itemstack.StackSize), room);
            if (n <= 0) return 0;
            var moved = TakeOut(n);
            if (sink == null) sinkSlot.Itemstack = moved; else sink.StackSize += n;
            MarkDirty();
            sinkSlot.MarkDirty();
            return n;
        }

        public virtual int GetRemainingSlotSpace(ItemStack forItemstack) => Math.Max(0, Math.Min(MaxSlotStackSize, forItemstack.Collectible.MaxStackSize) - StackSize);
        public virtual void MarkDirty() => inventory?.DidModifyItemSlot(this);
        public virtual bool CanHold(ItemSlot sourceSlot) => true;
        public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) => CanHold(sourceSlot);
        public virtual bool CanTake() => true;

        /// <summary>A click on this slot with the mouse holding sourceSlot's stack: puts, takes or swaps.</summary>
        public virtual void ActivateSlot(ItemSlot sourceSlot, ref ItemStackMoveOperation op)
        {
            if (sourceSlot.Empty) { if (CanTake()) TryPutInto(op.World, sourceSlot, op.MouseButton == EnumMouseButton.Right ? (StackSize + 1) / 2 : StackSize); return; }
            int n = sourceSlot.TryPutInto(op.World, this, op.MouseButton == EnumMouseButton.Right ? 1 : sourceSlot.StackSize);
            if (n == 0 && CanTake() && CanHold(sourceSlot)) { (itemstack, sourceSlot.Itemstack) = (sourceSlot.Itemstack, itemstack); MarkDirty(); sourceSlot.MarkDirty(); }
        }

        public override string ToString() => itemstack?.ToString() ?? "(empty)";
    }

    public class ItemSlotSurvival : ItemSlot { public ItemSlotSurvival(InventoryBase inventory) : base(inventory) { } }

    /// <summary>A slot outside any inventory, used to move a stack through slot rules.</summary>
    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null) : base(null) { itemstack = stack; }
    }

    public interface IInventory : IEnumerable<ItemSlot>
    {
        string InventoryID { get; }
        int Count { get; }
        ItemSlot this[int slotId] { get; set; }
    }

    public abstract class InventoryBase : IInventory
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public IInventoryNetworkUtil InvNetworkUtil;
        public string InventoryID { get; protected set; }
        public HashSet<string> OpenedByPlayerGUIds = new();

        protected InventoryBase(string invId, ICoreAPI api) { InventoryID = invId; Api = api; }

        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; set; }
        public virtual bool Empty => this.All(s => s.Empty);
        public event Action<int> SlotModified;

        public virtual void LateInitialize(string inventoryID, ICoreAPI api)
        {
            InventoryID = inventoryID;
            Api = api;
            InvNetworkUtil = new Vintagestory.StandIn.InventoryNetworkUtil(this);
        }

        /// <summary>On the client the result is the packet that opens it on the server too.</summary>
        public virtual object Open(IPlayer player)
        {
            OpenedByPlayerGUIds.Add(player.PlayerUID);
            return Api?.Side == EnumAppSide.Client ? new Vintagestory.StandIn.OpenInventoryPacket { InventoryId = InventoryID, Pos = Pos } : null;
        }
        public virtual object Close(IPlayer player) { OpenedByPlayerGUIds.Remove(player.PlayerUID); return null; }

        public int GetSlotId(ItemSlot slot) { for (int i = 0; i < Count; i++) if (this[i] == slot) return i; return -1; }
        public virtual void DidModifyItemSlot(ItemSlot slot) => SlotModified?.Invoke(GetSlotId(slot));

        public void ToTreeAttributes(ITreeAttribute tree)
        {
            var slots = new TreeAttribute();
            for (int i = 0; i < Count; i++) if (this[i].Itemstack != null) slots.SetItemstack(i.ToString(), this[i].Itemstack.Clone());
            tree.SetInt("qslots", Count);
            tree["slots"] = slots;
        }
        public void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
        {
            var slots = tree.GetTreeAttribute("slots");
            for (int i = 0; i < Count; i++)
            {
                var st = slots?.GetItemstack(i.ToString())?.Clone();
                if (st != null && world != null && !st.ResolveBlockOrItem(world)) st = null;
                this[i].Itemstack = st;
            }
        }

        public IEnumerator<ItemSlot> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InventoryGeneric : InventoryBase
    {
        readonly ItemSlot[] slots;
        public float BaseWeight { get; set; }

        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, NewSlotDelegate onNewSlot = null) : base(invId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? new ItemSlotSurvival(this);
        }
        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null; set => slots[slotId] = value; }
    }

    public interface IInventoryNetworkUtil
    {
        void HandleClientPacket(IPlayer byPlayer, int packetId, byte[] data);
        void SendInventoryRollback(IServerPlayer byPlayer, int forClientPacketId, byte[] forClientPacketData);
    }

    /// <summary>
    /// Holds only the world, the mouse button and the acting player. The game's
    /// ItemStackMoveOperation also carries requested and moved quantities and modifier-key state.
    /// ActivateSlot here takes op by ref but never writes anything back into it.
    /// </summary>
    public class ItemStackMoveOperation
    {
        public IWorldAccessor World;
        public EnumMouseButton MouseButton;
        public IPlayer ActingPlayer;
        public ItemStackMoveOperation(IWorldAccessor world, EnumMouseButton button) { World = world; MouseButton = button; }
    }
}
