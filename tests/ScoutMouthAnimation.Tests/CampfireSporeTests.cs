using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Guards the campfire faces, the spore mushroom and spore cloud faces and the rules they rest
/// on: the bystander roll and radius, the hazard names and the explosion record's window.
/// </summary>
public class CampfireSporeTests
{
    private const string Bomb = "Jungle_SporeMushroomExplo";

    private const string Sample = "wait 0.3\nface Scout\n";

    private const string Look = "set Scout:Character.data.lookDirection ";

    private const string Fire = "new Fire\nadd Fire Campfire\nset Fire.transform.position 0,0,2\n";

    private const string Launch = "set Scout:Character.data.isGrounded false\nset Scout:Character.data.avarageVelocity 0,6,-3\n";

    private const string Land = "set Scout:Character.data.isGrounded true\nset Scout:Character.data.avarageVelocity 0,0,0\n";

    [Fact]
    public void HeldCampfireShowsHoldFaceAndLightingItCelebrates()
    {
        HostSession session = HostSession.Run(
            "scout Scout local\nscout A remote 2001\nset A.transform.position 2,0,0\n" + Fire + "wait 0.1\n" +
            "call Fire:Campfire Interact_CastStarted Scout\nwait 0.05\nface Scout\n" +
            "call Fire:Campfire CancelCast Scout\nwait 0.05\nface Scout\n" +
            "call Fire:Campfire Interact_CastStarted Scout\nwait 0.5\nface Scout\n" +
            "call Fire:Campfire Interact Scout\nwait 0.05\nface Scout\nface A\n" +
            "wait 9.8\nface Scout\nwait 0.4\nface Scout\nface A\nquit\n");

        List<string> faces = session.Faces("Scout");
        Assert.Matches("mouth=CampfireOnMouth_[0-4] use=1 eyes=CampfireOnEyes_[0-2],", faces[0]);
        Assert.Contains("mouth=none use=0 eyes=native,native", faces[1]);
        string eyes = Regex.Match(faces[2], "mouth=CampfireOnMouth_[0-4] use=1 (eyes=CampfireOnEyes_[0-2],CampfireOnEyes_[0-2]) ").Groups[1].Value;
        // The igniter keeps the eyes of its hold and gets a celebration mouth for 10 s.
        Assert.All(faces.Skip(3).Take(2), face => Assert.Matches("mouth=CampfireGreatMouth_[0-3] use=1 " + eyes + " ", face));
        Assert.Contains("mouth=none use=0 eyes=native,native", faces[5]);
        List<string> bystander = session.Faces("A");
        Assert.Matches("mouth=CampfireGreatMouth_[0-3] use=1 eyes=native,native", bystander[0]);
        Assert.Contains("mouth=none use=0 eyes=native,native", bystander[1]);
    }

    [Fact]
    public void IgnitionBystandersAreTheSameOnEveryClient()
    {
        // With event id 4001 (the fire's view id) the code's hash rolls 59 for view 2001 (mouth 2),
        // 92 for 2008 (no reaction), 16 for 2002 (mouth 3), 39 for 2003 and 33 for 2004; 2003 stands
        // 11.05 m from the fire and 2004 is in the air, so neither reacts.
        const string Bystanders =
            "scout N remote 2008\nscout Edge remote 2002\nscout Out remote 2003\nscout Air remote 2004\n" +
            "set P.transform.position 2,0,0\nset N.transform.position -2,0,0\nset Edge.transform.position 10.8,0,2\n" +
            "set Out.transform.position 11,0,2\nset Air.transform.position 0,0,5\nwait 0.1\nset Air:Character.data.isGrounded false\n";
        const string Faces = "wait 0.05\nface P\nface N\nface Edge\nface Out\nface Air\nquit\n";
        HostSession igniter = HostSession.Run(
            "room on 3\nscout Scout local 1001\nscout P remote 2001\n" + Bystanders +
            "new Fire\nadd Fire PhotonView\nset Fire:PhotonView.ViewID 4001\nadd Fire Campfire\nset Fire.transform.position 0,0,2\n" +
            "call Fire:Campfire Interact_CastStarted Scout\nwait 0.1\ncall Fire:Campfire Light_Rpc\n" + Faces);

        Match sent = igniter.Lines.Select(line => Regex.Match(line, @"^\[Photon\] RPC ES_RPC_ApplyCampfireIgnition -> Others \((\d), (\d), \(([^)]*)\), (-?\d+)\)$")).Single(match => match.Success);
        Assert.Equal("4001", sent.Groups[4].Value);
        string[] expected =
        {
            "P mouth=CampfireGreatMouth_2 use=1 eyes=native,native", "N mouth=none use=0 eyes=native,native",
            "Edge mouth=CampfireGreatMouth_3 use=1 eyes=native,native", "Out mouth=none use=0 eyes=native,native",
            "Air mouth=none use=0 eyes=native,native"
        };
        Assert.Equal(expected, Mouths(igniter));

        // Another client receives the same arguments on the igniter's copy; here P is the player.
        HostSession observer = HostSession.Run(
            "room on 3\nscout P local 2001\nscout Igniter remote 1001\n" + Bystanders +
            "call Igniter:ScoutPhotonRelay ES_RPC_ApplyCampfireIgnition " + sent.Groups[1].Value + " " + sent.Groups[2].Value + " " +
            sent.Groups[3].Value.Replace(" ", "") + " " + sent.Groups[4].Value + "\n" + Faces);

        Assert.Equal(expected, Mouths(observer));
    }

