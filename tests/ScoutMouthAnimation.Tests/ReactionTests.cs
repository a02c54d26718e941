/*
 * Sets up the local scout and one or more remote scouts, calls the game's own pal-jump, grabbing,
 * banana and jellyfish methods directly, and checks the recorded face lines by prefix. Timers the
 * game would advance are set just before each call. Waits are chosen to sample a face just before
 * and just after it should expire. The Native constant is padded with spaces so it matches the
 * whole eyes field, and an overlay frame cannot pass for it.
 */
using System.Collections.Generic;
using Xunit;

/// <summary>
/// Faces that other scouts or the ground cause: the pal-jump boost, the help hand and the slip.
/// </summary>
public class ReactionTests
{
    private const string Native = " eyes=native,native ";

    [Fact]
    public void PalJumpGivesBoosterCrouchFaceAndLocalBoosteeCrouchMouth()
    {
        // The timers grow each frame, so each pair is set right before the call.
        HostSession session = HostSession.Run(
            "scout Scout local\nscout Friend remote 2002\nwait 0.1\n" +
            "set Friend:Character.data.sinceStandOnPlayer 0.1\nset Scout:Character.data.sinceJump 0.1\n" +
            "call Friend:CharacterMovement CheckForPalJump Scout\n" +
            "wait 0.05\nface Scout\nface Friend\nwait 1.2\nface Scout\nwait 0.2\nface Scout\n" +
            "set Scout:Character.data.sinceStandOnPlayer 0.1\nset Friend:Character.data.sinceJump 0.1\n" +
            "call Scout:CharacterMovement CheckForPalJump Friend\n" +
            "wait 0.05\nface Scout\nwait 1.4\nface Scout\n");

        // Friend stood on Scout and Scout jumped, so Scout gets the booster face. Its crouch mouth
        // and eyes still show 1.25 s after the check and are gone by 1.45 s. With the roles
        // swapped, Scout is the local boostee and gets only the second crouch mouth, which is also
        // gone by 1.45 s.
        List<string> scout = session.Faces("Scout");
        Assert.StartsWith("Scout mouth=CrouchMouth_0 use=1 eyes=CrouchEyes_0,CrouchEyes_0 ", scout[0]);
        Assert.StartsWith("Scout mouth=CrouchMouth_0 ", scout[1]);
        Assert.StartsWith("Scout mouth=none use=0" + Native, scout[2]);
        Assert.StartsWith("Scout mouth=CrouchMouth_1 use=1" + Native, scout[3]);
        Assert.StartsWith("Scout mouth=none ", scout[4]);
        // The remote boostee's face is its own client's business.
        Assert.StartsWith("Friend mouth=none use=0" + Native, session.Faces("Friend")[0]);
    }

    [Fact]
    public void PalJumpNeedsBothTimersBelowThreeTenths()
    {
        HostSession session = HostSession.Run(
            "scout Scout local\nscout Friend remote 2002\nwait 0.1\n" +
            "set Friend:Character.data.sinceStandOnPlayer 0.3\nset Scout:Character.data.sinceJump 0.1\n" +
            "call Friend:CharacterMovement CheckForPalJump Scout\nwait 0.05\nface Scout\n" +
            "set Friend:Character.data.sinceStandOnPlayer 0.1\nset Scout:Character.data.sinceJump 0.3\n" +
            "call Friend:CharacterMovement CheckForPalJump Scout\nwait 0.05\nface Scout\n" +
            "set Friend:Character.data.sinceStandOnPlayer 0.29\nset Scout:Character.data.sinceJump 0.29\n" +
            "call Friend:CharacterMovement CheckForPalJump Scout\nwait 0.05\nface Scout\n");

        // A timer at exactly 0.3 fails, on either side. 0.29 on both passes, so each timer must be
        // strictly below 0.3.
        List<string> scout = session.Faces("Scout");
        Assert.StartsWith("Scout mouth=none ", scout[0]);
        Assert.StartsWith("Scout mouth=none ", scout[1]);
        Assert.StartsWith("Scout mouth=CrouchMouth_0 ", scout[2]);
    }

