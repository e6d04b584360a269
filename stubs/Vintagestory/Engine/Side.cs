// Stand-in game engine: one side (server or client) with its API object, events, tick listeners, logger and class registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn
{
    /// <summary>Prints through the game's sink with a side prefix.</summary>
    public class GameLogger : ILogger
    {
        readonly StandInGame game;
        readonly string side;
        public GameLogger(StandInGame game, string side) { this.game = game; this.side = side; }
        void Log(string level, string format, object[] args)
        {
            string msg;
            try { msg = args == null || args.Length == 0 ? format : string.Format(format, args); } catch (FormatException) { msg = format; }
            game.Print($"[{side} {level}] {msg}");
        }
        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Error(string format, params object[] args) => Log("Error", format, args);
        public void Notification(string format, params object[] args) => Log("Notification", format, args);
        public void Debug(string format, params object[] args) => Log("Debug", format, args);
        public void VerboseDebug(string format, params object[] args) => Log("VerboseDebug", format, args);
        public void Audit(string format, params object[] args) => Log("Audit", format, args);
    }

    /// <summary>Tick listeners and callbacks, and every event of both sides (each side has its own instance).</summary>
    public class EventApi : IServerEventAPI, IClientEventAPI
    {
        class Listener { public long Id; public Action<float> Handler; public int Interval; public long Next, Last; public bool Once; }
        readonly GameSide side;
        readonly List<Listener> listeners = new();
        long nextId = 1;
        public EventApi(GameSide side) { this.side = side; }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long now = side.Game.ElapsedMilliseconds;
            listeners.Add(new Listener { Id = nextId, Handler = onGameTick, Interval = Math.Max(1, millisecondInterval), Next = now + millisecondInterval + initialDelayOffsetMs, Last = now });
            return nextId++;
        }
        public long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay)
        {
            long now = side.Game.ElapsedMilliseconds;
            listeners.Add(new Listener { Id = nextId, Handler = OnTimePassed, Next = now + millisecondDelay, Last = now, Once = true });
            return nextId++;
        }
        public void UnregisterListener(long id) => listeners.RemoveAll(l => l.Id == id);

        /// <summary>Runs every listener that is due; dt is the seconds since its last run.</summary>
        public void RunDue(long now)
        {
            foreach (var l in listeners.Where(l => l.Next <= now).ToList())
            {
                if (!listeners.Contains(l)) continue;
                float dt = (now - l.Last) / 1000f;
                l.Last = now;
                if (l.Once) listeners.Remove(l); else l.Next = now + l.Interval;
                try { l.Handler(dt); }
                catch (Exception e) { side.Logger.Error("Exception in tick listener: {0}", e); }
            }
        }

        public event EntityDelegate OnEntitySpawn, OnEntityLoaded;
        public event EntityDeathDelegate OnEntityDeath;
        public event EntityDespawnDelegate OnEntityDespawn;
        public event PlayerDelegate PlayerJoin, PlayerNowPlaying, PlayerDisconnect;
        public event PlayerDeathDelegate PlayerDeath;
        public event Action LevelFinalize, LeaveWorld;
        public event KeyEventDelegate KeyDown;
        public event MouseEventDelegate MouseDown;
        readonly Dictionary<EnumServerRunPhase, List<Action>> phases = new();
        public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler)
        {
            if (!phases.TryGetValue(runPhase, out var l)) phases[runPhase] = l = new List<Action>();
            l.Add(handler);
        }

        public void FireRunPhase(EnumServerRunPhase p) { if (phases.TryGetValue(p, out var l)) foreach (var h in l) h(); }
        public void FireEntitySpawn(Entity e) => OnEntitySpawn?.Invoke(e);
        public void FireEntityDeath(Entity e, DamageSource s) => OnEntityDeath?.Invoke(e, s);
        public void FireEntityDespawn(Entity e, EntityDespawnData d) => OnEntityDespawn?.Invoke(e, d);
        public void FirePlayerJoin(IServerPlayer p) => PlayerJoin?.Invoke(p);
        public void FirePlayerNowPlaying(IServerPlayer p) => PlayerNowPlaying?.Invoke(p);
        public void FirePlayerDisconnect(IServerPlayer p) => PlayerDisconnect?.Invoke(p);
        public void FirePlayerDeath(IServerPlayer p, DamageSource s) => PlayerDeath?.Invoke(p, s);
        public void FireLevelFinalize() => LevelFinalize?.Invoke();
        public void FireLeaveWorld() => LeaveWorld?.Invoke();
        public void FireKeyDown(KeyEvent e) => KeyDown?.Invoke(e);
        public void FireMouseDown(MouseEvent e) => MouseDown?.Invoke(e);
    }

    /// <summary>Class names from JSON to C# types.</summary>
    public class ClassRegistry : IClassRegistryAPI
    {
        public readonly Dictionary<string, Type> ItemClasses = new(), BlockClasses = new(), BlockEntityClasses = new(),
            CollectibleBehaviors = new(), EntityClasses = new(), EntityBehaviors = new();
        public Type GetBlockEntity(string blockEntityClass) => blockEntityClass != null && BlockEntityClasses.TryGetValue(blockEntityClass, out var t) ? t : null;
    }

    /// <summary>Files under the asset roots: root/&lt;domain&gt;/&lt;path&gt;.</summary>
    public class AssetStore : IAssetManager
    {
        readonly List<string> roots;
        public AssetStore(IEnumerable<string> roots) { this.roots = roots.ToList(); }

        class FileAsset : IAsset
        {
            readonly string file;
            public FileAsset(string file) { this.file = file; }
            public string ToText() => File.ReadAllText(file);
            /// <summary>
            /// This gives null here and never reads the file as an image, whereas the game's assets
            /// decode their file into a bitmap for the client.
            /// </summary>
            public BitmapRef ToBitmap(ICoreClientAPI capi) => null;
        }

        public IAsset TryGet(AssetLocation Location, bool loadAsset = true)
        {
            foreach (var r in roots)
            {
                var f = Path.Combine(r, Location.Domain, Location.Path);
                if (File.Exists(f)) return new FileAsset(f);
            }
            return null;
        }

        /// <summary>Every JSON file under &lt;domain&gt;/&lt;folder&gt; of every root, with its domain.</summary>
        public IEnumerable<(string Domain, string File)> AllIn(string folder)
        {
            foreach (var r in roots)
                if (Directory.Exists(r))
                    foreach (var d in Directory.GetDirectories(r).OrderBy(d => d))
                    {
                        var dir = Path.Combine(d, folder);
                        if (!Directory.Exists(dir)) continue;
                        foreach (var f in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f))
                            yield return (Path.GetFileName(d), f);
                    }
        }
    }

    /// <summary>One side of the game: its API object, world, events and everything loaded for it.</summary>
    public abstract class GameSide : ICoreAPI
    {
        public readonly StandInGame Game;
        public readonly EventApi EventApi;
        public readonly ClassRegistry Registry = new();
        public readonly GameWorld GameWorld;
        public readonly List<ModSystem> Systems = new();
        protected GameSide(StandInGame game, EnumAppSide side)
        {
            Game = game;
            Side = side;
            Logger = new GameLogger(game, side == EnumAppSide.Server ? "Server" : "Client");
            EventApi = new EventApi(this);
            GameWorld = new GameWorld(this);
        }

        public ILogger Logger { get; }
        public EnumAppSide Side { get; }
        public IWorldAccessor World => GameWorld;
        public IAssetManager Assets => Game.Assets;
        public IClassRegistryAPI ClassRegistry => Registry;
        public abstract INetworkAPI Network { get; }
        public IEventAPI Event => EventApi;
        public void RegisterItemClass(string className, Type itemType) => Registry.ItemClasses[className] = itemType;
        public void RegisterBlockClass(string className, Type blockType) => Registry.BlockClasses[className] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockentityType) => Registry.BlockEntityClasses[className] = blockentityType;
        public void RegisterCollectibleBehaviorClass(string className, Type behaviorType) => Registry.CollectibleBehaviors[className] = behaviorType;

        public readonly Dictionary<AssetLocation, EntityType> EntityTypes = new();
        public BlockAccessor Blocks => GameWorld.Accessor;
        public abstract Channel ChannelNamed(string name);
        public GamePlayer PlayerNamed(string uid) => uid != null && GameWorld.Players.TryGetValue(uid, out var p) ? p : null;

        /// <summary>A new entity of a type from entities/, with its behaviours.</summary>
        public Entity CreateEntity(AssetLocation code, long id)
        {
            var type = EntityTypes[code];
            var e = (Entity)Activator.CreateInstance(Registry.EntityClasses[type.Class]);
            e.EntityId = id;
            e.Code = code;
            e.World = GameWorld;
            e.Api = this;
            e.Properties = type.Properties;
            e.AnimManager = new AnimationManager(e);
            foreach (var bj in type.Json["behaviors"] ?? new Newtonsoft.Json.Linq.JArray())
                if (Registry.EntityBehaviors.TryGetValue((string)bj["code"], out var bt))
                    e.SidedBehaviors.Add((EntityBehavior)Activator.CreateInstance(bt, e));
            return e;
        }
        public void InitBehaviors(Entity e)
        {
            var type = EntityTypes[e.Code];
            var list = (type.Json["behaviors"] ?? new Newtonsoft.Json.Linq.JArray()).ToList();
            foreach (var bh in e.SidedBehaviors)
                bh.Initialize(type.Properties, list.Select(j => new Vintagestory.API.Datastructures.JsonObject(j)).FirstOrDefault(j => Registry.EntityBehaviors.TryGetValue(j["code"].AsString(), out var t) && t == bh.GetType()));
        }

        /// <summary>Puts an entity into this side's world; on the server, optionally tells the spawn listeners.</summary>
        public void AddEntity(Entity e, bool fireSpawn)
        {
            GameWorld.LoadedEntities[e.EntityId] = e;
            if (fireSpawn) EventApi.FireEntitySpawn(e);
        }
        public void RemoveEntity(Entity e, EnumDespawnReason reason)
        {
            if (!GameWorld.LoadedEntities.Remove(e.EntityId)) return;
            EventApi.FireEntityDespawn(e, new EntityDespawnData { Reason = reason });
        }
    }
}
