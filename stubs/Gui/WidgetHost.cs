// Stand-in for the Gui widget library: the host that mounts a tree, "draws" it as texts and takes input.
using System;
using System.Collections.Generic;
using System.Linq;
using Gui.Widgets.Animations;
using Gui.Widgets.Basic;
using Gui.Widgets.Input;

namespace Gui.Widgets.Framework;

public sealed class WidgetHost : IDisposable
{
    readonly BuildOwner owner = new();
    Element root;

    public WidgetHost(Widget root) { Update(root); }

    /// Rebuilds against a new root; elements and states are kept where type and key match.
    public void Update(Widget newRoot)
    {
        if (root != null && newRoot != null && Element.CanUpdate(root.Widget, newRoot)) root.Update(newRoot);
        else
        {
            root?.Unmount();
            root = newRoot == null ? null : new Element(newRoot, null, owner);
        }
        owner.Flush();
    }

    /// Advances tickers by dt seconds, then runs pending SetState rebuilds.
    public void Pump(float dt)
    {
        owner.GetTickerProvider().Tick(dt);
        owner.Flush();
    }

    /// The texts as drawn: a tap target's text on a fill (a highlighted row or tab) gets "» ".
    public List<string> Texts()
    {
        owner.Flush();
        var list = new List<string>();
        Draw(root, false, false, list);
        return list;
    }

    static void Draw(Element e, bool tap, bool lit, List<string> into)
    {
        if (e == null) return;
        tap |= e.Widget is GestureDetector;
        var fill = e.Widget switch { Container c => c.Style?.Color, AnimatedContainer a => a.Style?.Color, _ => null };
        lit |= tap && fill?.W > 0;
        var t = e.Widget is RichText rt ? rt.Span?.Shown(rt.DefaultStyle?.Color) : e.Widget.OwnText;
        if (!string.IsNullOrEmpty(t)) into.Add(lit ? "» " + t : t);
        foreach (var c in e.Children) Draw(c, tap, lit, into);
    }

    static List<string> TextsOf(Element e) =>
        e == null ? [] : e.All().Select(x => x.Widget.OwnText).Where(t => !string.IsNullOrEmpty(t)).ToList();

    /// Taps the first (innermost) tap target in tree order whose text is text, else that contains it.
    public bool Click(string text)
    {
        var tap = FindTap(root, text ?? "", true) ?? FindTap(root, text ?? "", false);
        if (tap == null) return false;
        foreach (var f in Fields()) if (f.FocusNode != null) f.FocusNode.HasFocus = false;
        tap();
        owner.Flush();
        return true;
    }

    static Action FindTap(Element e, string text, bool exact)
    {
        if (e == null || e.Widget is IgnorePointer { Ignoring: true }) return null;
        foreach (var c in e.Children)
            if (FindTap(c, text, exact) is { } found) return found;
        bool Has(string s) => s != null && (exact ? s.Equals(text, StringComparison.OrdinalIgnoreCase) : s.Contains(text, StringComparison.OrdinalIgnoreCase));
        if (e.Widget is GestureDetector { OnTap: { } onTap } && Has(string.Join(" ", TextsOf(e))))
            return () => onTap(new PointerEvent());
        if (e.Widget is RichText rt)
            foreach (var (s, r) in rt.Span?.Links() ?? [])
                if (Has(s)) return r.OnTap;
        return null;
    }

    /// Whether a text field has the focus (typed keys then go to it).
    public bool FieldFocused => Fields().Any(f => f.FocusNode is { HasFocus: true });

    IEnumerable<TextField> Fields() => Pointable(root).Select(e => e.Widget).OfType<TextField>();

    static IEnumerable<Element> Pointable(Element e) =>
        e == null || e.Widget is IgnorePointer { Ignoring: true } ? [] : e.Children.SelectMany(Pointable).Prepend(e);

    /// Types into the focused field, else the first one; '\b' deletes a character.
    public bool Type(string text)
    {
        var fields = Fields().ToList();
        var field = fields.FirstOrDefault(f => f.FocusNode is { HasFocus: true }) ?? fields.FirstOrDefault();
        if (field == null) return false;
        foreach (var f in fields) if (f.FocusNode != null) f.FocusNode.HasFocus = f == field;
        var t = field.Controller.Text ?? "";
        foreach (var ch in text ?? "") t = ch == '\b' ? t[..Math.Max(0, t.Length - 1)] : t + ch;
        field.Controller.Text = t;
        field.OnChanged?.Invoke(t);
        owner.Flush();
        return true;
    }

    public void Dispose()
    {
        root?.Unmount();
        root = null;
    }
}
