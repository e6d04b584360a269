/*
 * Builds the cauldron's dialog body as a widget tree that Live rebuilds from BuildBody with an
 * interval of 125, so each pass reads the block entity again instead of caching it. Unless the
 * dialog is a duplicate, the constructor attaches a slot controller to the inventory, and closing
 * the dialog disposes it. BuildBody puts together the phase header, the herb slot with its
 * dissolve progress and warnings, the ledger of dissolved herbs, the fuel slot with water and heat
 * gauges, and the batch outcome. StageCol and Phase are public and static so other views can reuse
 * them.
 */
using System;
using System.Collections.Generic;
using Gui.Core.Layout;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Input;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common.Entities;
using static LHCore.Ui.W;

namespace AlvoLor;

public class GuiDialogCauldron : LhBlockDialog
{
    readonly string title;
    readonly SlotController slots;

    /// <summary>
    /// Wd is the body width and Rw is the width of content placed beside a 48-wide slot. Gap serves
    /// as both spacing and text size.
    /// </summary>
    const float Wd = 440, Lw = 52, Gap = 14, Rw = 374;

    public override string DialogCode => "alvolorcauldron";
    protected override double FloatyDialogPosition => 0.6;
    protected override double FloatyDialogAlign => 0.8;

    public GuiDialogCauldron(string title, InventoryBase inv, BlockPos pos, ICoreClientAPI capi) : base(pos, inv, capi)
    {
        this.title = title;
        // A duplicate dialog returns before slots is assigned, which is why OnGuiClosed disposes
        // it with a null-conditional call.
        if (IsDuplicate) return;
        slots = new SlotController(capi);
        slots.WatchInventory(inv);
    }

    protected override string Title => title;

    /// <summary>
    /// The block entity is looked up on every access, and the result is null if the block there is
    /// no longer a BECauldron.
    /// </summary>
    BECauldron? BE => capi.World.BlockAccessor.GetBlockEntity(BlockEntityPos) as BECauldron;
    public void UpdateContents() { }

    protected override Widget Body() => new Live(BuildBody, 125);

    public static Vector4 StageCol(int stage)
    {
        var (r, g, b) = CauldronHud.StageRgb(stage);
        var col = new Vector4((float)r, (float)g, (float)b, 1f);
        // The light palette blends the stage colour halfway toward parchment.
        return Pal.IsDark ? col : Pal.Mix(col, Pal.Light.Parchment, 0.5f);
    }

    public static Widget Phase(BECauldron be, float width, float pulse = 1f)
    {
        var st = be.Stage;
        var col = StageCol(st);
        // The phase text receives the pot temperature rounded and the remaining foam rounded up.
        var name = !be.HasWater ? Lang.Get("alvolor:cgui-nowater") : Lang.Get("alvolor:cgui-phase-" + st, Math.Round(be.PotTemp), Math.Ceiling(be.FoamLeft));
        // While boiling, the bar shows Boil over a blue, green and red band gradient. Otherwise it
        // maps temperature from 20 to 96, so a PotTemp of 58 gives (58-20)/76 = 0.5.
        return Col(8f, new SizedBox(width, null, Txt(name, T.OneLine(T.Title(19f, Pal.A(col, pulse))))),
            be.Boiling
                ? new Tube(0f, col, width, 2f, new[] { (BECauldron.EvenFrom, Pal.Hex("8ca8d6")), (BECauldron.EvenTo, Pal.Hex("88d470")), (1f, Pal.Hex("e6684c")) }, be.Boil)
                : new Tube(Math.Clamp((be.PotTemp - 20f) / 76f, 0f, 1f), Pal.Fire, width, 2f));
    }

    static Widget Section(string caps, string? tip = null) => Col(2f, Tip(Caps(caps), tip), Rule(Wd));

