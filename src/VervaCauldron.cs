/*
 * Defines the cauldron's three slot types, the cauldron block and the handheld stirrer. The slots
 * decide what may enter: liquid only through a DummySlot, ingredients only in non-legacy herb
 * slots, and fuel only when it has a positive burn temperature. The block sorts right-clicks in a
 * fixed order (stirrer, igniter, quenchable item, busy liquid, ingredient drop, base container
 * logic, then the block entity's own click handler), and it reads heat, foam, phase and wait state
 * from BECauldron for its info text and heat output. The stirrer calls BECauldron.Stir once on the
 * server and drives a one-second hold overlay on the client.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace AlvoLor;

/// Vloeistofslot van de pan; alleen via een DummySlot te vullen, niet te pakken.
public class ItemSlotCauldronLiquid(InventoryBase inv, float litres) : ItemSlotLiquidOnly(inv, litres)
{
    /// <summary>
    /// Only a DummySlot source passes, so a player cannot pour into this slot by hand; only code
    /// that fills it through a DummySlot gets past this check.
    /// </summary>
    public override bool CanHold(ItemSlot sourceSlot) => sourceSlot is DummySlot && base.CanHold(sourceSlot);

    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => sourceSlot is DummySlot && base.CanTakeFrom(sourceSlot, priority);

    /// <summary>
    /// Always false, so the liquid can never be picked up out of this slot.
    /// </summary>
    public override bool CanTake() => false;
}

/// Kruidenslot; alleen ingrediënten, en niets in de oude (legacy) uitvoering.
public class ItemSlotCauldronHerb(InventoryBase inv, bool legacy = false) : ItemSlot(inv)
{
    /// <summary>
    /// A legacy slot rejects everything; otherwise the stack must be a brew ingredient and also
    /// pass the base slot checks.
    /// </summary>
    public override bool CanHold(ItemSlot sourceSlot)
        => !legacy && VervaBrew.IsIngredient(sourceSlot?.Itemstack) && base.CanHold(sourceSlot);

    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => !legacy && VervaBrew.IsIngredient(sourceSlot?.Itemstack) && base.CanTakeFrom(sourceSlot, priority);
}

public class ItemSlotCauldronFuel(InventoryBase inv) : ItemSlot(inv)
{
    /// <summary>
    /// Returns false for an empty slot or stack, and for stacks without combustible properties,
    /// because a missing burn temperature counts as 0.
    /// </summary>
    private static bool Fuel(ItemSlot s, IWorldAccessor w)
        => s?.Itemstack is { } st && (st.Collectible.GetCombustibleProperties(w, st, null)?.BurnTemperature ?? 0) > 0;

    public override bool CanHold(ItemSlot sourceSlot)
        => Fuel(sourceSlot, inventory?.Api?.World) && base.CanHold(sourceSlot);

    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => Fuel(sourceSlot, inventory?.Api?.World) && base.CanTakeFrom(sourceSlot, priority);
}

/// De pan.
public class BlockVervaCauldron : BlockLiquidContainerBase, IIgnitable, IHeatSource
{
    WorldInteraction[]? help;

    /// <summary>
    /// Both GetContainerSlotId overloads return 0, so the base liquid-container logic always reads
    /// and writes inventory slot 0.
    /// </summary>
    public override bool AllowHeldLiquidTransfer => false;
    public override int GetContainerSlotId(BlockPos pos) => 0;
    public override int GetContainerSlotId(ItemStack containerStack) => 0;

    /// De pan geeft warmte af zolang het vuur eronder brandt of nog heet is.
    public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos)
    {
        // With no cauldron block entity there is no heat. A burning fire gives 10; a cooling fire
        // above 60 gives (FireTemp - 20) / 100, capped at 5, so 520 and 1000 both give 5.
        if (world?.BlockAccessor.GetBlockEntity(heatSourcePos) is not BECauldron be) return 0;
        if (be.Burning) return 10;
        return be.FireTemp > 60 ? Math.Min(5, (be.FireTemp - 20) / 100) : 0;
    }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        if (api is not ICoreClientAPI) return;
        // Built once per client API under this cache key and shared by every cauldron; on the
        // server help stays null.
        help = ObjectCacheUtil.GetOrCreate(api, "alvolorCauldronHelp", () =>
        {
            var stirrers = new List<ItemStack>();
            var torch = BlockBehaviorCanIgnite.CanIgniteStacks(api, true);
            // Scans every collectible so the stir hint lists each ItemVervaStirrer.
            foreach (var c in api.World.Collectibles)
                if (c is ItemVervaStirrer) stirrers.Add(new ItemStack(c));
            return new WorldInteraction[]
            {
                new() { ActionLangCode = "alvolor:blockhelp-cauldron-open", MouseButton = EnumMouseButton.Right },
                new() { ActionLangCode = "alvolor:blockhelp-cauldron-stir", MouseButton = EnumMouseButton.Right, Itemstacks = [.. stirrers] },
                // Alleen aansteken als er brandstof is en er nog geen vuur brandt.
                new()
                {
                    ActionLangCode = "alvolor:blockhelp-cauldron-ignite", MouseButton = EnumMouseButton.Right,
                    Itemstacks = [.. torch],
                    GetMatchingStacks = (wi, bs, _) => api.World.BlockAccessor.GetBlockEntity(bs.Position)
                        is BECauldron f && !f.Burning && f.HasFuel ? wi.Itemstacks : null
                }
            };
        });
    }

    /// <summary>
    /// help is null on the server, so an empty array stands in before the base hints are appended.
    /// </summary>
    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        => (help ?? []).Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));

    /// Vuurmaker of blok dat kan ontsteken in de hand.
    static bool IsIgniter(ItemStack s) => s?.Collectible is ItemFirestarter
        || (s?.Block is { } b && b.HasBehavior<BlockBehaviorCanIgnite>(false));

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (blockSel?.Position is null) return false;
        // Stops without any effect when the land claim denies use.
        if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use)) return false;
        var be = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BECauldron;
        var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        var held = slot?.Itemstack;
        // De roerstok regelt het roeren zelf.
        if (held?.Collectible is ItemVervaStirrer) return false;
        // Aansteken met vuur in de hand laten afhandelen.
        if (IsIgniter(held) && be is { Burning: false, HasFuel: true }) return false;
        // Quenchable items are not acted on here.
        if (held != null && held.Collectible.HasBehavior<CollectibleBehaviorQuenchable>(false)) return false;
        // Terwijl de pan bezig is geen vloeistof overgieten.
        if (held?.Collectible is ILiquidInterface && be is { Locked: true })
        {
            LHNotice.Show(world.Api as ICoreClientAPI, "alvolor-cauldron-busy",
                Lang.Get("alvolor:err-cauldron-busy"));
            return true;
        }
        // Ingrediënten uit de hand direct in de pan.
        if (be != null && held != null && VervaBrew.IsIngredient(held) && be.TryDropFromHand(byPlayer, slot)) return true;
        var handled = base.OnBlockInteractStart(world, byPlayer, blockSel);
        // A click the base logic leaves unhandled goes to the block entity unless the player
        // sneaks; it counts as handled even when no block entity exists. A sneaking, unhandled
        // click returns false.
        if (!handled && !byPlayer.WorldData.EntityControls.ShiftKey)
        {
            be?.OnPlayerRightClick(byPlayer);
            return true;
        }

        return handled;
    }

    /// <summary>
    /// Runs the behavior loop itself: PreventDefault from any behavior skips the drop and removal,
    /// and PreventSubsequent returns at once, skipping later behaviors and block-entity cleanup.
    /// </summary>
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        var handled = false;
        foreach (var bh in BlockBehaviors)
        {
            var bhHandling = EnumHandling.PassThrough;
            bh.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier, ref bhHandling);
            if (bhHandling == EnumHandling.PreventDefault) handled = true;
            if (bhHandling == EnumHandling.PreventSubsequent) return;
        }
        if (handled) return;

        // Slopen levert altijd de koude pan op.
        if (world.Side == EnumAppSide.Server && byPlayer?.WorldData.CurrentGameMode != EnumGameMode.Creative)
        {
            // Drops the cold variant, or this block if no cold variant exists, so a lit cauldron
            // comes back unlit.
            var pickBlock = world.GetBlock(CodeWithVariant("state", "cold")) ?? this;
            world.SpawnItemEntity(new ItemStack(pickBlock), pos, null);
            world.PlaySoundAt(Sounds.GetBreakSound(byPlayer), pos, 0, byPlayer);
        }
        // The block entity is told of the break before the position is set to block id 0.
        world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
        world.BlockAccessor.SetBlock(0, pos);
    }

    /// <summary>
    /// Pick-block also gives the cold variant.
    /// </summary>
    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        => new(world.GetBlock(CodeWithVariant("state", "cold")) ?? this);
    /// <summary>
    /// Left empty, so a held cauldron does nothing on attack.
    /// </summary>
    public override void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel, ref EnumHandHandling handling) { }

    /// De pan vult zich niet vanzelf vanuit vloeistofblokken.
    public override void TryFillFromBlock(EntityItem byEntityItem, BlockPos pos) { }

    /// <summary>
    /// A warning takes priority over the foam line. Foam is rounded up, so 2.1 shows as 3, and
    /// TrimEnd keeps a blank line out of the base text.
    /// </summary>
    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        var info = base.GetPlacedBlockInfo(world, pos, forPlayer);
        if (world.BlockAccessor.GetBlockEntity(pos) is BECauldron be)
        {
            var sb = new StringBuilder(info.TrimEnd());
            sb.AppendLine();
            sb.AppendLine(Lang.Get("alvolor:cauldron-heat", Math.Round(be.PotTemp)));
            if (be.WarnKey != null) sb.AppendLine(Lang.Get("alvolor:" + be.WarnKey));
            else if (be.Foaming) sb.AppendLine(Lang.Get("alvolor:cauldron-foam", Math.Ceiling(be.FoamLeft)));
            if (be.PhaseKey != null) sb.AppendLine(Lang.Get("alvolor:" + be.PhaseKey));
            var wait = be.WaitText();
            if (wait != null) sb.AppendLine(wait);
            info = sb.ToString();
        }
        return info;
    }

    // Met het brandende vuur onder de pan iets anders aansteken.
    EnumIgniteState IIgnitable.OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting)
        => api.World.BlockAccessor.GetBlockEntity(pos) is BECauldron be && be.Burning
            ? (secondsIgniting > 2 ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable)
            : EnumIgniteState.NotIgnitable;

    /// <summary>
    /// Leaves the choice to the block entity; a missing one means NotIgnitable.
    /// </summary>
    public EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
        => (api.World.BlockAccessor.GetBlockEntity(pos) as BECauldron)?.IgnitableState(secondsIgniting) ?? EnumIgniteState.NotIgnitable;

    public void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
    {
        // PreventDefault stops the default handling, and the cauldron's fire is lit instead.
        handling = EnumHandling.PreventDefault;
        (api.World.BlockAccessor.GetBlockEntity(pos) as BECauldron)?.Ignite();
    }

}

/// De roerstok in je hand.
public class ItemVervaStirrer : Item
{
    /// <summary>
    /// Hold time, in seconds, that the progress overlay fills over.
    /// </summary>
    const float Seconds = 1;

    static BECauldron? At(IWorldAccessor w, BlockSelection? sel)
        => sel?.Position is { } p ? w.BlockAccessor.GetBlockEntity(p) as BECauldron : null;

    /// <summary>
    /// Uses the stirring animation only while the player is looking at a cauldron.
    /// </summary>
    public override string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Vintagestory.API.Common.Entities.Entity byEntity)
        => At(api.World, ((byEntity as EntityPlayer)?.Player)?.CurrentBlockSelection) != null ? "lhstir" : base.GetHeldTpUseAnimation(activeHotbarSlot, byEntity);

    /// <summary>
    /// Stirring happens once, on the first event; the held steps that follow only drive the
    /// overlay.
    /// </summary>
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        // Alleen bij de eerste keer.
        if (!firstEvent) return;
        var be = At(api.World, blockSel);
        // Any target other than a cauldron gets the base item behavior.
        if (be == null) { base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling); return; }
        handling = EnumHandHandling.PreventDefault;
        if (api.Side == EnumAppSide.Client)
        {
            // The client only starts the overlay at a small non-zero value; the stir itself runs
            // on the server.
            LHOverlay.Hold = 0.01f;
            return;
        }

        // A non-player entity stirs with a null player.
        var player = byEntity is EntityPlayer ep ? ep.Player : null;
        // Stir returns null on success, which wears the tool; otherwise it returns a lang key
        // suffix that is sent as a notice, with no wear. The sound plays in both cases.
        var note = be.Stir(player);
        api.World.PlaySoundAt(new AssetLocation("game:sounds/effect/water-pour"), blockSel.Position, 0, null, true, 12, 0.35f);
        if (note == null)
        {
            DamageItem(api.World, byEntity, slot);
            slot.MarkDirty();
            return;
        }
        if (player is IServerPlayer s) LHNotice.Send(s, "alvolor-stir", "alvolor:" + note);
    }

    public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel)
    {
        if (At(api.World, blockSel) == null) return false;
        // The overlay fraction is secondsUsed / Seconds, capped at 1, so 0.5 seconds shows half
        // full.
        if (api.Side == EnumAppSide.Client) LHOverlay.Hold = Math.Min(1, secondsUsed / Seconds);
        // Keeps the use going until 1.1 seconds, a little past the full overlay.
        return secondsUsed < Seconds + 0.1f;
    }

    /// <summary>
    /// Both stopping and cancelling reset the client overlay to 0.
    /// </summary>
    public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel)
        { if (api.Side == EnumAppSide.Client) LHOverlay.Hold = 0; }
    public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel, EnumItemUseCancelReason cancelReason)
        { if (api.Side == EnumAppSide.Client) LHOverlay.Hold = 0; return true; }

    /// <summary>
    /// The stir hint comes before the base item's hints.
    /// </summary>
    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        => new WorldInteraction[] { new() { ActionLangCode = "alvolor:heldhelp-stir", MouseButton = EnumMouseButton.Right } }.Append(base.GetHeldInteractionHelp(inSlot));
}