    [Fact]
    public void IgnitionNeedsAHoldOnAnUnlitFireConfirmedWithinFifteenSeconds()
    {
        HostSession session = HostSession.Run(
            "scout Scout local\n" + Fire + "new Pit\nadd Pit Campfire\nwait 0.1\ncall Fire:Campfire Light_Rpc\nwait 0.05\nface Scout\n" +
            "call Fire:Campfire Interact_CastStarted Scout\nwait 0.05\nface Scout\n" +
            "call Pit:Campfire Interact_CastStarted Scout\nwait 14.8\nface Scout\nwait 0.4\nface Scout\n" +
            "call Pit:Campfire Light_Rpc\nwait 0.05\nface Scout\nquit\n");

        List<string> faces = session.Faces("Scout");
        // Lit without a hold, then held while already lit: neither gives a face.
        Assert.All(faces.Take(2), face => Assert.Contains("mouth=none use=0 eyes=native,native", face));
        Assert.Contains("mouth=CampfireOnMouth_", faces[2]);
        // The unconfirmed hold expires, so lighting it later celebrates nobody.
        Assert.True(session.Has("[Warning:Expressive Scouts] [CampfireExpression] Pending ignition expired"));
        Assert.All(faces.Skip(3), face => Assert.Contains("mouth=none use=0 eyes=native,native", face));
    }

    [Fact]
    public void SporeMushroomBlastAndSporeCloudDriveTheFace()
    {
        HostSession session = HostSession.Run(
            "scout Scout local\n" + Trigger(Bomb, "0,0.5,3", mushroom: true) + "wait 0.2\nface Scout\n" +
            "call " + Bomb + ":TriggerEvent OnTriggerEnter Scout\n" + Launch +
            "wait 0.05\nface Scout\nwait 0.3\nface Scout\nwait 2\nface Scout\n" + Land + "wait 0.6\nface Scout\n" +
            Trigger("SporeCloud", "0,1,-20", "4,4,4") + "wait 0.1\nset Scout.transform.position 0,0,-20\nwait 0.2\n" +
            "call Scout:CharacterAfflictions AddStatus Spores 0.05\nwait 0.1\nface Scout\n" +
            "wait 0.2\ncall Scout:CharacterAfflictions AddStatus Spores 0.05\nwait 0.1\nface Scout\n" +
            "set Scout.transform.position 0,0,-40\nwait 1.2\nface Scout\nquit\n");

        List<string> faces = session.Faces("Scout");
        Assert.Contains("mouth=SporeBombExploMouth_0 use=1 eyes=native,native", faces[0]);
        Assert.Contains("mouth=SporeBombExploMouth_1 use=1 eyes=SporeBombExploEyes_0,SporeBombExploEyes_0", faces[1]);
        Assert.Contains("mouth=SporeBombExploMouth_2 use=1 eyes=SporeBombExploEyes_1,SporeBombExploEyes_1", faces[2]);
        Assert.Contains("mouth=SporeBombExploMouth_1 use=1 eyes=SporeBombExploEyes_0,SporeBombExploEyes_0", faces[3]);
        // Landed: the blast face is over and only the still visible mushroom shows.
        Assert.Contains("mouth=SporeBombExploMouth_0 use=1 eyes=native,native", faces[4]);
        Assert.Contains("mouth=SporeExploMouth_1 use=1 eyes=SporeExploEyes_0,SporeExploEyes_0", faces[5]);
        Assert.Contains("mouth=SporeExploMouth_2 use=1 eyes=SporeExploEyes_0,SporeExploEyes_0", faces[6]);
        Assert.Matches("mouth=SighMouth_\\d use=1 eyes=native,native", faces[7]);
    }

