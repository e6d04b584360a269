/*
 * Drives herb and tool use through session commands: grinding dried herbs with a mortar, drying
 * fresh herbs on a rack or hung under a block, testing food with a spoon, and straining raw brew.
 * The tests read server containers, block ids and printed lines, and some also check the client's
 * blocks and mesh records to confirm sync. Drying is advanced with "hours" (game hours) and
 * "tick", so the expected states depend on the rate of each place.
 */
using System.Collections.Generic;
using System.Linq;
using AlvoLor;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

public class HerbToolTests
{
    static GamePlayer Me(Session s) => s.Game.Server.PlayerNamed(s.Game.OwnPlayerUid);
    static string Code(ItemSlot slot) => slot.Itemstack?.Collectible.Code.ToString();
    /// <summary>
    /// The drying rack in these tests is always placed at 1 1 0, so its container is read there.
    /// </summary>
    static ItemSlot Rack(Session s, int i) => ((BlockEntityContainer)s.Game.Server.Blocks.GetBlockEntity(new BlockPos(1, 1, 0))).Inventory[i];

    static Session Start(List<string> lines, params string[] commands)
    {
        var s = new Session(lines.Add);
        foreach (var c in commands) s.Run(c);
        return s;
    }

    [Fact]
    public void GrindingTurnsOneDriedHerbIntoGroundAndWearsTheMortar()
    {
        var lines = new List<string>();
        // A use without a mortar in the left hand is refused.
        using var s = Start(lines, "give herb-sage-dried 2", "use 1");
        Assert.Contains("[notice] Hold a mortar in your left hand.", lines);
        s.Run("left mortar");
        // A use of 2 stops before grinding finishes, so both dried herbs are still in the hand.
        s.Run("use 2");
        Assert.Equal(2, Me(s).Inventory.ActiveHotbarSlot.StackSize);
        // A use of 3.5 grinds one herb into a new ground stack and leaves the mortar at 49
        // durability.
        s.Run("use 3.5");
        var inv = Me(s).Inventory;
        Assert.Equal(1, inv.ActiveHotbarSlot.StackSize);
        Assert.Contains(inv.Hotbar, sl => Code(sl) == "alvolor:herb-sage-ground" && sl.StackSize == 1);
        Assert.Equal(49, inv.LeftHandSlot.Itemstack.Collectible.GetRemainingDurability(inv.LeftHandSlot.Itemstack));
    }

    [Fact]
    public void TheRackTakesFreshHerbsOnlyDriesThemAndGivesThemBack()
    {
        var lines = new List<string>();
        // Bread is not a fresh herb, so the rack refuses it and the bread stays in the hand.
        using var s = Start(lines, "place dryingrack 1 1 0", "look 1 1 0", "give game:bread", "use 0.1");
        Assert.True(Rack(s, 0).Empty);
        Assert.Equal("game:bread", Code(Me(s).Inventory.ActiveHotbarSlot));
        s.Run("give herb-sage-fresh 2");
        // Each use places one bunch of the 2 held; the client rebuilds the rack's mesh with one
        // added bunch.
        s.Run("use 0.1");
        Assert.Equal("alvolor:herb-sage-fresh", Code(Rack(s, 0)));
        Assert.Equal(1, Me(s).Inventory.ActiveHotbarSlot.StackSize);
        Assert.Contains("mesh of alvolor:dryingrack rebuilt (1 added)", s.Game.Client.Records);
        s.Run("hours 1");
        s.Run("show");
        Assert.Contains("  Fresh sage — Drying, 2 hours left", lines.Last());
        s.Run("hours 1.1");
        // After 2.1 game hours in total the fresh sage on the rack has become dried sage.
        Assert.Equal("alvolor:herb-sage-dried", Code(Rack(s, 0)));
        s.Run("use 0.1");
        s.Run("use 0.1");
        Assert.True(Rack(s, 0).Empty);
        Assert.Equal("alvolor:herb-sage-dried", Code(Me(s).Inventory.ActiveHotbarSlot));
        // The drying progress attribute "lhdry" is removed from the stack that comes back to the
        // hand.
        Assert.False(Me(s).Inventory.ActiveHotbarSlot.Itemstack.Attributes.HasAttribute("lhdry"));
    }

    [Fact]
    public void ASneakingClickWithAnEmptyHandTakesEveryHerbOffTheRack()
    {
        var lines = new List<string>();
        // Three uses fill slots 0–2, and "give" with no item empties the hand; a sneaking right
        // click then takes all three.
        using var s = Start(lines, "place dryingrack 1 1 0", "look 1 1 0", "give herb-sage-fresh 3", "use 0.1", "use 0.1", "use 0.1", "give", "sneak on", "rclick");
        Assert.True(Rack(s, 0).Empty && Rack(s, 1).Empty && Rack(s, 2).Empty);
        // All three come back as a single stack of 3.
        Assert.Equal(("alvolor:herb-sage-fresh", 3), (Code(Me(s).Inventory.ActiveHotbarSlot), Me(s).Inventory.ActiveHotbarSlot.StackSize));
    }

