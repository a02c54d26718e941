using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// Guards the Scoutmaster's faces, its target warning on the HUD and the reveal and language
/// rules, through the host with a Scoutmaster placed as the game does.
/// </summary>
public class ScoutmasterTests
{
    private const string PlaceBoss =
        "new Boss\nadd Boss PhotonView\nset Boss:PhotonView.ViewID 3001\nadd Boss Character\nadd Boss Scoutmaster\n";

    private const string Warning = "ScoutmasterTargetWarning_Custom";

    [Fact]
    public void TargetFaceRevealsLoopsAndBurstsWhileChased()
    {
        // 30 m ahead is in view but beyond the reveal distance, so only the selected face shows.
        HostSession session = HostSession.Run(
            "scout Scout local\n" + PlaceBoss + "set Boss.transform.position 0,0,30\nwait 0.1\n" +
            "set Boss:Scoutmaster.currentTarget Scout\nwait 0.05\nface Scout\n" +
            "set Boss.transform.position 0,0,8\n" + Samples(40) +
            "set Boss:Character.input.sprintIsPressed true\n" + Samples(50) +
            "set Boss:Scoutmaster.currentTarget null\nwait 0.1\nface Scout\nquit\n");

        List<string> faces = session.Faces("Scout");
        Assert.Equal(92, faces.Count);
        Assert.Contains("mouth=ScoutmasterMouth_0 use=1 eyes=ScoutmasterEyes_0,ScoutmasterEyes_0", faces[0]);
        List<string> reveal = Mouths(faces.Skip(1).Take(40));
        Assert.Equal(new[] { "ScoutmasterMouth_3", "ScoutmasterMouth_4", "ScoutmasterMouth_1", "ScoutmasterMouth_1.1", "ScoutmasterMouth_1.2" }, reveal.Take(5));
        Assert.DoesNotContain("ScoutmasterMouth_2", reveal);
        Assert.All(faces.Skip(1).Take(90), face => Assert.Contains("eyes=ScoutmasterEyes_1,ScoutmasterEyes_1", face));
        // At 8 m the chase bursts come about every 2.1 s; only the sprint relay can start them.
        List<string> chase = Mouths(faces.Skip(41).Take(50));
        Assert.Contains("ScoutmasterMouth_2", chase);
        Assert.Contains("ScoutmasterMouth_1.1", chase);
        Assert.Contains("Scout mouth=none use=0 eyes=native,native", faces[91]);
    }

    [Fact]
    public void BystanderReactsOnceWhenItComesToSeeTheScoutmaster()
    {
        // The Scoutmaster stands behind the scout and hunts someone else.
        HostSession session = HostSession.Run(
            "scout Scout local\nscout Friend remote 2002\nset Friend.transform.position 5,0,0\n" + PlaceBoss +
            "set Boss.transform.position 0,0,-8\nwait 0.1\nset Boss:Scoutmaster.currentTarget Friend\nwait 0.1\nface Scout\n" +
            "set Scout:Character.data.lookDirection 0,0,-1\nwait 0.1\nface Scout\nwait 3.5\nface Scout\n" +
            "wait 3.6\nface Scout\nwait 1\nface Scout\nquit\n");

        List<string> faces = session.Faces("Scout");
        Assert.Contains("mouth=none use=0 eyes=native,native", faces[0]);
        Assert.Matches("mouth=ScoutmasterMouth_[23] use=1 eyes=ScoutmasterEyes_1,ScoutmasterEyes_1", faces[1]);
        Assert.Contains("mouth=FineScoutmasterMouth_0 use=1 eyes=ScoutmasterEyes_1,ScoutmasterEyes_1", faces[2]);
        // Still looking at it: the reaction is latched to this sightline and does not start again.
        Assert.Contains("mouth=none use=0 eyes=native,native", faces[3]);
        Assert.Contains("mouth=none use=0 eyes=native,native", faces[4]);
    }

    [Fact]
    public void TargetWarningFadesInHoldsAndFadesOutInYellow()
    {
        HostSession session = HostSession.Run(
            "scout Scout local\n" + PlaceBoss + "set Boss.transform.position 0,0,30\nwait 0.1\n" +
            "get TheFogRises/Fog:TextMeshProUGUI.text\nget TheFogRises/Fog:TextMeshProUGUI.color\n" +
            "set Boss:Scoutmaster.currentTarget Scout\nwait 0.1\n" +
            "get " + Warning + ".activeSelf\nget " + Warning + ":CanvasGroup.alpha\n" +
            "get " + Warning + "/Fog:TextMeshProUGUI.text\nget " + Warning + "/Fog:TextMeshProUGUI.color\n" +
            "wait 1\nget " + Warning + ":CanvasGroup.alpha\nwait 2\nget " + Warning + ":CanvasGroup.alpha\n" +
            "wait 0.5\nget " + Warning + ".activeSelf\nget " + Warning + ":CanvasGroup.alpha\n" +
            "wait 2\nget " + Warning + ".activeSelf\n" +
            "get TheFogRises/Fog:TextMeshProUGUI.text\nget TheFogRises/Fog:TextMeshProUGUI.color\nquit\n");

        List<float> alpha = Values(session, Warning + ":CanvasGroup.alpha").Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToList();
        Assert.InRange(alpha[0], 0.05f, 0.95f);
        Assert.Equal(1f, alpha[1]);
        Assert.InRange(alpha[2], 0.05f, 0.95f);
        Assert.Equal(0f, alpha[3]);
        // Still the target after it faded: shown once per targeting, not again.
        Assert.Equal(new[] { "true", "false", "false" }, Values(session, Warning + ".activeSelf"));
        Assert.Equal(new[] { "YOU HAVE A BAD FEELING..." }, Values(session, Warning + "/Fog:TextMeshProUGUI.text"));
        Assert.Equal(new[] { "RGBA(1.000, 0.839, 0.200, 1.000)" }, Values(session, Warning + "/Fog:TextMeshProUGUI.color"));
        Assert.Equal(new[] { "THE FOG RISES", "THE FOG RISES" }, Values(session, "TheFogRises/Fog:TextMeshProUGUI.text"));
        List<string> fogColor = Values(session, "TheFogRises/Fog:TextMeshProUGUI.color");
        Assert.Equal(fogColor[0], fogColor[1]);
    }