    [Fact]
    public void HelpHandShowsOnHelperAndPulledScoutAfterReachMouth()
    {
        HostSession session = HostSession.Run(
            "scout Scout local\nscout Friend remote 2002\nset Friend.transform.position 0,0,2\n" +
            "set Friend:Character.data.isClimbing true\nwait 0.1\n" +
            "call Scout:CharacterGrabbing RPCA_StartReaching\nwait 0.05\nface Scout\nwait 0.9\nface Scout\nwait 0.15\nface Scout\n" +
            "call Scout:CharacterGrabbing Reach\nwait 0.05\nface Scout\nface Friend\nwait 0.2\nface Friend\n" +
            "wait 0.8\nface Scout\nface Friend\n");

        // StartReaching alone gives the helper the reach mouth, still there at 0.95 s and gone at
        // 1.1 s. The Reach that finds Friend gives the helper the third help-hand frame and Friend
        // the first. Friend moves to the second frame by 0.25 s, and both faces are gone by 1.05
        // s.
        List<string> scout = session.Faces("Scout");
        List<string> friend = session.Faces("Friend");
        Assert.StartsWith("Scout mouth=OutahandMouth_0 use=1" + Native, scout[0]);
        Assert.StartsWith("Scout mouth=OutahandMouth_0 ", scout[1]);
        Assert.StartsWith("Scout mouth=none ", scout[2]);
        Assert.StartsWith("Scout mouth=HelpHand_2 use=1" + Native, scout[3]);
        Assert.StartsWith("Friend mouth=HelpHand_0 use=1" + Native, friend[0]);
        Assert.StartsWith("Friend mouth=HelpHand_1 ", friend[1]);
        Assert.StartsWith("Scout mouth=none ", scout[4]);
        Assert.StartsWith("Friend mouth=none ", friend[2]);
    }

    [Fact]
    public void HelpHandReachesOnlyHelpableScoutsWithinFourMetresAndSixtyDegreesOfTheLook()
    {
        // The helper looks along -z while its body faces +z, so a target only counts if the look
        // direction, not the body, is used. At 3 m, 59 and 61 degrees off the look lie either side.
        HostSession session = HostSession.Run(
            "scout Scout local\n" +
            "scout Near remote 2002\nset Near.transform.position 0,0,-3.9\n" +
            "scout Far remote 2003\nset Far.transform.position 0,0,-4.1\n" +
            "scout Inside remote 2004\nset Inside.transform.position 2.5715,0,-1.5451\n" +
            "scout Outside remote 2005\nset Outside.transform.position 2.6239,0,-1.4544\n" +
            "scout Standing remote 2006\nset Standing.transform.position 0,0,-2\n" +
            "set Near:Character.data.isClimbing true\nset Far:Character.data.isClimbing true\n" +
            "set Inside:Character.data.isClimbing true\nset Outside:Character.data.isClimbing true\n" +
            "set Scout:Character.data.lookDirection 0,0,-1\nwait 0.1\n" +
            "call Scout:CharacterGrabbing RPCA_StartReaching\ncall Scout:CharacterGrabbing Reach\nwait 0.05\n" +
            "face Near\nface Far\nface Inside\nface Outside\nface Standing\n");

        // Near at 3.9 m and Far at 4.1 m lie straight along the look, either side of 4 m. Standing
        // is in range and in view, but it is not climbing, so it is not helpable.
        Assert.StartsWith("Near mouth=HelpHand_0 ", session.Faces("Near")[0]);
        Assert.StartsWith("Far mouth=none ", session.Faces("Far")[0]);
        Assert.StartsWith("Inside mouth=HelpHand_0 ", session.Faces("Inside")[0]);
        Assert.StartsWith("Outside mouth=none ", session.Faces("Outside")[0]);
        Assert.StartsWith("Standing mouth=none ", session.Faces("Standing")[0]);
    }

