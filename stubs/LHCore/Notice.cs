// Working replacement for the LHCore helper library: notices and the HUD panel stack.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Gui.Rendering.Text;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.StandIn;

namespace LHCore.Ui;

public static class LHNotice
{
    static readonly Dictionary<string, (ICoreClientAPI Api, string Text, long At)> last = new();

    /// Localized in the player's language and sent to that player's client.
    public static void Send(IServerPlayer player, string channel, string langKey, params object[] args)
    {
        if (player != null) SendText(player, channel, Lang.GetL(player.LanguageCode, langKey, args));
    }

    /// Sent verbatim to that player's client.
    public static void SendText(IServerPlayer player, string channel, string text, object extra = null)
    {
        if (player == null) return;
        var ch = (player.Entity?.Api as ICoreServerAPI)?.Network.GetChannel(LHCoreSystem.Channel) ?? LHCoreSystem.ServerChannel;
        ch?.SendPacket(new LHNoticePacket { Key = channel, Text = text }, player);
    }

    /// Shows a notice on this client; the same key and text again within a second is dropped.
    public static void Show(ICoreClientAPI capi, string key, string text, object extra = null)
    {
        if (capi == null) return;
        long now = capi.World.ElapsedMilliseconds;
        key ??= "";
        if (last.TryGetValue(key, out var l) && l.Api == capi && l.Text == text && now - l.At < 1000) return;
        last[key] = (capi, text, now);
        ((ClientSide)capi).Game.Print("[notice] " + text);
    }
}

/// Panel builders per client, called every tick; non-null panels are shown in order.
public static class LhHud
{
    sealed class Panel
    {
        public double Order;
        public Func<Widget> Build;
        public WidgetHost Host;
    }

    static readonly ConditionalWeakTable<ICoreClientAPI, List<Panel>> huds = new();

    public static void Add(ICoreClientAPI capi, Func<Widget> build, double order)
    {
        if (capi == null || build == null) return;
        if (!huds.TryGetValue(capi, out var list))
        {
            huds.Add(capi, list = new List<Panel>());
            capi.Event.RegisterGameTickListener(dt => Tick(list, dt), 0);
        }
        list.Add(new Panel { Order = order, Build = build });
        list.Sort((a, b) => a.Order.CompareTo(b.Order));
    }

    static void Tick(List<Panel> list, float dt)
    {
        foreach (var p in list)
            try
            {
                var w = p.Build();
                if (w == null) { p.Host?.Dispose(); p.Host = null; continue; }
                if (p.Host == null) p.Host = new WidgetHost(w); else p.Host.Update(w);
                p.Host.Pump(dt);
            }
            catch (Exception) { p.Host?.Dispose(); p.Host = null; }
    }

    /// The texts of the panels shown now (built as a frame would), in order, "--" between panels.
    public static List<string> Texts(ICoreClientAPI capi)
    {
        var res = new List<string>();
        if (capi == null || !huds.TryGetValue(capi, out var list)) return res;
        Tick(list, 0);
        foreach (var p in list.Where(p => p.Host != null))
        {
            if (res.Count > 0) res.Add("--");
            res.AddRange(p.Host.Texts());
        }
        return res;
    }
}

/// Placement and chrome of HUD panels (nothing is drawn, so they only wrap their content).
public static class HudPanel
{
    public static Widget Top(Widget content, object extra = null) => content;
    public static Widget Corner(Widget content) => content;
    public static Widget Frame(Widget content) => new Padding(Gui.Rendering.EdgeInsets.Symmetric(6, 10), content);
    public static Widget Action(Widget content) => new Center(content);
    public static Widget Line(string text, TextStyle style, float width) => new SizedBox(width, null, new Text(text, style));
    public static TextStyle Title() => T.Title(18, Pal.Parchment);
    public static TextStyle Note(Vector4 color) => T.Body(14, color);
}