    Widget BuildBody()
    {
        var be = BE;
        // A placeholder is shown until the block entity is available.
        if (be is null) return Txt("…", T.Body(Gap, Pal.Muted));

        Widget now;
        // A herb is dissolving only when a current slot and a current code are both set.
        if (be.CurSlot >= 0 && be.CurCode is not null)
        {
            var name = be.Inventory[be.CurSlot].Itemstack?.GetName() ?? be.CurCode.ToShortString();
            // A Need of zero gives 0 rather than dividing by it. For example, Progress 3 with Need
            // 12 gives 0.25.
            var frac = be.Need > 0 ? Math.Clamp(be.Progress / be.Need, 0f, 1f) : 0f;
            var cur = be.Inventory[be.CurSlot].StackSize;
            // The add-more line appears only while StepWant exceeds the stack size, and the cold
            // warning appears whenever dissolving is not Active.
            now = Col(6f, Txt(Lang.Get("alvolor:cgui-dissolving", name), T.Strong(15f)),
                new Tube(frac, be.Active ? Pal.Good : Pal.Muted, Rw),
                be.StepWant > cur ? Txt(Lang.Get("alvolor:cgui-addmore", be.StepWant, cur), T.Body(Gap)) : null,
                be.Active ? null : Txt(Lang.Get("alvolor:cauldron-cold", Math.Round(be.StepMin)), T.Body(Gap, Pal.Danger)));
        }
        else
        {
            // Without water there is no hint. With water, WaitText wins and falls back to the
            // drop-first text.
            var hint = be.HasWater ? be.WaitText() ?? Lang.Get("alvolor:cgui-dropfirst") : null;
            now = Col(4f, hint is null ? null : Txt(hint, T.Body(15f)), Txt(Lang.Get("alvolor:cgui-dropone"), T.Body(Gap, Pal.Muted)));
        }

        var warn = be.WarnKey;
        var done = DoneCells(be);

        var wfrac = be.CapacityLitres > 0 ? Math.Clamp(be.Litres / be.CapacityLitres, 0f, 1f) : 0f;
        // Heat uses a fixed 1400 scale. The marked window uses the same scale with its top capped,
        // so a range of 700..1600 becomes 0.5..1.0.
        var tfrac = Math.Clamp(be.PotTemp / 1400f, 0f, 1f);
        var window = be.Brewing && be.StepMax > 0 ? new[] { be.StepMin / 1400f, Math.Min(be.StepMax, 1400f) / 1400f } : null;

        // Slot 0 holds the liquid, slot 1 the herb and slot 8 the fuel.
        var contents = be.Inventory[BECauldron.LiquidSlot].Itemstack;
        var ofWater = contents is null
            ? Lang.Get("alvolor:cauldron-empty", be.CapacityLitres)
            : Lang.Get("alvolor:cauldron-liquid", Math.Round(be.Litres, 1), be.CapacityLitres, contents.GetName());
        // The window note appears only while brewing and when StepMax is below 1500.
        var heatNote = be.Brewing && be.StepMax < 1500 ? Lang.Get("alvolor:cauldron-window", Math.Round(be.StepMin), Math.Round(be.StepMax)) : null;

        var gauges = Col(6f,
            Tip(Gauge(Lang.Get("alvolor:cgui-water"), $"{Math.Round(be.Litres, 1)} / {be.CapacityLitres} {Lang.Get("alvolor:cgui-litres")}",
                    new Tube(wfrac, Pal.Water, Rw)), ofWater),
            Tip(Gauge(Lang.Get("alvolor:cgui-heat"), $"{Math.Round(be.PotTemp)} °C",
                    new Tube(tfrac, Pal.Mix(Pal.Fire, Pal.Hex("f4d06a"), 1 - tfrac), Rw, 2f, null, -1f, window)), heatNote));

        var fire = be.Burning
            ? Lang.Get("alvolor:cauldron-fire-on", be.MaxTemp, Math.Ceiling(be.BurnLeft))
            : Lang.Get(be.HasFuel ? "alvolor:cauldron-fire-off" : "alvolor:cauldron-fire-nofuel");

        var body = Col(12f,
            Tip(Phase(be, Wd), Lang.Get("alvolor:cauldron-howto")),

            Col(8f,
                Section(Lang.Get("alvolor:cgui-slot-herbs")),
                RowTop(Gap,
                    Slot(be.Inventory[BECauldron.DropSlot], slots, null, 48f),
                    new SizedBox(Rw, null, now)),
                warn is not null ? new SizedBox(Wd, null, Txt(Lang.Get("alvolor:" + warn), T.Strong(Gap, Pal.Danger))) : null,
                done),

            Col(8f,
                Section(Lang.Get("alvolor:cgui-sec-fire")),
                RowTop(Gap,
                    Slot(be.Inventory[BECauldron.FuelSlot], slots, null, 48f),
                    new SizedBox(Rw, null, gauges)),
                new SizedBox(Wd, null, Txt(fire, T.Body(Gap, be.Burning ? Pal.Muted : Pal.ParchmentDim)))),

            Outcome(be));

        return new SizedBox(Wd, null, body);
    }

