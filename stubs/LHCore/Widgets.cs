// Working replacement for the LHCore helper library: styles, palette, sounds and widgets built from the Gui's own widgets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.StandIn;

namespace LHCore.Ui;

/// Text styles.
public static class T
{
    public static TextStyle Body(float size, Vector4? color = null) => new() { Size = size, Color = color };
    public static TextStyle Strong(float size, Vector4? color = null) => new() { Size = size, Color = color, Bold = true };
    public static TextStyle Title(float size, Vector4? color = null) => new() { Size = size, Color = color, Font = "title" };
    public static TextStyle Num(float size, Vector4? color = null) => new() { Size = size, Color = color, Font = "num" };
    public static TextStyle Plate(float size, Vector4? color = null) => new() { Size = size, Color = color, Font = "plate" };
    public static TextStyle OneLine(TextStyle s) { s.SingleLine = true; return s; }
    public static TextStyle Centered(TextStyle s) { s.Align = TextAlign.Center; return s; }
    public static TextStyle Right(TextStyle s) { s.Align = TextAlign.Right; return s; }
}

/// The palette (dark theme); Light holds the fixed ink-on-paper colours.
public static class Pal
{
    public static bool IsDark => true;
    public static Vector4 Parchment => Hex("e8dcc0");
    public static Vector4 ParchmentDim => Hex("b4a888");
    public static Vector4 Muted => Hex("8c8470");
    public static Vector4 Brass => Hex("c8a050");
    public static Vector4 Accent => Hex("d0a860");
    public static Vector4 OnAccent => Hex("201810");
    public static Vector4 Clear => new(0, 0, 0, 0);
    public static Vector4 Hair => A(Hex("e8dcc0"), 0.2f);
    public static Vector4 Danger => Hex("e0584c");
    public static Vector4 Good => Hex("7cc46c");
    public static Vector4 Fire => Hex("f08838");
    public static Vector4 Water => Hex("5c90d8");

    public static class Light
    {
        public static Vector4 Parchment => Hex("3a2c1c");
        public static Vector4 Brass => Hex("8c5c18");
    }

    public static Vector4 A(Vector4 c, float alpha) => new(c.X, c.Y, c.Z, alpha);
    public static Vector4 Mix(Vector4 a, Vector4 b, float t)
        => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t, a.W + (b.W - a.W) * t);
    public static Vector4 Hex(string rrggbb)
    {
        int v = int.Parse(rrggbb.TrimStart('#'), NumberStyles.HexNumber);
        return new((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f, 1f);
    }
}

public static class Kit
{
    public sealed class ThemeSet
    {
        /// A new style on each access (callers change it).
        public BoxStyle TextFieldStyle => new() { Height = 30, Color = Pal.A(Pal.Parchment, 0.08f), Padding = EdgeInsets.Symmetric(4, 8) };
    }

    public static ThemeSet Theme { get; } = new();
}

/// Sounds, recorded through the client captured by LHOverlay.Init or a dialog.
public static class Sfx
{
    internal static ICoreClientAPI Capi;

    public static void Page() => (Capi as ClientSide)?.Record("sound page");
}

/// A change notifier.
public class Poke
{
    readonly List<Action> listeners = new();

    public void Fire() { foreach (var l in listeners.ToArray()) l(); }
    public void AddListener(Action listener) => listeners.Add(listener);
    public void RemoveListener(Action listener) => listeners.Remove(listener);
}

/// A button; clickable by its label while enabled. The tooltip is not shown as text.
public class Plate : StatelessWidget
{
    readonly string label, tooltip;
    readonly Action onTap;
    readonly bool enabled;
    readonly float width, height, fontSize;

    public Plate(string label, Action onTap, bool enabled, object look, string tooltip, float width, float height, float fontSize,
        bool compact = false, object icon = null, bool square = false)
    {
        this.label = label; this.onTap = onTap; this.enabled = enabled; this.tooltip = tooltip;
        this.width = width; this.height = height; this.fontSize = fontSize;
    }

    public override Widget Build(BuildContext context)
    {
        var box = new SizedBox(width, height, new Text(label, T.Centered(T.Plate(fontSize, enabled ? Pal.Parchment : Pal.Muted))));
        return enabled ? new GestureDetector(box, onTap: _ => onTap?.Invoke()) : box;
    }
}

/// A bookmark tab; clickable by its label; the active one is drawn on a fill.
public class LeatherTab : StatelessWidget
{
    readonly string label;
    readonly bool active;
    readonly Action onTap;

    public LeatherTab(string label, bool active, Action onTap) { this.label = label; this.active = active; this.onTap = onTap; }

    public override Widget Build(BuildContext context)
        => new GestureDetector(new Container(new BoxStyle { Color = active ? Pal.A(Pal.Brass, 0.2f) : null },
            new Text(label, T.OneLine(T.Strong(15, active ? Pal.Brass : Pal.ParchmentDim)))), onTap: _ => onTap?.Invoke());
}

