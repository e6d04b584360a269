// Stand-in for the game's fire handling (Vintagestory.GameContent): igniting blocks with a firestarter, heat sources.
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public enum EnumIgniteState { NotIgnitable, NotIgnitablePreventDefault, Ignitable, IgniteNow }

    public interface IIgnitable
    {
        EnumIgniteState OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting);
        EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting);
        void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling);
    }

    public interface IHeatSource
    {
        float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos);
    }

    /// <summary>Marks items that light ignitable blocks when held on them (torches and the like).</summary>
    public class BlockBehaviorCanIgnite : BlockBehavior
    {
        public BlockBehaviorCanIgnite(Block block) : base(block) { }
        public static List<ItemStack> CanIgniteStacks(ICoreAPI api, bool withFirestarter)
            => api.World.Collectibles.Where(c => (withFirestarter && c is ItemFirestarter) || (c is Block b && b.HasBehavior<BlockBehaviorCanIgnite>(true)))
                .Select(c => new ItemStack(c)).ToList();
    }

    public class CollectibleBehaviorQuenchable : CollectibleBehavior
    {
        public CollectibleBehaviorQuenchable(CollectibleObject collObj) : base(collObj) { }
    }

    /// <summary>Held on an ignitable block until it says IgniteNow, then the block is lit.</summary>
    public class ItemFirestarter : Item
    {
        static IIgnitable Target(EntityAgent byEntity, BlockSelection blockSel)
            => blockSel == null ? null : byEntity.World.BlockAccessor.GetBlock(blockSel.Position) as IIgnitable;

        /// <summary>
        /// No sound or particles come from igniting in this stub, whereas the game's firestarter
        /// plays a drilling sound and gives off smoke while held on the block.
        /// </summary>
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            var ign = Target(byEntity, blockSel);
            if (ign == null) { base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling); return; }
            var state = ign.OnTryIgniteBlock(byEntity, blockSel.Position, 0);
            if (state == EnumIgniteState.NotIgnitablePreventDefault) { handling = EnumHandHandling.PreventDefault; return; }
            if (state == EnumIgniteState.NotIgnitable) return;
            handling = EnumHandHandling.PreventDefault;
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            var ign = Target(byEntity, blockSel);
            if (ign == null) return false;
            var state = ign.OnTryIgniteBlock(byEntity, blockSel.Position, secondsUsed);
            return state == EnumIgniteState.Ignitable;
        }

        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            var ign = Target(byEntity, blockSel);
            if (ign == null || byEntity.World.Side != EnumAppSide.Server) return;
            if (ign.OnTryIgniteBlock(byEntity, blockSel.Position, secondsUsed) != EnumIgniteState.IgniteNow) return;
            var handling = EnumHandling.PassThrough;
            ign.OnTryIgniteBlockOver(byEntity, blockSel.Position, secondsUsed, ref handling);
            DamageItem(byEntity.World, byEntity, slot);
        }
    }

    /// <summary>A plain fire block that gives heat.</summary>
    public class BlockFire : Block, IHeatSource
    {
        public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos) => Attributes?["heatStrength"].AsFloat(10) ?? 10;
    }
}
