// Stand-in for the Gui widget library: layout widgets (they keep their arguments; no layout math).
using System.Collections.Generic;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Framework;

namespace Gui.Widgets.Layout;

public enum MainAxisAlignment { Start, Center, End, SpaceBetween, SpaceAround, SpaceEvenly }

public enum CrossAxisAlignment { Start, Center, End, Stretch }

public abstract class Flex : Widget
{
    public float Spacing { get; }
    public MainAxisAlignment MainAxisAlignment { get; }
    public CrossAxisAlignment CrossAxisAlignment { get; }
    public MainAxisSize MainAxisSize { get; }
    public IReadOnlyList<Widget> Children { get; }

    protected Flex(float spacing, MainAxisAlignment mainAxisAlignment, CrossAxisAlignment crossAxisAlignment,
        MainAxisSize mainAxisSize, IEnumerable<Widget> children)
    {
        Spacing = spacing; MainAxisAlignment = mainAxisAlignment; CrossAxisAlignment = crossAxisAlignment;
        MainAxisSize = mainAxisSize; Children = children == null ? [] : [.. children];
    }

    internal override IEnumerable<Widget> ChildWidgets => Children;
}

public sealed class Row : Flex
{
    public Row(float spacing = 0, MainAxisAlignment mainAxisAlignment = MainAxisAlignment.Start,
        CrossAxisAlignment crossAxisAlignment = CrossAxisAlignment.Start, MainAxisSize mainAxisSize = MainAxisSize.Max,
        IEnumerable<Widget> children = null)
        : base(spacing, mainAxisAlignment, crossAxisAlignment, mainAxisSize, children) { }
}

public sealed class Column : Flex
{
    public Column(float spacing = 0, MainAxisAlignment mainAxisAlignment = MainAxisAlignment.Start,
        CrossAxisAlignment crossAxisAlignment = CrossAxisAlignment.Start, MainAxisSize mainAxisSize = MainAxisSize.Max,
        IEnumerable<Widget> children = null)
        : base(spacing, mainAxisAlignment, crossAxisAlignment, mainAxisSize, children) { }
}

public sealed class SizedBox : Widget
{
    public float? Width { get; }
    public float? Height { get; }
    public Widget Child { get; }

    public SizedBox(float? Width = null, float? Height = null, Widget Child = null)
    {
        this.Width = Width; this.Height = Height; this.Child = Child;
    }

    internal override IEnumerable<Widget> ChildWidgets => [Child];
}

public sealed class Stack : Widget
{
    public IReadOnlyList<Widget> Children { get; }

    public Stack(IEnumerable<Widget> children) { Children = children == null ? [] : [.. children]; }

    internal override IEnumerable<Widget> ChildWidgets => Children;
}

public sealed class Positioned : Widget
{
    public float? Left { get; }
    public float? Top { get; }
    public float? Right { get; }
    public float? Bottom { get; }
    public float? Width { get; }
    public float? Height { get; }
    public Widget Child { get; }

    public Positioned(float? left, float? top, float? right, float? bottom, float? width, float? height, Widget child)
    {
        Left = left; Top = top; Right = right; Bottom = bottom; Width = width; Height = height; Child = child;
    }

    internal override IEnumerable<Widget> ChildWidgets => [Child];
}

public sealed class Padding : Widget
{
    public EdgeInsets Insets { get; }
    public Widget Child { get; }

    public Padding(EdgeInsets padding, Widget child) { Insets = padding; Child = child; }

    internal override IEnumerable<Widget> ChildWidgets => [Child];
}

public sealed class Spacer : Widget
{
    public int Flex { get; }

    public Spacer(int flex = 1) { Flex = flex; }
}

public sealed class Expanded : Widget
{
    public Widget Child { get; }
    public int Flex { get; }

    public Expanded(Widget child, int flex = 1) { Child = child; Flex = flex; }

    internal override IEnumerable<Widget> ChildWidgets => [Child];
}

public sealed class Center : Widget
{
    public Widget Child { get; }

    public Center(Widget child) { Child = child; }

    internal override IEnumerable<Widget> ChildWidgets => [Child];
}