/// An entrance animation; nothing moves here, so it shows its child (a new key gives a new state).
public class Rise : StatefulWidget
{
    public Widget Child { get; }
    public float Offset { get; }
    public int DurationMs { get; }

    public Rise(Widget child, float offset, int durationMs, Key key) : base(key) { Child = child; Offset = offset; DurationMs = durationMs; }

    public override State CreateState() => new RiseState();

    sealed class RiseState : State<Rise>
    {
        public override Widget Build(BuildContext context) => Widget.Child;
    }
}

/// A named skin.
public sealed class Look
{
    public string Name { get; }

    internal Look(string name) { Name = name; }
}

public static class Looks
{
    public static Look Key(string name) => new(name);
    public static Look Slot { get; } = new("slot");
}

/// A look painted behind the child.
public class Surface : StatelessWidget
{
    readonly Widget child;
    readonly float? width, height;

    public Look Look { get; }

    public Surface(Look look, Widget child, float? width = null, float? height = null)
    {
        Look = look; this.child = child; this.width = width; this.height = height;
    }

    public override Widget Build(BuildContext context) => new SizedBox(width, height, child);
}

/// A gauge: fill fraction, colour bands, marker and window; it has no text.
public class Tube : StatelessWidget
{
    public float Value { get; }
    public Vector4 Color { get; }
    public float Width { get; }
    public float Height { get; }
    public (float, Vector4)[] Bands { get; }
    public float Marker { get; }
    public float[] Window { get; }

    public Tube(float value, Vector4 color, float width, float height = 6f, (float, Vector4)[] bands = null, float marker = -1f, float[] window = null)
    {
        Value = value; Color = color; Width = width; Height = height; Bands = bands; Marker = marker; Window = window;
    }

    public override Widget Build(BuildContext context) => new SizedBox(Width, Height, null);
}

/// Calls the builder on mount and again every intervalMs.
public class Live : StatefulWidget
{
    public Func<Widget> Builder { get; }
    public int IntervalMs { get; }

    public Live(Func<Widget> build, int intervalMs) { Builder = build; IntervalMs = intervalMs; }

    public override State CreateState() => new LiveState();

    sealed class LiveState : State<Live>
    {
        float ms;

        public override void InitState() => Element.Owner.GetTickerProvider().Add(OnTick);

        void OnTick(float dt)
        {
            ms += dt * 1000;
            if (ms < Widget.IntervalMs) return;
            ms = 0;
            SetState(() => { });
        }

        public override void Dispose() => Element.Owner.GetTickerProvider().Remove(OnTick);
        public override Widget Build(BuildContext context) => Widget.Builder?.Invoke();
    }
}

/// Widget shorthands (imported with `using static`): layouts skip null children.
public static class W
{
    static Widget[] Kept(Widget[] children) => children?.Where(c => c != null).ToArray() ?? [];

    public static Widget Col(float gap, params Widget[] children) => new Column(gap, children: Kept(children));
    public static Widget ColC(float gap, params Widget[] children)
        => new Column(gap, MainAxisAlignment.Start, CrossAxisAlignment.Center, children: Kept(children));
    public static Widget Row(float gap, params Widget[] children)
        => new Gui.Widgets.Layout.Row(gap, MainAxisAlignment.Start, CrossAxisAlignment.Center, children: Kept(children));
    public static Widget RowTop(float gap, params Widget[] children) => new Gui.Widgets.Layout.Row(gap, children: Kept(children));
    public static Widget Txt(string text, TextStyle style) => new Text(text, style);
    /// The tip shows on hover only, so it is not text.
    public static Widget Tip(Widget child, string tip) => child;
    public static Widget Well(Widget child, float padding, object look = null, object color = null)
        => new Padding(EdgeInsets.Only(padding, padding, padding, padding), child);
    public static Widget Page(Widget child, object look, float padding) => new Padding(EdgeInsets.Only(padding, padding, padding, padding), child);
    public static Widget Caps(string text) => new Text(text, T.Strong(12, Pal.Muted));
    public static Widget Rule(float width) => new SizedBox(width, 1, null);
    public static Widget Box(float width, float height, Widget child) => new SizedBox(width, height, child);
    public static Widget Mid(Widget child) => new Center(child);

    /// The slot's stack (or "(empty)"); a click activates the slot with the held stack.
    public static Widget Slot(ItemSlot slot, SlotController ctl, object look, float size)
    {
        Widget shown = slot?.Itemstack is { } stack ? new ItemStackDisplay(stack, size, size, 48, true) : new Text("(empty)", T.Body(12, Pal.Muted));
        return new GestureDetector(new SizedBox(size, size, shown), onTap: _ => ClientSide.ClickSlot(ctl?.Capi, slot));
    }
}
