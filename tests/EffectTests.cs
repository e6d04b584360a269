/*
 * Checks how verva effects run over time: drinking vials or calling VervaEffects.Apply creates
 * effect rows, which are kept as watched attributes keyed "effect@verva" with a strength and the
 * time left. Delayed effects wait in VervaPending slots, stat changes appear as "alvolor-…"
 * modifiers, and effect levels reach the client through VervaFx. Each test drinks or applies,
 * advances time with "tick", and then reads rows, pending counts, stats, health and printed lines.
 * The tests cover onset and end, merging repeats, cures, wards, death, leaving and rejoining, and
 * the cap on pending slots.
 */
using System.Collections.Generic;
using System.Linq;
using AlvoLor;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Xunit;

public class EffectTests
{
    static EntityPlayer Me(Session s) => s.Game.Server.PlayerNamed(s.Game.OwnPlayerUid).Entity;
    /// <summary>
    /// Returns null until some effect row has ever been written on the entity.
    /// </summary>
    static ITreeAttribute Rows(Entity e) => e.WatchedAttributes.GetTreeAttribute(VervaActive.AttrKey);
    static ITreeAttribute Row(Entity e, string key) => Rows(e)?.GetTreeAttribute(key);
    static int Pending(Entity e) => VervaPending.Count(e);
    /// <summary>
    /// A missing modifier reads as 0, so where the test must know that the modifier is gone it
    /// calls TryGetValue directly.
    /// </summary>
    static float Stat(Entity e, string cat, string key) => e.Stats.TryGetValue(cat, key, out var v) ? v : 0;
    static ItemStack Vial(Session s) => s.Game.Server.PlayerNamed(s.Game.OwnPlayerUid).Inventory.ActiveHotbarSlot.Itemstack;

    /// <summary>
    /// "give" puts a fresh 3-dose vial in the active slot, and the 1.6 use drinks one dose.
    /// </summary>
    static void Drink(Session s, string verva) { s.Run("give vial-" + verva); s.Run("use 1.6"); }

    /// <summary>What the next `show` prints, as one text.</summary>
    static string Show(Session s, List<string> lines)
    {
        // Only lines printed after this count belong to the "show" output.
        int from = lines.Count;
        s.Run("show");
        return string.Join("\n", lines.Skip(from));
    }

    [Fact]
    public void DrinkingAVialRunsItsEffectsThroughTheTick()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        var me = Me(s);
        // Bane gives nausea delayed by 10 seconds; until it fires there is a pending entry but no
        // row tree at all.
        Drink(s, "bane");
        Assert.Contains("[chat] You drink the Bane.", lines);
        Assert.Contains("[notice] You feel poisoned.", lines);
        Assert.Equal(2, Vial(s).Attributes.GetInt("doses"));
        Assert.Contains("pending nausea (bane, drink) 10s left", Show(s, lines));
        Assert.Null(Rows(me));

        s.Run("tick 5");
        var hb = me.GetBehavior<EntityBehaviorHealth>();
        Assert.InRange(hb.Health, 12.4f, 13.6f);            // the poison deals its 3 tick by tick
        s.Run("tick 6");
        // Health falls from 15 to 12 once the poison's 3 has been dealt in full.
        Assert.Equal(12f, hb.Health);
        Assert.Contains("[notice] You feel sick.", lines);
        // By 11 seconds the delayed nausea has fired: the pending entry is gone, the row exists,
        // walkspeed gets −1 and saturation has been drained to 1380–1400.
        Assert.Equal(0, Pending(me));
        Assert.NotNull(Row(me, "nausea@bane"));
        Assert.Equal(-1f, Stat(me, "walkspeed", "alvolor-nausea"));
        Assert.InRange(me.GetBehavior<EntityBehaviorHunger>().Saturation, 1380, 1400);
        var client = s.Game.Client.OwnPlayer.Entity;
        Assert.True(VervaFx.Get(client, "retch") > 0);      // the level reached the client's copy

        s.Run("tick 60");
        // After 60 more seconds the nausea row has ended, its walkspeed modifier has been removed
        // and not merely zeroed, and the client's level is back to 0.
        Assert.Equal(0, Rows(me).Count);
        Assert.False(me.Stats.TryGetValue("walkspeed", "alvolor-nausea", out _));
        Assert.Equal(0f, VervaFx.Get(client, "retch"));

