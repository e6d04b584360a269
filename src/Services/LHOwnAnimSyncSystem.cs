/*
 * Syncs the own player's held-use animations with the registered code prefixes to the server and
 * the other clients. The client sends what started and stopped since its last message; the server
 * starts and stops the same codes on its copy of that player. Register may be called more than once.
 */
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace AlvoLor.Services
{
    [ProtoContract] public class LHOwnAnimMsg { [ProtoMember(1)] public List<string> Start = new(); [ProtoMember(2)] public List<string> Stop = new(); }

    public class LHOwnAnimSyncSystem : ModSystem
    {
        const string Channel = "lhownanimsync";
        static readonly HashSet<string> prefixes = new();
        ICoreClientAPI capi;
        HashSet<string> sent = new();

        public static void Register(string[] animCodePrefixes)
        {
            if (animCodePrefixes == null) return;
            foreach (var p in animCodePrefixes) prefixes.Add(p);
        }

        public override void Start(ICoreAPI api) => api.Network.RegisterChannel(Channel).RegisterMessageType<LHOwnAnimMsg>();

        public override void StartServerSide(ICoreServerAPI api)
        {
            api.Network.GetChannel(Channel).SetMessageHandler<LHOwnAnimMsg>((p, m) =>
            {
                var am = p.Entity?.AnimManager;
                if (am == null) return;
                VervaAnims.Ensure(p.Entity);
                foreach (var c in m.Stop.Where(Synced)) am.StopAnimation(c);
                foreach (var c in m.Start.Where(Synced)) if (!am.IsAnimationActive(c)) am.StartAnimation(c);
            });
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            api.Event.RegisterGameTickListener(_ => Tick(), 50);
        }

        static bool Synced(string code) => code != null && prefixes.Any(code.StartsWith);

        void Tick()
        {
            Entity e = capi.World.Player?.Entity;
            var am = e?.AnimManager;
            var codes = e?.Properties?.Client?.AnimationsByMetaCode?.Keys;
            if (am == null || codes == null) return;
            var now = new HashSet<string>(codes.Where(c => Synced(c) && am.IsAnimationActive(c)));
            if (now.SetEquals(sent)) return;
            capi.Network.GetChannel(Channel).SendPacket(new LHOwnAnimMsg { Start = now.Except(sent).ToList(), Stop = sent.Except(now).ToList() });
            sent = now;
        }
    }
}
