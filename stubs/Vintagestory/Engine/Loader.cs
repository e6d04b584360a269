// Stand-in game engine: reads item, block and entity types, translations and grid recipes from the asset folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.StandIn
{
    /// <summary>An entity type: its class, behaviours and properties, shared by the entities of one side.</summary>
    public class EntityType
    {
        /// <summary>
        /// Turns JSON asset files into the side's blocks, items, entity types, translations and
        /// grid recipes, expanding each type into its variants and resolving ByType properties and
        /// {group} placeholders.
        /// </summary>
        public AssetLocation Code;
        public string Class;
        public JObject Json;
        public EntityProperties Properties;
    }

    /// <summary>A grid recipe: the ingredients (wildcard codes), the output and the recipe's attributes.</summary>
    public class GridRecipe : RecipeBase
    {
        public class Ingredient : IRecipeIngredient
        {
            public EnumItemClass Type;
            public string Code;
            public string Name;
            public int Quantity = 1;
        }
        public List<Ingredient> Ingredients = new();
        public EnumItemClass OutputType;
        public string OutputCode;
        public int OutputQuantity = 1;
    }

    public static class Loader
    {
        /// <summary>
        /// Only * is treated as a wildcard here, while the game's wildcard matching also reads a
        /// pattern starting with @ as a regular expression.
        /// </summary>
        static bool Matches(string pattern, string path)
        {
            int c = pattern.IndexOf(':');
            if (c >= 0) pattern = pattern[(c + 1)..];
            return Regex.IsMatch(path, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
        }

        static JToken Fill(JToken t, IEnumerable<KeyValuePair<string, string>> variant)
        {
            t = t.DeepClone();
            foreach (var v in t.SelectTokens("..*").OfType<JValue>().Where(v => v.Type == JTokenType.String).Concat(t is JValue jv && jv.Type == JTokenType.String ? new[] { jv } : Array.Empty<JValue>()).ToList())
            {
                var s = (string)v.Value;
                foreach (var kv in variant) s = s.Replace("{" + kv.Key + "}", kv.Value);
                v.Value = s;
            }
            return t;
        }

        /// <summary>Every variant of a type object: full code path, its groups' states, and the resolved properties.</summary>
        public static IEnumerable<(string Path, List<KeyValuePair<string, string>> Variant, JObject Props)> Variants(JObject type)
        {
            var combos = new List<List<KeyValuePair<string, string>>> { new() };
            // Every variant group is multiplied with the others here, while the game's variant
            // groups can also be combined by adding them.
            foreach (var g in type["variantgroups"] as JArray ?? new JArray())
                combos = combos.SelectMany(c => g["states"].Select(st => c.Append(new KeyValuePair<string, string>((string)g["code"], (string)st)).ToList())).ToList();
            var skip = type["skipVariants"]?.Select(t => (string)t).ToList() ?? new();
            var allow = type["allowedVariants"]?.Select(t => (string)t).ToList();
            foreach (var variant in combos)
            {
                string path = string.Join("-", new[] { (string)type["code"] }.Concat(variant.Select(v => v.Value)));
                if (skip.Any(p => Matches(p, path)) || (allow != null && !allow.Any(p => Matches(p, path)))) continue;
                var props = new JObject();
                foreach (var prop in type.Properties())
                {
                    if (prop.Name.EndsWith("ByType", StringComparison.OrdinalIgnoreCase))
                    {
                        var hit = (prop.Value as JObject)?.Properties().FirstOrDefault(p => Matches(p.Name, path));
                        if (hit != null) props[prop.Name[..^6]] = Fill(hit.Value, variant);
                    }
                    else if (props[prop.Name] == null) props[prop.Name] = Fill(prop.Value, variant);
                }
                yield return (path, variant, props);
            }
        }

        static IEnumerable<JObject> Objects(string file)
        {
            var t = JToken.Parse(File.ReadAllText(file));
            return t is JArray a ? a.OfType<JObject>() : new[] { (JObject)t };
        }

        static T Obj<T>(JToken t, string domain) where T : class => t == null ? null : new JsonObject(t).AsObject<T>(null, domain);

        /// <summary>Creates the side's air, ground, blocks and items from blocktypes/ and itemtypes/.</summary>
        public static void LoadCollectibles(GameSide side)
        {
            var w = side.GameWorld;
            AddBlock(w, new Block { Code = new AssetLocation("game:air"), BlockMaterial = EnumBlockMaterial.Air, Replaceable = 9999 });
            AddBlock(w, new Block { Code = new AssetLocation("game:soil"), BlockMaterial = EnumBlockMaterial.Soil });
            w.GroundBlockId = 1;
            foreach (var (domain, file) in side.Game.Assets.AllIn("blocktypes"))
                foreach (var type in Objects(file))
                    foreach (var (path, variant, p) in Variants(type))
                    {
                        var cls = (string)p["class"];
                        var t = cls != null && side.Registry.BlockClasses.TryGetValue(cls, out var bt) ? bt : typeof(Block);
                        var b = (Block)Activator.CreateInstance(t);
                        Fill(b, side, domain, path, variant, p);
                        b.EntityClass = (string)p["entityClass"];
                        b.Replaceable = (int?)p["replaceable"] ?? 0;
                        if (Enum.TryParse<EnumBlockMaterial>((string)p["blockmaterial"], true, out var m)) b.BlockMaterial = m;
                        if (p["sounds"]?["break"] is JValue brk) b.Sounds.Break = new AssetLocation((string)brk);
                        b.PlacedPriorityInteract = (bool?)p["placedPriorityInteract"] ?? false;
                        AddBlock(w, b);
                    }
            foreach (var (domain, file) in side.Game.Assets.AllIn("itemtypes"))
                foreach (var type in Objects(file))
                    foreach (var (path, variant, p) in Variants(type))
                    {
                        var cls = (string)p["class"];
                        var t = cls != null && side.Registry.ItemClasses.TryGetValue(cls, out var it) ? it : typeof(Item);
                        var i = (Item)Activator.CreateInstance(t);
                        Fill(i, side, domain, path, variant, p);
                        if (p["shape"] != null) i.Shape = Obj<CompositeShape>(p["shape"], domain);
                        if (p["textures"] is JObject tex) i.Textures = tex.Properties().ToDictionary(x => x.Name, x => Obj<CompositeTexture>(x.Value, domain));
                        i.ItemId = w.ItemList.Count + 1;
                        w.ItemList.Add(i);
                        w.ItemsByCode[i.Code] = i;
                        w.Collectibles.Add(i);
                    }
        }

        static void AddBlock(GameWorld w, Block b)
        {
            b.BlockId = w.BlockList.Count;
            b.Attributes ??= null;
            b.SetApi(w.Api);
            w.BlockList.Add(b);
            w.BlocksByCode[b.Code] = b;
            w.Collectibles.Add(b);
        }

        static void Fill(CollectibleObject c, GameSide side, string domain, string path, List<KeyValuePair<string, string>> variant, JObject p)
        {
            c.Code = new AssetLocation(domain, path);
            c.Class = (string)p["class"];
            c.Variant = new RelaxedReadOnlyDictionary<string, string>(variant);
            c.Attributes = p["attributes"] is JObject a ? new JsonObject(a) : null;
            c.MaxStackSize = (int?)p["maxstacksize"] ?? 64;
            c.Durability = (int?)p["durability"] ?? 0;
            c.StorageFlags = (int?)p["storageFlags"] ?? 1;
            c.AttackPower = (float?)p["attackpower"] ?? 0.5f;
            if (Enum.TryParse<EnumTool>((string)p["tool"], true, out var tool)) c.Tool = tool;
            c.NutritionProps = Obj<FoodNutritionProperties>(p["nutritionProps"], domain);
            c.CombustibleProps = Obj<CombustibleProperties>(p["combustibleProps"], domain);
            c.TransitionableProps = Obj<TransitionableProperties[]>(p["transitionableProps"], domain);
            c.SetApi(side);
        }

        public static void LoadEntityTypes(GameSide side)
        {
            foreach (var (domain, file) in side.Game.Assets.AllIn("entities"))
                foreach (var o in Objects(file))
                {
                    var et = new EntityType { Code = new AssetLocation(domain, (string)o["code"]), Class = (string)o["class"] ?? "EntityAgent", Json = o };
                    et.Properties = new EntityProperties { Code = et.Code };
                    foreach (var a in o["animations"] ?? new JArray())
                    {
                        var meta = new AnimationMetaData { Code = (string)a["code"], Animation = (string)a["animation"] ?? (string)a["code"] }.Init();
                        et.Properties.Client.AnimationsByMetaCode[meta.Code] = meta;
                        et.Properties.Client.AnimationsByCrc32[meta.CodeCrc32] = meta;
                    }
                    side.EntityTypes[et.Code] = et;
                }
        }

        /// <summary>Translations of every domain, keys prefixed with their domain.</summary>
        public static void LoadLang(AssetStore assets)
        {
            Lang.Langs.Clear();
            foreach (var (domain, file) in assets.AllIn("lang"))
            {
                var code = Path.GetFileNameWithoutExtension(file);
                if (!Lang.Langs.TryGetValue(code, out var d)) Lang.Langs[code] = d = new Dictionary<string, string>();
                foreach (var kv in JObject.Parse(File.ReadAllText(file)).Properties())
                    d[kv.Name.Contains(':') ? kv.Name : domain + ":" + kv.Name] = (string)kv.Value;
            }
        }

        public static void LoadGridRecipes(GameSide side)
        {
            foreach (var (domain, file) in side.Game.Assets.AllIn("recipes/grid"))
                foreach (var o in Objects(file))
                {
                    var r = new GridRecipe { Attributes = o["attributes"] is JObject a ? new JsonObject(a) : null };
                    // Only the ingredient entries are read; their letters and the recipe's
                    // ingredientPattern are dropped, so unlike the game's grid recipes no shape or
                    // grid size is kept.
                    foreach (var ing in (o["ingredients"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                        r.Ingredients.Add(new GridRecipe.Ingredient
                        {
                            Type = (string)ing.Value["type"] == "block" ? EnumItemClass.Block : EnumItemClass.Item,
                            Code = Qualify((string)ing.Value["code"], domain), Name = (string)ing.Value["name"],
                            Quantity = (int?)ing.Value["quantity"] ?? 1,
                        });
                    r.OutputType = (string)o["output"]?["type"] == "block" ? EnumItemClass.Block : EnumItemClass.Item;
                    r.OutputCode = Qualify((string)o["output"]?["code"], domain);
                    r.OutputQuantity = (int?)o["output"]?["quantity"] ?? 1;
                    side.GameWorld.GridRecipes.Add(r);
                }
        }

        static string Qualify(string code, string domain) => code == null || code.Contains(':') ? code : domain + ":" + code;
    }
}