    static Widget Gauge(string label, string value, Widget bar) => Col(4f,
        new SizedBox(Rw, null, new Row(0f, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Max,
            new Widget[] { Caps(label), new Spacer(1), Txt(value, T.Num(Gap)) })),
        bar);

    // ── the assortment, ledgered, in dissolve order ──────────────
    Widget? DoneCells(BECauldron be)
    {
        // Returns null when nothing has dissolved, so the herb section gets no ledger row.
        if (be.Seq.Count == 0) return null;
        var cells = new List<Widget>();
        for (var i = 0; i < be.Seq.Count; i++)
        {
            // Entries are listed in dissolve order. The code is resolved as an item first, then as
            // a block, and if both fail the cell shows the short code and "?".
            var (code, amt) = be.Seq[i];
            var it = capi.World.GetItem(code);
            var bl = it is null ? capi.World.GetBlock(code) : null;
            var stack = it is not null ? new ItemStack(it) : bl is not null ? new ItemStack(bl) : null;
            var name = stack?.GetName() ?? code.ToShortString();
            Widget icon = stack is not null
                ? new IgnorePointer(true, new ItemStackDisplay(stack, 34, 34, 48, true))
                : Txt("?", T.Body(Gap, Pal.Muted));
            Widget cell = new Surface(Looks.Slot, new Stack(new Widget[] {
                Box(40, 40, Mid(icon)),
                new Positioned(0, 24, null, null, 38, 16, new Text(amt.ToString(), T.Right(T.Num(13f, Pal.Hex("ffffff"))))) }), 40, 40);
            // The tooltip numbers entries starting at 1.
            cells.Add(Tip(cell, $"{i + 1}. {name} ×{amt}"));
        }
        return Row(8f,
            Txt(Lang.Get("alvolor:cgui-inpot"), T.OneLine(T.Body(Gap, Pal.Muted))),
            Row(4f, cells.ToArray()));
    }

    static Widget? Outcome(BECauldron be)
    {
        var parts = new List<Widget>();
        if (be.Brewing)
        {
            // The misses line shows quality as a percentage and the streak out of 3.
            if (be.FoamMisses > 0) parts.Add(Txt(Lang.Get("alvolor:cauldron-misses", be.FoamMisses, Math.Round(be.Quality * 100f), be.Streak, BECauldron.MaxStreak), T.Body(Gap, Pal.Danger)));
            if (be.DropBurns > 0) parts.Add(Txt(Lang.Get("alvolor:cauldron-burnt-drop", be.DropBurns), T.Body(Gap, Pal.Danger)));
        }
        else if (be.Result is not null)
        {
            string line;
            if (be.Result.StartsWith("cauldron-done"))
            {
                // ResultArg is pipe-separated as kind|x|y|z, with defaults of "100", "0" and "0"
                // when a field is absent. For "a|80|2|1", the kind comes from the key verva-a.
                var a = (be.ResultArg ?? "").Split('|');
                var kind = a.Length > 0 ? Lang.Get("alvolor:verva-" + a[0]) : "?";
                line = Lang.Get("alvolor:" + be.Result, kind, a.Length > 1 ? a[1] : "100", a.Length > 2 ? a[2] : "0", a.Length > 3 ? a[3] : "0");
            }
            else line = Lang.Get("alvolor:" + be.Result);
            // An exact "cauldron-done" is shown in the good colour, other done variants in brass,
            // and any other result in the danger colour.
            var col = be.Result == "cauldron-done" ? Pal.Good : be.Result.StartsWith("cauldron-done") ? Pal.Brass : Pal.Danger;
            parts.Add(Txt(line, T.Strong(15f, col)));
        }
        // Returns null when there is neither a brewing problem nor a result to report.
        if (parts.Count == 0) return null;
        return new SizedBox(Wd, null, Col(4f, parts.ToArray()));
    }

    public override void OnGuiClosed()
    {
        // The base closes first, and then the slot controller, if one exists, is disposed.
        base.OnGuiClosed();
        slots?.Dispose();
    }
}