    [Fact]
    public void HelpHandAnnouncesATargetOncePerReach()
    {
        // Reach runs every frame in the game; the target is announced again only after the helper
        // stops reaching, and never while the helper is not reaching at all.
        HostSession session = HostSession.Run(
            "scout Scout local\nscout Friend remote 2002\nset Friend.transform.position 0,0,2\n" +
            "set Friend:Character.data.isClimbing true\nwait 0.1\n" +
            "call Scout:CharacterGrabbing Reach\nwait 0.05\nface Friend\n" +
            "call Scout:CharacterGrabbing RPCA_StartReaching\ncall Scout:CharacterGrabbing Reach\nwait 0.05\nface Friend\n" +
            "wait 1.1\ncall Scout:CharacterGrabbing Reach\nwait 0.05\nface Friend\n" +
            "call Scout:CharacterGrabbing RPCA_StopReaching\ncall Scout:CharacterGrabbing RPCA_StartReaching\n" +
            "call Scout:CharacterGrabbing Reach\nwait 0.05\nface Friend\n");

        // The first Reach comes before any StartReaching and finds nothing. After 1.1 s the first
        // announcement has ended, so a repeat within the same reach would be visible. Stopping and
        // starting opens a new reach, which announces Friend again.
        List<string> friend = session.Faces("Friend");
        Assert.StartsWith("Friend mouth=none ", friend[0]);
        Assert.StartsWith("Friend mouth=HelpHand_0 ", friend[1]);
        Assert.StartsWith("Friend mouth=none ", friend[2]);
        Assert.StartsWith("Friend mouth=HelpHand_0 ", friend[3]);
    }

    [Fact]
    public void SlipShowsSlipEyesOnTheTriggeredScoutAndLastsWhileSliding()
    {
        HostSession session = HostSession.Run(
            "scout Scout local\nscout Friend remote 2002\nnew Peel\nadd Peel BananaPeel\n" +
            "new Jelly\nadd Jelly SlipperyJellyfish\nwait 0.1\n" +
            "call Peel:BananaPeel RPCA_TriggerBanana 9999\nwait 0.05\nface Scout\n" +
            "call Peel:BananaPeel RPCA_TriggerBanana 1001\nwait 0.05\nface Scout\nwait 1.1\nface Scout\nwait 0.15\nface Scout\n" +
            "call Jelly:SlipperyJellyfish Trigger 2002\nwait 0.05\nface Friend\nface Scout\n" +
            "set Scout:Character.data.isSliding true\nwait 2\nface Scout\n" +
            "set Scout:Character.data.isSliding false\nwait 0.05\nface Scout\n");

        // The trigger with 1001 reaches Scout, and 9999 matches no scout. The slip eyes still show
        // 1.15 s after the trigger and are gone by 1.3 s. The jellyfish trigger with 2002 slips
        // Friend alone. Sliding keeps the slip eyes for 2 s, longer than a slip lasts, and they go
        // within 0.05 s of sliding stopping.
        List<string> scout = session.Faces("Scout");
        // An unknown view id must not fall back to the local scout.
        Assert.StartsWith("Scout mouth=none use=0" + Native, scout[0]);
        // A slip sets only the eyes; the mouth stays unused.
        Assert.StartsWith("Scout mouth=none use=0 eyes=SlipEyes_0,SlipEyes_0 ", scout[1]);
        Assert.Contains("eyes=SlipEyes_0,SlipEyes_0 ", scout[2]);
        Assert.Contains(Native, scout[3]);
        Assert.Contains("eyes=SlipEyes_0,SlipEyes_0 ", session.Faces("Friend")[0]);
        Assert.Contains(Native, scout[4]);
        Assert.Contains("eyes=SlipEyes_0,SlipEyes_0 ", scout[5]);
        Assert.Contains(Native, scout[6]);
    }
}
