// Stand-in for the Gui widget library: scroll view and scrollbar widgets.
using System.Collections.Generic;
using Gui.Widgets.Framework;
using Gui.Widgets.Gestures;
using OpenTK.Mathematics;

namespace Gui.Widgets.Scroll;

public enum ScrollbarPosition { Left, Right }

public sealed class SingleChildScrollView : Widget
{
    public Widget Child { get; }
    public ScrollController Controller { get; }
    public bool Reverse { get; }

    public SingleChildScrollView(Widget child, ScrollController controller, bool reverse)
    {
        Child = child; Controller = controller; Reverse = reverse;
    }

    internal override IEnumerable<Widget> ChildWidgets => [Child];
}

public sealed class Scrollbar : Widget
{
    public ScrollController Controller { get; }
    public Widget Child { get; }
    public ScrollbarPosition Position { get; }
    public float Width { get; }
    public Vector4? TrackColor { get; }
    public Vector4? ThumbColor { get; }
    public float ThumbRadius { get; }

    public Scrollbar(ScrollController controller, Widget child, ScrollbarPosition position, float width,
        Vector4? trackColor, Vector4? thumbColor, float thumbRadius)
    {
        Controller = controller; Child = child; Position = position; Width = width;
        TrackColor = trackColor; ThumbColor = thumbColor; ThumbRadius = thumbRadius;
    }

    internal override IEnumerable<Widget> ChildWidgets => [Child];
}