    [Fact]
    public void SporeHazardIsRecognisedByNameWithinReachAndView()
    {
        // Yaws of 86° and 78° put the mushroom just outside and inside the 82° view.
        HostSession session = HostSession.Run(
            "scout Scout local\n" + Trigger("MistCloud", "0,1,0", "4,4,4") + "wait 0.2\ncall Scout:CharacterAfflictions AddStatus Spores 0.05\n" +
            Sample + "set MistCloud.transform.position 0,1,-60\n" + Trigger(Bomb, "0,0.5,5.9", mushroom: true) + Sample +
            "set " + Bomb + ".transform.position 0,0.5,5.6\n" + Sample + Look + "0.998,0,0.070\n" + Sample + Look + "0.978,0,0.208\n" + Sample +
            Look + "0,0,1\nnew Wall\nadd Wall BoxCollider\nset Wall.layer 7\nset Wall:BoxCollider.size 4,4,0.5\nset Wall.transform.position 0,1,2\n" +
            Sample + "set Wall.layer 0\nset " + Bomb + ".transform.position 0,0.5,-60\n" + Trigger("Jungle_SporeMushroom", "0,0.5,3") + Sample + "quit\n");

        List<string> faces = session.Faces("Scout");
        // A cloud without a spore, poison, mushroom or fungus name is no evidence of gas.
        Assert.Contains("mouth=none use=0 eyes=native,native", faces[0]);
        Assert.Contains("mouth=none use=0", faces[1]);
        Assert.Contains("mouth=SporeBombExploMouth_0 use=1", faces[2]);
        Assert.Contains("mouth=none use=0", faces[3]);
        Assert.Contains("mouth=SporeBombExploMouth_0 use=1", faces[4]);
        Assert.Contains("mouth=none use=0", faces[5]);
        // Without "Explo" in its name the mushroom is a gas one, with its own mouth.
        Assert.Contains("mouth=SporeExploMouth_0 use=1 eyes=native,native", faces[6]);
    }

    [Fact]
    public void BlastFaceNeedsAnExplosionRecordedWithinTheLookupWindow()
    {
        // The first mushroom goes off twice but is recorded once; the launch 1.3 s later is too
        // late for the 1.15 s lookup. The second only has its replicated flag set, as on a peer.
        HostSession session = HostSession.Run(
            "scout Scout local\n" + Trigger(Bomb, "0,0.5,3", mushroom: true) + "wait 0.2\n" +
            "call " + Bomb + ":TriggerEvent OnTriggerEnter Scout\nwait 0.2\ncall " + Bomb + ":TriggerEvent OnTriggerEnter Scout\n" +
            "wait 1.1\n" + Launch + "wait 0.1\nface Scout\n" + Land + "wait 1\n" + Trigger(Bomb + "2", "2,0.5,3", mushroom: true) +
            "wait 1.6\nset " + Bomb + "2:TriggerEvent.hasActivated true\nwait 1\n" + Launch + "wait 0.1\nface Scout\nquit\n");

        Assert.Equal(2, session.Lines.Count(line => line.Contains("[SporeBombExpression] Jungle_SporeMushroomExplo activation recorded")));
        List<string> faces = session.Faces("Scout");
        Assert.DoesNotContain("SporeBombExploMouth_1", faces[0]);
        Assert.Contains("eyes=native,native", faces[0]);
        Assert.Contains("mouth=SporeBombExploMouth_1 use=1 eyes=SporeBombExploEyes_0,SporeBombExploEyes_0", faces[1]);
    }

    /// <summary>
    /// A trigger box, as the game's hazards and clouds are; a mushroom that can go off also has
    /// the components the game gives it, which is how the plug-in finds it without a collision.
    /// </summary>
    private static string Trigger(string name, string position, string size = "1,1,1", bool mushroom = false)
    {
        string parts = mushroom ? "add " + name + " EventOnItemCollision\nadd " + name + " TriggerEvent\n" : "";
        return "new " + name + "\n" + parts + "add " + name + " BoxCollider\nset " + name + ":BoxCollider.isTrigger true\n" +
            "set " + name + ":BoxCollider.size " + size + "\nset " + name + ".transform.position " + position + "\n";
    }

    /// <summary>
    /// Every face line up to its eyes; log lines that mention a mouth are left out.
    /// </summary>
    private static IEnumerable<string> Mouths(HostSession session)
    {
        return session.Lines.Where(line => Regex.IsMatch(line, @"^\w+ mouth=")).Select(line => line.Substring(0, line.IndexOf(" sweat=")));
    }
}