    [Fact]
    public void HangingUnderABlockDriesAndComesDownWithTheBlockAbove()
    {
        var lines = new List<string>();
        var at = new BlockPos(0, 2, 0);
        // Nothing is above 0 2 0 yet, so hanging is refused and no block is created.
        using var s = Start(lines, "give herb-sage-fresh 3", "look 0 3 0 down", "use 0.1");
        Assert.Contains("[notice] Nothing to hang it from.", lines);
        Assert.Equal(0, s.Game.Server.Blocks.GetId(at));
        s.Run("place game:planks 0 3 0");
        s.Run("use 0.1");
        s.Run("use 0.1");
        // Two uses hang two bunches in a new hangherbs block at 0 2 0, which the client also sees.
        Assert.Equal("alvolor:hangherbs", s.Game.Client.Blocks.GetBlock(at).Code.ToString());
        Assert.Equal(1, Me(s).Inventory.ActiveHotbarSlot.StackSize);
        s.Run("look 0 2 0");
        s.Run("hours 6.1");
        s.Run("show");
        // At rate 1, 6.1 game hours dry both bunches.
        Assert.Equal(2, lines.Last().Split('\n').Count(l => l.Trim() == "Dried sage — Dry"));
        s.Run("give herb-rue-fresh");
        s.Run("use 0.1");
        // Removing the planks above drops all three bunches, fresh rue included, at the block's
        // centre, and the block is removed on both server and client.
        s.Run("place game:air 0 3 0");
        Assert.Equal(3, lines.Count(l => l.StartsWith("[dropped] 1x ") && l.Contains(" at 0.5, 2.5, 0.5")));
        Assert.Contains(lines, l => l.StartsWith("[dropped] 1x Fresh rue"));
        Assert.Equal(0, s.Game.Server.Blocks.GetId(at));
        Assert.Equal(0, s.Game.Client.Blocks.GetId(at));
    }

    [Fact]
    public void TakingTheLastBunchBackRemovesTheHangingPlace()
    {
        var lines = new List<string>();
        using var s = Start(lines, "give herb-rue-fresh", "place game:planks 0 3 0", "look 0 3 0 down", "use 0.1", "look 0 2 0", "use 0.1");
        Assert.Equal("alvolor:herb-rue-fresh", Code(Me(s).Inventory.ActiveHotbarSlot));
        // Taking back the only bunch removes both the block and its block entity.
        Assert.Equal(0, s.Game.Server.Blocks.GetId(new BlockPos(0, 2, 0)));
        Assert.Null(s.Game.Server.Blocks.GetBlockEntity(new BlockPos(0, 2, 0)));
    }

    [Fact]
    public void TheSpoonDullsOnADosedBreadAndThenRefuses()
    {
        var lines = new List<string>();
        // The bread gets one Bane dose, and the clean spoon is then used on it.
        using var s = Start(lines, "left game:bread", "give vial-bane", "use 2", "give spoon-clean", "use 2.2");
        Assert.Contains("[notice] The spoon turns dull.", lines);
        var spoon = Me(s).Inventory.ActiveHotbarSlot;
        Assert.Equal("alvolor:spoon-dull", Code(spoon));
        // A dull spoon refuses the next test and takes no wear, so its durability stays 19.
        Assert.Equal(19, spoon.Itemstack.Collectible.GetRemainingDurability(spoon.Itemstack));
        s.Run("use 2.2");
        Assert.Contains("[notice] Clean the spoon first.", lines);
        Assert.Equal(19, spoon.Itemstack.Collectible.GetRemainingDurability(spoon.Itemstack));
    }

    [Theory]
    [InlineData(3f, "black", "clean dull")]
    [InlineData(2f, "black", "dull")]
    [InlineData(1.9f, "dull", "black")]
    [InlineData(0f, "clean", "dull black")]
    public void TheSpoonTurnsBlackFromTwoDosesAndDullBelow(float dose, string seen, string never)
    {
        var lines = new List<string>();
        using var s = Start(lines, "left game:bread");
        // The dose is put straight on the bread; 0 leaves it undosed.
        if (dose > 0) VervaStamp.AddDose(Me(s).Inventory.LeftHandSlot.Itemstack, "bane", dose);
        var results = new HashSet<string>();
        for (int i = 0; i < 12; i++)
        {
            s.Run("give spoon-clean");
            s.Run("use 2.2");
            // Each trial uses a fresh clean spoon and records the word after '-' in its code, e.g.
            // "alvolor:spoon-black" gives "black".
            results.Add(Code(Me(s).Inventory.ActiveHotbarSlot).Split('-')[1]);
        }
        // The outcome varies over the 12 trials, so the test only asks that the expected result
        // occurs at least once and that the excluded ones never occur.
        Assert.Contains(seen, results);
        Assert.DoesNotContain(results, r => never.Split(' ').Contains(r));
    }

