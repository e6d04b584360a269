// Working replacement for the LHCore helper library: its mod system, ticks, overlay, screen effects, stats, keys and bridge hooks.
using System;
using System.Collections.Generic;
using LHCore.Ui;
using OpenTK.Mathematics;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace LHCore;

/// A notice for one player's screen.
[ProtoContract]
public class LHNoticePacket
{
    [ProtoMember(1)] public string Key;
    [ProtoMember(2)] public string Text;
}

/// Registers the notice channel on both sides; the client shows what arrives.
public class LHCoreSystem : ModSystem
{
    public const string Channel = "lhcore";
    internal static IServerNetworkChannel ServerChannel;

    public override void Start(ICoreAPI api)
    {
        api.Network.RegisterChannel(Channel).RegisterMessageType<LHNoticePacket>();
        LHTicks.Log = api.Logger;
    }

    public override void StartServerSide(ICoreServerAPI api) => ServerChannel = api.Network.GetChannel(Channel);

    public override void StartClientSide(ICoreClientAPI api)
        => api.Network.GetChannel(Channel).SetMessageHandler<LHNoticePacket>(p => LHNotice.Show(api, p.Key, p.Text));
}

public static class LHTicks
{
    internal static ILogger Log;
    static readonly HashSet<string> failed = new();

    /// The handler, with any exception logged once per name and kept from the game loop.
    public static Action<float> W(string name, Action<float> handler) => dt =>
    {
        try { handler(dt); }
        catch (Exception e)
        {
            try { if (failed.Add(name ?? "")) Log?.Error("[lhcore] tick {0} failed: {1}", name, e.Message); }
            catch { }
        }
    };
}

/// The client's hold-to-use bar; Init also drives ScreenFx and captures the client for Sfx.
public static class LHOverlay
{
    static float hold;
    static ICoreClientAPI inited;

    public static float Hold
    {
        get => hold;
        set
        {
            hold = value;
            if (value <= 0) { HoldZone = null; HoldCaption = null; HoldCaptionColor = null; }
        }
    }
    public static float[] HoldZone { get; set; }
    public static string HoldCaption { get; set; }
    public static Vector4? HoldCaptionColor { get; set; }

    public static void Init(ICoreClientAPI capi)
    {
        if (capi == null || capi == inited) return;
        inited = capi;
        Sfx.Capi = capi;
        capi.Event.RegisterGameTickListener(ScreenFx.Step, 0);
    }
}

/// Screen-effect slots: Current eases toward Target; HeartPhase counts beats at HeartBpm.
public static class ScreenFx
{
    public static readonly float[] Target = new float[25];
    public static readonly float[] Current = new float[25];
    public static float HeartBpm { get; set; }
    public static double HeartPhase { get; private set; }

    internal static void Step(float dt)
    {
        HeartPhase += HeartBpm / 60.0 * dt;
        float k = Math.Min(1f, dt * 4f);
        for (int i = 0; i < Target.Length; i++) Current[i] += (Target[i] - Current[i]) * k;
    }
}

public static class LHStats
{
    public static bool TryGet(Entity e, string category, string key, out float value)
    {
        value = 0;
        return e?.Stats != null && e.Stats.TryGetValue(category, key, out value);
    }

    public static void RemoveIfPresent(Entity e, string category, string key)
    {
        if (TryGet(e, category, key, out _)) e.Stats.Remove(category, key);
    }

    public static void SetIfChanged(Entity e, string category, string key, float value)
    {
        if (e?.Stats == null || TryGet(e, category, key, out var cur) && cur == value) return;
        e.Stats.Set(category, key, value, false);
    }
}

/// Restraint and knockout state as other mods write it on the entity; false when nobody does.
public static class LHKeys
{
    public static bool IsBound(Entity e) => e != null && e.WatchedAttributes.GetBool("lhbound");

    public static bool IsKnockedOut(Entity e) => e != null && (e.WatchedAttributes.GetBool("lhko")
        || e.WatchedAttributes.GetLong("lhkoUntil") > (e.World?.ElapsedMilliseconds ?? long.MaxValue));

    public static bool IsMechanical(Entity e) => e != null && e.Attributes.GetBool("mechanical");
}

/// Hooks another mod may set; null until then.
public static class LHBridge
{
    public static Action<EntityAgent, Entity, DamageSource> MeleeHit;
    public static Func<string, bool> ClearPunish;
    public static Action<Entity, bool> Wake;
    public static Action<Entity, float> KnockOut;
    public static Action<IServerPlayer, string> WitnessPoison;
    public static Func<Entity, bool> ArmorStopped;
}
