/*
 * Builds one clickable row of a contents menu. The row's nesting level sets its text size, indent
 * and weight, and the row for the current entry gets a brass title on an accent tint. The hover
 * flag, held as local state, lightens the text and background, and colour changes fade over 130
 * ms. A tap calls the row's OnTap callback if one is set.
 */
using System;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Animations;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Lists;
using Gui.Widgets.Painting;
using Gui.Widgets.Scrolling;
using LHCore.Ui;
using OpenTK.Mathematics;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace AlvoLor;

internal sealed class TocRowState : State<TocRow>
{
    /// <summary>
    /// Only the enter and exit handlers change this, through SetState, so the row rebuilds and
    /// animates to the new colours.
    /// </summary>
    bool hover;

    public override Widget Build(BuildContext ctx)
    {
        var w = Widget;
        float size = w.Level == 0 ? 16f : 15f;
        // For example, level 0 indents 8, level 1 indents 22, and level 2 or deeper indents 36.
        float indent = w.Level == 0 ? 8f : w.Level == 1 ? 22f : 36f;
        // The current entry's colour wins over hover, so pointing at the current row does not
        // change its ink.
        var ink = w.Here ? Pal.Brass : hover ? Pal.Parchment : (w.Level == 0 ? Pal.Parchment : Pal.ParchmentDim);
        var ts = T.OneLine(w.Here || w.Level == 0 ? T.Strong(size, ink) : T.Body(size, ink));
        var row = new Row(0, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min, new Widget[]
        {
            new SizedBox(Width: indent),
            new Expanded(new AnimatedText(w.Title, ts, TimeSpan.FromMilliseconds(130), Curves.EaseOut)),
        });
        // The opaque hit test makes the padding and indent respond to the mouse too, not just the
        // text.
        return new MouseRegion(new GestureDetector(new AnimatedContainer(
            new BoxStyle
            {
                Height = w.Height,
                Color = w.Here ? Pal.A(Pal.Accent, 0.12f) : hover ? Pal.A(Pal.Parchment, 0.06f) : Pal.Clear,
                Padding = EdgeInsets.Only(right: 6),
                HitTestBehavior = HitTestBehavior.Opaque,
            },
            TimeSpan.FromMilliseconds(130), Curves.EaseOut, child: row),
            onTap: _ => w.OnTap?.Invoke(),
            onEnter: _ => SetState(() => hover = true),
            onExit: _ => SetState(() => hover = false)),
            cursor: MouseCursor.LinkSelect);
    }
}
