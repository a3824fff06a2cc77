/*
 * Pins down the thresholds, time windows, branches and error paths behind the jobs in JobTests,
 * using the same ExampleHost commands. Most tests reach a state, step a counted number of frames
 * and check Ragdolled just before and just after a limit. That way a change to a timing or
 * threshold value shows up as a failed test on one side of the limit.
 */
using UnityEngine;
using Xunit;

// The rules that the jobs rest on: their thresholds, windows, branches and error paths.
public class RuleTests : HostTest
{
    [Fact]
    public void StandUpWaitsForStillnessUntilMaxRagdollTime()
    {
        PastGrace();
        // Still moving at 3 after 100 frames, the player cannot stand, because stand-up waits for
        // the body to settle.
        Run("key LeftControl", "frames 1", "velocity 3 0 0", "frames 100", "key Space", "frames 1");
        Assert.True(Ragdolled);
        // 310 frames later the stand succeeds even while moving, because the maximum ragdoll time
        // has passed.
        Run("frames 310", "key Space", "frames 1");
        Assert.False(Ragdolled);
    }

    [Fact]
    public void DeadPlayerStandsOnlyPastForceStandTime()
    {
        PastGrace();
        // A dead player cannot stand after 500 frames, but can after 760 frames in total.
        Run("damage 200", "frames 500", "key LeftControl", "frames 1");
        Assert.True(Ragdolled);
        Run("frames 260", "key LeftControl", "frames 1");
        Assert.False(Ragdolled);
    }

    [Fact]
    public void DoubleTapBMustFallInsideTheWindowOnTheChosenSide()
    {
        Run($"{Menu}/1. General Controls/Button Mode");
        PastGrace();
        // Two B taps 20 frames apart are too slow to count.
        Run("button right b", "frames 20", "button right b", "frames 1");
        Assert.False(Ragdolled);
        // Taps on the left are ignored because the right side is the one chosen.
        Run("button left b", "frames 5", "button left b", "frames 1");
        Assert.False(Ragdolled);
        // Two taps 5 frames apart on the right ragdoll the player.
        Run("button right b", "frames 5", "button right b", "frames 1");
        Assert.True(Ragdolled);
    }

    [Fact]
    public void LimpShutsDownTheWholeRigAndArmControlOnlyTheLegs()
    {
        PastGrace();
        // In the default mode the legs shut down and ball locomotion is turned off, but the head
        // limb stays active.
        Run("key LeftControl", "frames 2");
        Assert.False(Host.Body.ballLocoEnabled);
        Assert.True(Host.Body.legLf.shutdown && Host.Body.legRt.shutdown);
        Assert.False(Host.Body.m_head.GetComponent<Il2CppSLZ.Marrow.Limb>().shutdown);
        // After toggling Ragdoll Mode and waiting out the cooldown, a new ragdoll shuts the head
        // down too and leaves ball locomotion on.
        Run("frames 80", "key LeftControl", "frames 60", $"{Menu}/1. General Controls/Ragdoll Mode", "key LeftControl", "frames 2");
        Assert.True(Ragdolled);
        Assert.True(Host.Body.ballLocoEnabled);
        Assert.True(Host.Body.m_head.GetComponent<Il2CppSLZ.Marrow.Limb>().shutdown);
    }

    [Fact]
    public void SeatedWithoutFastExitNothingHappens()
    {
        Run($"{Menu}/1. General Controls/Fast Exit Vehicles");
        PastGrace();
        // With Fast Exit off, neither the key nor a fall takes a seated player out of the seat or
        // ragdolls them.
        Run("seat", "key LeftControl", "frames 2", "move 0 20 0", "velocity 0 -20 0", "frames 3");
        Assert.Equal("True", Status()["seated"]);
        Assert.False(Ragdolled);
    }

    /// <summary>
    /// Each row gives the expected result and then the commands. A sudden stop from 5, an upward
    /// jolt of 8 and a slide at 2.8 on low friction all ragdoll, but 2.8 at normal friction does
    /// not. A stop still ragdolls after the Impact Enabled click. A fall at 6 ragdolls only with
    /// the 0.9 avatar. A fall at 10 is ignored while holding the NimbusGun, on Arena, after dying
    /// and healing, and while moving at 7 shortly after standing up.
    /// </summary>
    [Theory]
    [InlineData(true, "velocity 5 0 0", "frames 5", "velocity 0 0 0", "frames 1")]
    [InlineData(true, "velocity 0 8 0", "frames 1")]
    [InlineData(true, "friction 0.1", "frames 5", "velocity 2.8 0 0", "frames 3")]
    [InlineData(false, "velocity 2.8 0 0", "frames 3")]
    [InlineData(true, Menu + "/4. Auto-Ragdoll Physics/Fall & Impact/Impact Enabled", "velocity 5 0 0", "frames 5", "velocity 0 0 0", "frames 1")]
    [InlineData(false, "move 0 20 0", "velocity 0 -6 0", "frames 3")]
    [InlineData(true, "avatar 0.9", "move 0 20 0", "velocity 0 -6 0", "frames 3")]
    [InlineData(false, "grab left NimbusGun", "move 0 20 0", "velocity 0 -10 0", "frames 3")]
    [InlineData(false, "level Arena", "move 0 20 0", "velocity 0 -10 0", "frames 3")]
    [InlineData(false, "damage 200", "heal", "frames 300", "move 0 20 0", "velocity 0 -10 0", "frames 3")]
    [InlineData(false, "key LeftControl", "frames 100", "key LeftControl", "frames 10", "velocity 7 0 0", "frames 60")]
    public void AutoRagdollTriggersAndGuards(bool ragdolls, params string[] commands)
    {
        PastGrace();
        Run(commands);
        Assert.Equal(ragdolls, Ragdolled);
    }

