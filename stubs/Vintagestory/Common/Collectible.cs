// Stand-in for the game's collectibles (Vintagestory.API.Common): items, blocks, their behaviours and properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public abstract class RegistryObject
    {
        public AssetLocation Code;
        public RelaxedReadOnlyDictionary<string, string> Variant = new(new Dictionary<string, string>());
        public string Class;

        /// <summary>The code with one variant group's state swapped, the other groups kept.</summary>
        public AssetLocation CodeWithVariant(string type, string value)
        {
            if (Variant[type] == null) return Code.Clone();
            var parts = new List<string> { Code.Path.Substring(0, Code.Path.Length - string.Join("-", Variant.Values).Length - (Variant.Count > 0 ? 1 : 0)) };
            foreach (var kv in Variant) parts.Add(kv.Key == type ? value : kv.Value);
            return new AssetLocation(Code.Domain, string.Join("-", parts));
        }
    }

    public abstract class CollectibleObject : RegistryObject
    {
        public JsonObject Attributes;
        public EnumTool? Tool;
        public FoodNutritionProperties NutritionProps;
        public CombustibleProperties CombustibleProps;
        public TransitionableProperties[] TransitionableProps;
        public int MaxStackSize = 64;
        public int Durability;
        public int StorageFlags = 1;
        public float AttackPower = 0.5f;
        public CollectibleBehavior[] CollectibleBehaviors = Array.Empty<CollectibleBehavior>();
        public ModelTransform GroundTransform;
        protected ICoreAPI api;

        public abstract int Id { get; }
        public abstract EnumItemClass ItemClass { get; }

        public bool HasBehavior<T>(bool withInheritance = false) where T : CollectibleBehavior
            => CollectibleBehaviors.Any(b => withInheritance ? b is T : b.GetType() == typeof(T));
        public bool IsLiquid() => this is Block b ? b.BlockMaterial == EnumBlockMaterial.Liquid : Attributes?["waterTightContainerProps"].Exists == true;

        public FoodNutritionProperties GetNutritionProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) => NutritionProps;
        public CombustibleProperties GetCombustibleProperties(IWorldAccessor world, ItemStack itemstack, BlockPos pos) => CombustibleProps;
        /// <summary>
        /// Always returns the same opaque mid-grey in this stub, unlike the game, which picks a
        /// colour from the item's or block's texture.
        /// </summary>
        public int GetRandomColor(ICoreClientAPI capi, ItemStack stack) => ColorUtil.ToRgba(255, 128, 128, 128);

        public int GetRemainingDurability(ItemStack stack) => stack.Attributes.GetInt("durability", Durability);

        /// <summary>Wears the stack by amount; at zero it is gone (or stays at 0 when not destroyed).</summary>
        public void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemSlot, int amount = 1, bool destroyOnZeroDurability = true)
        {
            var stack = itemSlot?.Itemstack;
            if (stack == null || Durability <= 0) return;
            int left = GetRemainingDurability(stack) - amount;
            stack.Attributes.SetInt("durability", Math.Max(0, left));
            // When the stack is destroyed here, nothing else happens, unlike the game, which also
            // plays a tool-break sound for players.
            if (left <= 0 && destroyOnZeroDurability) itemSlot.Itemstack = null;
            itemSlot.MarkDirty();
        }

        public string GetHeldItemName(ItemStack stack)
        {
            string key = Code.Domain + ":" + (ItemClass == EnumItemClass.Item ? "item-" : "block-") + Code.Path;
            return Lang.GetIfExists(key) ?? Lang.Get(key);
        }

        public virtual void OnLoaded(ICoreAPI api) { this.api = api; }
        internal void SetApi(ICoreAPI api) => this.api = api;

        // ---- perishing ----
        public virtual TransitionableProperties[] GetTransitionableProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) => TransitionableProps;

        /// <summary>Creates the stack's "transitionstate" tree on first call and advances it with the game hours passed since.</summary>
        public TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inslot)
        {
            var stack = inslot?.Itemstack;
            var props = stack == null ? null : GetTransitionableProperties(world, stack, null);
            if (props == null || props.Length == 0) return null;
            double now = world.Calendar.TotalHours;
            var ts = stack.Attributes.GetTreeAttribute("transitionstate");
            if (ts == null || (ts["freshHours"] as FloatArrayAttribute)?.value?.Length != props.Length)
            {
                ts = new TreeAttribute();
                ts.SetDouble("createdTotalHours", now);
                ts.SetDouble("lastUpdatedTotalHours", now);
                ts["freshHours"] = new FloatArrayAttribute(props.Select(p => p.FreshHours?.nextFloat() ?? 0).ToArray());
                ts["transitionHours"] = new FloatArrayAttribute(props.Select(p => p.TransitionHours?.nextFloat() ?? 0).ToArray());
                ts["transitionedHours"] = new FloatArrayAttribute(new float[props.Length]);
                stack.Attributes["transitionstate"] = ts;
            }
            // Every hour passed counts fully in this stub, unlike the game, which scales it by a
            // transition-rate multiplier (for example a cellar's or a container's) before adding
            // it to transitionedHours.
            float passed = (float)(now - ts.GetDouble("lastUpdatedTotalHours", now));
            ts.SetDouble("lastUpdatedTotalHours", now);
            var fresh = ((FloatArrayAttribute)ts["freshHours"]).value;
            var trans = (ts["transitionHours"] as FloatArrayAttribute)?.value ?? new float[props.Length];
            var done = (ts["transitionedHours"] as FloatArrayAttribute)?.value ?? new float[props.Length];
            if (passed > 0) { done = done.Select(d => d + passed).ToArray(); ts["transitionedHours"] = new FloatArrayAttribute(done); }
            var states = new TransitionState[props.Length];
            for (int i = 0; i < props.Length; i++)
            {
                states[i] = new TransitionState { Props = props[i], FreshHoursLeft = Math.Max(0, fresh[i] - done[i]), TransitionLevel = trans[i] <= 0 ? 0 : GameMath.Clamp((done[i] - fresh[i]) / trans[i], 0, 1) };
                if (states[i].TransitionLevel >= 1 && world.Side == EnumAppSide.Server && props[i].TransitionedStack?.Resolve(world) is ItemStack to)
                {
                    to.StackSize = Math.Max(1, (int)(stack.StackSize * props[i].TransitionRatio));
                    inslot.Itemstack = to;
                    inslot.MarkDirty();
                    break;
                }
            }
            return states;
        }

        // ---- eating (the game's food handling) ----
        public virtual void tryEatBegin(ItemSlot slot, EntityAgent byEntity, ref EnumHandHandling handling)
        {
            if (GetNutritionProperties(byEntity.World, slot.Itemstack, byEntity) != null) handling = EnumHandHandling.PreventDefault;
        }
        public virtual bool tryEatStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity) => GetNutritionProperties(byEntity.World, slot.Itemstack, byEntity) != null && secondsUsed < 1.5f;
        /// <summary>Eats one item: the entity gains its satiety.</summary>
        public virtual void tryEatStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity)
        {
            var nutri = slot?.Itemstack == null ? null : GetNutritionProperties(byEntity.World, slot.Itemstack, byEntity);
            if (byEntity.World.Side != EnumAppSide.Server || nutri == null || secondsUsed < 0.95f) return;
            // Only satiety is granted in this stub, and at its full value, unlike the game, which
            // lowers satiety for spoiled food and also applies the food's health effect and food
            // category.
            byEntity.GetBehavior<EntityBehaviorHunger>()?.ConsumeSaturation(-nutri.Satiety);
            slot.TakeOut(1);
            slot.MarkDirty();
        }

        // ---- held interaction ----
        public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity)
            => GetNutritionProperties(forEntity?.World, activeHotbarSlot?.Itemstack, forEntity) != null ? "eat" : "interactstatic";

        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            var bhHandling = EnumHandling.PassThrough;
            foreach (var bh in CollectibleBehaviors)
            {
                bh.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling, ref bhHandling);
                if (bhHandling == EnumHandling.PreventSubsequent) return;
            }
            if (bhHandling == EnumHandling.PassThrough) tryEatBegin(slot, byEntity, ref handling);
        }
        /// <summary>
        /// Step and stop go straight to the eating logic here, unlike the game, which first gives
        /// each collectible behaviour a chance to handle or block them.
        /// </summary>
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
            => tryEatStep(secondsUsed, slot, byEntity);
        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
            => tryEatStop(secondsUsed, slot, byEntity);
        public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason) => true;
        public virtual void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling) { }

        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            var list = new List<WorldInteraction>();
            foreach (var bh in CollectibleBehaviors)
            {
                var h = EnumHandling.PassThrough;
                var wi = bh.GetHeldInteractionHelp(inSlot, ref h);
                if (wi != null) list.AddRange(wi);
                if (h == EnumHandling.PreventSubsequent) break;
            }
            return list.ToArray();
        }

        /// <summary>The tooltip: durability, nutrition, freshness, then the behaviours' lines.</summary>
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            var stack = inSlot?.Itemstack;
            if (stack == null) return;
            if (Durability > 0) dsc.AppendLine(Lang.Get("Durability: {0} / {1}", GetRemainingDurability(stack), Durability));
            if (NutritionProps != null) dsc.AppendLine(Lang.Get("Satiety: {0}", NutritionProps.Satiety));
            var states = UpdateAndGetTransitionStates(world, inSlot);
            if (states != null && inSlot.Itemstack == stack)
                foreach (var st in states)
                    dsc.AppendLine(st.TransitionLevel > 0 ? Lang.Get("{0}% spoiled", (int)(st.TransitionLevel * 100)) : Lang.Get("Fresh for {0} hours", Math.Round(st.FreshHoursLeft, 1)));
            foreach (var bh in CollectibleBehaviors) bh.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }

        // ---- crafting ----
        public virtual bool MatchesForCrafting(ItemStack inputStack, IRecipeBase recipe, IRecipeIngredient ingredient) => true;
        public virtual void OnCreatedByCrafting(ItemSlot[] allInputSlots, ItemSlot outputSlot, IRecipeBase byRecipe) { }
    }

    public class Item : CollectibleObject
    {
        public int ItemId;
        public CompositeShape Shape;
        public Dictionary<string, CompositeTexture> Textures = new();
        public override int Id => ItemId;
        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }

    public class Block : CollectibleObject
    {
        public int BlockId;
        public string EntityClass;
        public bool PlacedPriorityInteract;
        public int Replaceable;
        public EnumBlockMaterial BlockMaterial = EnumBlockMaterial.Stone;
        public BlockSounds Sounds = new();
        public BlockBehavior[] BlockBehaviors = Array.Empty<BlockBehavior>();
        public override int Id => BlockId;
        public override EnumItemClass ItemClass => EnumItemClass.Block;

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;

        /// <summary>The block entity's info and nothing else; never null.</summary>
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var sb = new StringBuilder();
            world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, sb);
            return sb.ToString();
        }
        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) => Array.Empty<WorldInteraction>();
        /// <summary>
        /// Always drops exactly one stack of this block, ignoring dropQuantityMultiplier and the
        /// player, unlike the game, which rolls the block's configured drops and scales them by the
        /// multiplier.
        /// </summary>
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f) => new[] { new ItemStack(this) };

        /// <summary>Drops, tells the block entity, then clears the position.</summary>
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            // Block behaviours are never consulted here, and drops spawn even for creative-mode
            // players, unlike the game, which lets behaviours intervene and gives no drops in
            // creative.
            if (world.Side == EnumAppSide.Server)
                foreach (var drop in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? Array.Empty<ItemStack>())
                    world.SpawnItemEntity(drop, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            world.BlockAccessor.SetBlock(0, pos);
        }
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }
        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => new ItemStack(this);
    }

    public abstract class CollectibleBehavior
    {
        public CollectibleObject collObj;
        protected CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling) => Array.Empty<WorldInteraction>();
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
    }

    public abstract class BlockBehavior : CollectibleBehavior
    {
        public Block block;
        protected BlockBehavior(Block block) : base(block) { this.block = block; }
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier, ref EnumHandling handling) { }
    }

    public class BlockSounds
    {
        public AssetLocation Break = new("game:sounds/block/planks");
        public AssetLocation GetBreakSound(IPlayer byPlayer) => Break;
    }

    public class CombustibleProperties
    {
        public int BurnTemperature;
        public float BurnDuration;
    }

    public class FoodNutritionProperties
    {
        public float Satiety;
    }

    public class TransitionableProperties
    {
        public EnumTransitionType Type;
        public NatFloat FreshHours;
        public NatFloat TransitionHours;
        public JsonItemStack TransitionedStack;
        public float TransitionRatio = 1;
    }

    public class TransitionState
    {
        public TransitionableProperties Props;
        public float FreshHoursLeft;
        public float TransitionLevel;
    }

    /// <summary>A stack named in JSON: type ("item"/"block"), code and quantity.</summary>
    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int StackSize = 1;
        public int Quantity { get => StackSize; set => StackSize = value; }
        /// <summary>
        /// Returns a new ItemStack on each call, or null when the code is not found, unlike the
        /// game's Resolve, which returns a bool, stores the result in ResolvedItemstack and can log
        /// a warning.
        /// </summary>
        public ItemStack Resolve(IWorldAccessor world)
        {
            CollectibleObject c = Type == EnumItemClass.Block ? world.GetBlock(Code) : world.GetItem(Code);
            return c == null ? null : new ItemStack(c, StackSize);
        }
    }

    public interface IRecipeBase { }
    public interface IRecipeIngredient { }

    public abstract class RecipeBase : IRecipeBase
    {
        public JsonObject Attributes { get; set; }
    }

    public class Shape
    {
        public Dictionary<string, AssetLocation> Textures = new();
        /// <summary>Shapes are not loaded by the stand-in game: an empty shape for any path.</summary>
        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath) => new Shape();
    }

    public class CompositeShape
    {
        public AssetLocation Base;
    }

    public class ModelTransform { }
}
