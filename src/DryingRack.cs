/*
 * Runs a four-slot drying rack: the block passes clicks to its block entity, whose slots accept
 * only alvolor herb items. Every 4 seconds the server measures the in-game hours since its last
 * tick, adds three times that to each fresh stack's counter, and swaps the stack for its dried
 * variant once the counter reaches lhDryHours (24 by default). The counter lives in the stack's
 * attributes and is removed whenever a stack leaves the rack. The last-tick time is saved with the
 * block, so time spent unloaded is still counted.
 */
namespace AlvoLor;

using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using LHCore;
using LHCore.Ui;

/// <summary>БЛОК ЖЕРДИ: клик передаётся четырёхслотовой сушилке.</summary>
public class BlockLHDryingRack : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // A null player skips the land-claim check; a player without build rights gets false and
        // nothing happens.
        if (byPlayer != null && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak)) return false;
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BELHDryingRack rack) return rack.OnInteract(byPlayer);
        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }
}

/// <summary>Слот жерди: принимает только то, что можно повесить.</summary>
public class ItemSlotLHDryingRack : ItemSlotSurvival
{
    public ItemSlotLHDryingRack(InventoryBase inventory) : base(inventory) { }

    /// <summary>Вешается на жердь только herb-предмет alvolor, у которого есть шейп.</summary>
    public static bool Hangable(ItemStack? stack) =>
        stack?.Collectible?.Code?.Domain == "alvolor"
        && stack.Collectible.Code.Path.StartsWith("herb-")
        && stack.Item?.Shape != null;

    public override bool CanHold(ItemSlot sourceSlot) => Hangable(sourceSlot?.Itemstack) && base.CanHold(sourceSlot);
}

/// <summary>
/// БЛОК ЖЕРДИ: четыре слота под связки трав. Свежие связки копят часы сушки
/// и по достижении нужного срока превращаются в сухой вариант.
/// </summary>
public class BELHDryingRack : BlockEntityContainer
{
    public const int Slots = 4;
    public const float DrySpeed = 3f; // во сколько раз на жерди сохнет быстрее игрового часа

    public override InventoryBase Inventory => inventory;
    public override string InventoryClassName => "lhdryingrack";

    private InventoryGeneric inventory;
    private const string HoursKey = "lhdry"; // накопитель часов сушки в stack.Attributes
    private double lastHours;                // когда жердь считали в последний раз

    public const string LastKey = "lhdryLast";

    /// <summary>
    /// Starts true so the first tesselation builds meshes; a slot change or a load sets it again.
    /// </summary>
    private bool meshDirty = true;
    private readonly MeshData?[] meshes = new MeshData?[Slots];

