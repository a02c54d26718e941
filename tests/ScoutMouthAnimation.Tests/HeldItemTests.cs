using System.Collections.Generic;
using Xunit;

/// <summary>
/// Faces a held item gives its local user: the bugle toot, the aiming launcher or blowpipe and the
/// read book or relic.
/// </summary>
public class HeldItemTests
{
    private const string Spawn = "scout Scout local\nwait 0.1\n";

    private const string AimingFace = "Scout mouth=AimingMouth_0 use=1 eyes=AimingEyes_0,AimingEyes_0 ";

    private const string BlowpipeFace = "Scout mouth=AimingMouth_3 use=1 eyes=AimingEyes_0,AimingEyes_0 ";

    /// <summary>
    /// An item held by the local scout, named as given.
    /// </summary>
    private static string Held(string name)
    {
        string quoted = "\"" + name + "\"";
        return "new " + quoted + "\nadd " + quoted + " Item\nset \"" + name + ":Item.holderCharacter\" Scout\n" +
            "set Scout:Character.data.currentItem " + quoted + "\n";
    }

    /// <summary>
    /// Starts the item's primary use, prints the face, then ends the use.
    /// </summary>
    private static string UseOnce(string name)
    {
        string item = "\"" + name + ":Item\"";
        return "call " + item + " StartUsePrimary\nwait 0.05\nface Scout\ncall " + item + " CancelUsePrimary\nwait 0.05\n";
    }

    [Fact]
    public void BugleMouthHoldsUntilTheTootEndsWhicheverHookReportsIt()
    {
        HostSession session = HostSession.Run(
            Spawn + Held("Bugle") + "add Bugle BugleSFX\n" +
            "call Bugle:Item StartUsePrimary\nwait 2\nface Scout\ncall Bugle:Item CancelUsePrimary\nwait 0.05\nface Scout\n" +
            "call GlobalEvents TriggerBugleTooted Bugle\nwait 0.05\nface Scout\ncall Bugle:BugleSFX RPC_EndToot\nwait 0.05\nface Scout\n" +
            "call Bugle:BugleSFX RPC_StartToot 0 1\nwait 0.05\nface Scout\ncall Bugle:BugleSFX RPC_EndToot\nwait 0.05\nface Scout\n");

        List<string> scout = session.Faces("Scout");
        for (int i = 0; i < 6; i += 2)
        {
            Assert.StartsWith("Scout mouth=BugleMouth_0 use=1 eyes=native,native ", scout[i]);
            Assert.StartsWith("Scout mouth=none use=0 ", scout[i + 1]);
        }
    }

    [Fact]
    public void BugleIsRecognisedByNameOrBugleComponentButNotAsShroomOrLooseHorn()
    {
        // "Horn" counts only as the whole name; "Bugle Shroom" is a mushroom, not an instrument.
        HostSession session = HostSession.Run(
            Spawn + Held("Bugle Shroom") + UseOnce("Bugle Shroom") + Held("Shoe Horn") + UseOnce("Shoe Horn") +
            Held("Horn") + UseOnce("Horn") + Held("Case") + "add Case BugleSFX\n" + UseOnce("Case"));

        List<string> scout = session.Faces("Scout");
        Assert.StartsWith("Scout mouth=none ", scout[0]);
        Assert.StartsWith("Scout mouth=none ", scout[1]);
        Assert.StartsWith("Scout mouth=BugleMouth_0 ", scout[2]);
        Assert.StartsWith("Scout mouth=BugleMouth_0 ", scout[3]);
    }

