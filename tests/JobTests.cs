/*
 * Drives the mod end to end through the ExampleHost set up by HostTest, with one test for each job
 * the mod does. Each test sends text commands through Run: they move the rig, press keys, step
 * frames and click menu paths under Menu. It then checks the log in Output and the values read
 * back by Status, Number and Vector. Most physics tests call PastGrace first, because ragdoll
 * input is only checked after it.
 */
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using UltimateRagdoll;
using UnityEngine;
using Xunit;

// One test a job of the mod, each driven through the example host as a player would.
public class JobTests : HostTest
{
    [Fact]
    public void LoadsSavesSettingsAndUnloads()
    {
        // The first level load is already in the log before any command is run, so the host loads
        // the mod when it is built.
        Assert.Contains("[UltimateRagdoll] UltimateRagdoll v5.4.2 initialized.", Output);
        Assert.Contains("Level loaded: Example", Output);
        // The "+5" click raises the cooldown from its 1.5 default to 2.0, a step of 0.1, which the
        // reload below checks.
        Run("level Arena", $"{Menu}/2. Cooldowns & StandUp/StandUp Cooldown (Sec) +5");
        Assert.Contains("Level loaded: Arena", Output);
        // Disposing the host must clear all three Hooking callbacks, so no handler outlives the
        // mod.
        Host.Dispose();
        Assert.Null(Hooking.OnLevelLoaded);
        Assert.Null(Hooking.OnPlayerDamageReceived);
        Assert.Null(Hooking.OnPlayerDeath);

        // A fresh host must read the saved 2.0 back from the settings file rather than the
        // default.
        Host = new ExampleHost();
        Assert.Equal(2f, UltimateRagdollMod.PrefRagdollCooldown.Value, 3);
    }

    [Fact]
    public void RagdollsAndStandsUpAfterTheCooldown()
    {
        PastGrace();
        Run("grab right Gun", "key LeftControl", "frames 2");
        Assert.True(Ragdolled);
        Assert.Equal("none", Status()["right"]);
        // A second press 25 frames after ragdolling is ignored, because the stand-up cooldown has
        // not run out.
        Run("frames 25", "key LeftControl", "frames 1");
        Assert.True(Ragdolled);
        // After 60 more frames, Space is accepted as the stand-up input.
        Run("frames 60", "key Space", "frames 1");
        Assert.False(Ragdolled);
    }

    [Fact]
    public void FastExitLeavesTheSeatAndRagdolls()
    {
        // Impact damage is switched on so the health check proves that leaving a seat deals no
        // crash damage.
        Run($"{Menu}/3. Damage & Health/Impact Damage (Fling-style)/Impact Damage Enabled");
        PastGrace();
        // The ragdoll key at 10 on x while seated must first take the player out of the seat.
        Run("seat", "velocity 10 0 0", "frames 5", "key LeftControl", "frames 2");
        Assert.Equal("False", Status()["seated"]);
        Assert.True(Ragdolled);
        Assert.Equal("100/100", Status()["health"]);
    }

    [Fact]
    public void FallingRagdolls()
    {
        PastGrace();
        Run("move 0 20 0", "velocity 0 -10 0", "frames 2");
        Assert.True(Ragdolled);
    }

    [Fact]
    public void HeavyHitRagdolls()
    {
        PastGrace();
        // The threshold is 30: a 29-point hit leaves the player standing and a 30-point hit
        // ragdolls.
        Run("damage 29", "frames 1");
        Assert.False(Ragdolled);
        Run("damage 30", "frames 1");
        Assert.True(Ragdolled);
        Assert.Equal("41/100", Status()["health"]);
    }

    [Fact]
    public void CrashesDealImpactDamage()
    {
        Run($"{Menu}/3. Damage & Health/Impact Damage (Fling-style)/Impact Damage Enabled");
        PastGrace();
        // A crash at 8 costs 20 health, since the player goes from 100 to 80.
        Run("velocity 8 0 0", "frames 1");
        Assert.Equal(80f, Number("health"));
        // Stopping dead is not counted as a second impact.
        Run("velocity 0 0 0", "frames 1");
        Assert.Equal(80f, Number("health"));
        // After 30 frames a crash at 9 costs 25, so health goes from 80 to 55.
        Run("frames 30", "velocity 9 0 0", "frames 1");
        Assert.Equal(55f, Number("health"));
    }

