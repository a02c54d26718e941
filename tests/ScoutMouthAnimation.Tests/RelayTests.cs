/*
 * Runs multiplayer host scripts and checks both sides of the face relay. One side is the lines
 * logged for each RPC the local owner sends to Others. The other is the faces a remote copy shows
 * when its RPC methods are called directly. "room on N" and "room off" switch the session between
 * online and offline, and the tests track which state changes are sent, resent or held back. Run
 * fails a test on any host error, and PhotonSends keeps the sent calls in log order without their
 * prefix.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The owner relays its face states over its PhotonView and each remote copy shows them. The
/// other players are not in the process: what goes to them is the Photon stand-in's output, and a
/// remote scout receives an RPC when its [PunRPC] method is called, as Photon would deliver it.
/// </summary>
public class RelayTests
{
    /// <summary>
    /// Climbing at empty stamina gives the owner a climb face and starts its sweat.
    /// </summary>
    private const string ClimbToExhaustion =
        "set Scout:Character.data.isClimbing true\n" +
        "set Scout:Character.data.currentStamina 0\n";

    /// <summary>
    /// Links the item and Scout from both sides, as the item's holder and as the scout's current
    /// item, so using the item is attributed to Scout.
    /// </summary>
    private const string BerrynanaHeldByScout =
        "new Berrynana\nadd Berrynana Item\n" +
        "set Berrynana:Item.holderCharacter Scout\nset Scout:Character.data.currentItem Berrynana\n";

    /// <summary>
    /// A bite collider parented to a zombie, fired on Scout as a trigger contact.
    /// </summary>
    private const string ZombieBitesScout =
        "new Zombie\nadd Zombie MushroomZombie\nnew Jaw Zombie\nadd Jaw MushroomZombieBiteCollider\n" +
        "call Jaw:MushroomZombieBiteCollider OnTriggerEnter Scout\n";

    [Fact]
    public void OwnerStateReachesOthersAndRemoteCopyShowsIt()
    {
        // Friend is fed the same face value the owner sends, plus the relayed sweat, so its face
        // shows what the owner's log line carries.
        HostSession session = Run(
            "room on 2\nscout Scout local\nscout Friend remote 2002\nwait 0.1\n" + ClimbToExhaustion + "wait 1.1\n" +
            "call Friend:ScoutMouthAnimationDriver RPC_SyncFaceState 2\n" +
            "call Friend:ScoutPhotonRelay ES_RPC_ApplySweatState true\nwait 1.1\nface Friend\n");

        Assert.Contains("[Photon] RPC RPC_SyncFaceState -> Others (2)", session.Lines);
        Assert.Contains("[Photon] RPC ES_RPC_ApplySweatState -> Others (True)", session.Lines);
        Assert.Matches(@"^Friend mouth=Mouth_ClimbSlide_[123] use=1 eyes=native,native sweat=1\.00 ", Assert.Single(session.Faces("Friend")));
    }

    [Fact]
    public void OwnerEventsAreSentWithTheFramesTheOwnerShows()
    {
        // Events in order: eating starts and is cancelled, an injury status, the zombie bite, a
        // distant Scoutmaster starting to sprint, a rock moving at 6 m/s toward Scout from 3 m,
        // then a campfire cast and its interaction. Waits of 1.2 to 1.3 s let each face end before
        // the next event.
        HostSession session = Run(
            "room on 2\nscout Scout local\n" + BerrynanaHeldByScout +
            "new Boss\nadd Boss PhotonView\nset Boss:PhotonView.ViewID 3001\nadd Boss Character\nadd Boss Scoutmaster\n" +
            "set Boss.transform.position 0,0,30\nwait 0.1\n" +
            "call Berrynana:Item StartUsePrimary\ncall Berrynana:Item CancelUsePrimary\n" +
            "call Scout:CharacterAfflictions AddStatus Injury 0.8\nwait 1.3\n" + ZombieBitesScout + "wait 1.2\n" +
            "new Rock\nadd Rock Item\nadd Rock Rigidbody\nadd Rock BoxCollider\nadd Rock Bonkable\n" +
            "set Rock.transform.position 0,1,3\nset Rock:BoxCollider.size 0.2,0.2,0.2\nset Rock:Rigidbody.velocity 0,0,-6\n" +
            "set Boss:Character.input.sprintIsPressed true\nwait 1.2\n" +
            "new Fire\nadd Fire Campfire\nset Fire.transform.position 0,0,2\n" +
            "call Fire:Campfire Interact_CastStarted Scout\nwait 0.5\ncall Fire:Campfire Interact Scout\nwait 0.05\nface Scout\n");

        // The Scoutmaster's chase state and the sweat go out once at the start, then only on change.
        Assert.Equal(
            new[]
            {
                "ES_RPC_SetScoutmasterChasing -> Others (False)",
                "ES_RPC_ApplySweatState -> Others (False)",
                "RPC_ReceiveMouthAnimationState -> Others (1)",
                "RPC_ReceiveMouthAnimationState -> Others (0)",
                "RPC_ReceiveFallInjuryExpression -> Others (2)",
                "ES_RPC_ApplyZombieBite -> Others ()",
                "ES_RPC_SetScoutmasterChasing -> Others (True)",
                "RPC_ReceiveHitExpression -> Others ()",
                "ES_RPC_ApplyCampfireHold -> Others (True, ",
                "ES_RPC_ApplyCampfireIgnition -> Others ("
            },
            PhotonSends(session).Select(line => Regex.Replace(line, @"^(ES_RPC_ApplyCampfire\w+ -> Others \((True, )?).*$", "$1")));

        // The frames are chosen at random by the owner; the ones sent must be the ones it shows.
        Match ignition = Regex.Match(PhotonSends(session).Last(), @"\((\d+), (\d+), ");
        // In the ignition line, the first number is the eyes frame and the second is the mouth
        // frame, the same order RemoteCopyShowsEachRelayedExpression feeds in. Earlier, the
        // campfire lines were cut after "(" or "(True, " because their frame numbers vary from run
        // to run.
        Assert.StartsWith(
            "Scout mouth=CampfireGreatMouth_" + ignition.Groups[2].Value + " use=1 eyes=CampfireOnEyes_" + ignition.Groups[1].Value + ",",
            session.Faces("Scout").Last());
    }

    [Fact]
    public void OnlyChangesAreSentAndSweatIsResentToALargerOrNewRoom()
    {
        // The first False is the snapshot sent when the scout appears in the room, before stamina
        // falls. The face state goes out once, when the climb face starts. Neither room change nor
        // the offline return to native sends it again.
        HostSession session = Run(
            "room on 2\nscout Scout local\nwait 0.1\n" + ClimbToExhaustion + "wait 2.5\n" +
            "room on 3\nwait 1.2\nroom on 2\nwait 1.2\n" +
            "room off\nset Scout:Character.data.isClimbing false\nset Scout:Character.data.currentStamina 1\nwait 1.2\n" +
            "room on 2\nwait 1.2\n");

        // Growing room: resent. Shrinking room: not. Offline change: not sent. New room: current state.
        Assert.Equal(
            new[] { "(False)", "(True)", "(True)", "(False)" },
            PhotonSends(session).Where(line => line.StartsWith("ES_RPC_ApplySweatState")).Select(line => line.Substring(line.IndexOf('('))));
        Assert.Equal(new[] { "RPC_SyncFaceState -> Others (2)" }, PhotonSends(session).Where(line => line.StartsWith("RPC_SyncFaceState")));
    }

    [Fact]
    public void OfflineNothingIsSentAndEveryJobShowsLocally()
    {
        // With no room, the same climb, eating and bite still produce faces locally, and no send
        // appears in the log.
        HostSession session = Run(
            "scout Scout local\n" + BerrynanaHeldByScout + "wait 0.1\n" + ClimbToExhaustion + "wait 1.1\nface Scout\n" +
            "call Berrynana:Item StartUsePrimary\nwait 0.05\nface Scout\ncall Berrynana:Item CancelUsePrimary\n" +
            ZombieBitesScout + "wait 0.05\nface Scout\n");

        Assert.Empty(PhotonSends(session));
        Assert.Matches(@"^Scout mouth=Mouth_ClimbSlide_[123] use=1 eyes=native,native sweat=1\.00 ", session.Faces("Scout")[0]);
        Assert.StartsWith("Scout mouth=EatMouth_0 use=1 ", session.Faces("Scout")[1]);
        Assert.StartsWith("Scout mouth=ZomBiteMouth_0 use=1 eyes=ZomBiteEyes_0,ZomBiteEyes_0 ", session.Faces("Scout")[2]);
    }

    [Fact]
    public void OwnViewIgnoresRelayedStatesAndRemoteCopyNeverSends()
    {
        // Every relayed call targets the local Scout, whose own state wins. Friend eats, climbs at
        // empty stamina and is injured, and a Scoutmaster not owned here sprints, yet none of
        // these remote copies send.
        HostSession session = Run(
            "room on 2\nscout Scout local\nscout Friend remote 2002\n" +
            "new Berrynana\nadd Berrynana Item\nset Berrynana:Item.holderCharacter Friend\nset Friend:Character.data.currentItem Berrynana\n" +
            "new Boss\nadd Boss PhotonView\nset Boss:PhotonView.IsMine false\nset Boss:PhotonView.ViewID 3001\n" +
            "add Boss Character\nadd Boss Scoutmaster\nset Boss.transform.position 0,0,-30\nwait 0.1\n" +
            "call Scout:ScoutMouthAnimationDriver RPC_SyncFaceState 2\n" +
            "call Scout:ScoutMouthAnimationDriver RPC_ReceiveMouthAnimationState 1\n" +
            "call Scout:ScoutMouthAnimationDriver RPC_ReceiveFallInjuryExpression 2\n" +
            "call Scout:ScoutPhotonRelay ES_RPC_ApplySweatState true\n" +
            "call Scout:ScoutPhotonRelay ES_RPC_ApplyZombieBite\n" +
            "call Scout:ScoutPhotonRelay ES_RPC_ApplyCampfireIgnition 1 2 0,0,2 7\n" +
            "set Friend:Character.data.isClimbing true\nset Friend:Character.data.currentStamina 0\n" +
            "call Berrynana:Item StartUsePrimary\ncall Friend:CharacterAfflictions AddStatus Injury 0.8\n" +
            "set Boss:Character.input.sprintIsPressed true\nwait 1.1\nface Scout\n");

        // After 1.1 s, none of the relayed expressions shows on Scout.
        Assert.Equal("Scout mouth=none use=0 eyes=native,native sweat=0.00 seen-by=none", Assert.Single(session.Faces("Scout")));
        // Only the local scout's own first sweat snapshot goes out.
        Assert.Equal(new[] { "ES_RPC_ApplySweatState -> Others (False)" }, PhotonSends(session));
    }

    [Fact]
    public void RemoteCopyShowsEachRelayedExpression()
    {
        // Each wait of 1.1 to 1.3 s lets the previous expression end, so every sample shows only
        // the one just relayed. The campfire frame arguments come back as eyes and mouth numbers:
        // a hold with 2 and 4 gives CampfireOnEyes_2 and CampfireOnMouth_4.
        HostSession session = Run(
            "scout Friend remote 2002\nwait 0.1\n" +
            "call Friend:ScoutMouthAnimationDriver RPC_SyncFaceState 7\n" +
            "call Friend:ScoutMouthAnimationDriver RPC_ReceiveMouthAnimationState 6\nwait 0.05\nface Friend\n" +
            "call Friend:ScoutMouthAnimationDriver RPC_ReceiveMouthAnimationState 4\nwait 0.05\nface Friend\n" +
            "call Friend:ScoutMouthAnimationDriver RPC_ReceiveMouthAnimationState 0\n" +
            "call Friend:ScoutPhotonRelay ES_RPC_ApplyZombieBite\nwait 0.05\nface Friend\nwait 1.2\n" +
            "call Friend:ScoutMouthAnimationDriver RPC_ReceiveFallInjuryExpression 2\nwait 0.05\nface Friend\nwait 1.3\n" +
            "call Friend:ScoutMouthAnimationDriver RPC_ReceiveHitExpression\nwait 0.05\nface Friend\nwait 1.1\n" +
            "call Friend:ScoutPhotonRelay ES_RPC_ApplyCampfireHold true 2 4\nwait 0.05\nface Friend\n" +
            "call Friend:ScoutPhotonRelay ES_RPC_ApplyCampfireIgnition 1 2 0,0,2 7\nwait 0.05\nface Friend\n");

        // Cutting at " sweat=" drops the sweat and seen-by fields, leaving name, mouth, use and
        // eyes.
        Assert.Equal(
            new[]
            {
                "Friend mouth=none use=0 eyes=native,native",
                "Friend mouth=DrinkMouth_0 use=1 eyes=native,native",
                "Friend mouth=ZomBiteMouth_0 use=1 eyes=ZomBiteEyes_0,ZomBiteEyes_0",
                "Friend mouth=InjuriMouth_2 use=1 eyes=InjuriEyes_1,InjuriEyes_1",
                "Friend mouth=HitMouth_0 use=1 eyes=HitEyes_0,HitEyes_0",
                "Friend mouth=CampfireOnMouth_4 use=1 eyes=CampfireOnEyes_2,CampfireOnEyes_2",
                "Friend mouth=CampfireGreatMouth_2 use=1 eyes=CampfireOnEyes_1,CampfireOnEyes_1"
            },
            session.Faces("Friend").Select(face => face.Substring(0, face.IndexOf(" sweat="))));
    }

    /// <summary>
    /// A command the host cannot carry out would leave the test checking less than it says.
    /// </summary>
    private static HostSession Run(string script)
    {
        HostSession session = HostSession.Run(script);
        // Lines starting with "[Host] error" mark script commands the host could not run.
        Assert.DoesNotContain(session.Lines, line => line.StartsWith("[Host] error"));
        return session;
    }

    /// <summary>
    /// What went to the other players, without the stand-in's prefix.
    /// </summary>
    private static string[] PhotonSends(HostSession session)
    {
        // Log order is kept, so tests can compare whole sequences of sends.
        return session.Lines.Where(line => line.StartsWith("[Photon] RPC ")).Select(line => line.Substring("[Photon] RPC ".Length)).ToArray();
    }
}