    [Fact]
    public void BugleTootCountsOncePerItemAndOnlyForALocalHolder()
    {
        // The same toot reaches several hooks; one end must release it, while a second bugle still
        // tooting keeps the mouth. A toot whose holder is unknown or remote must not borrow the
        // local scout's mouth.
        HostSession session = HostSession.Run(
            "scout Scout local\nscout Friend remote 2002\nwait 0.1\n" + Held("Bugle") + "add Bugle BugleSFX\n" + Held("Trumpet") +
            "call Bugle:Item StartUsePrimary\ncall GlobalEvents TriggerBugleTooted Bugle\ncall Bugle:BugleSFX RPC_StartToot 0 1\n" +
            "call Bugle:Item CancelUsePrimary\nwait 0.05\nface Scout\n" +
            "call Bugle:Item StartUsePrimary\ncall Trumpet:Item StartUsePrimary\ncall Bugle:Item CancelUsePrimary\nwait 0.05\nface Scout\n" +
            "call Trumpet:Item CancelUsePrimary\nwait 0.05\nface Scout\n" +
            "set Bugle:Item.holderCharacter null\ncall Bugle:BugleSFX RPC_StartToot 0 1\nwait 0.05\nface Scout\n" +
            "set Bugle:Item.holderCharacter Friend\ncall Bugle:Item StartUsePrimary\nwait 0.05\nface Scout\nface Friend\n");

        List<string> scout = session.Faces("Scout");
        Assert.StartsWith("Scout mouth=none ", scout[0]);
        Assert.StartsWith("Scout mouth=BugleMouth_0 ", scout[1]);
        Assert.StartsWith("Scout mouth=none ", scout[2]);
        Assert.StartsWith("Scout mouth=none ", scout[3]);
        Assert.StartsWith("Scout mouth=none ", scout[4]);
        Assert.StartsWith("Friend mouth=none ", session.Faces("Friend")[0]);
    }

    [Fact]
    public void LauncherAndBlowpipeShowAimingThenShotFaces()
    {
        // The aim is read half a second in, past the blowpipe's 0.22 s input grace, so the face
        // must be kept alive by the held use rather than by the start alone.
        HostSession session = HostSession.Run(
            Spawn + Held("Chain Launcher") + "add \"Chain Launcher\" Action_ReduceUses\n" +
            "call \"Chain Launcher:Item\" StartUsePrimary\nwait 0.5\nface Scout\n" +
            "call \"Chain Launcher:Action_ReduceUses\" ReduceUsesRPC\nwait 0.1\nface Scout\nwait 0.5\nface Scout\nwait 2.2\nface Scout\nwait 0.3\nface Scout\n" +
            Held("Blowgun") + "add Blowgun Action_RaycastDart\n" +
            "call Blowgun:Item StartUsePrimary\nwait 0.5\nface Scout\n" +
            "call Blowgun:Action_RaycastDart FireDart\nwait 0.1\nface Scout\nwait 0.3\nface Scout\n");

        List<string> scout = session.Faces("Scout");
        Assert.StartsWith(AimingFace, scout[0]);
        Assert.StartsWith("Scout mouth=AimingMouth_1 use=1 eyes=native,native ", scout[1]);
        Assert.StartsWith("Scout mouth=AimingMouth_2 use=1 eyes=native,native ", scout[2]);
        Assert.StartsWith("Scout mouth=AimingMouth_2 ", scout[3]);
        Assert.StartsWith("Scout mouth=none ", scout[4]);
        Assert.StartsWith(BlowpipeFace, scout[5]);
        Assert.StartsWith("Scout mouth=AimingMouth_4 use=1 eyes=native,native ", scout[6]);
        Assert.StartsWith("Scout mouth=none ", scout[7]);
    }

    [Fact]
    public void AimingWeaponIsRecognisedByKeywordDartActionOrChildAndBlowpipeWins()
    {
        // "Launcher" alone names no aiming weapon; a dart action makes any item a blowpipe; a
        // blowpipe part inside a launcher-named item makes it a blowpipe.
        HostSession session = HostSession.Run(
            Spawn + Held("Flare Launcher") + UseOnce("Flare Launcher") +
            Held("Tube") + "add Tube Action_RaycastDart\n" + UseOnce("Tube") +
            Held("Chain Launcher") + "new Blowpipe \"Chain Launcher\"\n" + UseOnce("Chain Launcher"));

        List<string> scout = session.Faces("Scout");
        Assert.StartsWith("Scout mouth=none use=0 eyes=native,native ", scout[0]);
        Assert.StartsWith(BlowpipeFace, scout[1]);
        Assert.StartsWith(BlowpipeFace, scout[2]);
    }

