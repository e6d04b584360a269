// Stand-in game engine: grid crafting from the stacks in the player's two hands.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.StandIn
{
    public static class Crafting
    {
        /// <summary>The part of code that the wildcard of pattern stands for, or null when it does not match.</summary>
        static string Capture(string pattern, AssetLocation code)
        {
            var loc = new AssetLocation(pattern);
            if (loc.Domain != code.Domain) return null;
            var m = Regex.Match(code.Path, "^" + Regex.Escape(loc.Path).Replace("\\*", "(.*)") + "$");
            return !m.Success ? null : m.Groups.Count > 1 ? m.Groups[1].Value : "";
        }

        /// <summary>Crafts the output on the server from the own player's hands: every stack in hand must be an ingredient.
        /// Returns null when crafted, else why not.</summary>
        public static string Craft(StandInGame game, AssetLocation output)
        {
            var p = game.Server.PlayerNamed(game.OwnPlayerUid);
            var world = game.Server.World;
            var hands = new[] { p.Inventory.ActiveHotbarSlot, p.Inventory.LeftHandSlot };
            var full = hands.Where(s => !s.Empty).ToList();
            foreach (var r in game.Server.GameWorld.GridRecipes)
            {
                // Recipes are matched against the hand stacks by ingredient count, with no layout
                // at all. The game's grid recipes instead match a shaped pattern of ingredients
                // placed in the crafting grid.
                if (r.Ingredients.Count != full.Count) continue;
                var used = new Dictionary<GridRecipe.Ingredient, ItemSlot>();
                var names = new Dictionary<string, string>();
                foreach (var ing in r.Ingredients)
                {
                    var slot = full.FirstOrDefault(s => !used.ContainsValue(s) && s.Itemstack.Class == ing.Type && s.StackSize >= ing.Quantity
                        && Capture(ing.Code, s.Itemstack.Collectible.Code) != null && s.Itemstack.Collectible.MatchesForCrafting(s.Itemstack, r, ing));
                    if (slot == null) break;
                    used[ing] = slot;
                    if (ing.Name != null) names[ing.Name] = Capture(ing.Code, slot.Itemstack.Collectible.Code);
                }
                if (used.Count != r.Ingredients.Count) continue;
                var code = names.Aggregate(r.OutputCode, (c, kv) => c.Replace("{" + kv.Key + "}", kv.Value));
                if (!new AssetLocation(code).Equals(output)) continue;
                CollectibleObject outC = r.OutputType == EnumItemClass.Block ? world.GetBlock(output) : world.GetItem(output);
                if (outC == null) continue;
                var outSlot = new DummySlot(new ItemStack(outC, r.OutputQuantity));
                outC.OnCreatedByCrafting(hands, outSlot, r);
                foreach (var kv in used) { kv.Value.TakeOut(kv.Key.Quantity); kv.Value.MarkDirty(); }
                if (hands[0].Empty) { hands[0].Itemstack = outSlot.Itemstack; hands[0].MarkDirty(); }
                else if (!p.Inventory.TryGiveItemstack(outSlot.Itemstack)) world.SpawnItemEntity(outSlot.Itemstack, p.Entity.Pos.XYZ);
                game.Sync();
                return null;
            }
            return "no recipe makes " + output + " from what is in your hands";
        }
    }
}
