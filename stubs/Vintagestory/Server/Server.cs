// Stand-in for the game's server API (Vintagestory.API.Server).
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        new IServerWorldAccessor World { get; }
        new IServerNetworkAPI Network { get; }
    }

    public interface IServerEventAPI : IEventAPI
    {
        void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
        event PlayerDelegate PlayerJoin;
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerDisconnect;
        event PlayerDeathDelegate PlayerDeath;
    }

    public interface IServerWorldAccessor : IWorldAccessor { }

    public interface IServerPlayer : IPlayer
    {
        EnumClientState ConnectionState { get; }
        string LanguageCode { get; }
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
    }

    public interface IServerNetworkAPI : INetworkAPI
    {
        IServerNetworkChannel GetChannel(string channelName);
    }

    public interface IServerNetworkChannel : INetworkChannel
    {
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> messageHandler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public enum EnumClientState { Offline, Connecting, Connected, Playing, Queued }
    public enum EnumServerRunPhase { Start, Initialization, Configuration, LoadGamePre, ModsAndConfigReady, GameReady, LevelFinalize, WorldReady, RunGame, Shutdown, Exit }
}
