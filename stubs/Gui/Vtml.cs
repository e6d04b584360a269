// Stand-in for the Gui widget library: the VTML parser and span builder the book pages go through.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Gui.Rendering.Text;
using Gui.Widgets.Spans;
using Vintagestory.API.Common;

namespace Gui.Vtml;

/// One run of text with its markup state; a line break is a run with Text "\n".
public sealed class VtmlElement
{
    public string Text { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public string Href { get; init; }
}

public static class VtmlConverter
{
    static readonly Regex Tag = new(@"<\s*(/?)\s*([a-zA-Z]+)([^>]*?)(/?)\s*>");
    static readonly Regex Href = new(@"href\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);

    /// Handles br, strong/b, i/em, font (attributes dropped), a href and the basic entities;
    /// other tags are skipped with their text kept.
    public static List<VtmlElement> Convert(string vtml, TextStyle baseStyle, ILogger logger = null)
    {
        var list = new List<VtmlElement>();
        int bold = 0, italic = 0, at = 0;
        string href = null;
        void Add(string raw)
        {
            if (raw.Length == 0) return;
            list.Add(new VtmlElement { Text = WebUtility.HtmlDecode(raw), Bold = bold > 0, Italic = italic > 0, Href = href });
        }
        vtml ??= "";
        foreach (Match m in Tag.Matches(vtml))
        {
            Add(vtml[at..m.Index]);
            at = m.Index + m.Length;
            bool close = m.Groups[1].Length > 0;
            int step = close ? -1 : m.Groups[4].Length > 0 ? 0 : 1;
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "br": list.Add(new VtmlElement { Text = "\n", Bold = bold > 0, Italic = italic > 0 }); break;
                case "strong" or "b": bold = Math.Max(0, bold + step); break;
                case "i" or "em": italic = Math.Max(0, italic + step); break;
                case "a":
                    var h = Href.Match(m.Groups[3].Value);
                    href = close ? null : h.Groups[1].Success ? h.Groups[1].Value : h.Groups[2].Value;
                    break;
                case "font": break;
                default: logger?.Warning("vtml: unknown tag <{0}>", m.Groups[2].Value); break;
            }
        }
        Add(vtml[at..]);
        return list;
    }
}

public static class VtmlSpanBuilder
{
    /// A root span whose children are the runs; link runs get a recognizer calling onLinkClick(href).
    public static InlineSpan Build(IEnumerable<VtmlElement> elements, TextStyle baseStyle, Action<string> onLinkClick = null)
    {
        var spans = (elements ?? []).Select(e => (InlineSpan)new TextSpan(e.Text,
            new SpanStyle { Color = baseStyle.Color, Bold = e.Bold || baseStyle.Bold, Italic = e.Italic || baseStyle.Italic },
            null, e.Href == null ? null : new TapRecognizer(() => onLinkClick?.Invoke(e.Href)))).ToList();
        return new TextSpan(null, null, spans, null);
    }
}
