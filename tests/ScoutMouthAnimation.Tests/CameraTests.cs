/*
 * Runs short host scripts in which a local scout sweats, then reads the seen-by list at the end of
 * each recorded face line to learn which cameras drew its sweat overlay. Each test builds a
 * session with HostSession.Run, sometimes passing an ini-style settings text as the second
 * argument. Faces are read per scout, in the order the face commands ran. Across the tests, the
 * overlay is hidden from the main camera, from cameras close to the head, and from whatever camera
 * the SnorriCamController reports, while a remote scout's sweat is never filtered.
 */
using Xunit;

/// <summary>
/// Which cameras draw a sweating scout's overlay: the local scout's own first-person views hide
/// it, every other view shows it.
/// </summary>
public class CameraTests
{
    // The local scout sweats at full opacity, seen from a far camera and one just in front of its
    // head (1.5 m up at the origin).
    private const string Sweating = """
        scout Scout local
        new Far
        add Far Camera
        set Far.transform.position 0,2,-5
        new Near
        add Near Camera
        set Near.transform.position 0,1.6,0.5
        wait 0.1
        set Scout:Character.data.currentStamina 0.3
        wait 1.2

        """;

    [Fact]
    public void OwnSweatIsHiddenFromFirstPersonCamerasOnly()
    {
        // Friend's sweat arrives as a relayed RPC, so its overlay is expected on every camera;
        // only the local scout's own overlay is filtered.
        HostSession session = HostSession.Run(Sweating + """
            scout Friend remote 2002
            wait 0.1
            call Friend:ScoutPhotonRelay ES_RPC_ApplySweatState true
            wait 1.2
            face Scout
            face Friend
            quit
            """);

        Assert.DoesNotContain(session.Lines, line => line.StartsWith("[Host] error"));
        // Near sits about 0.51 m from the head (0.1 m up and 0.5 m ahead), while Far is about 5.02
        // m away, so only Near falls inside the first-person distance.
        Assert.Equal("Far", SeenBy(session.Faces("Scout")[0]));
        Assert.Equal("Main Camera,Far,Near", SeenBy(session.Faces("Friend")[0]));
    }

    [Fact]
    public void SettingsChooseWhichCamerasHideOwnSweat()
    {
        // Turning the hide option off shows the overlay everywhere. Turning compatibility off
        // keeps only the main-camera rule, so Near is no longer hidden for being close.
        HostSession shown = HostSession.Run(Sweating + "face Scout\nquit\n", "[Sweat]\nHideOwnSweatInFirstPerson = false\n");
        HostSession mainOnly = HostSession.Run(Sweating + "face Scout\nquit\n", "[Sweat]\nCameraModCompatibility = false\n");

        Assert.Equal("Main Camera,Far,Near", SeenBy(shown.Faces("Scout")[0]));
        Assert.Equal("Far,Near", SeenBy(mainOnly.Faces("Scout")[0]));
    }

    [Fact]
    public void FirstPersonDistanceIsClampedToAQuarterToThreeMetres()
    {
        // Cameras just inside and outside each end of the allowed range.
        const string Script = """
            scout Scout local
            new Within3
            add Within3 Camera
            set Within3.transform.position 0,1.5,-2.9
            new Beyond3
            add Beyond3 Camera
            set Beyond3.transform.position 0,1.5,-3.2
            new Within025
            add Within025 Camera
            set Within025.transform.position 0,1.5,0.2
            new Beyond025
            add Beyond025 Camera
            set Beyond025.transform.position 0,1.5,0.3
            wait 0.1
            set Scout:Character.data.currentStamina 0.3
            wait 1.2
            face Scout
            quit
            """;
        // Both settings lie outside the allowed range and are clamped. 5 becomes 3, hiding every
        // camera except Beyond3, which is 3.2 m from the head. 0.1 becomes 0.25, hiding only
        // Within025, which is 0.2 m away. The main camera is hidden in both runs.
        HostSession far = HostSession.Run(Script, "[Sweat]\nFirstPersonCameraDistance = 5\n");
        HostSession near = HostSession.Run(Script, "[Sweat]\nFirstPersonCameraDistance = 0.1\n");

        Assert.Equal("Beyond3", SeenBy(far.Faces("Scout")[0]));
        Assert.Equal("Within3,Beyond3,Beyond025", SeenBy(near.Faces("Scout")[0]));
    }

    [Fact]
    public void SnorriCamDecidesForItsCameraAndEndsTheDistanceFallback()
    {
        // Faces are sampled in this order: before the controller is loaded, after it loads while
        // inactive, active at swingT 0.5, at 0.49, and with its camera reference cleared. Loading
        // it ends the distance rule, so Near is seen from the second face on. swingT 0.5 counts as
        // first person and 0.49 does not.
        HostSession session = HostSession.Run(Sweating + """
            face Scout
            load PeakSnorriCam
            wait 1.2
            face Scout
            set SnorriCam:SnorriCamController.isActive true
            set SnorriCam:SnorriCamController.swingT 0.5
            wait 0.1
            face Scout
            set SnorriCam:SnorriCamController.swingT 0.49
            wait 0.1
            face Scout
            set SnorriCam:SnorriCamController.cam null
            wait 0.1
            face Scout
            quit
            """);

        // Without its own camera reference, the controller's answer is taken for the main camera,
        // ahead of the main-camera rule.
        Assert.Equal(new[] { "Far", "Far,Near,SnorriCam", "Far,Near", "Far,Near,SnorriCam", "Main Camera,Far,Near,SnorriCam" },
            session.Faces("Scout").ConvertAll(SeenBy));
    }

    [Fact]
    public void PeakCinemaCameraAlwaysShowsSweatEvenWhenSnorriCamClaimsIt()
    {
        // With the cinema module loaded, CinemaCam and Near both see the overlay. Pointing the
        // active, fully swung SnorriCam controller at CinemaCam does not hide the overlay there.
        HostSession session = HostSession.Run(Sweating + """
            load PeakCinema
            wait 1.2
            face Scout
            load PeakSnorriCam
            wait 1.2
            set SnorriCam:SnorriCamController.isActive true
            set SnorriCam:SnorriCamController.swingT 1
            set SnorriCam:SnorriCamController.cam CinemaCam
            wait 0.1
            face Scout
            quit
            """);

        Assert.Equal(new[] { "Far,Near,CinemaCam", "Far,Near,CinemaCam,SnorriCam" }, session.Faces("Scout").ConvertAll(SeenBy));
    }

    private static string SeenBy(string face)
    {
        // Returns everything after the seen-by key: a comma-separated camera list in the host's
        // order, or none, as on a face with no overlay showing.
        return face.Substring(face.IndexOf(" seen-by=") + " seen-by=".Length);
    }
}