    [Fact]
    public void TwoTapDamageRagdollsOnTheSecondHit()
    {
        Run($"{Menu}/3. Damage & Health/Two-Tap Damage Ragdoll");
        PastGrace();
        // One 5-point hit is not enough; a second hit within 10 frames ragdolls.
        Run("damage 5", "frames 10");
        Assert.False(Ragdolled);
        Run("damage 5", "frames 1");
        Assert.True(Ragdolled);
    }

    [Fact]
    public void DamageWhileRagdolledPushesStandUpOut()
    {
        PastGrace();
        // A hit at frame 70 moves the earliest stand-up later, so a try at frame 90 fails and one
        // at frame 150 succeeds.
        Run("key LeftControl", "frames 70", "damage 5", "frames 20", "key LeftControl", "frames 1");
        Assert.True(Ragdolled);
        Run("frames 60", "key LeftControl", "frames 1");
        Assert.False(Ragdolled);
    }

    [Fact]
    public void DownedKeepsThePlayerAliveThenStandsUp()
    {
        Run($"{Menu}/3. Damage & Health/Downed (Injured) Enabled");
        PastGrace();
        // Hits of 80 leave 20 health, and a further 25 would kill; Downed instead keeps the player
        // alive at 25 and marks the life-saving damage.
        Run("damage 20", "damage 20", "damage 20", "damage 20", "damage 25", "frames 1");
        Assert.True(Ragdolled);
        Assert.Equal("25/100", Status()["health"]);
        Assert.True(Host.Rig.health.lifeSavingDamageDealt);
        // A downed player is still ragdolled at 250 frames and up by 310.
        Run("frames 250");
        Assert.True(Ragdolled);
        Run("frames 60");
        Assert.False(Ragdolled);
    }

    [Fact]
    public void DeadPlayerRecoversWhenHealedButNotBeforeFourSeconds()
    {
        PastGrace();
        // Even once healed, a dead player stays down for 100 frames and is up by 220.
        Run("damage 200", "frames 1", "heal", "frames 100");
        Assert.True(Ragdolled);
        Run("frames 120");
        Assert.False(Ragdolled);
    }

    [Fact]
    public void DeathStandsThePlayerUpWhenNotStayingRagdolled()
    {
        // This click turns Stay Ragdolled On Death off, so dying no longer leaves the player
        // ragdolled.
        Run($"{Menu}/3. Damage & Health/Stay Ragdolled On Death");
        PastGrace();
        Run("damage 200", "frames 1");
        Assert.False(Ragdolled);
    }

    [Fact]
    public void CrawlIsWeakerUnsupportedAndClamped()
    {
        PastGrace();
        // In the air the forward push is only about 0.04 on z and adds nothing on y.
        Run("key LeftControl", "frames 1", "move 0 20 0", "frames 3", "stick left 0 1", "frames 1");
        float[] v = Vector("velocity");
        Assert.Equal(0.04f, v[2], 2);
        Assert.Equal(0f, v[1], 2);
        // Lowering Crawl Max Force by 40 caps the grounded push at about 0.07.
        Run("stick left 0 0", "move 0 0.95 0", "frames 3", "velocity 0 0 0", $"{Menu}/5. Crawl (Drag) System/Crawl Max Force -40", "stick left 0 1", "frames 1");
        Assert.Equal(0.07f, Vector("velocity")[2], 2);
        // A body already moving at 8.5 keeps that speed, so the push adds nothing once the limit
        // is reached.
        Run("velocity 0 0 8.5", "frames 1");
        Assert.Equal(8.5f, Vector("velocity")[2], 3);
    }

    [Fact]
    public void NpcToolsWithNoNpcsSayThereAreNone()
    {
        // With no NPCs, the nearest and all tools show different notices.
        Run($"{Menu}/6. NPC Ragdoll Tools/Ragdoll Nearest NPC", $"{Menu}/6. NPC Ragdoll Tools/Ragdoll All NPCs");
        Assert.Contains("[Notification] NPC: No NPCs found.", Output);
        Assert.Contains("[Notification] NPC: No NPCs.", Output);
    }

    [Fact]
    public void StandUpFixHoldsTheRigOnItsPointForSixFrames()
    {
        PastGrace();
        // For the first frames after standing, moving the rig does not shift the feet from
        // (2,0,1).
        Run("key LeftControl", "frames 100", "move 2 1.5 1", "key LeftControl", "frames 2", "move 5 1.5 5", "frames 2");
        Assert.Equal("2,0,1", Status()["feet"]);
        // Once six frames have passed, the same move does shift the feet, to (5,0,5).
        Run("frames 6", "move 5 1.5 5", "frames 2");
        Assert.Equal("5,0,5", Status()["feet"]);
    }

    [Fact]
    public void HeadIsTurnedTowardTheTrackedHead()
    {
        PastGrace();
        // Turning the tracked head 90 degrees spins the physics head about y at more than 0.2.
        Run("key LeftControl", "frames 1", "look 90", "frames 1");
        Assert.True(Host.Body.m_head.GetComponent<Rigidbody>().angularVelocity.y > 0.2f);
    }

    [Fact]
    public void GripHoldsWithinTheHandsNaturalReach()
    {
        PastGrace();
        // The reach measured while standing sets the limit, so stretching a little past it, to 1.3
        // on z, still holds the gun for 20 frames.
        Run("reach left 0 1.35 1", "frames 2", "key LeftControl", "frames 1", "grab left Gun", "reach left 0 1.35 1.3", "frames 20");
        Assert.Equal("Gun", Status()["left"]);
    }
}