    [Fact]
    public void CrawlPushesTheBodyWhereTheHeadFaces()
    {
        PastGrace();
        // After turning 90 degrees, a forward stick pushes along x at about 0.21 and not along z,
        // so the push follows the head and not the stick's own axes.
        Run("key LeftControl", "frames 1", "look 90", "stick left 0 1", "frames 1");
        float[] v = Vector("velocity");
        Assert.Equal(0.21f, v[0], 2);
        Assert.Equal(0f, v[2], 2);
        // Holding S with the stick released gives the same push reversed.
        Run("stick left 0 0", "velocity 0 0 0", "hold S", "frames 1");
        Assert.Equal(-0.21f, Vector("velocity")[0], 2);
    }

    [Fact]
    public void NpcToolsRagdollAndRestoreNpcs()
    {
        string npc = $"{Menu}/6. NPC Ragdoll Tools";
        // npc2 at (2,0,1) is closer than npc1 at (5,0,0), so the nearest tool hits npc2 only.
        Run("npc 5 0 0", "npc 2 0 1", $"{npc}/Ragdoll Nearest NPC");
        Assert.Equal("1/on", Status()["npc1"]);
        Assert.Equal("0/off", Status()["npc2"]);
        Assert.Contains("[Notification] NPC: Ragdolled!", Output);
        Run($"{npc}/Ragdoll All NPCs");
        Assert.Equal("0/off", Status()["npc1"]);
        Run($"{npc}/Restore Nearest NPC");
        Assert.Equal("1/on", Status()["npc2"]);
        // The notice reports 2 although only npc1 was still ragdolled at this point.
        Run($"{npc}/Restore All NPCs");
        Assert.Equal("1/on", Status()["npc1"]);
        Assert.Contains("[Notification] NPC: Restored 2!", Output);
    }

    [Fact]
    public void StandUpPutsTheFeetOnTheGroundUnderThePelvis()
    {
        PastGrace();
        // The pelvis is moved to (2,1.5,1) and still moving at 2 on x when the player stands, so
        // the test can check where the feet land and that the speed is dropped.
        Run("key LeftControl", "frames 100", "move 2 1.5 1", "velocity 2 0 0", "frames 1", "key LeftControl", "frames 1");
        Assert.False(Ragdolled);
        // The feet take the pelvis x and z and go down to the ground at y 0.
        Assert.Equal("2,0,1", Status()["feet"]);
        Assert.Equal("0,0,0", Status()["velocity"]);
    }

    [Fact]
    public void FloppyAndWeakArms()
    {
        // The floppy arm setting drops the left arm force to 0 at once, before any ragdoll.
        Run($"{Menu}/7. Bug Fixes & Visuals/Floppy Left Arm");
        Assert.Equal("0", Status()["leftForce"]);
        PastGrace();
        Run("key LeftControl", "frames 1");
        var s = Status();
        // While ragdolled, the other arm, head and neck drop to 0.25 while the floppy left arm
        // stays at 0.
        Assert.Equal(("0", "0.25", "0.25", "0.25"), (s["leftForce"], s["rightForce"], s["headForce"], s["neckForce"]));
        Run("frames 80", "key LeftControl", "frames 1");
        s = Status();
        // On standing, the others go back to 1 but the left arm keeps 0.
        Assert.Equal(("0", "1", "1", "1"), (s["leftForce"], s["rightForce"], s["headForce"], s["neckForce"]));
    }

