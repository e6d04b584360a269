// Stand-in for the Gui widget library: implicitly animated widgets (they keep their arguments).
using System;
using System.Collections.Generic;
using Gui.Rendering.Text;
using Gui.Widgets.Framework;
using Gui.Widgets.Painting;

namespace Gui.Widgets.Animations;

public sealed class Curve
{
    public string Name { get; }

    internal Curve(string name) { Name = name; }
}

public static class Curves
{
    public static readonly Curve EaseOut = new("easeout");
}

public sealed class AnimatedContainer : Widget
{
    public BoxStyle Style { get; }
    public TimeSpan Duration { get; }
    public Curve Curve { get; }
    public Widget Child { get; }

    public AnimatedContainer(BoxStyle style, TimeSpan duration, Curve curve = null, Widget child = null)
    {
        Style = style; Duration = duration; Curve = curve; Child = child;
    }

    internal override IEnumerable<Widget> ChildWidgets => [Child];
}

public sealed class AnimatedText : Widget
{
    public string Content { get; }
    public TextStyle Style { get; }
    public TimeSpan Duration { get; }
    public Curve Curve { get; }

    public AnimatedText(string content, TextStyle style, TimeSpan duration, Curve curve = null)
    {
        Content = content; Style = style; Duration = duration; Curve = curve;
    }

    internal override string OwnText => Content;
}
