/*
 * Loads the item definitions into a fresh session and checks that the effect names used by the
 * drink, food and weapon modes match the registered effects exactly, both ways. It also checks
 * that each brew recipe step names an existing item and that each recipe's verva has both a raw
 * and a strained brew item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AlvoLor;
using Xunit;

public class DataTests
{
    [Fact]
    public void TheShippedConfigUsesEveryEffectAndBrewsFromRealHerbs()
    {
        using var s = new Session(_ => { });
        var api = s.Game.Server;
        AlvoLorSystem.LoadDefs(api);
        // Reads the private static field "reg" of VervaEffects by reflection, so renaming that
        // field breaks this test; its keys are the registered effect names.
        var registered = ((IDictionary<string, IVervaEffect>)typeof(VervaEffects).GetField("reg", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Keys;
        // A mode whose "effects" array is missing contributes nothing through the `?? []` fallback
        // instead of failing.
        var used = AlvoLorSystem.Defs.Values
            .SelectMany(d => new[] { "drink", "food", "weapon" }.SelectMany(m => d.Use(m)["effects"].AsArray() ?? []))
            .Select(e => e["effect"].AsString()).ToHashSet();
        Assert.Equal(28, registered.Count);
        // Together with the next check this makes the two sets equal: no registered effect goes
        // unused, and no used name is missing from the registry.
        Assert.Empty(registered.Except(used));
        Assert.Empty(used.Except(registered));
        Assert.Equal(2, VervaBrew.Recipes.Count);
        Assert.Contains(VervaBrew.Recipes, r => r.Steps.Count >= 2);
        foreach (var step in VervaBrew.Recipes.SelectMany(r => r.Steps))
            Assert.NotNull(api.World.GetItem(step.Code));
        foreach (var r in VervaBrew.Recipes)
        {
            Assert.NotNull(api.World.GetItem(new("alvolor", "brewraw-" + r.Verva)));
            Assert.NotNull(api.World.GetItem(new("alvolor", "brew-" + r.Verva)));
        }
    }
}