    public BELHDryingRack()
    {
        // Every slot is an ItemSlotLHDryingRack, so normal slot transfers only accept Hangable
        // stacks.
        inventory = new InventoryGeneric(Slots, null, null, (id, self) => new ItemSlotLHDryingRack(self));
        inventory.BaseWeight = 1f;
        inventory.SlotModified += OnSlotModified;
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        inventory.LateInitialize("lhdryingrack-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);

        var now = api.World.Calendar.TotalHours;
        // If there is no saved time, or the saved time is later than now, counting restarts from
        // now so the first tick never adds a negative or bogus span.
        if (lastHours <= 0 || lastHours > now) lastHours = now;
        if (api.Side == EnumAppSide.Server)
            RegisterGameTickListener(LHTicks.W("DryingRack:80 OnDryTick", OnDryTick), 4000, 0);
    }

    /// <summary>При сносе блока снимаем с пучков накопленные часы сушки.</summary>
    public override void OnBlockBroken(IPlayer? byPlayer = null)
    {
        // Hours are stripped before the base call so the dropped stacks carry no drying counter.
        StripDryHours();
        base.OnBlockBroken(byPlayer);
    }

    internal void StripDryHours()
    {
        foreach (var slot in inventory)
            slot?.Itemstack?.Attributes.RemoveAttribute(HoursKey);
    }

    private void OnSlotModified(int slot) { meshDirty = true; MarkDirty(true); }

    private void OnDryTick(float dt)
    {
        var now = Api.World.Calendar.TotalHours;
        // The elapsed span covers everything since the last tick, so a long gap is caught up in
        // one step; lastHours moves forward even when the span is not positive.
        var hours = now - lastHours;
        lastHours = now;
        if (hours <= 0) return;

        for (var i = 0; i < Slots; i++)
        {
            var slot = inventory[i];
            var stack = slot?.Itemstack;
            // Collectible.Code может быть null
            if (stack?.Collectible?.Code?.Path?.EndsWith("-fresh") != true) continue;

            var dryHours = stack.ItemAttributes?["lhDryHours"]?.AsFloat(24f) ?? 24f;
            var H0 = stack.Attributes.GetFloat(HoursKey, 0f);
            // Example: a 24-hour herb with 20 hours stored and 1.5 in-game hours elapsed reaches
            // 20 + 1.5 × 3 = 24.5 and becomes dried on this tick.
            var H = H0 + (float)(hours * DrySpeed);
            // Whole hours before this tick, used below so the stack is synced only when its
            // integer hour changes, not every 4 seconds.
            var hr = (int)H0;
            // The dried item is found by setting the state variant to dried; if no such item
            // exists, the stack stays fresh and keeps counting.
            if (H >= dryHours && Api.World.GetItem(stack.Collectible.CodeWithVariant("state", "dried")) is { } driedItem)
            {
                stack.Attributes.RemoveAttribute(HoursKey);
                // A new stack of the same size replaces the fresh one, so none of the fresh
                // stack's attributes carry over; MarkDirty(true) redraws the block.
                slot.Itemstack = new ItemStack(driedItem, stack.StackSize);
                slot.MarkDirty();
                meshDirty = true;
                MarkDirty(true);
            }
            else
            {
                stack.Attributes.SetFloat(HoursKey, H);
                if ((int)H != hr) { slot.MarkDirty(); MarkDirty(false); }
            }
        }
    }

    /// <summary>Правый клик с пучком в руках вешает его; с пустой рукой снимает один, с шифтом — все.</summary>
    public bool OnInteract(IPlayer byPlayer)
    {
        if (byPlayer?.Entity == null) return false;
        var hotbar = byPlayer.InventoryManager?.ActiveHotbarSlot;
        var held = hotbar?.Itemstack;
        var shift = byPlayer.Entity.Controls.ShiftKey;

        if (held != null && !shift && ItemSlotLHDryingRack.Hangable(held))
        {
            // The client returns true without changing anything; the server moves a single item,
            // even from a larger stack, into the first empty slot.
            if (Api.Side == EnumAppSide.Server) // вешает только сервер
            {
                var free = -1;
                for (var i = 0; i < Slots; i++)
                    if (inventory[i].Empty) { free = i; break; }
                if (free < 0)
                {
                    LHNotice.Send(byPlayer as IServerPlayer, "lhdryingrack", "alvolor:rack-full");
                    return true;
                }
                var one = hotbar!.TakeOut(1);
                if (one != null)
                {
                    inventory[free].Itemstack = one;
                    inventory[free].MarkDirty();
                    hotbar.MarkDirty();
                }
            }
            return true;
        }

        if (!shift && held != null) return false; // в руках не пучок — обычное поведение

        if (Api.Side == EnumAppSide.Server)
        {
            var moved = 0;
            // An empty hand takes only the first filled slot; shift goes through all four until
            // the player's inventory refuses one, which stops the loop and leaves the rest
            // hanging.
            for (var i = 0; i < Slots; i++)
            {
                var st = inventory[i].Itemstack;
                if (st == null) continue;
                // отдаём без накопленных часов сушки
                var take = st.Clone();
                take.Attributes.RemoveAttribute(HoursKey);
                // The slot is cleared only after the clone is accepted, so a full inventory leaves
                // the rack unchanged.
                if (!byPlayer.InventoryManager.TryGiveItemstack(take)) break;
                inventory[i].Itemstack = null;
                inventory[i].MarkDirty();
                moved++;
                if (!shift) break;
            }
            // The no-space notice is sent only when nothing moved even though something is
            // hanging.
            if (moved == 0 && !inventory.Empty)
                LHNotice.Send(byPlayer as IServerPlayer, "lhdryingrack", "alvolor:rack-nospace");
        }
        return true;
    }

    /// <summary>
    /// Slot centres sit at 0.125, 0.375, 0.625 and 0.875 along X.
    /// </summary>
    public static float SlotX(int i) => 0.125f + i * 0.25f; // 4 зоны по 0.25 блока

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
    {
        if (Api is not ICoreClientAPI capi) return false;
        if (meshDirty) { BuildMeshes(capi); meshDirty = false; }
        for (var i = 0; i < Slots; i++)
            if (meshes[i] != null) mesher.AddMeshData(meshes[i]);
        return false; // саму жердь рисует стандартный тесселятор
    }

    private void BuildMeshes(ICoreClientAPI capi)
    {
        for (var i = 0; i < Slots; i++)
        {
            meshes[i] = null;
            var stack = inventory[i]?.Itemstack;
            if (stack?.Item == null) continue;
            try
            {
                capi.Tesselator.TesselateItem(stack.Item, out MeshData m);
                if (m == null) continue; // листик без шейпа
                var ground = stack.Collectible.GroundTransform; // поза как у лежащего на земле
                if (ground != null) m.ModelTransform(ground);
                // The item model is centred on 0.5, so shifting by x − 0.5 puts it over its slot,
                // and scaling about that point keeps it there; slot 0 shifts by −0.375.
                var x = SlotX(i);
                m.Translate(x - 0.5f, 0f, 0f); // геометрия листа большая — ужимаем до своей клетки
                m.Scale(new Vec3f(x, 0f, 0.5f), 0.62f, 0.9f, 0.62f);
                m.Translate(0f, 0.14f, 0f);    // над жердью
                meshes[i] = m;
            }
            catch (System.Exception e)
            {
                // A failure for one item is logged and leaves only that slot undrawn.
                Api.Logger.Warning("[alvolor] жердь: пучок не нарисовался: {0}", e.Message);
            }
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        if (lastHours > 0) tree.SetDouble(LastKey, lastHours);
    }

    /// <summary>Сушит сразу, не дожидаясь тика.</summary>
    public void DryNow() => OnDryTick(0f);

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
    {
        base.FromTreeAttributes(tree, world);
        // Only the server takes the saved time, since only the server ticks.
        if (world?.Side == EnumAppSide.Server && tree.HasAttribute(LastKey))
            lastHours = tree.GetDouble(LastKey, 0);
        meshDirty = true;
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        if (inventory.Empty) { dsc.AppendLine(Lang.Get("alvolor:rack-empty")); return; }

        for (var i = 0; i < Slots; i++)
        {
            var stack = inventory[i].Itemstack;
            if (stack == null) continue;
            var line = stack.GetName();
            // сколько осталось сушить
            if (stack.Collectible.Code.Path.EndsWith("-fresh"))
            {
                var dryHours = stack.ItemAttributes?["lhDryHours"]?.AsFloat(24f) ?? 24f;
                var H = stack.Attributes.GetFloat(HoursKey, 0f);
                // Under half an hour stored, no countdown is shown. Example: 24 hours needed with
                // 6 stored gives ceil(18 / 3) = 6 in-game hours left.
                if (H > 0.5f)
                    line += " — " + Lang.Get("alvolor:rack-drying", (int)System.Math.Ceiling((dryHours - H) / DrySpeed));
            }
            dsc.AppendLine(line);
        }
        dsc.AppendLine(Lang.Get("alvolor:rack-hint"));
    }
}
