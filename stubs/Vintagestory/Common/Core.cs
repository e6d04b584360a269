// Stand-in for the game's core API (Vintagestory.API.Common): mod systems, the API and world interfaces, players, enums.
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Unlike the game's ModSystem, this stub has no ShouldLoad or ExecuteOrder, so a system here
    /// cannot limit itself to one side or set its load order against other systems.
    /// </summary>
    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ICoreAPI
    {
        ILogger Logger { get; }
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        IAssetManager Assets { get; }
        IClassRegistryAPI ClassRegistry { get; }
        INetworkAPI Network { get; }
        IEventAPI Event { get; }
        void RegisterItemClass(string className, Type itemType);
        void RegisterBlockClass(string className, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterCollectibleBehaviorClass(string className, Type behaviorType);
    }

    public interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay);
        event EntityDelegate OnEntitySpawn;
        event EntityDelegate OnEntityLoaded;
        event EntityDeathDelegate OnEntityDeath;
        event EntityDespawnDelegate OnEntityDespawn;
    }

    public delegate void EntityDelegate(Entity entity);
    public delegate void EntityDeathDelegate(Entity entity, DamageSource damageSource);
    public delegate void EntityDespawnDelegate(Entity entity, EntityDespawnData reasonData);
    public delegate void PlayerDelegate(IServerPlayer byPlayer);
    public delegate void PlayerDeathDelegate(IServerPlayer byPlayer, DamageSource damageSource);
    public delegate void OnEntityAction(EnumEntityAction action, bool on, ref EnumHandling handled);
    public delegate bool ActionConsumable<T>(T t1);
    public delegate ItemSlot NewSlotDelegate(int slotId, InventoryGeneric self);

    public interface ILogger
    {
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void Notification(string format, params object[] args);
        void Debug(string format, params object[] args);
        void VerboseDebug(string format, params object[] args);
        void Audit(string format, params object[] args);
    }

    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        Random Rand { get; }
        IGameCalendar Calendar { get; }
        long ElapsedMilliseconds { get; }
        List<CollectibleObject> Collectibles { get; }
        IList<Block> Blocks { get; }
        IBlockAccessor BlockAccessor { get; }
        ILandClaimAPI Claims { get; }
        IPlayer[] AllOnlinePlayers { get; }
        Entity GetEntityById(long entityId);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        IPlayer PlayerByUid(string playerUid);
        Item GetItem(AssetLocation itemCode);
        Block GetBlock(AssetLocation blockCode);
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null);
        void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1f, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null);
        void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1f, IPlayer dualCallByPlayer = null, Vec3f velocity = null);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        Entity SpawnItemEntity(ItemStack itemstack, BlockPos pos, Vec3d velocity = null);
    }

    public interface IBlockAccessor
    {
        BlockEntity GetBlockEntity(BlockPos position);
        Block GetBlock(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        void ExchangeBlock(int blockId, BlockPos pos);
        void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
    }

    public interface IWorldChunk { void MarkModified(); }

    public interface ILandClaimAPI { bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag); }

    public interface IGameCalendar { double TotalHours { get; } }

    public interface IClassRegistryAPI { Type GetBlockEntity(string blockEntityClass); }

    public interface INetworkAPI { INetworkChannel RegisterChannel(string channelName); }

    public interface IAssetManager { IAsset TryGet(AssetLocation Location, bool loadAsset = true); }

    public interface IAsset
    {
        string ToText();
        BitmapRef ToBitmap(ICoreClientAPI capi);
    }

    public interface IBitmap { }
    public abstract class BitmapRef : IBitmap, IDisposable { public virtual void Dispose() { } }

    public interface IPlayer
    {
        EntityPlayer Entity { get; }
        string PlayerUID { get; }
        string PlayerName { get; }
        IPlayerInventoryManager InventoryManager { get; }
        IWorldPlayerData WorldData { get; }
        BlockSelection CurrentBlockSelection { get; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
        void BroadcastHotbarSlot();
        object OpenInventory(IInventory inventory);
        object CloseInventory(IInventory inventory);
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; }
        EntityControls EntityControls { get; }
    }

    [Flags] public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }
    public enum EnumDamageSource { Block, Player, Fall, Drown, Revive, Void, Explosion, Machine, Unknown, Internal, Entity, Suicide, Weather }
    public enum EnumDamageType { Gravity, Fire, BluntAttack, SlashingAttack, PiercingAttack, Suffocation, Heal, Poison, Hunger, Crushing, Frost, Electricity, Heat, Injury }
    public enum EnumDamageOverTimeEffectType { Unknown = 0, Poison = 1, Bleeding = 2 }
    public enum EnumChatType { OwnMessage, OthersMessage, Notification, CommandSuccess, CommandError, JoinLeave, AllGroups }
    public enum EnumGameMode { Guest, Survival, Creative, Spectator }
    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hammer, Spear, Bow, Shears, Sickle, Hoe, Saw, Chisel, Scythe, Sling, Wrench, Probe, Meter, Drill, Mallet }
    [Flags] public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2, Traverse = 4 }
    public enum EnumMouseButton { Left, Middle, Right, Button4, Button5, None = 255 }
    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }
    public enum EnumItemUseCancelReason { ReleasedMouse, ChangeSlot, Destroyed, Death, MovedAway, Unknown }
    public enum EnumMergePriority { AutoMerge, DirectMerge, ConfirmedMerge }
    public enum EnumEntityAction { None = -1, Forward, Backward, Left, Right, Jump, Sneak, Sprint, Glide, FloorSit, LeftMouseDown, RightMouseDown, Up, Down, CtrlKey, ShiftKey, InWorldLeftMouseDown, InWorldRightMouseDown }
    public enum EnumEntityState { Active, Inactive, Despawned }
    public enum EnumAnimationBlendMode { Add, Average, AddAverage }
    public enum EnumParticleModel { Quad, Cube }
    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Mantle, Plant, Glass, Ceramic, Cloth, Lava, Brick, Fire, Meta, Other }
    public enum EnumTransitionType { Perish, Dry, Burn, Cure, Convert, Ripen, Melt, Harden }
    public enum EnumItemClass { Item, Block }
}
