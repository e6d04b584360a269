/*
 * Holds cauldron recipes read from a JSON object and matches a sequence of added ingredients
 * against them. Load first reads default boil times from the herbs section, then turns each vervas
 * entry's brew block into a recipe with ordered steps. The results are swapped into the static
 * properties at the end. Candidates keeps recipes whose liquid fits and whose volume gives a whole
 * number of batches. Their steps must also match the added sequence from the start, with
 * quantities scaled by that batch count.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace AlvoLor;

/// <summary>Шаг рецепта котла: ингредиент, количество на порцию, время и окно температуры.</summary>
public class VervaBrewStep
{
    public AssetLocation Code;
    /// <summary>
    /// Amount per batch; matching compares Qty times the batch count.
    /// </summary>
    public int Qty;
    public float Seconds;
    public float TempMin;
    public float TempMax;
}

/// <summary>Рецепт вервы в котле: жидкость, объём на порцию и последовательность шагов.</summary>
public class VervaBrewRecipe
{
    public string Verva;
    /// <summary>
    /// Litres of liquid per batch; Batches divides the cauldron volume by it.
    /// </summary>
    public float Water = 1f;
    public AssetLocation Liquid = new("game", "waterportion");
    /// <summary>
    /// Recipe-wide temperature window, copied to steps that set none.
    /// </summary>
    public float TempMin = 100f;
    public float TempMax = 1500f;
    public List<VervaBrewStep> Steps = new();

    /// <summary>Число целых порций в заданном объёме; 0, если объём не кратен порции.</summary>
    public int Batches(float litres)
    {
        if (Water <= 0f) return 0;
        float ratio = litres / Water;
        int n = (int)Math.Round(ratio);
        // Accepts only ratios within 0.02 of a whole number of at least 1. Example: Water 1.5 and
        // 4.5 litres give 3 batches; 4 litres give a ratio of 2.67, which rounds to 3 but is 0.33
        // away, so the result is 0.
        if (n < 1 || !(Math.Abs(ratio - n) < 0.02f)) return 0;
        return n;
    }
}

/// <summary>Рецепты котла, читаемые из JSON (разделы herbs и vervas.*.brew).</summary>
public static class VervaBrew
{
    public static List<VervaBrewRecipe> Recipes { get; private set; } = new();
    public static HashSet<AssetLocation> Ingredients { get; private set; } = new();
    public static Dictionary<string, float> HerbSeconds { get; private set; } = new();

    /// <summary>
    /// For example, herb "mint" gives alvolor:herb-mint-ground.
    /// </summary>
    public static AssetLocation HerbCode(string herb) => new("alvolor", "herb-" + herb + "-ground");

    public static void Load(JObject root, ILogger log)
    {
        var recipes = new List<VervaBrewRecipe>();
        var ingredients = new HashSet<AssetLocation>();
        var herbSeconds = new Dictionary<string, float>();
        try
        {
            // Read before vervas so that steps can fall back to these times; a herb without
            // boilSeconds gets 10.
            if (root["herbs"] is JObject herbs)
            {
                foreach (JProperty p in herbs.Properties())
                    herbSeconds[p.Name] = p.Value["boilSeconds"]?.Value<float>() ?? 10f;
            }
            if (root["vervas"] is JObject vervas)
            {
                foreach (JProperty v in vervas.Properties())
                {
                    // Entries without a brew object or a steps array are skipped silently.
                    if (v.Value["brew"] is not JObject brew || brew["steps"] is not JArray steps) continue;
                    string liquid = brew["liquid"]?.Value<string>();
                    var recipe = new VervaBrewRecipe
                    {
                        Verva = v.Name,
                        Water = brew["water"]?.Value<float>() ?? 1f,
                        Liquid = !string.IsNullOrEmpty(liquid) ? new AssetLocation(liquid) : new AssetLocation("game", "waterportion"),
                        TempMin = brew["tempMin"]?.Value<float>() ?? 100f,
                        TempMax = brew["tempMax"]?.Value<float>() ?? 1500f,
                    };
                    foreach (JToken s in steps)
                    {
                        var step = new VervaBrewStep { Qty = s["qty"]?.Value<int>() ?? 1 };
                        string herb = s["herb"]?.Value<string>();
                        if (herb != null)
                        {
                            step.Code = HerbCode(herb);
                            // Seconds come from the step itself, then from the herbs section, then
                            // default to 10.
                            step.Seconds = s["seconds"]?.Value<float>() ?? (herbSeconds.TryGetValue(herb, out float t) ? t : 10f);
                        }
                        else
                        {
                            string item = s["item"]?.Value<string>();
                            // Steps naming neither herb nor item are dropped, which moves later
                            // steps forward in the order.
                            if (item == null) continue;
                            step.Code = new AssetLocation(item);
                            step.Seconds = s["seconds"]?.Value<float>() ?? 8f;
                        }
                        step.TempMin = s["tempMin"]?.Value<float>() ?? recipe.TempMin;
                        step.TempMax = s["tempMax"]?.Value<float>() ?? recipe.TempMax;
                        recipe.Steps.Add(step);
                        // Every step code is collected, so IsIngredient accepts anything any
                        // recipe uses at any position.
                        ingredients.Add(step.Code);
                    }
                    // Recipes left without usable steps are not kept.
                    if (recipe.Steps.Count > 0) recipes.Add(recipe);
                }
            }
            log?.Notification("[alvolor] котёл: рецептов {0}, ингредиентов {1}", recipes.Count, ingredients.Count);
        }
        catch (Exception e) { log?.Error("[alvolor] котёл: рецепты не прочитаны: {0}", e.Message); }
        // Assigned outside the try, so after an exception the partly filled collections still
        // replace the previous ones.
        Recipes = recipes;
        Ingredients = ingredients;
        HerbSeconds = herbSeconds;
    }

    public static bool IsIngredient(ItemStack s)
    {
        AssetLocation code = s?.Collectible?.Code;
        return code != null && Ingredients.Contains(code);
    }

    /// <summary>Рецепты, чьё начало совпадает с уже заложенной последовательностью (с учётом числа
    /// порций), а при заданном next — и следующий шаг.</summary>
    public static IEnumerable<VervaBrewRecipe> Candidates(IList<(AssetLocation, int)> seq, float litres, AssetLocation next = null, AssetLocation liquid = null)
    {
        foreach (VervaBrewRecipe r in Recipes)
        {
            // A null liquid turns the liquid filter off.
            if (liquid != null && !r.Liquid.Equals(liquid)) continue;
            int batches = r.Batches(litres);
            // The recipe needs a step for every added entry plus one for next when it is given;
            // this also keeps the indexing below in range.
            if (batches == 0 || r.Steps.Count < seq.Count + (next != null ? 1 : 0)) continue;
            bool match = true;
            for (int i = 0; i < seq.Count && match; i++)
                match = r.Steps[i].Code.Equals(seq[i].Item1) && r.Steps[i].Qty * batches == seq[i].Item2;
            // next must equal the step right after the matched part.
            if (match && next != null) match = r.Steps[seq.Count].Code.Equals(next);
            if (match) yield return r;
        }
    }
}