    [Fact]
    public void TorsoGoesLimpAndRampsBack()
    {
        PastGrace();
        Run("key LeftControl", "frames 2");
        var s = Status();
        // While ragdolled, the spine and chest drop to 30 and the head to 375, and the torso limb
        // is shut down.
        Assert.Equal(("30", "30", "375"), (s["spine"], s["chest"], s["head"]));
        Assert.True(Host.Body.torso.shutdown);
        Run("frames 80", "key LeftControl", "frames 13");
        float midway = Number("spine");
        // Thirteen frames after standing, the spine is between the limp and full values, so the
        // stiffness ramps back in over time.
        Assert.InRange(midway, 31f, 4999f);
        Run("frames 15");
        // Fifteen frames later the full values are back: 5000 for the spine and 2000 for the head.
        Assert.Equal(5000f, Number("spine"));
        Assert.Equal(2000f, Number("head"));
    }

    [Fact]
    public void RagdollViewPutsTheTrackedHeadOnThePhysicsHead()
    {
        Run($"{Menu}/8. Ragdoll View & Grip (ArmControl)/Ragdoll View (camera follows head)");
        PastGrace();
        // The head is moved to (3,0.95,-1), and the view must follow it to (3,0,-1) in x and z.
        Run("key LeftControl", "frames 1", "move 3 0.95 -1", "frames 1");
        Assert.Equal("3,0,-1", Status()["view"]);
    }

    [Fact]
    public void OverstretchedGripBreaks()
    {
        PastGrace();
        // The left hand is stretched to (0,1.35,1) while holding the gun; the grip holds for 12
        // frames and breaks on the 13th.
        Run("key LeftControl", "frames 1", "grab left Gun", "reach left 0 1.35 1", "frames 12");
        Assert.Equal("Gun", Status()["left"]);
        Run("frames 1");
        Assert.Equal("none", Status()["left"]);
    }

    [Fact]
    public void OwnFootstepsAreSilentWhileRagdolled()
    {
        PastGrace();
        // Only the ragdolled player's own steps are silenced; the NPC's step still plays.
        Run("npc 3 0 0", "key LeftControl", "frames 2", "step");
        Assert.Contains("step RigManager: silent", Output);
        Assert.Contains("step NPC1: played", Output);
    }

    [Fact]
    public void MenuSettingsSaveResetAndDisable()
    {
        Run($"{Menu}/2. Cooldowns & StandUp/StandUp Cooldown (Sec) -3");
        // Three "-3" clicks take the cooldown from 1.5 to 1.2, and the file is written at once.
        Assert.Contains("RagdollCooldown = 1.2", File.ReadAllText(SettingsFile));
        Run($"{Menu}/RESET ALL TO DEFAULT");
        Assert.Contains("RagdollCooldown = 1.5", File.ReadAllText(SettingsFile));
        // The menu element is fetched directly to check that the reset also updates the menu value
        // and not only the file.
        var page = (Page)((Page)Page.Root.Elements[0]).Elements.First(e => e.ElementName == "2. Cooldowns & StandUp");
        var cooldown = (FloatElement)page.Elements.First(e => e.ElementName == "StandUp Cooldown (Sec)");
        Assert.Equal(1.5f, cooldown.Value);
        // Toggling Mod Enabled saves false and makes the ragdoll key do nothing afterwards.
        Run($"{Menu}/Mod Enabled");
        Assert.Contains("Enabled = false", File.ReadAllText(SettingsFile));
        PastGrace();
        Run("key LeftControl", "frames 2");
        Assert.False(Ragdolled);
    }

    [Fact]
    public void DumpsJointsToTheLog()
    {
        Run($"{Menu}/8. Ragdoll View & Grip (ArmControl)/Dump Joints To Log");
        // The dump lists 6 joints, each with its X, YZ and Slerp drives and motion mode, and also
        // prints named fields such as m_neck.
        Assert.Contains("=== JOINT DUMP (6) ===", Output);
        Assert.Contains("Pelvis/Spine/Chest | X:5000 YZ:5000 Slerp:5000 mode:XYAndZ", Output);
        Assert.Contains("field m_neck", Output);
        Assert.Contains("=== END DUMP ===", Output);
    }

    [Fact]
    public void ProxyRigIsLeftAlone()
    {
        // With the proxy rig on, the ragdoll key has no effect.
        Run("proxy on", "level Lobby");
        PastGrace();
        Run("key LeftControl", "frames 2");
        Assert.False(Ragdolled);
    }
}
