// Stand-in for the Gui widget library: the scroll controller (holds an offset; nothing scrolls).
using System;
using Gui.Widgets.Framework;

namespace Gui.Widgets.Gestures;

public sealed class ScrollController : IDisposable
{
    public float Offset { get; private set; }
    public TickerProvider Ticker { get; private set; }

    public ScrollController(object physics = null) { }

    public void Attach(TickerProvider ticker) { Ticker = ticker; }
    public void JumpTo(float offset) { Offset = Math.Max(0, offset); }
    public void Dispose() { Ticker = null; }
}
