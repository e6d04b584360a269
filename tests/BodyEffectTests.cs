/*
 * Drives a Session with text commands such as give, use, tick, spawn, look and show, and collects
 * the lines it prints. The tests check body effects in two places: in that printed output, and on
 * server-side entities through their health, breathing, watched attributes and AI task. Tick
 * arguments behave as seconds; in the suffocate test a 2-second drain leaves about half of the
 * 40000 oxygen after "tick 1". Most tests share one lines list that Show clears, so each returned
 * text holds only the latest show report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AlvoLor;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Vintagestory.StandIn;
using Xunit;

public class BodyEffectTests
{
    /// <summary>
    /// Clears the shared list first, so earlier command output never leaks into the text that is
    /// matched.
    /// </summary>
    static string Show(Session s, List<string> lines)
    {
        lines.Clear();
        s.Run("show");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Looks up the server's entity for the player with this uid, the copy whose behaviours and
    /// watched attributes the assertions read.
    /// </summary>
    static Entity Server(Session s, string uid) => s.Game.Server.PlayerNamed(uid).Entity;

    /// <summary>
    /// Path prefixes of sounds. The morok test passes if any one appears during the effect and none
    /// appears after it.
    /// </summary>
    static readonly string[] MorokSounds = { "sounds/walk/", "sounds/player/hurt", "sounds/creature/", "sounds/voice/", "sounds/player/death" };

    [Fact]
    public void MorokHidesTheHudAndHauntsUntilItEnds()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        s.Run("give vial-dream");
        s.Run("use 2");
        s.Run("tick 20");
        var during = Show(s, lines);
        Assert.Contains("hud: hidden", during);
        Assert.Matches(@"screen effects:.* 1=1", during);
        // Any one prefix is enough here; the check after the effect needs all of them to be
        // absent.
        Assert.Contains(MorokSounds, k => during.Contains(k));
        s.Run("tick 12");
        Show(s, lines);
        s.Run("tick 5");
        var after = Show(s, lines);
        Assert.Contains("hud: shown", after);
        Assert.DoesNotMatch(@"screen effects:.* 1=1", after);
        Assert.DoesNotContain(MorokSounds, k => after.Contains(k));
    }

    [Fact]
    public void RetchingBlocksTheHeldUseAndTheHitUntilItEnds()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        s.Run("give vial-bane");
        s.Run("use 1.6");
        s.Run("spawn wolf 2 1 0");
        s.Run("look entity 2");
        s.Run("tick 11");
        // Keeps the slot rather than the stack, so the dose count read after the second use
        // reflects any change it made.
        var vial = s.Game.Server.PlayerNamed(s.Game.OwnPlayerUid).Inventory.ActiveHotbarSlot;
        s.Run("use 1.6");
        s.Run("hit");
        // The dose count is expected to stay at 2, so the use made while retching took no dose.
        Assert.Equal(2, vial.Itemstack.Attributes.GetInt("doses"));
        Assert.Equal("the hit did nothing", lines.Last());
        // After 60 more seconds the effect has ended, and the same hit command must land.
        s.Run("tick 60");
        s.Run("hit");
        Assert.Equal("hit landed", lines.Last());
    }

    [Fact]
    public void ThrottleRaisesTheHeartRateWithBeats()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        s.Run("give vial-blight");
        s.Run("use 2");
        s.Run("tick 3");
        var first = Show(s, lines);
        s.Run("tick 10");
        var later = Show(s, lines);
        // Reads the number from the "heart rate: N bpm" line. The rate must already be above 85
        // after 3 seconds and keep rising by 13 seconds.
        int Bpm(string t) => int.Parse(Regex.Match(t, @"heart rate: (\d+) bpm").Groups[1].Value);
        Assert.True(Bpm(later) > Bpm(first) && Bpm(first) > 85, first + "\n" + later);
        Assert.Contains("sound alvolor:sounds/heartbeat", later);
    }

    [Fact]
    public void ABleedingCreatureNearbyDropsBloodOnTheClientUntilTheBleedingStops()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        s.Run("give game:knife");
        s.Run("spawn wolf 3 1 0");
        // The wolf's id is looked up rather than assumed, because the knife and the player are
        // also entities.
        long id = s.Game.Server.GameWorld.LoadedEntities.Values.Single(e => e.Code.Path == "wolf").EntityId;
        s.Run("look entity " + id);
        s.Run("hit");
        s.Run("tick 5");
        // Five seconds after the hit, the client report must list at least one particle.
        Assert.Matches(@"particles: [1-9]", Show(s, lines));
        s.Run("tick 10");
        Show(s, lines);
        s.Run("tick 3");
        // By 18 seconds after the hit the bleeding has stopped, and the report no longer has a
        // particles line at all.
        Assert.DoesNotContain("particles:", Show(s, lines));
    }

    [Fact]
    public void TheOwnHeldUseAnimationReachesTheServersCopy()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        s.Run("tick 1");      // the client has added the mod's animations, the server not yet
        s.Run("left game:bread");
        s.Run("give vial-gill");
        var me = Server(s, s.Game.OwnPlayerUid);
        var seen = new List<bool>();
        // Samples the server copy once per tick during the use, so the test catches an animation
        // that runs only for part of the use.
        s.Game.Ticked += () => seen.Add(me.AnimManager.IsAnimationActive("lhvial-pour"));
        s.Run("use 1.6");
        Assert.Contains(true, seen);
        // Once the use is over, the animation must have stopped on the server copy too.
        Assert.False(me.AnimManager.IsAnimationActive("lhvial-pour"));
        Assert.Contains(me.Properties.Client.AnimationsByMetaCode.Keys, k => k == "lhchoke");
    }

    [Fact]
    public void AnotherPlayerChokingOnACoatedArrowIsSeenChokingAndLosesBreathThenHealth()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        s.Run("join Other");
        var other = Server(s, "uid-other");
        s.Run("left game:arrow-flint 4");
        s.Run("give vial-blight");
        s.Run("use 1.6");
        s.Run("look entity " + other.EntityId);
        s.Run("shoot");
        s.Run("tick 1");
        var br = other.GetBehavior<EntityBehaviorBreathe>();
        var hp = other.GetBehavior<EntityBehaviorHealth>();
        // Captured after one tick, so the later checks measure loss from this point on.
        float oxy = br.Oxygen, health = hp.Health;
        Assert.True(oxy < br.MaxOxygen);
        Assert.Contains("seen playing: lhchoke", Show(s, lines));
        s.Run("tick 9");
        Assert.Equal(0f, br.Oxygen);
        // While oxygen drains to 0 over these 9 seconds, health must not drop yet.
        Assert.Equal(health, hp.Health);
        s.Run("tick 7");
        // Seven seconds without breath must cost at least 5 health.
        Assert.True(hp.Health <= health - 5, "health " + hp.Health);
        s.Run("tick 4");
        // Four seconds later the other player is no longer seen playing the choke animation.
        Assert.DoesNotContain("lhchoke", Show(s, lines));
    }

    [Fact]
    public void HeldBreathUnderWaterLastsLongerWithGill()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        var br = Server(s, s.Game.OwnPlayerUid).GetBehavior<EntityBehaviorBreathe>();
        s.Run("give vial-gill");
        s.Run("use 2");
        s.Run("place game:water 0 2 0");
        s.Run("tick 4");
        // Breathing alone drains 1000 per second underwater, which would leave 36000 after 4
        // seconds. The window instead expects only about 1000 lost in total.
        Assert.InRange(br.Oxygen, 38900, 39100);
        s.Run("place game:air 0 2 0");
        s.Run("tick 1");
        // Back in air, refilling at 10000 per second covers the remaining gap in one second and
        // stops at the maximum.
        Assert.Equal(br.MaxOxygen, br.Oxygen);
    }

    [Fact]
    public void ALuredPlayerDrawsAWolfFrom40BlocksAndAnUnluredOneDoesNot()
    {
        var lines = new List<string>();
        using var s = new Session(lines.Add);
        s.Run("spawn wolf 40 1 0");
        var wolf = s.Game.Server.GameWorld.LoadedEntities.Values.Single(e => e.Code.Path == "wolf");
        s.Run("look entity " + wolf.EntityId);
        s.Run("tick 1");
        // At 40 blocks, a player who is not lured leaves the seek task idle.
        Assert.Contains("task AiTaskSeekEntity: idle", Show(s, lines));
        s.Run("left game:bread");
        s.Run("give vial-gill");
        s.Run("use 1.6");
        s.Run("swap");
        s.Run("use 2");
        s.Run("look entity " + wolf.EntityId);
        s.Run("tick 1");
        Assert.Contains("task AiTaskSeekEntity: active, target game:player", Show(s, lines));
        // The wolf has already moved toward the player, who stands nearer to X = 0.
        Assert.True(wolf.Pos.X < 40);
    }

    /// <summary>A lure widens the seek range only as far as it reaches, and an unlured player stays held to the normal range.</summary>
    [Theory]
    [InlineData(33, "uid-player")]   // the lured player at 32.5 wins over the nearer unlured one at 30
    [InlineData(80, null)]           // lured beyond 3 × 20: nobody is sensed
    public void TheLureRangeRule(double wolfX, string target)
    {
        // Output is thrown away here; this test asserts on objects only.
        using var s = new Session(_ => { });
        s.Run("join Other");
        var me = Server(s, s.Game.OwnPlayerUid);
        VervaEffects.Apply(s.Game.Server, me, null, "gill", "food", 1f);
        s.Run("tick 1");
        // After one tick the lure multiplier is stored as 3 in the player's watched attributes.
        Assert.Equal(3f, me.WatchedAttributes.GetFloat(VervaLureEffect.Attr));
        var wolf = s.Game.Spawn(new AssetLocation("game:wolf"), wolfX, 1, 0);
        var task = (AiTaskSeekEntity)wolf.GetBehavior<EntityBehaviorTaskAI>().Tasks.Single();
        // The seek task should start exactly when a target is expected, and its target must be the
        // expected player, or nobody.
        Assert.Equal(target != null, task.ShouldExecute());
        Assert.Equal(target, (task.targetEntity as EntityPlayer)?.PlayerUID);
    }

    /// <summary>The hold drains the breath over its drain time, then hurts once a whole second until the hold runs out, then breathing is the game's again.</summary>
    [Fact]
    public void TheSuffocateHoldCountsDown()
    {
        using var s = new Session(_ => { });
        var me = Server(s, s.Game.OwnPlayerUid);
        var br = me.GetBehavior<EntityBehaviorBreathe>();
        var hp = me.GetBehavior<EntityBehaviorHealth>();
        // Sets up a hold with a 2-second drain that then hurts for 3 seconds.
        VervaSuffocateEffect.Hold(me, 2f, 3f, 1f);
        s.Run("tick 1");
        Assert.InRange(br.Oxygen, 19000, 21000);
        s.Run("tick 1");
        Assert.Equal(0f, br.Oxygen);
        // Oxygen is 0 after 2 seconds.
        Assert.Equal(15f, hp.Health);
        s.Run("tick 3.1");
        // Over the next 3.1 seconds, three whole seconds give three hits: 15 becomes 12. The hold
        // then ends and removes its key.
        Assert.Equal(12f, hp.Health);
        Assert.False(me.WatchedAttributes.HasAttribute(VervaSuffocateEffect.Key));
        s.Run("tick 4");
        // Refilling at 10000 per second for 4 seconds restores the full 40000 even from 0, and
        // health takes no further hits.
        Assert.Equal(br.MaxOxygen, br.Oxygen);
        Assert.Equal(12f, hp.Health);

        VervaSuffocateEffect.Hold(me, 0.5f, 5f, 1f);
        s.Run("tick 1");
        var t = me.WatchedAttributes.GetTreeAttribute(VervaSuffocateEffect.Key);
        // Resets the accumulator so the hand-driven call below starts from a known value.
        t.SetFloat("acc", 0f);
        VervaSuffocateEffect.BreathePre(br, 2.5f);      // a long tick deals one hit and carries the rest
        // 2.5 − 1 = 1.5 shows that one call subtracts a single second even when the tick spans two
        // or more.
        Assert.Equal(1.5f, t.GetFloat("acc"), 3);
        VervaSuffocateEffect.Release(me);
        // Release removes the hold's key straight away, without waiting for the hold time to run
        // out.
        Assert.False(me.WatchedAttributes.HasAttribute(VervaSuffocateEffect.Key));
    }
}
