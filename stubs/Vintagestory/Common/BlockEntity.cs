// Stand-in for the game's block entities, selections, particles and ambient modifiers (Vintagestory.API.Common).
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block { get; set; }
        readonly List<long> listeners = new();

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            listeners.Add(id);
            return id;
        }
        /// <summary>Stops this block entity's tick listeners (removal and unloading do this).</summary>
        public void UnregisterAllTickListeners()
        {
            foreach (var id in listeners) (Api?.Event as Vintagestory.StandIn.EventApi)?.UnregisterListener(id);
            listeners.Clear();
        }

        /// <summary>On the server: sends this block entity's tree to the clients, which redraw the block when asked.</summary>
        public void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) => (Api?.World.BlockAccessor as Vintagestory.StandIn.BlockAccessor)?.MarkBlockEntityDirty(Pos, redrawOnClient);

        public virtual void Initialize(ICoreAPI api) { Api = api; }
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        public virtual void OnBlockRemoved() => UnregisterAllTickListeners();
        public virtual void OnBlockUnloaded() => UnregisterAllTickListeners();
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X); tree.SetInt("posy", Pos.Y); tree.SetInt("posz", Pos.Z);
            tree.SetString("blockCode", Block?.Code?.ToString());
        }
        /// <summary>
        /// The body is empty here, so Pos is not restored from the tree. The game's BlockEntity
        /// reads posx, posy and posz back into Pos.
        /// </summary>
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }

        public struct CachedAccessPerms
        {
            readonly IWorldAccessor world;
            readonly BlockPos pos;
            readonly IPlayer player;
            public CachedAccessPerms(IWorldAccessor world, BlockPos blockPos, IPlayer player) { this.world = world; pos = blockPos; this.player = player; }
            public bool IsInteractingPlayerAllowedTo(EnumBlockAccessFlags accessToCheck, bool validatePickRange, string thingNameForLog)
                => world.Claims.TryAccess(player, pos, accessToCheck)
                   && (!validatePickRange || player?.Entity == null || player.Entity.Pos.DistanceTo(pos.ToVec3d().Add(0.5, 0.5, 0.5)) <= 8);
        }
    }

    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
    }

    public class EntitySelection
    {
        public Entities.Entity Entity;
    }

    public interface IParticlePropertiesProvider { }

    public class SimpleParticleProperties : IParticlePropertiesProvider
    {
        public float MinQuantity, AddQuantity;
        public int Color;
        public Vec3d MinPos = new(), AddPos = new();
        public Vec3f MinVelocity = new(), AddVelocity = new();
        public float LifeLength = 1, addLifeLength;
        public float MinSize = 1, MaxSize = 1;
        public float GravityEffect { get; set; } = 1;
        public EnumParticleModel ParticleModel { get; set; } = EnumParticleModel.Cube;
        public bool WithTerrainCollision { get; set; } = true;
        public bool ShouldDieInLiquid { get; set; }
        public bool SelfPropelled;
        public bool WindAffected { get; set; }
        public EvolvingNatFloat OpacityEvolve { get; set; }
        public EvolvingNatFloat SizeEvolve { get; set; }
        public EvolvingNatFloat GreenEvolve { get; set; }
        public EvolvingNatFloat BlueEvolve { get; set; }
        public int VertexFlags { get; set; }

        public SimpleParticleProperties() { }
        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength = 1, float gravityEffect = 1, float minSize = 1, float maxSize = 1, EnumParticleModel model = EnumParticleModel.Cube)
        {
            MinQuantity = minQuantity; AddQuantity = maxQuantity - minQuantity; Color = color;
            MinPos = minPos; AddPos = new Vec3d(maxPos.X - minPos.X, maxPos.Y - minPos.Y, maxPos.Z - minPos.Z);
            MinVelocity = minVelocity; AddVelocity = new Vec3f(maxVelocity.X - minVelocity.X, maxVelocity.Y - minVelocity.Y, maxVelocity.Z - minVelocity.Z);
            LifeLength = lifeLength; GravityEffect = gravityEffect; MinSize = minSize; MaxSize = maxSize; ParticleModel = model;
        }
    }

    public class AmbientModifier
    {
        public WeightedFloatArray FogColor;
        public WeightedFloat FogDensity;
        public WeightedFloat FogMin;
        public AmbientModifier EnsurePopulated()
        {
            FogColor ??= new WeightedFloatArray(new float[] { 0, 0, 0 }, 0);
            FogDensity ??= new WeightedFloat(0, 0);
            FogMin ??= new WeightedFloat(0, 0);
            return this;
        }
    }

    public interface IAmbientManager
    {
        IDictionary<string, AmbientModifier> CurrentModifiers { get; }
    }
}
