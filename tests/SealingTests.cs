/*
 * Checks how verva vials are sealed, how their keep stage is raised and how they are opened again.
 * The scripted tests drive a Session with text commands and look for its notices in the captured
 * lines. The unit tests call ItemVervaVial.Seal and Unseal on stacks built by Aged and read the
 * result back with Window. Each Session is disposed when its test ends.
 */
using System.Collections.Generic;
using System.Linq;
using AlvoLor;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.StandIn;
using Xunit;

public class SealingTests
{
    /// <summary>
    /// Resolves the slot again on each call instead of caching the stack, since commands can put a
    /// new itemstack in the slot.
    /// </summary>
    static ItemSlot Hand(Session s, bool left = false)
    {
        var inv = s.Game.Server.PlayerNamed(s.Game.OwnPlayerUid).Inventory;
        return left ? inv.LeftHandSlot : inv.ActiveHotbarSlot;
    }

    /// <summary>
    /// Gives a vial, places fire at 0 1 2, looks at it and sneaks. In the first test, use seals
    /// only under these conditions, and use opens the seal once sneaking stops and the look is
    /// cleared.
    /// </summary>
    static Session OverFire(List<string> lines)
    {
        var s = new Session(lines.Add);
        foreach (var c in new[] { "give vial-bane", "place game:fire 0 1 2", "look 0 1 2", "sneak on" }) s.Run(c);
        return s;
    }

    /// <summary>A stack with one fresh window: fresh hours, hours already passed.</summary>
    static ItemStack Aged(float fresh, float done)
    {
        // Each array has one entry, so there is one window: freshHours is its length and
        // transitionedHours is the time spent, so Aged(100, 90) leaves 10 hours.
        var st = new ItemStack(new Item { Code = new AssetLocation("alvolor:vial-bane") });
        var ts = new TreeAttribute();
        ts["freshHours"] = new FloatArrayAttribute(new[] { fresh });
        ts["transitionedHours"] = new FloatArrayAttribute(new[] { done });
        st.Attributes["transitionstate"] = ts;
        return st;
    }

    static float Window(ItemStack st) => ((FloatArrayAttribute)st.Attributes.GetTreeAttribute("transitionstate")["freshHours"]).value[0];

    [Fact]
    public void SealingOverFireThenOpeningThroughUse()
    {
        var lines = new List<string>();
        using var s = OverFire(lines);
        s.Run("tick 1");
        // The baseline is taken after one tick, so the later difference counts only what sealing
        // adds.
        float before = ItemVervaVial.FreshLeft(Hand(s).Itemstack);
        // A one second hold is too short, so the wax does not melt and the stage stays 0.
        s.Run("use 1");
        Assert.Contains("[notice] The wax did not melt.", lines);
        Assert.Equal(0, ItemVervaVial.KeepStage(Hand(s).Itemstack));
        // A 3.5 second hold reaches the "Now!" point of the hold bar. The seal adds about 72 hours
        // (3 days), and the range allows for a little time passing.
        s.Run("use 3.5");
        Assert.Contains(lines, l => l.StartsWith("[hold bar]") && l.EndsWith("Now!"));
        Assert.Contains("[notice] Sealed. It keeps 3 days longer.", lines);
        var st = Hand(s).Itemstack;
        Assert.Equal(1, ItemVervaVial.KeepStage(st));
        Assert.InRange(ItemVervaVial.FreshLeft(st) - before, 71.8f, 72f);
        s.Run("show");
        Assert.Contains(lines, l => l.Contains("Sealed with wax."));
        s.Run("use 2");
        Assert.Contains("[notice] It is already sealed.", lines);
        s.Run("sneak off");
        s.Run("look none");
        // With no sneaking and no fire in view, use breaks the seal. Freshness ends up within 0.3
        // hours below the baseline, not 24 hours above it.
        s.Run("use 2.1");
        Assert.Contains("[notice] You break the seal. 24 hours of freshness come back.", lines);
        st = Hand(s).Itemstack;
        Assert.Equal(0, ItemVervaVial.KeepStage(st));
        Assert.InRange(ItemVervaVial.FreshLeft(st), before - 0.3f, before);
    }

    [Fact]
    public void KeepStagesRiseByCraftingOnlyFromTheStageBelowAndLeadComesBackOnOpening()
    {
        var lines = new List<string>();
        using var s = OverFire(lines);
        s.Run("use 3.7");
        // With an empty left hand, no stage recipe matches and the stage stays 1.
        s.Run("craft vial-bane");
        Assert.Contains("no recipe makes alvolor:vial-bane from what is in your hands", lines);
        Assert.Equal(1, ItemVervaVial.KeepStage(Hand(s).Itemstack));
        s.Run("left rag");
        // The rag is used up, and stage 2 stores a keep bonus of 120 hours.
        s.Run("craft vial-bane");
        Assert.True(Hand(s, true).Empty);
        Assert.Equal(2, ItemVervaVial.KeepStage(Hand(s).Itemstack));
        Assert.Equal(120f, Hand(s).Itemstack.Attributes.GetFloat(ItemVervaVial.KeepBonusAttr));
        s.Run("craft vial-bane");
        s.Run("left game:metalbit-lead 4");
        s.Run("craft vial-bane");
        Assert.Equal(4, ItemVervaVial.KeepStage(Hand(s).Itemstack));
        // At stage 4, about 695 hours of freshness are left.
        Assert.InRange(ItemVervaVial.FreshLeft(Hand(s).Itemstack), 695f, 696f);
        s.Run("sneak off");
        s.Run("use 4.5");
        Assert.Contains("[notice] You peel off the lead. 24 hours of freshness come back.", lines);
        Assert.Equal(0, ItemVervaVial.KeepStage(Hand(s).Itemstack));
        // Opening hands back all 4 lead bits, and they sit in a single slot.
        var lead = s.Game.Server.PlayerNamed(s.Game.OwnPlayerUid).Inventory.AllSlots.Single(x => x.Itemstack?.Collectible.Code.Path == "metalbit-lead");
        Assert.Equal(4, lead.StackSize);
    }

