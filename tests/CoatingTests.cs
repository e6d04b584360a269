/*
 * Tests coating blades and arrows with a verva from a soaked rag, and what coated hits do to their
 * targets. Start puts a rag in the left hand and uses a bane vial on it for 1.2 seconds to soak
 * it, then gives a knife. Coated then presses K and answers all seven arrow prompts. The helpers
 * read results back: Next finds the arrow the HUD asks for, Done counts finished prompts, Hits
 * reads the hits left on the held item's stamp, Effects lists the names under the alvolorActive
 * watched attribute, and Dots filters the health behaviour's damage-over-time list. Player state
 * is read on the server through OwnPlayerUid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlvoLor;
using LHCore;
using LHCore.Ui;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Xunit;

public class CoatingTests
{
    /// <summary>
    /// Maps the arrow glyphs shown on the HUD to the key names the "key" command takes.
    /// </summary>
    static readonly Dictionary<string, string> Arrows = new() { ["↑"] = "Up", ["→"] = "Right", ["↓"] = "Down", ["←"] = "Left" };

    /// <summary>The arrow key the countdown panel asks for, as the player reads it.</summary>
    static string Next(Session s) => LhHud.Texts(s.Game.Client).Select(t => Arrows.GetValueOrDefault(t)).FirstOrDefault(k => k != null);
    /// <summary>
    /// Any arrow except the one asked for; Next is evaluated again for each candidate.
    /// </summary>
    static string Wrong(Session s) => Arrows.Values.First(k => k != Next(s));
    /// <summary>
    /// Each finished prompt leaves a "·" on the HUD, so the count equals the prompts done.
    /// </summary>
    static int Done(Session s) => LhHud.Texts(s.Game.Client).Count(t => t == "·");

    static void Run(Session s, params string[] cmds) { foreach (var c in cmds) s.Run(c); }
    static bool Saw(List<string> lines, string text) => lines.Any(l => l.Contains(text));

    static Session Start(List<string> lines, string verva = "bane")
    {
        var s = new Session(lines.Add);
        Run(s, "left rag", "give vial-" + verva, "use 1.2", "give game:knife");
        return s;
    }

    static Session Coated(List<string> lines, string verva = "bane")
    {
        var s = Start(lines, verva);
        s.Run("key K");
        // The half second tick after each press keeps presses farther apart than the 450 ms
        // minimum tested below.
        for (int i = 0; i < 7; i++) Run(s, "key " + Next(s), "tick 0.5");
        return s;
    }

    static ItemSlot Hand(Session s) => s.Game.Server.PlayerNamed(s.Game.OwnPlayerUid).Inventory.ActiveHotbarSlot;
    static ItemSlot LeftHand(Session s) => s.Game.Server.PlayerNamed(s.Game.OwnPlayerUid).Inventory.LeftHandSlot;
    static Entity Me(Session s) => s.Game.Server.PlayerNamed(s.Game.OwnPlayerUid).Entity;
    /// <summary>
    /// The test assumes the spawned wolf gets entity id 2, then aims at it so later hits land on
    /// it.
    /// </summary>
    static Entity Wolf(Session s) { s.Run("spawn wolf 2 1 0"); var w = s.Game.Server.World.GetEntityById(2); s.Run("look entity 2"); return w; }
    /// <summary>
    /// An entity with no active-effects tree yields an empty list.
    /// </summary>
    static List<string> Effects(Entity e) => (e.WatchedAttributes.GetTreeAttribute("alvolorActive") ?? new TreeAttribute())
        .Select(kv => ((ITreeAttribute)kv.Value).GetString("effect")).ToList();
    static List<DamageOverTimeEffect> Dots(Entity e, EnumDamageOverTimeEffectType t)
        => e.GetBehavior<EntityBehaviorHealth>().ActiveDoTEffects.Where(d => (int)d.EffectType == (int)t).ToList();
    /// <summary>
    /// Returns 0 when the held item has no stamp or no entry for this verva.
    /// </summary>
    static int Hits(Session s, string verva = "bane") => VervaStamp.Tree(Hand(s).Itemstack)?.GetTreeAttribute(verva)?.GetInt("hits") ?? 0;

    [Fact]
    public void SevenRightArrowsCoatTheKnifeAndUseUpTheRag()
    {
        var lines = new List<string>();
        using var s = Start(lines);
        s.Run("show");
        Assert.Contains("[chat] The rag is soaked with Bane for 8 hours.", lines);
        Assert.True(Saw(lines, "hud: K"));
        Assert.True(Saw(lines, "hud: Rag soaked with Bane"));
        Run(s, "key K", "show");
        Assert.True(Saw(lines, "hud: Coating"));
        Assert.True(Saw(lines, "hud: Mistakes: 0 of 3"));
        for (int i = 0; i < 7; i++)
        {
            Assert.Equal(i, Done(s));
            Run(s, "key " + Next(s), "tick 0.5");
        }
        Assert.Contains("[chat] Blade coated with Bane: 8 hours, 3 hits.", lines);
        Assert.Equal(3, Hits(s));
        // Coating uses up the rag: the left hand is empty afterwards.
        Assert.True(LeftHand(s).Empty);
        s.Run("show");
        Assert.True(Saw(lines, "  Coated with Bane: 8 hours, 3 hits."));
        Assert.DoesNotContain("Coating", LhHud.Texts(s.Game.Client));
        Assert.DoesNotContain(lines, l => l.StartsWith("[notice]") || l.StartsWith("error"));
    }

    [Fact]
    public void ACoatedKnifeHitStartsTheWeaponEffectsOnTheWolfAndSpendsAHit()
    {
        var lines = new List<string>();
        using var s = Coated(lines);
        var wolf = Wolf(s);
        Run(s, "hit", "show");
        Assert.Contains("hit landed", lines);
        Assert.Contains("slowbleed", Effects(wolf));
        Assert.Single(Dots(wolf, EnumDamageOverTimeEffectType.Poison));
        // One hit spends one of the three hits, starts the weapon effect slowbleed and adds
        // exactly one poison damage-over-time.
        Assert.Equal(2, Hits(s));
        Assert.True(Saw(lines, "  Coated with Bane: 8 hours, 2 hits."));
        Assert.True(Saw(lines, "  effect slowbleed (bane, weapon)"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ACoatedArrowDeliversOnceATickLaterUnlessArmourStoppedIt(bool stopped)
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        Run(s, "left game:arrow-flint 4", "give vial-bane", "use 1.2");
        Assert.Contains("[chat] You coat 4 arrows.", lines);
        var wolf = Wolf(s);
        Entity shot = null;
        // The static ArmorStopped hook is replaced to capture the arrow entity and decide whether
        // armour stopped it; the finally block clears it so no other test sees it.
        LHBridge.ArmorStopped = e => { shot = e; return stopped; };
        try
        {
            s.Run("shoot");
            Assert.Contains("arrow hit", lines);
            // Delivery waits one tick: at impact the wolf has no effect yet, and it appears after
            // 0.05 seconds only if armour did not stop the arrow.
            Assert.Empty(Effects(wolf));
            s.Run("tick 0.05");
            Assert.Equal(stopped, !Effects(wolf).Contains("slowbleed"));
            Assert.Equal(stopped ? 0 : 1, Dots(wolf, EnumDamageOverTimeEffectType.Poison).Count);
            var arrow = Assert.IsAssignableFrom<IProjectile>(shot);
            // A stopped arrow keeps its stamp, and the three arrows left in hand stay coated.
            Assert.Equal(stopped, VervaStamp.Has(arrow.ProjectileStack));
            Assert.Equal(3, LeftHand(s).StackSize);
            Assert.True(VervaStamp.Has(LeftHand(s).Itemstack));
            s.Run("tick 1");
            // A further second adds no second poison effect, so the arrow delivers only once.
            Assert.Equal(stopped ? 0 : 1, Dots(wolf, EnumDamageOverTimeEffectType.Poison).Count);
        }
        finally { LHBridge.ArmorStopped = null; }
    }

    [Fact]
    public void PressesCloserThan450MsAreDroppedWithoutAMistake()
    {
        var lines = new List<string>();
        using var s = Start(lines);
        Run(s, "key K", "tick 0.5");
        s.Run("key " + Next(s));
        Assert.Equal(1, Done(s));
        // The wrong key comes 300 ms after the last press, inside the 450 ms gap, so it is
        // ignored: no progress and no mistake.
        Run(s, "tick 0.3", "key " + Wrong(s));
        Assert.Equal(1, Done(s));
        Assert.Contains("Mistakes: 0 of 3", LhHud.Texts(s.Game.Client));
        // 0.2 seconds later the gap is 500 ms, and the correct key counts again.
        Run(s, "tick 0.2", "key " + Next(s));
        Assert.Equal(2, Done(s));
        Assert.DoesNotContain(lines, l => l.StartsWith("[notice]"));
    }

    [Fact]
    public void ThreeMistakesEndTheAttemptAndAtMostOneCuts()
    {
        var lines = new List<string>();
        using var s = Start(lines);
        s.Run("key K");
        for (int i = 0; i < 3; i++) Run(s, "key " + Wrong(s), "tick 0.5");
        var notices = lines.Where(l => l.StartsWith("[notice]")).ToList();
        int cuts = notices.Count(n => n == "[notice] You cut yourself!");
        // Of three mistakes exactly one cuts the player and the rest only warn; the cut puts
        // slowbleed on the player.
        Assert.Equal(1, cuts);
        Assert.Equal(3, cuts + notices.Count(n => n.StartsWith("[notice] Careful!")));
        Assert.Equal(cuts == 1, Effects(Me(s)).Contains("slowbleed"));
        Assert.Equal("[notice] The rag slips.", notices.Last());
        Assert.False(VervaStamp.Has(Hand(s).Itemstack));
        // A failed attempt leaves the knife uncoated but keeps the rag soaked, and the K prompt
        // returns for another try.
        Assert.Equal("bane", ItemVervaRag.SoakOf(LeftHand(s).Itemstack, s.Game.Server.World));
        Assert.Contains("K", LhHud.Texts(s.Game.Client));
    }

    [Theory]
    [InlineData("tick 4.9", null, "[notice] Too slow.")]
    [InlineData("give game:bread", "tick 0.1", "[notice] You stop coating.")]
    [InlineData("left game:bread", "key Up", "[notice] You stop coating.")]
    public void AnAttemptEndsOnTimeoutOrSwappedItems(string before, string end, string notice)
    {
        var lines = new List<string>();
        using var s = Start(lines);
        Run(s, "key K", before);
        Assert.DoesNotContain(notice, lines);
        s.Run(end ?? "tick 0.2");
        Assert.Equal(notice, lines.Last(l => l.StartsWith("[notice]")));
        Assert.DoesNotContain("Coating", LhHud.Texts(s.Game.Client));
        Assert.False(VervaStamp.Has(Hand(s).Itemstack));
    }

    [Fact]
    public void HitsCountDownToTheLastAndAPlayerTargetIsCoatedToo()
    {
        var lines = new List<string>();
        using var s = Coated(lines);
        var wolf = Wolf(s);
        // Two hits 1.1 seconds apart, past the 550 ms invulnerability, leave one hit of three.
        Run(s, "hit", "tick 1.1", "hit", "tick 1.1");
        Assert.Equal(1, Hits(s));
        s.Run("join Bob");
        var bob = s.Game.Server.PlayerNamed("uid-bob").Entity;
        Run(s, "look entity " + bob.EntityId, "hit");
        // The last hit lands on another player, coats them the same way, then removes the stamp,
        // so the item's text no longer mentions the coat.
        Assert.Contains("slowbleed", Effects(bob));
        Assert.False(VervaStamp.Has(Hand(s).Itemstack));
        s.Run("show");
        Assert.DoesNotContain("Coated with", lines.Last());
    }

    [Fact]
    public void AnExpiredCoatIsDroppedUnusedOnTheNextHit()
    {
        var lines = new List<string>();
        using var s = Coated(lines);
        // Eight hours have passed, but the stamp remains on the item until the next hit.
        s.Run("hours 8.1");
        Assert.True(VervaStamp.Has(Hand(s).Itemstack));
        var wolf = Wolf(s);
        s.Run("hit");
        Assert.Contains("hit landed", lines);
        // That hit still lands but discards the expired coat without applying any effect.
        Assert.False(VervaStamp.Has(Hand(s).Itemstack));
        Assert.Empty(Effects(wolf));
        Assert.Empty(Dots(wolf, EnumDamageOverTimeEffectType.Poison));
    }

    [Fact]
    public void BloodrotLengthensNewBleedingAndAClotBlocksIt()
    {
        var lines = new List<string>();
        using var s = Coated(lines, "blight");
        var wolf = Wolf(s);
        s.Run("hit");
        var first = Assert.Single(Dots(wolf, EnumDamageOverTimeEffectType.Bleeding));
        // The first blight hit starts a bleed of 2 ticks, and the next hit on a target with
        // lhbloodrot 1.5 lengthens the new bleed to 3 ticks (2 × 1.5), each dealing 0.5 every 2
        // seconds.
        Assert.Equal(2, first.TicksLeft);
        Run(s, "tick 1.1", "hit");
        Assert.Equal(1.5f, wolf.WatchedAttributes.GetFloat("lhbloodrot"));
        var second = Dots(wolf, EnumDamageOverTimeEffectType.Bleeding).Last();
        Assert.Equal(3, second.TicksLeft);
        Assert.Equal(0.5f, second.Damage, 3);
        Assert.Equal(TimeSpan.FromSeconds(2), second.TickDuration);

        // Drinking mend while aiming at nothing sets lhclot on the player; from then on a new
        // bleeding effect is refused while poison is still applied.
        Run(s, "give vial-mend", "look none", "use 1.6", "tick 1");
        Assert.True(Me(s).WatchedAttributes.GetBool("lhclot"));
        var h = Me(s).GetBehavior<EntityBehaviorHealth>();
        h.ApplyDoTEffect(EnumDamageSource.Internal, EnumDamageType.Injury, 0, 1, TimeSpan.FromSeconds(4), 2, EnumDamageOverTimeEffectType.Bleeding);
        Assert.Empty(Dots(Me(s), EnumDamageOverTimeEffectType.Bleeding));
        h.ApplyDoTEffect(EnumDamageSource.Internal, EnumDamageType.Poison, 0, 1, TimeSpan.FromSeconds(4), 2, EnumDamageOverTimeEffectType.Poison);
        Assert.Single(Dots(Me(s), EnumDamageOverTimeEffectType.Poison));
    }

    [Fact]
    public void ColdBloodHalvesFireDamageOnTheServer()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        var h = Me(s).GetBehavior<EntityBehaviorHealth>();
        Run(s, "place game:fire 0 1 0", "tick 2");
        // Standing in fire costs 2 health over 2 seconds; after mend makes the blood cold, the
        // same 2 seconds cost 1.
        Assert.Equal(h.MaxHealth - 2, h.Health, 3);
        Run(s, "give vial-mend", "use 1.6", "tick 1");
        Assert.Contains("[notice] Your blood runs cold.", lines);
        float before = h.Health;
        s.Run("tick 2");
        Assert.Equal(before - 1, h.Health, 3);
    }

    [Fact]
    public void AHitMoreThan550MsAfterTheLastPassesTheInvulnerability()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        s.Run("give game:knife");
        var wolf = Wolf(s);
        var h = wolf.GetBehavior<EntityBehaviorHealth>();
        Run(s, "hit", "tick 0.3", "hit");
        // The second hit, 300 ms after one that landed, falls inside the invulnerability and does
        // nothing.
        Assert.Equal(new[] { "hit landed", "the hit did nothing" }, lines.Where(l => l.StartsWith("hit") || l.StartsWith("the hit")));
        float hp = h.Health;
        Run(s, "tick 0.3", "hit");
        // Another 300 ms on, 600 ms after the last landed hit, the hit lands and takes 1.5 health
        // even though the invulnerable activity is still running.
        Assert.True(wolf.IsActivityRunning("invulnerable"));
        Assert.Equal("hit landed", lines.Last());
        Assert.Equal(hp - 1.5f, h.Health, 3);
    }
}