    [Fact]
    public void LauncherShotAfterReleaseCountsOnlyWithinTheGracePeriod()
    {
        // The game may confirm the shot after the button is up; 0.85 s later it no longer counts.
        string fire = "call \"Chain Launcher:Action_ReduceUses\" ReduceUsesRPC\nwait 0.05\nface Scout\n";
        HostSession session = HostSession.Run(
            Spawn + Held("Chain Launcher") + "add \"Chain Launcher\" Action_ReduceUses\n" +
            UseOnce("Chain Launcher") + "face Scout\nwait 0.7\n" + fire + "wait 3.1\n" +
            UseOnce("Chain Launcher") + "wait 0.95\n" + fire);

        List<string> scout = session.Faces("Scout");
        Assert.StartsWith(AimingFace, scout[0]);
        Assert.StartsWith("Scout mouth=none ", scout[1]);
        Assert.StartsWith("Scout mouth=AimingMouth_1 ", scout[2]);
        Assert.StartsWith(AimingFace, scout[3]);
        Assert.StartsWith("Scout mouth=none ", scout[4]);
    }

    [Fact]
    public void ReadItemCyclesEightMouthsUntilTheUseEnds()
    {
        string samples = "wait 0.05\nface Scout\n";
        for (int i = 0; i < 8; i++)
        {
            samples += "wait 0.16\nface Scout\n";
        }
        HostSession session = HostSession.Run(
            Spawn + Held("Book of Bones") + "call \"Book of Bones:Item\" StartUsePrimary\n" + samples +
            "call \"Book of Bones:Item\" CancelUsePrimary\nwait 0.05\nface Scout\n");

        List<string> scout = session.Faces("Scout");
        for (int i = 0; i < 9; i++)
        {
            Assert.StartsWith("Scout mouth=ReadMouth_" + (i % 8) + " use=1 eyes=native,native ", scout[i]);
        }
        Assert.StartsWith("Scout mouth=none use=0 ", scout[9]);
    }

    [Fact]
    public void ReadItemIsRecognisedByRelicNameOrPartButNotByBookAlone()
    {
        HostSession session = HostSession.Run(
            Spawn + Held("Cursed Skull") + UseOnce("Cursed Skull") + Held("Old Book") + UseOnce("Old Book") +
            Held("Tin") + "new \"Scout's Pride\" Tin\n" + UseOnce("Tin"));

        List<string> scout = session.Faces("Scout");
        Assert.StartsWith("Scout mouth=ReadMouth_0 ", scout[0]);
        Assert.StartsWith("Scout mouth=none ", scout[1]);
        Assert.StartsWith("Scout mouth=ReadMouth_0 ", scout[2]);
    }

    [Fact]
    public void ReadMouthStopsWhenTheUseCompletesAndWaitsForTheButtonToRise()
    {
        // After the item is used up the button is still down; the face must not come back until
        // it is released and the next use starts.
        string book = "\"Book of Bones:Item\"";
        HostSession session = HostSession.Run(
            Spawn + Held("Book of Bones") + "call " + book + " StartUsePrimary\nwait 0.05\nface Scout\n" +
            "call " + book + " ConsumeDelayed\nwait 0.3\nface Scout\n" +
            "call " + book + " CancelUsePrimary\nwait 0.05\ncall " + book + " StartUsePrimary\nwait 0.05\nface Scout\n");

        List<string> scout = session.Faces("Scout");
        Assert.StartsWith("Scout mouth=ReadMouth_0 ", scout[0]);
        Assert.StartsWith("Scout mouth=none ", scout[1]);
        Assert.StartsWith("Scout mouth=ReadMouth_0 ", scout[2]);
    }
}
