// Stand-in for the Gui widget library: inventory slot controller and item stack display.
using System;
using System.Collections.Generic;
using Gui.Widgets.Framework;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Gui.Widgets.Inventory;

/// Holds the inventories whose slots the dialog's slot widgets show.
public sealed class SlotController : IDisposable
{
    public ICoreClientAPI Capi { get; }
    public List<InventoryBase> Inventories { get; } = new();

    public SlotController(ICoreClientAPI capi) { Capi = capi; }

    public void WatchInventory(InventoryBase inv) { if (inv != null && !Inventories.Contains(inv)) Inventories.Add(inv); }
    public void Dispose() { Inventories.Clear(); }
}

/// Shows "name xN" of its stack.
public sealed class ItemStackDisplay : Widget
{
    public ItemStack Stack { get; }
    public float? Width { get; }
    public float? Height { get; }
    public int RenderSize { get; }
    public bool Flag { get; }

    public ItemStackDisplay(ItemStack stack, float? width, float? height, int renderSize, bool flag)
    {
        Stack = stack; Width = width; Height = height; RenderSize = renderSize; Flag = flag;
    }

    internal override string OwnText => Stack == null ? null : $"{Stack.GetName()} x{Stack.StackSize}";
}
