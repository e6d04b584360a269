// Working replacement for the LHCore helper library: game dialogs that host a Body() widget tree.
using System.Collections.Generic;
using System.Linq;
using Gui.Widgets.Framework;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LHCore.Ui;

/// Builds Body() on open, pumps it each frame, drops it on close.
public abstract class LhDialog : GuiDialog
{
    WidgetHost host;

    protected LhDialog(ICoreClientAPI capi) : base(capi) { Sfx.Capi = capi; }

    protected abstract string Title { get; }
    protected abstract Widget Body();

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        host?.Dispose();
        host = new WidgetHost(Body());
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        host?.Dispose();
        host = null;
    }

    public override void OnRenderGUI(float deltaTime) => host?.Pump(deltaTime);

    public override void OnKeyDown(KeyEvent args)
    {
        if (args.KeyCode == (int)GlKeys.BackSpace && host is { FieldFocused: true })
        {
            host.Type("\b");
            args.Handled = true;
            return;
        }
        base.OnKeyDown(args);
    }

    /// The title, then the texts of the widget tree.
    public List<string> Texts() => [Title, .. host?.Texts() ?? []];
    public bool Click(string text) => host?.Click(text) ?? false;
    public bool Type(string text) => host?.Type(text) ?? false;
}

/// A dialog over a block entity's inventory; one per position.
public abstract class LhBlockDialog : LhDialog
{
    readonly InventoryBase inv;

    protected LhBlockDialog(BlockPos pos, InventoryBase inv, ICoreClientAPI capi) : base(capi)
    {
        BlockEntityPos = pos;
        this.inv = inv;
        IsDuplicate = capi.Gui.OpenedGuis.OfType<LhBlockDialog>().Any(d => d != this && Equals(d.BlockEntityPos, pos));
    }

    public bool IsDuplicate { get; }
    protected BlockPos BlockEntityPos { get; }
    protected virtual double FloatyDialogPosition => 0.5;
    protected virtual double FloatyDialogAlign => 0.5;

    public override bool TryOpen() => !IsDuplicate && base.TryOpen();

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        capi.World.Player?.InventoryManager?.CloseInventory(inv);
        capi.Network.SendBlockEntityPacket(BlockEntityPos, 1001, null);
    }
}
