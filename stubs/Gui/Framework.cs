// Stand-in for the Gui widget library: widgets, keys, states and the element tree that reuses them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gui.Widgets.Framework;

public abstract class Widget
{
    public Key Key { get; }

    protected Widget(Key key = null) { Key = key; }

    /// The child widgets of a plain (not built) widget; nulls are skipped.
    internal virtual IEnumerable<Widget> ChildWidgets => [];
    /// What this widget itself shows as text; subtree texts come from the children.
    internal virtual string OwnText => null;
}

public abstract class Key { }

public sealed class ValueKey<T> : Key
{
    public T Value { get; }

    public ValueKey(T value) { Value = value; }

    public override bool Equals(object obj) => obj is ValueKey<T> k && EqualityComparer<T>.Default.Equals(Value, k.Value);
    public override int GetHashCode() => Value?.GetHashCode() ?? 0;
}

public abstract class StatelessWidget : Widget
{
    protected StatelessWidget(Key key = null) : base(key) { }

    public abstract Widget Build(BuildContext context);
}

public abstract class StatefulWidget : Widget
{
    protected StatefulWidget(Key key = null) : base(key) { }

    public abstract State CreateState();
}

public abstract class State
{
    public StatefulWidget Widget { get; internal set; }
    public Element Element { get; internal set; }

    public virtual void InitState() { }
    public abstract Widget Build(BuildContext context);
    public virtual void Dispose() { }

    /// Runs fn, then marks the element for a rebuild at the host's next flush.
    protected void SetState(Action fn)
    {
        fn?.Invoke();
        Element?.MarkDirty();
    }
}

public abstract class State<T> : State where T : StatefulWidget
{
    public new T Widget => (T)base.Widget;
}

public abstract class BuildContext { }

/// One mounted widget: a built child for stateless/stateful widgets, else the widget's own children.
public sealed class Element : BuildContext
{
    public Widget Widget { get; private set; }
    public BuildOwner Owner { get; }
    public State State { get; }
    public IReadOnlyList<Element> Children => children;
    internal bool Mounted = true, Dirty;
    internal readonly int Depth;
    readonly List<Element> children = new();

    internal Element(Widget widget, Element parent, BuildOwner owner)
    {
        Widget = widget; Owner = owner; Depth = parent == null ? 0 : parent.Depth + 1;
        if (widget is StatefulWidget sw)
        {
            State = sw.CreateState();
            State.Widget = sw; State.Element = this;
            State.InitState();
        }
        Rebuild();
    }

    internal static bool CanUpdate(Widget a, Widget b) => a.GetType() == b.GetType() && Equals(a.Key, b.Key);

    internal void Update(Widget widget)
    {
        Widget = widget;
        if (State != null) State.Widget = (StatefulWidget)widget;
        Rebuild();
    }

    internal void Rebuild()
    {
        Dirty = false;
        IEnumerable<Widget> next = Widget switch
        {
            StatelessWidget s => [s.Build(this)],
            StatefulWidget => [State.Build(this)],
            _ => Widget.ChildWidgets ?? [],
        };
        // An old child is reused by the first new widget of the same type and an equal key.
        var old = new List<Element>(children);
        children.Clear();
        foreach (var w in next)
        {
            if (w == null) continue;
            int i = old.FindIndex(e => CanUpdate(e.Widget, w));
            if (i < 0) { children.Add(new Element(w, this, Owner)); continue; }
            var e = old[i];
            old.RemoveAt(i);
            e.Update(w);
            children.Add(e);
        }
        foreach (var e in old) e.Unmount();
    }

    internal void Unmount()
    {
        Mounted = false;
        foreach (var c in children) c.Unmount();
        State?.Dispose();
    }

    internal void MarkDirty()
    {
        if (!Mounted || Dirty) return;
        Dirty = true;
        Owner.DirtyElements.Add(this);
    }

    /// This element and its subtree in tree order.
    internal IEnumerable<Element> All() => children.SelectMany(c => c.All()).Prepend(this);
}

public sealed class BuildOwner
{
    internal readonly List<Element> DirtyElements = new();
    readonly TickerProvider ticker = new();

    public TickerProvider GetTickerProvider() => ticker;

    /// Rebuilds the elements marked by SetState, parents first.
    internal void Flush()
    {
        while (DirtyElements.Count > 0)
        {
            var batch = DirtyElements.OrderBy(e => e.Depth).ToList();
            DirtyElements.Clear();
            foreach (var e in batch)
                if (e.Mounted && e.Dirty) e.Rebuild();
        }
    }
}

/// Time source of a host: WidgetHost.Pump(dt) calls every added tick with the seconds passed.
public sealed class TickerProvider
{
    readonly List<Action<float>> ticks = new();

    public void Add(Action<float> onTick) => ticks.Add(onTick);
    public void Remove(Action<float> onTick) => ticks.Remove(onTick);
    internal void Tick(float dt) { foreach (var t in ticks.ToArray()) t(dt); }
}
