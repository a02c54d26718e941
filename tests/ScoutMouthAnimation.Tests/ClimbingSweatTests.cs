/*
 * Drives the local scout's character data through host scripts and reads back the mouth, eyes and
 * sweat fields of each recorded face. Tests set stamina, climbing, vine, grounded and velocity
 * values through the Data prefix. They then sample faces after waits chosen to land just inside or
 * just past a timer or frame interval. Some runs pass a settings text so that only non-default
 * values can produce the expected faces. Others seed Random so the sigh roll has a known outcome.
 * Mouth and Sweat turn a face line into a value that can be compared.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

/// <summary>
/// The local scout's stamina-driven faces: climbing and falling faces, the climb-jump lunge, the
/// exhaustion sigh and the sweat overlay.
/// </summary>
public class ClimbingSweatTests
{
    /// <summary>
    /// Prefix for the host's set command on the scout's Character.data fields; each script line
    /// appends a field name and a value to it.
    /// </summary>
    private const string Data = "set Scout:Character.data.";

    [Fact]
    public void ClimbingFacesFollowStaminaFallsVinesAndTheLunge()
    {
        // Non-default settings, so the faces match only if the [Climbing] values are used.
        HostSession session = HostSession.Run($"""
            scout Scout local
            wait 0.1
            {Data}isClimbing true
            {Data}currentStamina 0.2
            wait 0.1
            face Scout
            {Data}currentStamina 0
            wait 0.1
            face Scout
            wait 0.5
            face Scout
            wait 0.5
            face Scout
            {Data}isClimbing false
            {Data}currentStamina 1
            {Data}isGrounded false
            {Data}avarageVelocity 0,-3,0
            wait 1.2
            face Scout
            wait 0.3
            face Scout
            {Data}isGrounded true
            {Data}avarageVelocity 0,0,0
            {Data}isVineClimbing true
            wait 0.1
            face Scout
            wait 1
            face Scout
            {Data}currentStamina 0.05
            wait 0.1
            face Scout
            wait 0.6
            face Scout
            {Data}isVineClimbing false
            {Data}currentStamina 1
            wait 0.1
            call Scout:CharacterClimbing RPCA_ClimbJump
            wait 0.1
            face Scout
            wait 0.7
            face Scout
            wait 0.3
            face Scout
            quit
            """, "[Climbing]\nLowStaminaThreshold = 0.2\nAnimationFrameInterval = 0.5\nLungeMouthDuration = 1\n");

        List<string> faces = session.Faces("Scout");
        string[] mouths = faces.Select(Mouth).ToArray();
        // Reading index by index: stamina at the 0.2 threshold gives frame 0, empty stamina gives
        // frame 1, then one more frame per 0.5 s up to 3. After 1.2 s airborne at 3 m/s downward
        // the mouth is still native, and at 1.5 s it falls. The vine grab mouth is gone within 1.1
        // s. At 0.05 stamina on the vine the climb face appears and advances one frame after 0.6
        // s.
        Assert.Equal(new[]
        {
            "Mouth_ClimbSlide_0", "Mouth_ClimbSlide_1", "Mouth_ClimbSlide_2", "Mouth_ClimbSlide_3", "native", "FallingMouth_0", "VineRopeMouth_0", "native", "Mouth_ClimbSlide_1", "Mouth_ClimbSlide_2"
        }, mouths.Take(10));
        Assert.Contains(" eyes=FallingEyes_0,FallingEyes_0 ", faces[5]);
        // The lunge picks one of two frames at random. It still shows 0.8 s after the jump and is
        // gone at 1.1 s, matching the 1 s LungeMouthDuration.
        Assert.Matches("^MouthClimbingLunge_[01]$", mouths[10]);
        Assert.Equal(mouths[10], mouths[11]);
        Assert.Equal("native", mouths[12]);
    }

    [Fact]
    public void ClimbFaceCountsExtraStaminaAndVinesUseTheirOwnThreshold()
    {
        // Seed 2 fails the first sigh roll, so no sigh can hide a face.
        HostSession session = HostSession.Run($"""
            scout Scout local
            call Random InitState 2
            wait 0.1
            {Data}isClimbing true
            {Data}currentStamina 0.03
            {Data}extraStamina 0.03
            wait 0.1
            face Scout
            {Data}currentStamina 0.05
            {Data}extraStamina 0
            wait 0.1
            face Scout
            {Data}currentStamina 0
            {Data}extraStamina 0.02
            wait 0.1
            face Scout
            {Data}extraStamina 0
            wait 0.1
            face Scout
            {Data}currentStamina 0.08
            wait 0.1
            face Scout
            {Data}isClimbing false
            {Data}isVineClimbing true
            wait 1.1
            face Scout
            {Data}currentStamina 0.12
            wait 0.1
            face Scout
            quit
            """);

        string[] mouths = session.Faces("Scout").Select(Mouth).ToArray();
        // With default thresholds, 0.03 plus 0.03 extra (0.06) stays native while 0.05 alone shows
        // frame 0, so extra stamina is added in. 0.02 extra over empty stamina still gives frame
        // 0, and only both at zero gives frame 1. At 0.08 the mouth is native again.
        Assert.Equal(new[] { "native", "Mouth_ClimbSlide_0", "Mouth_ClimbSlide_0", "Mouth_ClimbSlide_1", "native" }, mouths.Take(5));
        // On the vine, once its 1 s grab mouth is over, 0.08 shows a climb frame that it did not
        // show while climbing, and 0.12 shows none. Vines therefore use a higher threshold.
        Assert.Matches("^Mouth_ClimbSlide_[123]$", mouths[5]);
        Assert.Equal("native", mouths[6]);
    }

    [Fact]
    public void FallFacesNeedSpeedAirtimeAnEmptyClimbOrALeftVine()
    {
        // Falls in face order: 1.2 m/s down for 1.6 s is too slow, while 1.25 m/s shows the full
        // falling face. After 0.5 s of empty climbing, leaving the ground with no speed shows the
        // falling mouth by 0.6 s airborne but not at 0.4 s. Just after leaving a vine, 0.6 m/s
        // down is enough within 0.3 s.
        HostSession session = HostSession.Run($"""
            scout Scout local
            wait 0.1
            {Data}isGrounded false
            {Data}avarageVelocity 0,-1.2,0
            wait 1.6
            face Scout
            {Data}avarageVelocity 0,-1.25,0
            wait 0.1
            face Scout
            {Data}isGrounded true
            {Data}currentStamina 0
            {Data}outOfStaminaClimbingFor 0.5
            wait 0.1
            {Data}isGrounded false
            {Data}avarageVelocity 0,0,0
            wait 0.4
            face Scout
            wait 0.2
            face Scout
            {Data}currentStamina 1
            {Data}isGrounded true
            {Data}isVineClimbing true
            wait 1.1
            {Data}isVineClimbing false
            {Data}isGrounded false
            wait 0.2
            face Scout
            {Data}avarageVelocity 0,-0.6,0
            wait 0.1
            face Scout
            quit
            """);

        List<string> faces = session.Faces("Scout");
        Assert.Equal(new[] { "native", "FallingMouth_0", "native", "FallingMouth_0", "native", "FallingMouth_0" }, faces.Select(Mouth));
        // Only the long fall shows the falling eyes.
        Assert.Equal(new[] { 1 }, Enumerable.Range(0, 6).Where(i => !faces[i].Contains(" eyes=native,")));
    }

    [Fact]
    public void LungeOutranksClimbFacesAndOnlyTheOwnerStartsIt()
    {
        // Scout's climb face at 0.04 stamina is already active when both lunges are called. By the
        // second Scout sample, 0.6 s after the jump, the default lunge has ended and the climb
        // face is back.
        HostSession session = HostSession.Run($"""
            scout Scout local
            scout Friend remote 2002
            wait 0.1
            {Data}isClimbing true
            {Data}currentStamina 0.04
            wait 0.1
            call Scout:CharacterClimbing RPCA_ClimbJump
            call Friend:CharacterClimbing RPCA_ClimbJump
            {Data}isClimbing false
            {Data}isVineClimbing true
            wait 0.1
            face Scout
            face Friend
            wait 0.5
            face Scout
            quit
            """);

        // A remote copy gets its lunge frame from the owner's RPC, never from its own roll.
        Assert.Matches("^MouthClimbingLunge_[01]$", Mouth(session.Faces("Scout")[0]));
        Assert.Equal("native", Mouth(session.Faces("Friend")[0]));
        // The vine grab during the lunge is refused, else its 1 s mouth would still outrank the climb face.
        Assert.Matches("^Mouth_ClimbSlide_[123]$", Mouth(session.Faces("Scout")[1]));
    }

    [Fact]
    public void LowStaminaSighPlaysAfterTwoSecondsOnAPassingRoll()
    {
        // Seed 3's first Random.value (0.29) passes the 65 % roll.
        HostSession session = HostSession.Run($"""
            scout Scout local
            call Random InitState 3
            wait 0.1
            {Data}currentStamina 0.4
            wait 1.9
            face Scout
            wait 0.2
            face Scout
            wait 0.2
            face Scout
            wait 0.45
            face Scout
            wait 0.25
            face Scout
            quit
            """);

        // Stamina drops at time 0. At 1.9 s nothing shows. At 2.1 s the sigh starts on frame 0,
        // shows frame 1 at 2.3 s and frame 0 again at 2.75 s. By 3.0 s the native mouth is back.
        Assert.Equal(new[] { "native", "SighMouth_0", "SighMouth_1", "SighMouth_0", "native" },
            session.Faces("Scout").Select(Mouth));
    }

    [Fact]
    public void SighWaitsForTwoUnbrokenSecondsAndYieldsToAFailedRollOrAClimbFace()
    {
        // Seed 2's first Random.value (0.77) fails the roll.
        HostSession failed = HostSession.Run($"scout Scout local\ncall Random InitState 2\nwait 0.1\n{Data}currentStamina 0.4\nwait 2.3\nface Scout\nquit\n");

        // The failed roll is logged, and the mouth stays native at 2.3 s.
        Assert.True(failed.Has("Exhaustion sigh check: skipped (65% chance roll failed)"));
        Assert.Equal("native", Mouth(failed.Faces("Scout")[0]));

        // A rise above 0.45 restarts the 2 s; the passing roll then lands on a climb face.
        HostSession blocked = HostSession.Run($"""
            scout Scout local
            call Random InitState 3
            wait 0.1
            {Data}currentStamina 0.45
            wait 1.5
            {Data}currentStamina 0.46
            wait 0.1
            {Data}currentStamina 0.45
            wait 1.5
            face Scout
            {Data}isClimbing true
            {Data}currentStamina 0.04
            wait 0.7
            face Scout
            quit
            """);

        // 0.45 counts as low, and 0.46 does not. Had the rise not restarted the timer, 3.1 s would
        // have passed by the first face. Instead the check comes 2 s into the second spell, while
        // the 0.04-stamina climb face is showing, 0.2 s before the second sample.
        Assert.Equal(new[] { "native", "Mouth_ClimbSlide_0" }, blocked.Faces("Scout").Select(Mouth));
        // Exactly one check ran, so the 1.5 s spell before the rise never reached the roll.
        Assert.Single(blocked.Lines, line => line.Contains("Exhaustion sigh check:"));
        Assert.True(blocked.Has("roll succeeded, but a higher-priority action is active"));
    }

    [Fact]
    public void SweatOverlayFadesInAtLowStaminaAndOutAfterRecovery()
    {
        // The card's own mesh is named AccessoryCard.
        const string Card = "Scout/Scout/Armature/Hip/Mid/AimJoint/Torso/Head/Face/Accessory Card";
        HostSession session = HostSession.Run($"""
            scout Scout local
            wait 0.1
            get "{Card}/ExpressiveScouts_SweatOverlay:MeshFilter.sharedMesh"
            get "{Card}/ExpressiveScouts_SweatOverlay:MeshRenderer.sharedMaterial"
            {Data}currentStamina 0.45
            wait 0.5
            face Scout
            wait 0.6
            face Scout
            {Data}currentStamina 0.47
            wait 1
            face Scout
            wait 1.1
            face Scout
            quit
            """);

        // The overlay is a child object of the face's accessory card, reusing the card's mesh with
        // its own material.
        Assert.True(session.Has("SweatOverlay:MeshFilter.sharedMesh = AccessoryCard"));
        Assert.True(session.Has("SweatOverlay:MeshRenderer.sharedMaterial = M_ExpressiveScouts_SweatOverlay"));
        // 0.45 starts the fade-in and 0.47 starts the fade-out. Samples fall 0.5 s and 1.1 s into
        // the fade-in, then 1 s and 2.1 s after the rise.
        float[] sweat = session.Faces("Scout").Select(Sweat).ToArray();
        // Halfway through a 1 s fade-in and a 2 s fade-out the overlay is partly visible.
        Assert.InRange(sweat[0], 0.3f, 0.7f);
        Assert.Equal(1f, sweat[1]);
        Assert.InRange(sweat[2], 0.3f, 0.7f);
        Assert.Equal(0f, sweat[3]);

        // With the feature disabled, the overlay stays at zero even after 1.2 s at 0.3 stamina.
        HostSession off = HostSession.Run($"scout Scout local\nwait 0.1\n{Data}currentStamina 0.3\nwait 1.2\nface Scout\nquit\n", "[Sweat]\nEnabled = false\n");
        Assert.Equal(0f, Sweat(off.Faces("Scout")[0]));
    }

    [Fact]
    public void SweatKeepsItsStateBetweenThresholdsAndIgnoresFrozenStaminaAndRelays()
    {
        HostSession session = HostSession.Run($"""
            scout Scout local
            wait 0.1
            {Data}currentStamina 0.46
            call Scout:ScoutPhotonRelay ES_RPC_ApplySweatState true
            wait 0.5
            face Scout
            {Data}currentStamina 0.1
            set Scout:Character.infiniteStam true
            wait 0.5
            face Scout
            set Scout:Character.infiniteStam false
            wait 1.1
            face Scout
            {Data}currentStamina 0.46
            wait 0.5
            face Scout
            quit
            """);

        // The owner's own stamina decides: a relayed state for it is ignored.
        Assert.DoesNotContain(session.Lines, line => line.StartsWith("[Host] error"));
        // At 0.46, neither the stamina nor the relayed true starts the sweat. At 0.1 under
        // infinite stamina, the value is ignored. Once stamina counts again the overlay reaches
        // full within 1.1 s. Back at 0.46, below the 0.47 that ended it in the fade test, the
        // overlay stays on.
        Assert.Equal(new[] { 0f, 0f, 1f, 1f }, session.Faces("Scout").Select(Sweat));
    }

    /// <summary>
    /// The talk sprite counts only while it is in use; otherwise the native mouth shows.
    /// </summary>
    private static string Mouth(string face)
    {
        // Relies on the face line's fixed field order: name, mouth=, use=, then eyes and sweat.
        string[] parts = face.Split(' ');
        // For "Scout mouth=FallingMouth_0 use=1 ..." this returns FallingMouth_0. With use=0 it
        // returns native, whatever the mouth field holds.
        return parts[2] == "use=1" ? parts[1].Substring("mouth=".Length) : "native";
    }

    private static float Sweat(string face)
    {
        string part = face.Split(' ').First(word => word.StartsWith("sweat="));
        // Parses with invariant culture, so a value such as 0.50 reads the same under a locale
        // with a decimal comma. First throws if no sweat field is present.
        return float.Parse(part.Substring("sweat=".Length), CultureInfo.InvariantCulture);
    }
}
