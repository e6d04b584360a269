// Stand-in for the Gui widget library: text input, focus, gestures and pointer widgets.
using System;
using System.Collections.Generic;
using Gui.Widgets.Framework;
using Gui.Widgets.Painting;

namespace Gui.Widgets.Input;

public sealed class PointerEvent { }

public sealed class TextEditingController
{
    public string Text { get; set; }

    public TextEditingController(string text = "") { Text = text; }
}

public sealed class FocusNode
{
    public bool HasFocus { get; internal set; }
}

/// Shows the controller's text; WidgetHost.Type types into it and calls onChanged.
public sealed class TextField : StatefulWidget
{
    public TextEditingController Controller { get; }
    public FocusNode FocusNode { get; }
    public BoxStyle Style { get; }
    public string Hint { get; }
    public Action<string> OnChanged { get; }

    public TextField(TextEditingController controller, FocusNode focusNode, BoxStyle style, string hint = null,
        Action<string> onChanged = null)
    {
        Controller = controller ?? new TextEditingController(); FocusNode = focusNode; Style = style; Hint = hint;
        OnChanged = onChanged;
    }

    public override State CreateState() => new FieldState();

    internal override string OwnText => Controller.Text;

    sealed class FieldState : State<TextField>
    {
        public override Widget Build(BuildContext context) => null;
    }
}

/// Clickable by the texts of its subtree (WidgetHost.Click).
public sealed class GestureDetector : Widget
{
    public Widget Child { get; }
    public Action<PointerEvent> OnTap { get; }
    public Action<PointerEvent> OnEnter { get; }
    public Action<PointerEvent> OnExit { get; }

    public GestureDetector(Widget child, Action<PointerEvent> onTap = null, Action<PointerEvent> onEnter = null,
        Action<PointerEvent> onExit = null)
    {
        Child = child; OnTap = onTap; OnEnter = onEnter; OnExit = onExit;
    }

    internal override IEnumerable<Widget> ChildWidgets => [Child];
}

public sealed class MouseCursor
{
    public static readonly MouseCursor LinkSelect = new("linkselect");

    public string Name { get; }

    MouseCursor(string name) { Name = name; }
}

public sealed class MouseRegion : Widget
{
    public Widget Child { get; }
    public MouseCursor Cursor { get; }

    public MouseRegion(Widget child, MouseCursor cursor = null) { Child = child; Cursor = cursor; }

    internal override IEnumerable<Widget> ChildWidgets => [Child];
}

/// While ignoring, nothing in the subtree can be clicked or typed into.
public sealed class IgnorePointer : Widget
{
    public bool Ignoring { get; }
    public Widget Child { get; }

    public IgnorePointer(bool ignoring, Widget child) { Ignoring = ignoring; Child = child; }

    internal override IEnumerable<Widget> ChildWidgets => [Child];
}
