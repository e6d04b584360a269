/*
 * Drives a session through text commands and checks how vials put verva doses into things: water
 * in a bucket, bread in hand or on the ground, meals, chest slots, arrows and rags. It also checks
 * the mix limits, the refusals and who may see a dose. Every message the session prints is
 * appended to `lines`, and the helpers read the own player's server-side hands, vial doses,
 * running effect rows and the doses stamped on a stack. Most tests dose first, then drink or eat,
 * and assert on printed lines and stored attributes.
 */
using System.Collections.Generic;
using System.Linq;
using AlvoLor;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

public class DosingTests
{
    /// <summary>
    /// Collects every printed line for one test; xUnit builds a new instance for each test, so this
    /// list starts empty each time.
    /// </summary>
    readonly List<string> lines = new();

    Session Start(params string[] cmds)
    {
        var s = new Session(lines.Add);
        Run(s, cmds);
        return s;
    }

    static void Run(Session s, params string[] cmds) { foreach (var c in cmds) s.Run(c); }

    static Vintagestory.StandIn.GamePlayer Me(Session s) => s.Game.Server.PlayerNamed(s.Game.OwnPlayerUid);
    static ItemStack Right(Session s) => Me(s).Inventory.ActiveHotbarSlot.Itemstack;
    static ItemStack Left(Session s) => Me(s).Inventory.LeftHandSlot.Itemstack;
    /// <summary>
    /// Casts to ItemVervaVial, so it only works on a stack that is a vial.
    /// </summary>
    static int VialDoses(ItemStack vial) => ((ItemVervaVial)vial.Collectible).Doses(vial);

    /// <summary>The strength of an effect row of the own player, or 0 when it is not running.</summary>
    static float Effect(Session s, string effect, string verva)
        => Me(s).Entity.WatchedAttributes.GetTreeAttribute("alvolorActive")?.GetTreeAttribute(effect + "@" + verva)?.GetFloat("strength") ?? 0;

    /// <summary>
    /// Passes a null world and returns 0 when the stack carries no dose of that verva.
    /// </summary>
    static float DoseIn(ItemStack st, string verva) => VervaStamp.FoodDoses(null, st).GetValueOrDefault(verva);

    /// <summary>
    /// Remembers how many lines existed before "show" so that only its output is returned.
    /// </summary>
    string Shown(Session s) { int from = lines.Count; s.Run("show"); return string.Join("\n", lines.Skip(from)); }

    /// <summary>
    /// Places a bucket at 2 1 0 and puts 500 waterportion into its slot 0; with "sneak on" and the
    /// bucket aimed at, a vial use doses the water instead of being drunk.
    /// </summary>
    const string Bucket = "place game:bucket 2 1 0", Water = "put 2 1 0 0 game:waterportion 500";

    [Fact]
    public void ADrinkDosedInABucketIsDrunkWithTheDosesStrength()
    {
        // A fresh vial holds 3 doses, so one dose leaves 2 in the vial.
        using var s = Start(Bucket, Water, "sneak on", "look 2 1 0", "give vial-bear", "use 1.2");
        Assert.Contains("[chat] You dose the Water. (Bear's heart: 1 doses, strength 1)", lines);
        Assert.Equal(2, VialDoses(Right(s)));
        Assert.Contains("Dosed with Bear's heart (1 doses).", Shown(s));
        // The second dose brings the water to 2 doses; the held bucket then takes the dosed water
        // from the placed one, and a use of 0.5 ends before drinking finishes, so no row exists
        // yet.
        Run(s, "use 1.2", "sneak off", "give game:bucket", "use 0.1", "look none", "use 0.5");
        Assert.Equal(0, Effect(s, "vigor", "bear"));
        s.Run("use 2");
        // A completed drink of water holding 2 doses gives strength 1.25, while the single dose
        // above reported strength 1.
        Assert.Equal(1.25f, Effect(s, "vigor", "bear"));
        Assert.Contains("effect vigor (bear, drink)", Shown(s));
        var bucket = (BlockLiquidContainerBase)Right(s).Collectible;
        Assert.Equal(4f, bucket.GetCurrentLitres(Right(s)));
        // Drinking one litre leaves 4 litres that still carry 2 doses, so a drink does not thin
        // the dose left behind.
        Assert.Equal(2f, DoseIn(bucket.GetContent(Right(s)), "bear"));
        // Four more drinks of one litre each use up the remaining 4 litres, after which the bucket
        // has no content and "show" prints "  Empty".
        Run(s, "use 2", "use 2", "use 2", "use 2");
        Assert.Null(bucket.GetContent(Right(s)));
        Assert.Contains("  Empty", Shown(s));
    }