        Drink(s, "bane");
        // A drink plus two more uses spend all 3 doses, which leaves "vial-empty".
        s.Run("use 1.6");
        s.Run("use 1.6");
        Assert.Equal("vial-empty", Vial(s).Collectible.Code.Path);
        int said = lines.Count, pending = Pending(me);
        s.Run("use 1.6");
        Assert.Equal(said, lines.Count);                     // an empty vial does nothing
        Assert.Equal(pending, Pending(me));
        Assert.Equal("vial-empty", Vial(s).Collectible.Code.Path);
    }

    [Theory]
    [InlineData("dream", 7, 70, "[notice] Your eyelids grow heavy.", "effect drowse (dream, drink)|effect morok (dream, drink)|fx morok=1 drowsy=|stat walkspeed 0.")]
    [InlineData("shiver", 2, 70, "[notice] Fever and trembling take you.", "stat walkspeed 0.75|stat rangedWeaponsAcc 0.5|stat miningSpeedMul 0.8|fx fever=1 tremor=1|camera shake ")]
    [InlineData("blight", 2, 40, "[notice] Your throat tightens.", "effect throttle (blight, drink)|stat walkspeed 0.75|fx throttle=")]
    [InlineData("clear", 1, 62, "[notice] Nothing to cure.", "effect ward (clear, drink)|marks alvolorWard=True")]
    [InlineData("owl", 2, 62, "[chat] The night looks bright.", "effect nightvision (owl, drink)|fx owl=")]
    [InlineData("bear", 2, 62, "[notice] You feel strong.", "health 20/20|stat maxhealthExtraPoints 5|stat meleeWeaponsDamage 0.85|fx brave=1|marks intoxication=0.5")]
    [InlineData("mend", 2, 62, "[notice] There is nothing to forgive.", "effect clot (mend, drink)|fx clot=1|marks lhclot=True lhcoldblood=0.5")]
    [InlineData("gill", 2, 62, "[notice] You can hold your breath for long.", "stat walkspeed 0.85|marks alvolorBreath=4")]
    public void EachVervaShowsItsEffectsAfterTheirWaitAndNothingOfThemAtTheEnd(string verva, int onset, int end, string notice, string shown)
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        Drink(s, verva);
        s.Run("tick " + onset);
        Assert.Contains(notice, lines);
        var show = Show(s, lines);
        foreach (var part in shown.Split('|')) Assert.Contains(part, show);
        s.Run("tick " + end);
        show = Show(s, lines);
        Assert.DoesNotContain("\n  effect ", show);
        Assert.DoesNotContain("\n  stat ", show);
        Assert.DoesNotContain("\n  fx ", show);
        Assert.Contains(verva == "blight" ? "health 0/15" : "health 15/15", show);   // the throttle's count ends in death
        Assert.DoesNotContain(" Error]", string.Join("\n", s.Game.Lines));
    }

    [Fact]
    public void ARepeatMergesIntoOneRowWithMoreStrengthAndRenewedTime()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        var me = Me(s);
        Drink(s, "bear");
        s.Run("tick 20");
        // The second drink 20 seconds later merges into the same two rows instead of adding new
        // ones.
        s.Run("use 1.6");
        Assert.Equal(2, Rows(me).Count);
        var brave = Row(me, "brave@bear");
        // The repeat raises the strength from 1 to 1.5 and resets the time left to about 60
        // seconds.
        Assert.Equal(1.5f, brave.GetFloat("strength"));
        Assert.InRange(brave.GetFloat("left"), 60, 61);
        Assert.InRange(Row(me, "vigor@bear").GetFloat("left"), 60, 61);
        var hb = me.GetBehavior<EntityBehaviorHealth>();
        s.Run("tick 2");
        // Max health stays 15 + 5 = 20, because the merged row does not add a second pool shift.
        Assert.Equal(5f, me.Stats.Sum("maxhealthExtraPoints"));   // the pool shift does not stack
        Assert.Equal(20f, hb.MaxHealth);

        // Four more applications at strength 1 would push past the cap, so the strength is clamped
        // to VervaActive.MaxStrength.
        for (int i = 0; i < 4; i++) VervaEffects.Apply(s.Game.Server, me, null, "bear", "drink", 1f);
        Assert.Equal(VervaActive.MaxStrength, Row(me, "brave@bear").GetFloat("strength"));
    }

    [Fact]
    public void ACureCutsAndWeakensHarmfulRowsAndAFullOneTakesThemAndThePendingOnesOff()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        var me = Me(s);
        Drink(s, "shiver");
        Drink(s, "blight");
        Drink(s, "bear");
        Drink(s, "bane");
        // Shiver and blight rows exist right after drinking, while bane's nausea only waits as a
        // pending entry.
        float ague = Row(me, "ague@shiver").GetFloat("left"), throttle = Row(me, "throttle@blight").GetFloat("left");

        VervaEffects.Apply(s.Game.Server, me, null, "clear", "food", 1f);   // cut 0.5, weaken 0.5, except throttle
        Assert.Equal(ague * 0.5f, Row(me, "ague@shiver").GetFloat("left"), 3);
        // The partial cure halved the ague's time and strength, kept throttle's time, left the
        // kind bear row alone and kept the pending nausea.
        Assert.Equal(0.5f, Row(me, "ague@shiver").GetFloat("strength"));
        Assert.Equal(throttle, Row(me, "throttle@blight").GetFloat("left"));
        Assert.Equal(1f, Row(me, "brave@bear").GetFloat("strength"));
        Assert.Equal(1, Pending(me));

        s.Run("tick 1");
        Assert.Contains("[notice] You feel better.", lines);
        // The throttle row still holds its suffocation attribute after the partial cure.
        Assert.True(me.WatchedAttributes.HasAttribute("alvolorSuffocate"));
        // A drunk clear is a full cure: it removes the harmful rows and the pending nausea and
        // then adds its own ward.
        Drink(s, "clear");
        Assert.Contains("[notice] The poison leaves you.", lines);
        Assert.Equal(new[] { "brave@bear", "vigor@bear", "ward@clear" }, Rows(me).Select(kv => kv.Key).OrderBy(k => k));
        Assert.Equal(0, Pending(me));
        Assert.False(me.WatchedAttributes.HasAttribute("alvolorSuffocate"));   // the throttle's end gave the breath back
        Assert.Equal(0f, Stat(me, "rangedWeaponsAcc", "alvolor-tremor"));
        Assert.Empty(me.GetBehavior<EntityBehaviorHealth>().ActiveDoTEffects);
        s.Run("tick 40");
        Assert.True(me.Alive);
        // Because the pending nausea was removed, 40 seconds pass without it ever firing.
        Assert.DoesNotContain("[notice] You feel sick.", lines);
    }

    [Fact]
    public void UnderAWardAHarmfulVervaDoesNotTakeAndAWardedCreaturesDelayedOneIsDropped()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        var me = Me(s);
        Drink(s, "clear");
        Drink(s, "bane");
        // Under the ward, bane is refused but its dose is still spent, so the vial drops to 2
        // doses.
        Assert.Contains("[notice] Your ward holds: the verva has no hold on you.", lines);
        Assert.Equal(2, Vial(s).Attributes.GetInt("doses"));
        Assert.Equal(0, Pending(me));
        Assert.Empty(me.GetBehavior<EntityBehaviorHealth>().ActiveDoTEffects);
        Drink(s, "owl");
        Assert.NotNull(Row(me, "nightvision@owl"));           // a kind verva still takes

        var sapi = s.Game.Server;
        // A wolf gets bane directly, which leaves one pending entry, and the ward effect is then
        // applied to it directly with a 60-second spec.
        var wolf = s.Game.Spawn(new AssetLocation("game:wolf"), 3, 1, 0);
        VervaEffects.Apply(sapi, wolf, null, "bane", "drink", 1f);
        Assert.Equal(1, Pending(wolf));
        VervaEffects.Get("ward").Apply(new VervaEffectContext { Api = sapi, Target = wolf, Verva = "clear", Mode = "drink", Spec = new JsonObject(JObject.Parse("{\"seconds\":60}")) });
        s.Run("tick 11");
        // When it comes due, the pending nausea of the warded wolf is dropped rather than fired,
        // and no "pending tick" line is logged.
        Assert.Equal(0, Pending(wolf));
        Assert.Null(Row(wolf, "nausea@bane"));
        Assert.DoesNotContain(s.Game.Lines, l => l.Contains("pending tick"));
    }

    [Fact]
    public void DeathEndsEveryRowAndDropsThePendingOnes()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        var me = Me(s);
        Drink(s, "shiver");
        Drink(s, "bane");
        // After 2 seconds the shiver's tremor sets ranged accuracy to −0.5, which shows that the
        // row was running before death.
        s.Run("tick 2");
        Assert.Equal(-0.5f, Stat(me, "rangedWeaponsAcc", "alvolor-tremor"));
        me.Die();
        s.Run("tick 1");
        // One tick after death every row, pending entry, stat sum and client level is back to
        // zero.
        Assert.Equal(0, Rows(me).Count);
        Assert.Equal(0, Pending(me));
        Assert.Equal(0f, me.Stats.Sum("rangedWeaponsAcc"));
        Assert.Equal(0f, me.Stats.Sum("walkspeed"));
        Assert.Equal(0f, VervaFx.Get(s.Game.Client.OwnPlayer.Entity, "tremor"));
        s.Run("tick 15");
        // The nausea that was pending never fires after death.
        Assert.DoesNotContain("[notice] You feel sick.", lines);
    }

    [Fact]
    public void AReturningPlayerGetsTheSavedEffectsBackWithTheirTimeKept()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        Drink(s, "shiver");
        Drink(s, "bane");
        s.Run("tick 2");
        var me = Me(s);
        float ague = Row(me, "ague@shiver").GetFloat("left");
        // "p0" is the first pending slot, holding bane's nausea; its "left" is how long it still
        // waits.
        float due = me.WatchedAttributes.GetTreeAttribute(VervaPending.AttrKey).GetTreeAttribute("p0").GetFloat("left");
        s.Run("leave");
        // While the player is away the pending nausea does not fire.
        s.Run("tick 30");
        Assert.DoesNotContain("[notice] You feel sick.", lines);
        s.Run("join Player");
        me = Me(s);
        // The row's time left is exactly as it was when the player left, and its stat modifier is
        // applied again on return.
        Assert.Equal(ague, Row(me, "ague@shiver").GetFloat("left"));
        Assert.Equal(-0.5f, Stat(me, "rangedWeaponsAcc", "alvolor-tremor"));
        // Invariant culture keeps a '.' decimal point in the tick command; half a second before
        // the saved wait ends the nausea has not fired yet.
        s.Run("tick " + (due - 0.5f).ToString(System.Globalization.CultureInfo.InvariantCulture));
        Assert.Null(Row(me, "nausea@bane"));                 // the delay ran on only while in the game
        s.Run("tick 1");
        Assert.NotNull(Row(me, "nausea@bane"));
        s.Run("tick 70");
        Assert.Contains("[notice] You feel sick.", lines);
        Assert.Equal(0, Rows(me).Count);
        Assert.Equal(0f, me.Stats.Sum("rangedWeaponsAcc"));
    }

    [Fact]
    public void APendingEffectTakesTheLowestFreeSlotUpToTheCap()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        var me = Me(s);
        Drink(s, "bane");
        s.Run("tick 5");
        s.Run("use 1.6");
        s.Run("tick 4");                                     // p0 has fired, p1 waits
        var root = me.WatchedAttributes.GetTreeAttribute(VervaPending.AttrKey);
        // Only "p1" remains, so the lowest key "p0" is free.
        Assert.Equal("p1", root.Single().Key);
        var ctx = new VervaEffectContext { Api = s.Game.Server, Target = me, Verva = "bane", Mode = "drink", Spec = new JsonObject(JObject.Parse("{}")) };
        VervaPending.Add(ctx, "nausea", 10);                 // retching, the player can't drink now
        // The new entry takes the free slot "p0" instead of adding "p2".
        Assert.Equal(10f, root.GetTreeAttribute("p0").GetFloat("left"));
        Assert.Equal(2, Pending(me));

        for (int i = 0; i < VervaPending.MaxPerEntity + 5; i++) VervaPending.Add(ctx, "nausea", 100);
        // Adds beyond MaxPerEntity are refused, and only one warning tagged "[alvolor]" is logged
        // for all of them.
        Assert.Equal(VervaPending.MaxPerEntity, Pending(me));
        Assert.Single(s.Game.Lines, l => l.Contains(" Warning]") && l.Contains("[alvolor]"));
    }
}