    [Fact]
    public void TheStrainerTurnsRawBrewIntoBrewAndRefusesWater()
    {
        var lines = new List<string>();
        var at = new BlockPos(2, 1, 0);
        using var s = Start(lines, "place game:bucket 2 1 0", "put 2 1 0 0 game:waterportion 100", "look 2 1 0", "give strainer", "use 3");
        // Water is not raw brew, so the strainer refuses it and the content stays water.
        Assert.Contains("[notice] There is no raw brew here.", lines);
        var bucket = (BlockLiquidContainerBase)s.Game.Server.Blocks.GetBlock(at);
        Assert.Equal("game:waterportion", bucket.GetContent(at).Collectible.Code.ToString());
        s.Run("put 2 1 0 0 brewraw-bane 103");
        VervaStamp.AddDose(bucket.GetContent(at), "bane", 2f);
        // Straining 103 raw brew with 2 doses yields 100 brew that keeps both doses, drops one rot
        // and wears the strainer to 29.
        s.Run("use 3");
        var brew = bucket.GetContent(at);
        Assert.Equal("alvolor:brew-bane", brew.Collectible.Code.ToString());
        Assert.Equal(100, brew.StackSize);
        Assert.Equal(2f, VervaStamp.FoodDoses(s.Game.Server.World, brew)["bane"]);
        Assert.Contains(lines, l => l.StartsWith("[dropped] 1x Rot (game:rot)"));
        Assert.Contains("[chat] You strain it: Bane brew.", lines);
        var strainer = Me(s).Inventory.ActiveHotbarSlot.Itemstack;
        Assert.Equal(29, strainer.Collectible.GetRemainingDurability(strainer));
    }

    [Fact]
    public void TheAimedBlockIsStrainedBeforeTheHandThenTheHand()
    {
        var lines = new List<string>();
        var at = new BlockPos(2, 1, 0);
        using var s = Start(lines, "place game:bucket 2 1 0", "put 2 1 0 0 brewraw-bane 50", "left game:bucket", "look 2 1 0", "give strainer");
        var held = Me(s).Inventory.LeftHandSlot;
        var bucket = (BlockLiquidContainerBase)held.Itemstack.Collectible;
        // Raw clear brew is written straight into the held bucket; MarkDirty and Sync bring that
        // change to the client before the strainer is used.
        bucket.SetContent(held.Itemstack, new ItemStack(s.Game.Server.World.GetItem(new AssetLocation("alvolor:brewraw-clear")), 20));
        held.MarkDirty();
        s.Game.Sync();
        s.Run("use 3");
        // With a block aimed at, the placed bucket is strained and the held one is left as it was.
        Assert.Equal("alvolor:brew-bane", bucket.GetContent(at).Collectible.Code.ToString());
        Assert.Equal("alvolor:brewraw-clear", bucket.GetContent(held.Itemstack).Collectible.Code.ToString());
        s.Run("look none");
        // With nothing aimed at, the held bucket is strained; each strain drops one rot, two in
        // all.
        s.Run("use 3");
        Assert.Equal("alvolor:brew-clear", bucket.GetContent(held.Itemstack).Collectible.Code.ToString());
        Assert.Equal(2, lines.Count(l => l.StartsWith("[dropped] 1x Rot")));
    }

    [Theory]
    [InlineData("place dryingrack 1 1 0", "look 1 1 0", 3f)]
    [InlineData("place game:planks 0 3 0", "look 0 3 0 down", 1f)]
    public void DryingCountsGameHoursAtTheRateOfItsPlace(string place, string look, float rate)
    {
        var lines = new List<string>();
        using var s = Start(lines, place, look, "give herb-sage-fresh", "use 0.1", "hours 1");
        var pos = place.Contains("rack") ? new BlockPos(1, 1, 0) : new BlockPos(0, 2, 0);
        var st = ((BlockEntityContainer)s.Game.Server.Blocks.GetBlockEntity(pos)).Inventory[0].Itemstack;
        // After one game hour, "lhdry" must have reached 95–101% of the rate: 3 on the rack, 1
        // when hanging.
        Assert.InRange(st.Attributes.GetFloat("lhdry"), rate * 0.95f, rate * 1.01f);
    }

    [Fact]
    public void TheRackCountsTheHoursItWasUnloaded()
    {
        var lines = new List<string>();
        var at = new BlockPos(1, 1, 0);
        using var s = Start(lines, "place dryingrack 1 1 0", "look 1 1 0", "give herb-sage-fresh", "use 0.1", "tick 5");
        var blocks = s.Game.Server.Blocks;
        // The rack is unloaded, 2.1 game hours pass and the rack is loaded again.
        Assert.NotNull(blocks.UnloadBlockEntity(at));
        s.Run("hours 2.1");
        Assert.Null(blocks.GetBlockEntity(at));
        blocks.LoadBlockEntity(at);
        // On load the herb is still fresh, and the hours spent unloaded are only counted once
        // ticks run again.
        Assert.Equal("alvolor:herb-sage-fresh", Code(Rack(s, 0)));
        s.Run("tick 5");
        Assert.Equal("alvolor:herb-sage-dried", Code(Rack(s, 0)));
        s.Run("show");
        Assert.Contains("  Dried sage", lines.Last());
    }
}