    [Fact]
    public void BreadDosedInTheLeftHandIsEatenWithItsDose()
    {
        // Two uses put 2 doses into the bread in the left hand, and "swap" moves it to the right
        // hand so that it can be eaten.
        using var s = Start("left game:bread 1", "give vial-bear", "use 1.2", "use 1.2", "swap");
        Assert.Contains("Dosed with Bear's heart (2 doses).", Shown(s));
        s.Run("use 0.5");
        // A use of 0.5 stops before eating finishes, so the dose is still in the bread and no row
        // exists.
        Assert.Equal(0, Effect(s, "sated", "bear"));
        Assert.Equal(2f, DoseIn(Right(s), "bear"));
        s.Run("use 2");
        Assert.Equal(1.25f, Effect(s, "sated", "bear"));
        // The single bread is eaten whole, leaving the hand empty.
        Assert.Null(Right(s));
    }

    [Fact]
    public void WorldDosedFoodCountsItsPortionsDownAsTheyAreEaten()
    {
        // Three breads in ground storage get 2 doses of Bane and are then picked up by hand; the
        // stamp counts how many dosed portions remain.
        using var s = Start("place game:groundstorage 4 1 0", "put 4 1 0 0 game:bread 3", "look 4 1 0", "sneak on",
            "give vial-bane", "use 1.2", "use 1.2", "sneak off", "swap", "use 0.1", "look none");
        Assert.Contains("Dosed with Bane (2 doses), 2 portions left.", Shown(s));
        s.Run("use 2");
        Assert.Contains("Dosed with Bane (2 doses), 1 portions left.", Shown(s));
        Run(s, "tick 10", "use 2");
        // After the second portion is eaten the stamp is gone and one plain bread remains.
        Assert.False(VervaStamp.Has(Right(s)));
        Assert.Equal(1, Right(s).StackSize);
        Assert.Equal(2, lines.Count(l => l == "[notice] You feel poisoned."));
        s.Run("use 2");
        // Eating the undosed third bread gives no further poison notice, so the count stays at 2.
        Assert.Equal(2, lines.Count(l => l == "[notice] You feel poisoned."));
    }

    [Fact]
    public void AMealTakesOneDoseAndFiresOnlyForAServingEaten()
    {
        // One dose goes into a meal bowl; each content stack of the meal then carries 1 dose, and
        // the 0.5 use stops before a serving is eaten.
        using var s = Start("left game:bowl-meal", "give vial-bear", "use 1.2", "swap", "use 0.5");
        Assert.Equal(0, Effect(s, "sated", "bear"));
        var meal = (BlockMeal)Right(s).Collectible;
        Assert.All(meal.GetNonEmptyContents(s.Game.Server.World, Right(s)), c => Assert.Equal(1f, DoseIn(c, "bear")));
        s.Run("use 2");
        // Finishing one serving runs the effect at strength 1 and leaves 1 serving in the bowl.
        Assert.Equal(1f, Effect(s, "sated", "bear"));
        Assert.Equal(1f, meal.GetQuantityServings(s.Game.Server.World, Right(s)));
        s.Run("use 2");
        // Eating the last serving turns the bowl into "bowl-empty", and the stamp goes with the
        // food.
        Assert.Equal("bowl-empty", Right(s).Collectible.Code.Path);
        Assert.False(VervaStamp.Has(Right(s)));
    }

    [Fact]
    public void AVialClickedOnASlotInAChestWindowDosesThatStack()
    {
        // "slot 3 1 0 0" clicks chest slot 0 while holding the vial, which doses the bread there
        // instead of moving stacks.
        using var s = Start("place game:chest 3 1 0", "put 3 1 0 0 game:bread 1", "put 3 1 0 1 game:firewood 2", "give vial-bear", "slot 3 1 0 0");
        var chest = (BlockEntityContainer)s.Game.Server.Blocks.GetBlockEntity(new BlockPos(3, 1, 0));
        Assert.Equal(1f, DoseIn(chest.Inventory[0].Itemstack, "bear"));
        Assert.Equal(2, VialDoses(Right(s)));
        // The client's copy of the chest shows the same dose, so the change reached the client.
        var client = (BlockEntityContainer)s.Game.Client.Blocks.GetBlockEntity(new BlockPos(3, 1, 0));
        Assert.Equal(1f, DoseIn(client.Inventory[0].Itemstack, "bear"));
        s.Run("look 3 1 0");
        Assert.Contains("Dosed with Bear's heart (1 doses).", Shown(s));
        // not a thing to dose: the plain slot click swaps the stacks
        s.Run("slot 3 1 0 1");
        Assert.Equal("firewood", Right(s).Collectible.Code.Path);
        // The vial, now in chest slot 1, still holds its 2 remaining doses.
        Assert.Equal(2, VialDoses(chest.Inventory[1].Itemstack));
    }

