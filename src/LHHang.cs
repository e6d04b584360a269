/*
 * Lets a player right-click the underside of a supporting block with a fresh herb bundle to create
 * a hanging place in the space below and hang the bundle in its block entity. LHHang holds the
 * shared rules: which stacks can hang, what they dry into and after how many hours, and which
 * blocks support a bundle or leave room for one. The held behaviour checks support and room on
 * both sides, but only the server changes the world, and it then passes the held slot to
 * BELHHangHerbs.TryHang. The hanging block hands interaction, tooltips and drops to that entity,
 * and it breaks when the block above stops supporting it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace AlvoLor;

/// <summary>
/// Drying herbs: which stacks can be hung under a beam, what they dry into, how long
/// they take, and which blocks can hold or make room for a hanging place
/// (<see cref="BlockLHHangHerbs"/>).
/// </summary>
public static class LHHang
{
    /// <summary>
    /// The held behaviour looks up this code to place a new hanging place.
    /// </summary>
    public static readonly AssetLocation BlockCode = new("alvolor", "hangherbs");

    /// <summary>Clears the client-side shape cache of the hanging places.</summary>
    public static void ClearClientCache() => BELHHangHerbs.ClearShapes();

    /// <summary>
    /// Anything that can be hung: an item of this mod carrying the <c>lhHang</c> attribute,
    /// or a block whose <c>lhHangDriesTo</c> table has an entry for its <c>herb</c> variant.
    /// </summary>
    public static bool IsHangType(CollectibleObject obj)
    {
        // A null code or missing attributes means the stack is not hangable, and this also guards
        // the attribute lookups below.
        if (obj?.Code == null || obj.Attributes == null) return false;
        // Items count only in the alvolor domain, while blocks from any domain count through their
        // drying table.
        if (obj is Item && obj.Code.Domain == "alvolor" && obj.Attributes["lhHang"].Exists)
            return true;
        if (obj is Block b)
        {
            string herb = b.Variant?["herb"];
            if (herb != null && obj.Attributes["lhHangDriesTo"][herb].Exists)
                return true;
        }
        return false;
    }

    public static bool Hangable(ItemStack s) => s?.Collectible != null && IsHangType(s.Collectible);

    /// <summary>What a hung stack dries into: a block form's own drying table, else the
    /// item form's <c>-fresh</c> → <c>state-dried</c> variant.</summary>
    public static CollectibleObject DriedOf(ItemStack s, IWorldAccessor w)
    {
        var obj = s?.Collectible;
        if (obj == null) return null;
        if (obj is Block b)
        {
            string herb = b.Variant?["herb"];
            if (herb != null)
            {
                // A block with a herb variant but no entry in its table returns null here and
                // never reaches the -fresh rule below.
                string to = b.Attributes?["lhHangDriesTo"][herb].AsString(null);
                return to != null ? w.GetItem(new AssetLocation(to)) : null;
            }
        }
        // Only a path ending in -fresh is looked up again with its state variant set to dried, and
        // any other path yields null.
        return obj.Code.Path.EndsWith("-fresh") ? w.GetItem(obj.CodeWithVariant("state", "dried")) : null;
    }

    /// <summary>
    /// Hours a hung stack stays fresh before drying: this stack's <c>lhDryHours</c>
    /// attribute, else the dried form's own, else 24.
    /// </summary>
    public static float DryHours(ItemStack s, IWorldAccessor w)
        => s?.ItemAttributes?["lhDryHours"].AsFloat(0) is float attr and > 0f ? attr
           : DriedOf(s, w)?.Attributes?["lhDryHours"].AsFloat(24) ?? 24f;

    /// <summary>
    /// A block the bundle may hang against: not air, not liquid, not replaceable
    /// (snow, tall grass), not our own hangherbs block, and not plant or leaves material.
    /// </summary>
    public static bool CanHangFrom(Block b) =>
        b is { Id: not 0 } && !b.IsLiquid() && b.Replaceable < 5000 && b is not BlockLHHangHerbs
            && b.BlockMaterial != EnumBlockMaterial.Plant && b.BlockMaterial != EnumBlockMaterial.Leaves;

    /// <summary>Space a bundle can go: air, or a replaceable non-liquid block
    /// that we coexist with (low grass, for instance).</summary>
    public static bool FreeSpace(Block b) =>
        b != null && (b.Id == 0 || b.Replaceable >= 6000 && !b.IsLiquid());
}

/// <summary>
/// Hangs a fresh herb bundle (a harvested bundle in hand) under the block below:
/// if that block can hold hanging things, turns the space below it into a
/// <see cref="BlockLHHangHerbs"/> and hangs the bundle there.
/// </summary>
public class CollectibleBehaviorLHHang(CollectibleObject collObj) : CollectibleBehavior(collObj)
{
    /// <summary>
    /// Runs on client and server alike, and the checks and notices happen on both, but only the
    /// server places the block.
    /// </summary>
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
        EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
    {
        // Acts only on the first event of a press, and only when a block is targeted and no entity
        // is.
        if (!firstEvent || blockSel?.Position == null || entitySel != null) return;
        if (blockSel.Face != BlockFacing.DOWN) return; // only beams and overhangs count
        var world = byEntity.World;
        var player = (byEntity as EntityPlayer)?.Player;

        var support = blockSel.Position;
        // The bundle takes the block one below the clicked support.
        var pos = support.DownCopy();
        var accessor = world.BlockAccessor;

        if (!LHHang.CanHangFrom(accessor.GetBlock(support)))
        {
            LHNotice.Show(world.Api as ICoreClientAPI, "lhhang-nosurface", Lang.Get("alvolor:hang-nosurface"));
            return;
        }

        var atBundle = accessor.GetBlock(pos);
        // A hanging place that is already there counts as room, so more bundles can be added to
        // it. A block whose Replaceable value is from 5000 to 5999 fails both this test and
        // CanHangFrom.
        if (atBundle is not BlockLHHangHerbs && !LHHang.FreeSpace(atBundle))
        {
            LHNotice.Show(world.Api as ICoreClientAPI, "lhhang-noroom", Lang.Get("alvolor:hang-noroom"));
            return;
        }

        // The handling is claimed on both sides once the checks pass, so the item's default use
        // and later behaviours never run, even on the client where nothing else happens.
        handHandling = EnumHandHandling.PreventDefault;
        handling = EnumHandling.PreventSubsequent;

        if (world.Side != EnumAppSide.Server || player == null) return;
        // The claim is checked at the bundle's position, not at the support.
        if (!world.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak)) return;

        // A new hanging place is set only when none is there. If the block code is not registered,
        // nothing is placed, though the click was already marked as handled.
        if (atBundle is not BlockLHHangHerbs)
        {
            var block = world.GetBlock(LHHang.BlockCode);
            if (block == null) return;
            accessor.SetBlock(block.Id, pos);
        }
        // The block entity is fetched after SetBlock, so a freshly placed hanging place's entity
        // gets the held slot.
        if (accessor.GetBlockEntity(pos) is BELHHangHerbs be)
            be.TryHang(player, slot);
    }

    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling)
    {
        var api = inSlot?.Inventory?.Api;
        // The hint appears only for a hangable stack that has a dried form, and any other stack
        // gets the base help unchanged.
        if (api == null || !LHHang.Hangable(inSlot.Itemstack) || LHHang.DriedOf(inSlot.Itemstack, api.World) == null)
            return base.GetHeldInteractionHelp(inSlot, ref handling);
        return
        [
            new WorldInteraction
            {
                // The hang hint comes first, followed by any base hints, and a null base result
                // becomes an empty list.
                ActionLangCode = "alvolor:heldhelp-hang",
                MouseButton = EnumMouseButton.Right,
            },
            ..base.GetHeldInteractionHelp(inSlot, ref handling) ?? [],
        ];
    }

    // A dryable bundle in hand adds the drying tip to its stack tooltip.
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        // The tip depends only on a dried form existing, not on Hangable, and a blank line
        // separates it from the base text.
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        if (LHHang.DriedOf(inSlot?.Itemstack, world) != null)
        {
            dsc.AppendLine();
            dsc.AppendLine($"<font color=\"#c8b98a\">{Lang.Get("alvolor:herb-hang-tip")}</font>");
        }
    }
}

/// <summary>
/// The hanging place: a mount under a beam whose block entity holds the hung bundles.
/// </summary>
public class BlockLHHangHerbs : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // A null player skips the claim check.
        if (byPlayer != null &&
            !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use))
            return false;
        // Without this block entity the base interaction runs instead.
        return world.BlockAccessor.GetBlockEntity(blockSel.Position) is BELHHangHerbs be
            ? be.OnInteract(byPlayer)
            : base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    /// <summary>Breaking the mount drops its bundles, never the mount itself.</summary>
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        // Each non-empty slot gives one stack after Unhung converts it, and a hanging place with
        // no bundles drops nothing, never the block itself.
        var drops = new List<ItemStack>();
        if (world.BlockAccessor.GetBlockEntity(pos) is BELHHangHerbs be)
            foreach (var slot in be.Inventory)
                if (slot is { Empty: false })
                    drops.Add(BELHHangHerbs.Unhung(slot.Itemstack));
        return drops.ToArray();
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        // Drops appear at the block's centre and only on the server.
        if (world.Side == EnumAppSide.Server)
            foreach (var drop in GetDrops(world, pos, byPlayer))
                world.SpawnItemEntity(drop, pos.ToVec3d().Add(0.5, 0.5, 0.5));
        // Empty the slots so the removed entity does not drop the bundles a second time.
        if (world.BlockAccessor.GetBlockEntity(pos) is BELHHangHerbs be)
            foreach (var slot in be.Inventory)
                slot.Itemstack = null;
        // The block is cleared by setting air directly, and the base OnBlockBroken is never
        // called.
        world.PlaySoundAt(new AssetLocation("game:sounds/block/plant"), pos, 0, byPlayer);
        world.BlockAccessor.SetBlock(0, pos);
    }

    /// <summary>If the block above can no longer hold it, the mount breaks and its
    /// bundles come down.</summary>
    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
    {
        base.OnNeighbourBlockChange(world, pos, neibpos);
        // Reacts only when the changed neighbour is one level higher, and then tests the block
        // straight above.
        if (world.Side != EnumAppSide.Server || neibpos.Y != pos.Y + 1) return;
        if (!LHHang.CanHangFrom(world.BlockAccessor.GetBlock(pos.UpCopy())))
            world.BlockAccessor.BreakBlock(pos, null);
    }

    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        var sb = new StringBuilder();
        // Without a block entity the info text is empty.
        if (world.BlockAccessor.GetBlockEntity(pos) is BELHHangHerbs be)
            be.Describe(sb);
        return sb.ToString();
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        => [ new WorldInteraction { ActionLangCode = "alvolor:hang-hint", MouseButton = EnumMouseButton.Right } ];
}

/// <summary>
/// A slot of the mount: one hangable bundle, no stacking.
/// </summary>
public class ItemSlotLHHang(InventoryBase inventory) : ItemSlotSurvival(inventory)
{
    public override int MaxSlotStackSize => 1;
    /// <summary>
    /// A stack must pass both the hangable rule and the base slot's own checks.
    /// </summary>
    public override bool CanHold(ItemSlot sourceSlot) => LHHang.Hangable(sourceSlot?.Itemstack) && base.CanHold(sourceSlot);
}
