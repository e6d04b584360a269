// Stand-in for the Gui widget library: inline text spans and the tap recognizer of links.
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Rendering.Text;
using OpenTK.Mathematics;

namespace Gui.Widgets.Spans;

public abstract class InlineSpan
{
    /// Texts of this span tree in order.
    internal abstract IEnumerable<string> Texts();
    /// (text, recognizer) of every span that has a recognizer.
    internal abstract IEnumerable<(string, TapRecognizer)> Links();
    /// The text as drawn over ink: a run in another colour is shown in [brackets].
    internal abstract string Shown(Vector4? ink);
}

public sealed class TapRecognizer
{
    public Action OnTap { get; }

    public TapRecognizer(Action onTap) { OnTap = onTap; }
}

public sealed class TextSpan : InlineSpan
{
    public string Text { get; }
    public SpanStyle? Style { get; }
    public IReadOnlyList<InlineSpan> Children { get; }
    public TapRecognizer Recognizer { get; }

    public TextSpan(string text = null, SpanStyle? style = null, IReadOnlyList<InlineSpan> children = null,
        TapRecognizer recognizer = null)
    {
        Text = text; Style = style; Children = children; Recognizer = recognizer;
    }

    IEnumerable<InlineSpan> Kids => Children?.Where(c => c != null) ?? [];

    internal override IEnumerable<string> Texts() => Kids.SelectMany(c => c.Texts()).Prepend(Text ?? "");

    internal override IEnumerable<(string, TapRecognizer)> Links()
    {
        var own = Recognizer == null ? [] : new[] { (string.Concat(Texts()), Recognizer) };
        return own.Concat(Kids.SelectMany(c => c.Links()));
    }

    internal override string Shown(Vector4? ink)
    {
        var own = Style?.Color ?? ink;
        var s = (Text ?? "") + string.Concat(Kids.Select(c => c.Shown(own)));
        return ink == null || Equals(own, ink) || s.Length == 0 ? s : "[" + s + "]";
    }
}
