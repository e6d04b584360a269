// Stand-in game engine: a side's world (blocks, block entities, entities, players) and what it records instead of drawing or playing.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn
{
    public class GameCalendar : IGameCalendar
    {
        readonly StandInGame game;
        public GameCalendar(StandInGame game) { this.game = game; }
        /// <summary>A game hour lasts SecondsPerHour real seconds (the game's 48-minute day).</summary>
        public const double SecondsPerHour = 120;
        public double StartHours = 8;
        /// <summary>
        /// Unlike the game's calendar, time here cannot be sped up, slowed down or paused. It runs
        /// straight from the elapsed milliseconds.
        /// </summary>
        public double TotalHours => StartHours + game.ElapsedMilliseconds / 1000.0 / SecondsPerHour;
    }

    public class LandClaims : ILandClaimAPI
    {
        /// <summary>No claims exist in the stand-in world: everyone may do everything.</summary>
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => true;
    }

    public class Chunk : IWorldChunk
    {
        public bool Modified;
        public void MarkModified() => Modified = true;
    }

    /// <summary>Blocks by position (y &lt;= 0 is solid ground unless set), and their block entities.</summary>
    public partial class BlockAccessor : IBlockAccessor
    {
        readonly GameSide side;
        public readonly Dictionary<BlockPos, int> Ids = new();
        public readonly Dictionary<BlockPos, BlockEntity> Entities = new();
        readonly Chunk chunk = new();
        public BlockAccessor(GameSide side) { this.side = side; }
        GameWorld World => side.GameWorld;

        public int GetId(BlockPos pos) => Ids.TryGetValue(pos, out var id) ? id : pos.Y <= 0 ? World.GroundBlockId : 0;
        public Block GetBlock(BlockPos pos) => World.BlockList[GetId(pos)];
        public BlockEntity GetBlockEntity(BlockPos position) => position != null && Entities.TryGetValue(position, out var be) ? be : null;

        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);
        /// <summary>Replaces the block; the old block entity is removed, the new block's is created. The server's change reaches the client.</summary>
        public void SetBlock(int blockId, BlockPos pos, ItemStack byStack)
        {
            pos = pos.Copy();
            if (Entities.Remove(pos, out var old)) old.OnBlockRemoved();
            Ids[pos] = blockId;
            var block = World.BlockList[blockId];
            if (block.EntityClass != null && side.Registry.GetBlockEntity(block.EntityClass) is Type t)
            {
                var be = (BlockEntity)Activator.CreateInstance(t);
                be.Pos = pos.Copy();
                be.Block = block;
                Entities[pos] = be;
                be.Initialize(side);
                be.OnBlockPlaced(byStack);
            }
            if (side.Side == EnumAppSide.Server) side.Game.Client?.Blocks.SetBlock(blockId, pos, byStack);
            foreach (var f in BlockFacing.ALLFACES)
            {
                var n = pos.AddCopy(f);
                GetBlock(n).OnNeighbourBlockChange(World, n, pos);
            }
            if (side.Side == EnumAppSide.Server) side.Game.Client?.SyncBlockEntity(pos, GetBlockEntity(pos));
        }

        public void ExchangeBlock(int blockId, BlockPos pos)
        {
            Ids[pos.Copy()] = blockId;
            if (GetBlockEntity(pos) is { } be) be.Block = World.BlockList[blockId];
            if (side.Side == EnumAppSide.Server) side.Game.Client?.Blocks.ExchangeBlock(blockId, pos);
        }

        /// <summary>On the client the block is tesselated again: its block entity adds its meshes (recorded, not drawn).</summary>
        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null)
        {
            if (side is not ClientSide client || GetBlockEntity(pos) is not { } be) return;
            var pool = new MeshPool();
            be.OnTesselation(pool, client);
            client.Record($"mesh of {GetBlock(pos).Code} rebuilt ({pool.Added} added)");
        }
        class MeshPool : ITerrainMeshPool
        {
            public int Added;
            public void AddMeshData(MeshData data, int lodLevel = 1) => Added++;
        }
        /// <summary>On the server: the block entity's tree goes to the client's copy, which is tesselated again when asked.</summary>
        public void MarkBlockEntityDirty(BlockPos pos, bool redrawOnClient = false)
        {
            if (side.Side != EnumAppSide.Server) return;
            side.Game.Client?.SyncBlockEntity(pos, GetBlockEntity(pos));
            if (redrawOnClient) side.Game.Client?.Blocks.MarkBlockDirty(pos);
        }
        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
            => GetBlock(pos).OnBlockBroken(World, pos, byPlayer, dropQuantityMultiplier);
        /// <summary>
        /// Every position gets this same chunk object, unlike the game, which returns the chunk
        /// holding that position, or null when it is not loaded.
        /// </summary>
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => chunk;
    }

    /// <summary>A sound the client loaded: it plays for its length unless looped.</summary>
    public class LoadedSound : ILoadedSound
    {
        readonly ClientSide side;
        public readonly SoundParams Params;
        public LoadedSound(ClientSide side, SoundParams p) { this.side = side; Params = p; }
        /// <summary>
        /// A fixed two seconds for every sound, unlike the game, which gives the length of the
        /// audio it loaded.
        /// </summary>
        public float SoundLengthSeconds => 2f;
        public float PlaybackPosition { get; set; }
        public bool IsPlaying { get; private set; }
        public float Volume, Pitch = 1;
        public void Start() { IsPlaying = true; side.Record("sound " + Params.Location + (Params.ShouldLoop ? " (loop)" : "")); }
        public void Stop() => IsPlaying = false;
        public void SetVolume(float val) => Volume = val;
        public void SetPitch(float val) => Pitch = val;
        public void Dispose() => IsPlaying = false;
    }

    /// <summary>A side's world. Sounds, particles and camera shakes go to the client's record; nothing is drawn or played.</summary>
    public class GameWorld : IServerWorldAccessor, IClientWorldAccessor
    {
        readonly GameSide side;
        public readonly BlockAccessor Accessor;
        public readonly List<Block> BlockList = new();
        public readonly List<Item> ItemList = new();
        public readonly Dictionary<AssetLocation, Block> BlocksByCode = new();
        public readonly Dictionary<AssetLocation, Item> ItemsByCode = new();
        public readonly Dictionary<long, Entity> LoadedEntities = new();
        public readonly Dictionary<string, GamePlayer> Players = new();
        public readonly List<GridRecipe> GridRecipes = new();
        public int GroundBlockId;

        public GameWorld(GameSide side)
        {
            this.side = side;
            Accessor = new BlockAccessor(side);
            Rand = new Random(side.Side == EnumAppSide.Server ? 1 : 2);
        }

        public ICoreAPI Api => side;
        public EnumAppSide Side => side.Side;
        public ILogger Logger => side.Logger;
        public Random Rand { get; }
        public IGameCalendar Calendar => side.Game.Calendar;
        public long ElapsedMilliseconds => side.Game.ElapsedMilliseconds;
        public List<CollectibleObject> Collectibles { get; } = new();
        IList<Block> IWorldAccessor.Blocks => BlockList;
        public IBlockAccessor BlockAccessor => Accessor;
        public ILandClaimAPI Claims { get; } = new LandClaims();
        public IPlayer[] AllOnlinePlayers => Players.Values.Where(p => p.Entity != null && p.ConnectionState != EnumClientState.Offline).ToArray<IPlayer>();
        public IClientPlayer Player => side is ClientSide c ? c.OwnPlayer : null;

        public Entity GetEntityById(long entityId) => LoadedEntities.TryGetValue(entityId, out var e) ? e : null;
        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => LoadedEntities.Values.Where(e => Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange
                && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e))).ToArray();
        public IPlayer PlayerByUid(string playerUid) => playerUid != null && Players.TryGetValue(playerUid, out var p) ? p : null;
        public Item GetItem(AssetLocation itemCode) => itemCode != null && ItemsByCode.TryGetValue(itemCode, out var i) ? i : null;
        public Block GetBlock(AssetLocation blockCode) => blockCode != null && BlocksByCode.TryGetValue(blockCode, out var b) ? b : null;

        // Sounds and particles: on the server they are sent to the client, which records them.
        void Sound(AssetLocation loc, string where) => side.Game.Client?.Record("sound " + loc + " at " + where);
        /// <summary>
        /// In each of these overloads only the sound and its place are recorded. Range, volume,
        /// pitch and dualCallByPlayer have no effect, while the game plays the sound with them.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) => Sound(location, atEntity?.ToString());
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) => Sound(location, $"{posx:0.#},{posy:0.#},{posz:0.#}");
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1) => Sound(location, $"{posx:0.#},{posy:0.#},{posz:0.#}");
        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) => Sound(location, pos?.ToString());
        public void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null)
        {
            var p = particlePropertiesProvider as SimpleParticleProperties;
            side.Game.Client?.AddParticles(p == null ? 1 : (int)Math.Max(1, p.MinQuantity + p.AddQuantity / 2));
        }
        public void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1f, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null)
            => side.Game.Client?.AddParticles((int)Math.Max(1, quantity));
        public void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1f, IPlayer dualCallByPlayer = null, Vec3f velocity = null)
            => side.Game.Client?.AddParticles(quantity);

        /// <summary>Drops a stack on the ground (the server keeps it as an item entity and tells what dropped).</summary>
        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            if (itemstack == null || side.Side != EnumAppSide.Server) return null;
            // The velocity argument is never used. The game gives the dropped item entity that
            // motion, or a small random one when it is null.
            var e = new EntityItem { Itemstack = itemstack, Code = new AssetLocation("game:item"), World = this, Api = side };
            e.Pos.SetPos(position.X, position.Y, position.Z);
            side.Game.Server.AddEntity(e, false);
            side.Game.Print($"[dropped] {itemstack.StackSize}x {itemstack.GetName()} ({itemstack.Collectible.Code}) at {position}");
            return e;
        }
        public Entity SpawnItemEntity(ItemStack itemstack, BlockPos pos, Vec3d velocity = null) => SpawnItemEntity(itemstack, pos.ToVec3d().Add(0.5, 0.5, 0.5), velocity);

        /// <summary>The server's death events.</summary>
        public void EntityDied(Entity e, DamageSource src)
        {
            if (side is not ServerSide) return;
            side.EventApi.FireEntityDeath(e, src);
            if (e is EntityPlayer pl && pl.Player is IServerPlayer sp)
            {
                side.EventApi.FirePlayerDeath(sp, src);
                if (sp.PlayerUID == side.Game.OwnPlayerUid) side.Game.Print("[death] You died (" + (src?.Type.ToString() ?? "unknown") + ")");
            }
        }

        public void AddCameraShake(float strength) => side.Game.Client?.Record($"camera shake {strength:0.##}");
        public ILoadedSound LoadSound(SoundParams param) => side is ClientSide c ? new LoadedSound(c, param) : null;
    }
}