    [Fact]
    public void SealShiftsTheWindowAndUnsealGivesBackTheRememberedFreshnessAsAFloor()
    {
        var st = Aged(100, 90);
        ItemVervaVial.Seal(st);
        // Sealing lengthens the window by 72, from 100 to 172, and stores the 10 hours that were
        // left.
        Assert.Equal(172f, Window(st));
        Assert.Equal(10f, st.Attributes.GetFloat(ItemVervaVial.LeftAttr));
        Assert.Equal(10f, ItemVervaVial.Unseal(st));
        // Unseal returns the stored 10, and the window becomes 90 + 10 = 100.
        Assert.Equal(100f, Window(st));
        Assert.False(st.Attributes.HasAttribute(ItemVervaVial.KeepAttr) || st.Attributes.HasAttribute(ItemVervaVial.KeepBonusAttr));

        st = Aged(240, 0);
        ItemVervaVial.Seal(st);
        // Aging to 300 spent hours leaves 312 - 300 = 12. Unseal returns 24 instead, and the
        // window becomes 300 + 24 = 324.
        st.Attributes.GetTreeAttribute("transitionstate")["transitionedHours"] = new FloatArrayAttribute(new[] { 300f });
        Assert.Equal(24f, ItemVervaVial.Unseal(st));
        Assert.Equal(324f, Window(st));
    }

    [Fact]
    public void WithoutWindowsSealOnlySetsTheStageAndUnsealGivesTheFullGrace()
    {
        var st = new ItemStack(new Item { Code = new AssetLocation("alvolor:vial-bane") });
        // The stack has no transitionstate, so there is no window to shift and nothing to store.
        ItemVervaVial.Seal(st);
        Assert.Equal(1, ItemVervaVial.KeepStage(st));
        Assert.False(st.Attributes.HasAttribute(ItemVervaVial.LeftAttr));
        Assert.Equal(ItemVervaVial.OpenGraceHours, ItemVervaVial.Unseal(st));
        Assert.Equal(0, ItemVervaVial.KeepStage(st));
    }

    [Fact]
    public void AnOldPouchedStackCountsAsStageTwoAndOpensWithoutItsBonus()
    {
        var st = Aged(288, 0);
        // The pouched flag alone counts as stage 2.
        st.Attributes.SetBool(ItemVervaVial.PouchedAttr, true);
        Assert.Equal(2, ItemVervaVial.KeepStage(st));
        Assert.Equal(24f, ItemVervaVial.Unseal(st));
        // The window shrinks by 48, from 288 to 240, and the 24 returned hours do not lengthen it.
        Assert.Equal(240f, Window(st));
        Assert.Equal(0, ItemVervaVial.KeepStage(st));
    }

    [Fact]
    public void StageRecipesRefuseEmptyVialsAndWrongStagesAndCarryTheBonusOver()
    {
        using var s = new Session(_ => { });
        var w = s.Game.Server.World;
        // Only grid recipes with the keep attribute are stage recipes, and exactly one of them
        // targets stage 3.
        var recipes = s.Game.Server.GameWorld.GridRecipes.Where(r => r.Attributes?[ItemVervaVial.KeepAttr].Exists == true).ToList();
        var stage3 = recipes.Single(r => r.Attributes[ItemVervaVial.KeepAttr]["stage"].AsInt() == 3);
        var vial = (ItemVervaVial)w.GetItem(new AssetLocation("alvolor:vial-bane"));
        var empty = (ItemVervaVial)w.GetItem(new AssetLocation("alvolor:vial-empty"));
        var pouched = new ItemStack(vial);
        pouched.Attributes.SetBool(ItemVervaVial.PouchedAttr, true);
        var emptyPouched = new ItemStack(empty);
        emptyPouched.Attributes.SetBool(ItemVervaVial.PouchedAttr, true);
        Assert.True(vial.MatchesForCrafting(pouched, stage3, stage3.Ingredients[0]));
        // An empty vial does not match stage 3 even when pouched, and an unpouched filled vial
        // (stage 0) does not match either.
        Assert.False(empty.MatchesForCrafting(emptyPouched, stage3, stage3.Ingredients[0]));
        Assert.False(vial.MatchesForCrafting(new ItemStack(vial), stage3, stage3.Ingredients[0]));

        var output = new DummySlot(new ItemStack(vial));
        vial.OnCreatedByCrafting(new ItemSlot[] { new DummySlot(new ItemStack(vial)) }, output, stage3);
        // Crafting from a stage 0 vial leaves the output at stage 0.
        Assert.Equal(0, ItemVervaVial.KeepStage(output.Itemstack));
        vial.OnCreatedByCrafting(new ItemSlot[] { new DummySlot(pouched) }, output, stage3);
        Assert.Equal(3, ItemVervaVial.KeepStage(output.Itemstack));
        // The stage 3 bonus is the 48 from stage 2 plus 96. The output loses the pouched flag,
        // while the input stack keeps it.
        Assert.Equal(48f + 96f, output.Itemstack.Attributes.GetFloat(ItemVervaVial.KeepBonusAttr));
        Assert.False(output.Itemstack.Attributes.HasAttribute(ItemVervaVial.PouchedAttr));
        Assert.Equal(2, ItemVervaVial.KeepStage(pouched));
    }
}
