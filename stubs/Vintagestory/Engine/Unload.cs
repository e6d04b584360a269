// Stand-in game engine: a block entity saved away and loaded again, as when its chunk unloads and later loads.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.StandIn
{
    public partial class BlockAccessor
    {
        /// <summary>Trees of the block entities that are unloaded, by position.</summary>
        public readonly Dictionary<BlockPos, ITreeAttribute> Unloaded = new();

        /// <summary>The chunk unloads: the block entity is told, only its saved tree is kept.</summary>
        public ITreeAttribute UnloadBlockEntity(BlockPos pos)
        {
            if (!Entities.Remove(pos, out var be)) return null;
            be.OnBlockUnloaded();
            var tree = new TreeAttribute();
            be.ToTreeAttributes(tree);
            return Unloaded[pos.Copy()] = tree;
        }

        /// <summary>The chunk loads again: a new block entity from the saved tree, then initialized; the client gets its tree.</summary>
        public BlockEntity LoadBlockEntity(BlockPos pos)
        {
            if (!Unloaded.Remove(pos, out var tree)) return null;
            var block = GetBlock(pos);
            var be = (BlockEntity)Activator.CreateInstance(side.Registry.GetBlockEntity(block.EntityClass));
            be.Pos = pos.Copy();
            be.Block = block;
            be.FromTreeAttributes(tree, World);
            Entities[be.Pos] = be;
            be.Initialize(side);
            MarkBlockEntityDirty(pos);
            return be;
        }
    }
}
