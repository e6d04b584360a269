/*
 * Shows a HUD panel for a cauldron the player is looking at, as long as it is within 7 blocks and
 * holds water or is burning. Each call reads the cauldron's stage, current slot, progress and
 * warning directly from the block entity. It picks one line of text and passes it to HudPanel.Top
 * together with the phase widget from GuiDialogCauldron.
 */
namespace AlvoLor;

using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using LHCore;
using LHCore.Ui;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;

/// <summary>Надпись над котлом: шар фазы + инструкция, в стопке HUD LHCore.</summary>
public static class CauldronHud
{
    /// <summary>
    /// Gives a colour for each cauldron stage from 1 to 4; any other stage, including 0, gets a
    /// warm default.
    /// </summary>
    public static (double R, double G, double B) StageRgb(int stage) => stage switch
    {
        1 => (0.62, 0.74, 0.92),
        2 => (0.52, 0.9, 0.45),
        3 => (0.98, 0.42, 0.30),
        4 => (1.00, 0.72, 0.25),
        _ => (0.92, 0.72, 0.45)
    };

    public static Widget? Panel(ICoreClientAPI capi)
    {
        var p = capi.World?.Player;
        var sel = p?.CurrentBlockSelection;
        if (sel?.Position == null) return null;
        if (capi.World.BlockAccessor.GetBlockEntity(sel.Position) is not BECauldron cauldron) return null;
        if (!cauldron.HasWater && !cauldron.Burning) return null;
        if (p.Entity.Pos.DistanceTo(sel.Position.ToVec3d().Add(0.5, 0.5, 0.5)) > 7) return null;

        var stage = cauldron.Stage;

        // Stages 3 and 4 pulse between 0.55 and 1, repeating every 160π ms (about half a second)
        // because |sin| has period π; other stages stay at 1.
        var pulse = stage is 3 or 4 ? 0.55f + 0.45f * (float)System.Math.Abs(System.Math.Sin(capi.World.ElapsedMilliseconds / 160.0)) : 1f;

        string? txt;
        if (cauldron.CurSlot >= 0 && cauldron.CurCode != null)
        {
            var stack = cauldron.Inventory[cauldron.CurSlot].Itemstack;
            var nm = stack?.GetName() ?? cauldron.CurCode.ToShortString();
            // Shows progress as a percent of Need, capped at 99; a Need of zero or less shows 0
            // and skips the division.
            var pct = cauldron.Need > 0 ? (int)System.Math.Min(99, cauldron.Progress / cauldron.Need * 100) : 0;
            txt = Lang.Get("alvolor:cauldron-step", cauldron.Seq.Count + 1, nm, pct);
            var inSlot = cauldron.Inventory[cauldron.CurSlot].StackSize;
            if (cauldron.StepWant > inSlot)
                txt += "\n" + Lang.Get("alvolor:cgui-addmore", cauldron.StepWant, inSlot);
        }
        else if (cauldron.HasWater)
        {
            txt = cauldron.WaitText() ?? Lang.Get("alvolor:cgui-dropfirst");
        }
        else
        {
            txt = null; // пустой котёл не мельтешит над головой у игрока
        }

        // A warning key replaces whatever text was chosen above and turns the note to the danger
        // colour below.
        if (cauldron.WarnKey is { } warn) txt = Lang.Get("alvolor:" + warn);

        return HudPanel.Top(W.Col(8f,
            GuiDialogCauldron.Phase(cauldron, 420f, pulse),
            txt == null ? null : new SizedBox(420f, null, W.Txt(txt, HudPanel.Note(cauldron.WarnKey != null ? Pal.Danger : Pal.ParchmentDim))))
        , null);
    }
}
