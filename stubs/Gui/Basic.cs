// Stand-in for the Gui widget library: text, rich text and container widgets.
using System.Collections.Generic;
using Gui.Rendering.Text;
using Gui.Widgets.Framework;
using Gui.Widgets.Painting;
using Gui.Widgets.Spans;

namespace Gui.Widgets.Basic;

public sealed class Text : Widget
{
    public string Content { get; }
    public TextStyle? Style { get; }

    public Text(string text, TextStyle? style = null) { Content = text; Style = style; }

    internal override string OwnText => Content;
}

/// Shows its spans' text concatenated; spans with a recognizer are click targets.
public sealed class RichText : Widget
{
    public InlineSpan Span { get; }
    public TextStyle? DefaultStyle { get; }

    public RichText(InlineSpan span, TextStyle? defaultStyle = null) { Span = span; DefaultStyle = defaultStyle; }

    internal override string OwnText => Span == null ? null : string.Concat(Span.Texts());
}

public sealed class Container : Widget
{
    public BoxStyle Style { get; }
    public Widget Child { get; }

    public Container(BoxStyle style, Widget child) { Style = style; Child = child; }

    internal override IEnumerable<Widget> ChildWidgets => [Child];
}
