// Stand-in game engine: network channels between the two sides, each message a real protobuf round trip.
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn
{
    static class Wire
    {
        public static byte[] Pack(object msg)
        {
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.NonGeneric.Serialize(ms, msg);
            return ms.ToArray();
        }
        public static object Unpack(Type t, byte[] data)
        {
            using var ms = new MemoryStream(data);
            return ProtoBuf.Serializer.NonGeneric.Deserialize(t, ms);
        }
    }

    public abstract class Channel : INetworkChannel
    {
        public readonly string Name;
        protected readonly Dictionary<Type, Action<IServerPlayer, object>> handlers = new();
        protected readonly HashSet<Type> types = new();
        protected Channel(string name) { Name = name; }
        public INetworkChannel RegisterMessageType<T>() { types.Add(typeof(T)); return this; }
        /// <summary>Hands a message that came over the wire to its handler.</summary>
        public void Receive(Type t, byte[] data, IServerPlayer from)
        {
            if (handlers.TryGetValue(t, out var h)) h(from, Wire.Unpack(t, data));
        }
        protected void CheckRegistered(Type t)
        {
            if (!types.Contains(t)) throw new InvalidOperationException($"Message type {t.Name} is not registered on channel {Name}");
        }
    }

    public class ServerChannel : Channel, IServerNetworkChannel
    {
        readonly ServerSide side;
        public ServerChannel(ServerSide side, string name) : base(name) { this.side = side; }
        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> messageHandler)
        {
            handlers[typeof(T)] = (p, m) => messageHandler(p, (T)m);
            return this;
        }
        /// <summary>Sends to those players' clients (only the own player has a client here).</summary>
        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            CheckRegistered(typeof(T));
            var data = Wire.Pack(message);
            foreach (var p in players)
                if (p?.PlayerUID == side.Game.OwnPlayerUid)
                    side.Game.Post(() => side.Game.Client.ChannelNamed(Name)?.Receive(typeof(T), data, null));
        }
    }

    public class ClientChannel : Channel, IClientNetworkChannel
    {
        readonly ClientSide side;
        public ClientChannel(ClientSide side, string name) : base(name) { this.side = side; }
        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
        {
            handlers[typeof(T)] = (_, m) => handler((T)m);
            return this;
        }
        public void SendPacket<T>(T message)
        {
            CheckRegistered(typeof(T));
            var data = Wire.Pack(message);
            var game = side.Game;
            game.Post(() => game.Server.ChannelNamed(Name)?.Receive(typeof(T), data, game.Server.PlayerNamed(game.OwnPlayerUid)));
        }
    }

    public class ServerNetwork : IServerNetworkAPI
    {
        readonly ServerSide side;
        public readonly Dictionary<string, ServerChannel> Channels = new();
        public ServerNetwork(ServerSide side) { this.side = side; }
        public INetworkChannel RegisterChannel(string channelName) => Channels[channelName] = new ServerChannel(side, channelName);
        public IServerNetworkChannel GetChannel(string channelName) => Channels.TryGetValue(channelName, out var c) ? c : null;
    }

    /// <summary>An inventory opened by the client, for the server to open too.</summary>
    public class OpenInventoryPacket
    {
        public string InventoryId;
        public BlockPos Pos;
    }

    public class ClientNetwork : IClientNetworkAPI
    {
        readonly ClientSide side;
        public readonly Dictionary<string, ClientChannel> Channels = new();
        public ClientNetwork(ClientSide side) { this.side = side; }
        public INetworkChannel RegisterChannel(string channelName) => Channels[channelName] = new ClientChannel(side, channelName);
        public IClientNetworkChannel GetChannel(string channelName) => Channels.TryGetValue(channelName, out var c) ? c : null;

        /// <summary>The only client packet the mod sends this way is an inventory opening.</summary>
        public void SendPacketClient(object packetClient)
        {
            // Any packet object other than an inventory opening is dropped here without effect,
            // whereas the game's client sends every client packet it is given on to the server.
            if (packetClient is not OpenInventoryPacket p) return;
            var game = side.Game;
            game.Post(() =>
            {
                var inv = (game.Server.Blocks.GetBlockEntity(p.Pos) as Vintagestory.GameContent.BlockEntityContainer)?.Inventory;
                inv?.Open(game.Server.PlayerNamed(game.OwnPlayerUid));
            });
        }

        public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null)
        {
            var game = side.Game;
            var copy = data == null ? null : (byte[])data.Clone();
            game.Post(() => game.Server.Blocks.GetBlockEntity(pos)?.OnReceivedClientPacket(game.Server.PlayerNamed(game.OwnPlayerUid), packetId, copy));
        }
    }
}

namespace Vintagestory.StandIn
{
    /// <summary>Slot clicks in an open block inventory: packet id = slot id, data = [mouse button]. The acting stack is the player's right hand.</summary>
    public class InventoryNetworkUtil : IInventoryNetworkUtil
    {
        readonly InventoryBase inv;
        public InventoryNetworkUtil(InventoryBase inv) { this.inv = inv; }

        public static void Activate(InventoryBase inv, int slotId, EnumMouseButton button, IPlayer player)
        {
            var op = new ItemStackMoveOperation(inv.Api.World, button) { ActingPlayer = player };
            inv[slotId]?.ActivateSlot(player.InventoryManager.ActiveHotbarSlot, ref op);
        }

        public void HandleClientPacket(IPlayer byPlayer, int packetId, byte[] data)
            => Activate(inv, packetId, data is { Length: > 0 } ? (EnumMouseButton)data[0] : EnumMouseButton.Left, byPlayer);

        /// <summary>A refused click: the client's copy goes back to the server's.</summary>
        public void SendInventoryRollback(IServerPlayer byPlayer, int forClientPacketId, byte[] forClientPacketData)
        {
            if (inv.Pos != null && inv.Api is ServerSide s) s.Game.Client.SyncBlockEntity(inv.Pos, s.Blocks.GetBlockEntity(inv.Pos));
        }
    }
}