    [Fact]
    public void TheMixLimitsRefuseASeventhDoseAndAThirdKindWithoutSpendingADose()
    {
        // Each loop pass takes a fresh vial and uses all 3 of its doses, so two passes bring bear
        // to 6 doses.
        using var s = Start(Bucket, Water, "sneak on", "look 2 1 0");
        for (int i = 0; i < 2; i++) Run(s, "give vial-bear", "use 1.2", "use 1.2", "use 1.2");
        // The seventh bear dose is refused and the vial keeps all 3 of its doses.
        Run(s, "give vial-bear", "use 1.2");
        Assert.Contains("[notice] Bear's heart is already at 6 doses here.", lines);
        Assert.Equal(3, VialDoses(Right(s)));
        // Owl becomes the second kind; gill would be a third kind, so it is refused and its vial
        // also keeps 3 doses.
        Run(s, "give vial-owl", "use 1.2", "give vial-gill", "use 1.2");
        Assert.Contains("[notice] No more than 2 kinds of verva in one portion.", lines);
        Assert.Equal(3, VialDoses(Right(s)));
        var content = ((BlockLiquidContainerBase)s.Game.Server.World.GetBlock(new AssetLocation("game:bucket"))).GetContent(new BlockPos(2, 1, 0));
        // The final content holds exactly 6 bear and 1 owl, which confirms that neither refused
        // dose was added.
        Assert.Equal(new Dictionary<string, float> { ["bear"] = 6f, ["owl"] = 1f }, VervaStamp.FoodDoses(null, content));
    }

    [Theory]
    [InlineData("place game:bucket 4 1 0", "vial-bear", "There is nothing in it.")]
    [InlineData("put 4 1 0 0 game:firewood 3", "vial-bear", "That is not food.")]
    [InlineData("put 4 1 0 0 game:bread 3", "vial-owl", "This verva does not go into food.")]
    [InlineData("place alvolor:cauldron-cold 4 1 0", "vial-bear", "Nothing to use it on.")]
    public void WorldDosingRefusals(string setup, string vial, string error)
    {
        // Ground storage is placed first, and each setup line changes what is aimed at: an empty
        // bucket replaces it, firewood or bread goes into it, or a cold cauldron replaces it. The
        // last printed line must be the refusal.
        using var s = Start("place game:groundstorage 4 1 0", setup, "sneak on", "look 4 1 0", "give " + vial, "use 1.2");
        Assert.Equal("[notice] " + error, lines.Last());
        Assert.Equal(3, VialDoses(Right(s)));
    }

    [Theory]
    [InlineData("game:knife", "vial-bane", "Soak a rag to coat a blade.")]
    [InlineData("game:knife", "vial-owl", "This verva is not for blades or arrows.")]
    [InlineData("game:bucket", "vial-bear", "There is nothing in it.")]
    [InlineData("game:bread", "vial-owl", "This verva does not go into food.")]
    [InlineData("vial-bear", "vial-bane", "Nothing to use it on.")]
    public void HandDosingRefusals(string left, string vial, string error)
    {
        // The item in the left hand is the target of the vial; after each refusal the vial must
        // still hold all 3 of its doses.
        using var s = Start("left " + left, "give " + vial, "use 1.2");
        Assert.Equal("[notice] " + error, lines.Last());
        Assert.Equal(3, VialDoses(Right(s)));
    }

    [Fact]
    public void ArrowsAreCoatedAFewAtATimeAndARagIsSoaked()
    {
        // One use coats 4 of the 10 arrows; the coated ones split off into a separate hotbar
        // stack, and the 6 left in the left hand stay plain.
        using var s = Start("left game:arrow-flint 10", "give vial-bane", "use 1.2");
        Assert.Contains("[chat] You coat 4 arrows.", lines);
        Assert.Equal(6, Left(s).StackSize);
        Assert.False(VervaStamp.Has(Left(s)));
        var coated = Me(s).Inventory.Hotbar.Select(x => x.Itemstack).Single(x => x?.Collectible.Code.Path == "arrow-flint");
        Assert.Equal(4, coated.StackSize);
        // Four fresh arrows in the left hand take the second dose, and "show" reports how long the
        // coat lasts and how many hits it has.
        Run(s, "left game:arrow-flint 4", "use 1.2");
        Assert.Contains("Coated with Bane: 8 hours, 1 hits.", Shown(s));
        // The rag takes the third and last dose, which turns the vial into the "empty" verva.
        Run(s, "left rag", "use 1.2");
        Assert.Contains("[chat] The rag is soaked with Bane for 8 hours.", lines);
        Assert.Equal("empty", ((ItemVervaVial)Right(s).Collectible).Verva);
    }

    [Fact]
    public void ADoseIsShownOnlyToThePlayerWhoPutItIn()
    {
        // A second player named Other joins after the own player dosed the water; the block info
        // shows the dose only from the dosing player's view.
        using var s = Start(Bucket, Water, "sneak on", "look 2 1 0", "give vial-bear", "use 1.2", "join Other");
        var pos = new BlockPos(2, 1, 0);
        var block = s.Game.Client.Blocks.GetBlock(pos);
        Assert.Contains("Dosed with", block.GetPlacedBlockInfo(s.Game.Client.World, pos, s.Game.Client.OwnPlayer));
        Assert.DoesNotContain("Dosed with", block.GetPlacedBlockInfo(s.Game.Client.World, pos, s.Game.Client.PlayerNamed("uid-other")));
    }
}