    [Fact]
    public void TargetRevealNeedsTenMetresSeventyDegreesAndNoTerrain()
    {
        // Yaws of 76° and 64° put the Scoutmaster just outside and inside the target's 70° cone;
        // 76° is still inside a bystander's 80° cone.
        HostSession session = HostSession.Run(
            "scout Scout local\nscout Friend remote 2002\nset Friend.transform.position 5,0,0\n" + PlaceBoss +
            "set Boss.transform.position 0,0,10.5\nset Boss:Scoutmaster.currentTarget Scout\nwait 0.2\nface Scout\n" +
            "set Boss.transform.position 0,0,9.5\nset Scout:Character.data.lookDirection 0.970,0,0.242\nwait 0.2\nface Scout\n" +
            "new Wall\nadd Wall BoxCollider\nset Wall.layer 6\nset Wall:BoxCollider.size 4,4,0.5\nset Wall.transform.position 0,1,3\n" +
            "set Scout:Character.data.lookDirection 0.899,0,0.438\nwait 0.2\nface Scout\n" +
            "set Wall.layer 0\nwait 0.1\nface Scout\n" +
            "set Scout:Character.data.lookDirection 0,0,-1\nset Boss:Scoutmaster.currentTarget Friend\nwait 0.2\nface Scout\n" +
            "set Scout:Character.data.lookDirection 0.970,0,0.242\nwait 0.1\nface Scout\nquit\n");

        List<string> faces = session.Faces("Scout");
        Assert.All(faces.Take(3), face => Assert.Contains("mouth=ScoutmasterMouth_0 use=1 eyes=ScoutmasterEyes_0,ScoutmasterEyes_0", face));
        // A wall off the terrain layers does not hide it.
        Assert.Contains("mouth=ScoutmasterMouth_3 use=1 eyes=ScoutmasterEyes_1,ScoutmasterEyes_1", faces[3]);
        Assert.Contains("mouth=none use=0 eyes=native,native", faces[4]);
        Assert.Matches("mouth=ScoutmasterMouth_[23] use=1 eyes=ScoutmasterEyes_1,ScoutmasterEyes_1", faces[5]);
    }

    [Fact]
    public void WarningTextFollowsTheGameLanguage()
    {
        StringBuilder script = new StringBuilder("scout Scout local\n" + PlaceBoss + "set Boss.transform.position 0,0,30\nwait 0.1\n");
        // Each new targeting shows the warning again and reads the language anew.
        foreach (int language in new[] { 3, 5, 15 })
        {
            script.Append("set LocalizedText.CURRENT_LANGUAGE " + language + "\nset Boss:Scoutmaster.currentTarget Scout\nwait 0.1\n");
            script.Append("get " + Warning + "/Fog:TextMeshProUGUI.text\nset Boss:Scoutmaster.currentTarget null\nwait 0.1\n");
        }
        HostSession session = HostSession.Run(script + "quit\n");

        // 5 shares the Spanish text with 4; an index past the last language falls back to English.
        Assert.Equal(
            new[] { "DU HAST EIN SCHLECHTES GEFÜHL...", "TIENES UN MAL PRESENTIMIENTO...", "YOU HAVE A BAD FEELING..." },
            Values(session, Warning + "/Fog:TextMeshProUGUI.text"));
    }

    private static string Samples(int count)
    {
        return string.Concat(Enumerable.Repeat("wait 0.05\nface Scout\n", count));
    }

    /// <summary>
    /// The mouths of the face lines with repeats of the same mouth collapsed, so the order of the
    /// frames can be compared without depending on how many samples each one lasted.
    /// </summary>
    private static List<string> Mouths(IEnumerable<string> faces)
    {
        List<string> mouths = new List<string>();
        foreach (string face in faces)
        {
            string mouth = face.Split(' ')[1].Substring("mouth=".Length);
            if (mouths.Count == 0 || mouths[mouths.Count - 1] != mouth)
                mouths.Add(mouth);
        }
        return mouths;
    }

    private static List<string> Values(HostSession session, string target)
    {
        string prefix = target + " = ";
        return session.Lines.Where(line => line.StartsWith(prefix)).Select(line => line.Substring(prefix.Length)).ToList();
    }
}
