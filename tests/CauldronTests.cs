/*
 * Tests the cauldron block entity inside a Session and also checks VervaBrew recipe matching and
 * the block entity's save format directly. Cauldron sets the common scene at At: it places a cold
 * cauldron, aims at it, and fills slot 0 with water and slot 8 with fuel. LightAndDropRue lights
 * the fire and feeds the first step, and TickSkimming advances time while clearing foam. Be reads
 * the block entity from the server for brew state, or from the client for what the player sees
 * (Foaming, WarnKey). Some tests skip real heating by calling Ignite and pinning the temperatures
 * with Heat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlvoLor;
using LHCore;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;

public class CauldronTests
{
    /// <summary>
    /// Every helper places, aims at and reads the cauldron at this one position.
    /// </summary>
    static readonly BlockPos At = new(2, 1, 0);
    static AssetLocation Rue => VervaBrew.HerbCode("rue");
    static AssetLocation Sage => VervaBrew.HerbCode("sage");

    /// <summary>
    /// The cast gives null when no block entity stands at At, and it throws if a block entity of
    /// another type is there.
    /// </summary>
    static BECauldron Be(Session s, bool client = false)
        => (BECauldron)(client ? s.Game.Client.Blocks : s.Game.Server.Blocks).GetBlockEntity(At);

    /// <summary>A cauldron at 2,1,0 with a litre of water, aimed at.</summary>
    static Session Cauldron(List<string> lines, string fuel = "game:firewood 12")
    {
        var s = new Session(lines.Add);
        // The cauldron is set up with water in slot 0 (100 portions, the litre the summary names)
        // and fuel in slot 8; the herb slot is 1.
        foreach (var l in new[] { "place cauldron-cold 2 1 0", "look 2 1 0", "put 2 1 0 0 game:waterportion 100", "put 2 1 0 8 " + fuel })
            s.Run(l);
        return s;
    }

    /// <summary>Lights the fire, lets the water heat, drops the first step's two rue one by one.</summary>
    static void LightAndDropRue(Session s)
    {
        // The firestarter is held for 3 seconds to light the fire, and 20 seconds of ticks heat
        // the water. Each "use 0.1" then drops a single rue from the hand.
        foreach (var l in new[] { "give game:firestarter", "use 3", "tick 20", "give herb-rue-ground 2", "use 0.1", "use 0.1" })
            s.Run(l);
    }

    /// <summary>Ticks half seconds until done, skimming every foam with the stirrer as it shows.</summary>
    static void TickSkimming(Session s, Func<bool> done)
    {
        // The cap of 200 half seconds (100 game seconds) makes a brew that never finishes fail its
        // assertion instead of looping forever.
        for (int i = 0; i < 200 && !done(); i++)
        {
            s.Run("tick 0.5");
            // Foam is read from the client copy; a fresh stirrer is given and used for 1.1 seconds
            // on the cauldron each time foam shows.
            if (Be(s, true).Foaming) { s.Run("give stirrer"); s.Run("use 1.1"); }
        }
    }

    [Fact]
    public void BrewingBaneInTheCauldronLeavesRawBrewInTheLiquidSlot()
    {
        var lines = new List<string>();
        using var s = Cauldron(lines);
        // Opening the cauldron here lets the end of the test check that the player is among the
        // inventory's openers and is removed by Escape.
        s.Run("rclick");
        LightAndDropRue(s);
        Assert.Equal("cauldron-lit", s.Game.Client.Blocks.GetBlock(At).Code.Path);
        Assert.True(Be(s).PotTemp >= 100);
        Assert.Equal(2, Be(s).Inventory[1].StackSize);
        // Seq gets one (herb, count) entry as each step finishes; the first step is done when it
        // holds (rue, 2).
        TickSkimming(s, () => Be(s).Seq.Count == 1);
        Assert.Equal((Rue, 2), Be(s).Seq[0]);
        s.Run("give herb-sage-ground 1");
        s.Run("use 0.1");
        TickSkimming(s, () => Be(s).Result != null);

        var be = Be(s);
        var brew = be.Inventory[0].Itemstack;
        Assert.Equal("brewraw-bane", brew.Collectible.Code.Path);
        // ResultArg is a '|' separated string; field 0 names the verva, and the test pins field 2
        // to "0" for this run.
        var arg = be.ResultArg.Split('|');
        Assert.Equal(("bane", "0"), (arg[0], arg[2]));
        Assert.Equal(10, brew.StackSize);
        // Once a result is set, Brewing is false and the raw brew sits in the liquid slot 0 in
        // place of the water.
        Assert.False(be.Brewing);
        s.Run("show");
        var shown = string.Join("\n", lines);
        Assert.Contains("Raw bane brew", shown);
        Assert.Contains("hud: ", shown);
        Assert.Contains("Bane is ready", shown);
        Assert.Contains("Firewood x", shown);
        Assert.Contains(s.Game.OwnPlayerUid, be.Inventory.OpenedByPlayerGUIds);
        s.Run("key Escape");
        Assert.DoesNotContain(s.Game.OwnPlayerUid, be.Inventory.OpenedByPlayerGUIds);
    }

    [Fact]
    public void TheNextStepHintCountsTheHerbThatIsDissolving()
    {
        var lines = new List<string>();
        using var s = Cauldron(lines);
        LightAndDropRue(s);
        // One second after the second rue drops it is still dissolving, yet the hint already
        // counts it and moves on to step 2 (sage).
        s.Run("tick 1");
        s.Run("show");
        Assert.Contains("  Step 2 of 2: add Ground sage\n  May become: Bane\n", lines.Last());
    }

    [Fact]
    public void AHerbOutOfOrderWarnsAndSpoilsTheBrewAsWrong()
    {
        var lines = new List<string>();
        using var s = Cauldron(lines);
        LightAndDropRue(s);
        // Thirty seconds finish the rue step, so a third rue does not match the next step, which
        // wants sage.
        s.Run("tick 30");
        Assert.Single(Be(s).Seq);
        s.Run("give herb-rue-ground 1");
        s.Run("use 0.1");
        s.Run("tick 1");
        // The warning key shows on the client copy; 15 more seconds turn the brew into the "wrong"
        // spoil, empty slot 0 and drop rot.
        Assert.Equal("cauldron-drop-wrong", Be(s, true).WarnKey);
        s.Run("tick 15");
        Assert.Equal("cauldron-spoil-wrong", Be(s).Result);
        Assert.Null(Be(s).Inventory[0].Itemstack);
        Assert.Contains(lines, l => l.StartsWith("[dropped] 1x Rot"));
    }

    [Fact]
    public void AHerbDroppedIntoAnEmptyCauldronIsRefused()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        s.Run("place cauldron-cold 2 1 0");
        s.Run("look 2 1 0");
        s.Run("give herb-rue-ground 2");
        s.Run("use 0.1");
        // With no water the drop is refused with a notice: the herb slot stays empty and both rue
        // stay in the player's hand.
        Assert.Contains("[notice] No water", lines);
        Assert.True(Be(s).Inventory[1].Empty);
        Assert.Equal(2, s.Game.Server.PlayerNamed(s.Game.OwnPlayerUid).Inventory.ActiveHotbarSlot.StackSize);
    }

    [Fact]
    public void FuelBurnsOutOneItemAtATimeAndTheFireGoesOut()
    {
        var lines = new List<string>();
        using var s = Cauldron(lines, "game:firewood 2");
        s.Run("give game:firestarter");
        s.Run("use 3");
        Assert.True(Be(s).Burning);
        // After 13 seconds both logs have left the fuel slot, but the fire still burns on the
        // second.
        s.Run("tick 13");
        Assert.True(Be(s).Burning);
        Assert.True(Be(s).Inventory[8].Empty);
        // After 25 seconds in all the fire is out, the block is back to its cold variant, and the
        // client records the extinguish sound at the cauldron.
        s.Run("tick 12");
        Assert.False(Be(s).Burning);
        Assert.Equal("cauldron-cold", s.Game.Client.Blocks.GetBlock(At).Code.Path);
        Assert.Contains("sound game:sounds/effect/extinguish at 2, 1, 0", s.Game.Client.Records);
    }

    static void LoadShippedRecipes()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "AlvoLor.csproj"))) dir = dir.Parent;
        VervaBrew.Load(JObject.Parse(File.ReadAllText(Path.Combine(dir.FullName, "assets/alvolor/config/vervas.json"))), null);
    }

    /// <summary>
    /// A null liquid is passed through as null rather than as an AssetLocation; the result is the
    /// candidate vervas joined with commas, in recipe order.
    /// </summary>
    static string Names(IList<(AssetLocation, int)> seq, float litres, AssetLocation next = null, string liquid = "game:waterportion")
        => string.Join(",", VervaBrew.Candidates(seq, litres, next, liquid == null ? null : new AssetLocation(liquid)).Select(r => r.Verva));

    [Fact]
    public void CandidatesNeedWholeBatchesExactScaledCountsAndTheRecipeOrder()
    {
        LoadShippedRecipes();
        var bane = VervaBrew.Recipes.Single(r => r.Verva == "bane");
        // Batches accepts whole litre counts only: 1 and 2 give 1 and 2, 2.01 still counts as 2,
        // but 1.5 gives 0 (not 1) and 0.5 gives 0.
        Assert.Equal(new[] { 1, 2, 2, 0, 0 }, new[] { 1f, 2f, 2.01f, 1.5f, 0.5f }.Select(bane.Batches));
        Assert.Equal("bane,clear", Names(new List<(AssetLocation, int)>(), 1));
        Assert.Equal("", Names(new List<(AssetLocation, int)>(), 1.5f));
        // Milk rules out every recipe, while a null liquid applies no liquid filter at all.
        Assert.Equal("", Names(new List<(AssetLocation, int)>(), 1, null, "game:milkportion"));
        Assert.Equal("bane,clear", Names(new List<(AssetLocation, int)>(), 1, null, null));
        Assert.Equal("bane", Names(new[] { (Rue, 2) }, 1));
        // Counts scale with batches and must match exactly: 2 rue fits 1 litre but not 2 (which
        // needs 4), and 3 rue fits nothing.
        Assert.Equal("", Names(new[] { (Rue, 2) }, 2));
        Assert.Equal("bane", Names(new[] { (Rue, 4) }, 2));
        Assert.Equal("", Names(new[] { (Rue, 3) }, 1));
        Assert.Equal("", Names(new[] { (Sage, 1) }, 1));
        Assert.Equal("clear", Names(new[] { (Sage, 2) }, 1));
        Assert.Equal("bane", Names(new[] { (Rue, 2), (Sage, 1) }, 1));
        // Order matters: rue then sage is bane, but sage before rue matches no recipe.
        Assert.Equal("", Names(new[] { (Sage, 1), (Rue, 2) }, 1));
        // The next argument is the herb about to be added, checked against each recipe's next
        // step: sage first leaves only clear, and a second rue or a third step of sage leaves
        // nothing.
        Assert.Equal("clear", Names(new List<(AssetLocation, int)>(), 1, Sage));
        Assert.Equal("bane", Names(new[] { (Rue, 2) }, 1, Sage));
        Assert.Equal("", Names(new[] { (Rue, 2) }, 1, Rue));
        Assert.Equal("", Names(new[] { (Sage, 2) }, 1, Sage));
    }

    /// <summary>
    /// All three temperatures are set together so the tick cannot drift the pot away from the value
    /// under test.
    /// </summary>
    static void Heat(BECauldron be, float t) { be.FireTemp = be.PotTemp = be.MaxTemp = (int)t; }

    [Fact]
    public void AStepWaitsBelowItsHeatWindowAndSpoilsAboveIt()
    {
        var lines = new List<string>();
        using var s = Cauldron(lines);
        var be = Be(s);
        be.Ignite();
        s.Run("put 2 1 0 1 herb-rue-ground 2");
        // At 90 the pot is below the step's window of 100 to 900, so the step stays inactive and
        // gains no progress.
        Heat(be, 90);
        s.Run("tick 1");
        Assert.False(be.Active);
        Assert.Equal(0, be.Progress);
        Assert.Equal(100, be.StepMin);
        Assert.Equal(900, be.StepMax);
        Heat(be, 300);
        s.Run("tick 1");
        Assert.True(be.Active);
        Assert.True(be.Progress > 0);
        Assert.Equal(24, be.Need);
        // At 950 the pot is over StepMax, and within half a second the brew spoils from
        // overheating; the liquid and the herb slot are both emptied.
        Heat(be, 950);
        s.Run("tick 0.5");
        Assert.Equal("cauldron-spoil-overheat", be.Result);
        Assert.Null(be.Inventory[0].Itemstack);
        Assert.True(be.Inventory[1].Empty);
    }

    [Fact]
    public void FoamMustBeSkimmedInTimeAndThreeMissesInARowBurnTheBrew()
    {
        var lines = new List<string>();
        using var s = Cauldron(lines, "game:firewood 30");
        var be = Be(s);
        // With water and no herb, stirring returns "stir-nothing"; one rue gives "stir-cold" while
        // the pot is cold and "stir-early" once hot but before any foam.
        Assert.Equal("stir-nothing", be.Stir(null));
        s.Run("tick 20");
        be.Ignite();
        // one rue of the two the step wants: the step never ends, the foam keeps coming
        s.Run("put 2 1 0 1 herb-rue-ground 1");
        s.Run("tick 0.5");
        Assert.Equal("stir-cold", be.Stir(null));
        Heat(be, 300);
        s.Run("tick 0.5");
        Assert.Equal("stir-early", be.Stir(null));
        for (int i = 0; i < 60 && !be.Foaming; i++) s.Run("tick 0.5");
        // Foam is checked every half second, so FoamLeft can be up to one tick below the full
        // window; Stir returning null means the skim worked.
        Assert.Equal(BECauldron.FoamWindow, be.FoamLeft, 0.6f);
        Assert.Null(be.Stir(null));
        // After a skim, the next foam is due in 15 to 25 seconds.
        Assert.InRange(be.FoamIn, 15, 25);
        for (int i = 0; i < 120 && be.FoamMisses == 0; i++) s.Run("tick 0.5");
        Assert.Equal((1, 1), (be.FoamMisses, be.Streak));
        Assert.Equal("stir-late", be.Stir(null));
        // One missed foam raises both FoamMisses and Streak to 1, makes stirring answer
        // "stir-late" and takes MissPenalty off a starting quality of 1.
        Assert.Equal(1 - BECauldron.MissPenalty, be.Quality, 3);
        for (int i = 0; i < 240 && be.Brewing; i++) s.Run("tick 0.5");
        // The step never finishes, so foam keeps coming unskimmed until misses in a row burn the
        // brew.
        Assert.Equal("cauldron-spoil-burnt", be.Result);
    }

    [Fact]
    public void TheBrewStateSurvivesSaveAndLoad()
    {
        var be = new BECauldron { Pos = new BlockPos(4, 1, 2) };
        be.Seq.Add((Rue, 2));
        be.Seq.Add((Sage, 1));
        (be.CurSlot, be.CurCode, be.Progress, be.Need, be.StepWant) = (1, Rue, 3.5f, 12, 2);
        (be.Burning, be.BurnLeft, be.MaxTemp, be.FireTemp, be.PotTemp) = (true, 7, 800, 640, 300);
        (be.FoamMisses, be.DropBurns, be.Streak, be.FoamLeft, be.Boil, be.Tuned) = (2, 1, 1, 4, 0.5f, 1);
        // Warn stores the short key, and WarnKey reads it back with the "cauldron-drop-" prefix.
        be.Warn("late");
        var tree = new TreeAttribute();
        be.ToTreeAttributes(tree);

        var back = new BECauldron();
        back.FromTreeAttributes(tree, null);
        var again = new TreeAttribute();
        // Pos is copied before the second save so both trees can compare equal; the first save
        // wrote the original position.
        back.Pos = be.Pos;
        back.ToTreeAttributes(again);
        Assert.True(tree.Equals(again));
        Assert.Equal(be.Seq, back.Seq);
        Assert.Equal((1, Rue, 3.5f, 4f, 0.5f), (back.CurSlot, back.CurCode, back.Progress, back.FoamLeft, back.Boil));
        Assert.Equal("cauldron-drop-late", back.WarnKey);
        // For the restored counters, Quality comes out as 0.55.
        Assert.Equal(0.55f, back.Quality, 3);
        Assert.Null(back.Result);

        // When foamMisses is absent, loading reads the count from the misses key instead.
        tree.RemoveAttribute("foamMisses");
        tree.SetInt("misses", 4);
        back.FromTreeAttributes(tree, null);
        Assert.Equal(4, back.FoamMisses);
    }
}
