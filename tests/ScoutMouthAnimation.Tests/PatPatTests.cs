using System.Linq;
using Xunit;

/// <summary>
/// PatPat draws a duplicate of the scout's head in place of the original, so the face bridge must
/// carry every expression and the sweat onto that duplicate, whether PatPat loads before or after
/// the plug-in starts.
/// </summary>
public class PatPatTests
{
    private const string Duplicate = "PatPatVisual/Head(Clone)/Face/";

    private const string DuplicateOverlay = Duplicate + "Accessory Card/ExpressiveScouts_SweatOverlay:MeshRenderer";

    private const string ReadDuplicateFace =
        "get \"" + Duplicate + "Eye_L:MeshRenderer._MainTex\"\n" +
        "get \"" + Duplicate + "Eye_R:MeshRenderer._MainTex\"\n" +
        "get \"" + Duplicate + "Mouth:MeshRenderer._TalkSprite\"\n";

    [Fact]
    public void FaceAndSweatShowOnTheModelOfPatPatLoadedAfterStart()
    {
        // The overlay exists before the model is made, so PatPat copies it and the bridge mirrors it.
        HostSession session = HostSession.Run(
            "scout Scout local\nwait 0.1\nload PatPat\ncall PatPatModelManager CreatePattableModelIfDoesntExists Scout\nwait 0.3\n" +
            "get Scout:PatPatModel.HeadVisualGroupDuplicationRoot\nget \"" + DuplicateOverlay + ".enabled\"\n" +
            "call Scout:CharacterGrabbing KickCast\nwait 0.3\n" + ReadDuplicateFace +
            "set Scout:Character.data.currentStamina 0.3\nwait 1.2\n" +
            "get \"" + DuplicateOverlay + "._Opacity\"\nget \"" + DuplicateOverlay + ".enabled\"\n" +
            "get \"Scout/Armature/Hip/Mid/AimJoint/Torso/Head/Face/Accessory Card/ExpressiveScouts_SweatOverlay:MeshRenderer.enabled\"\n");

        Assert.Equal(
            new[] { "Head(Clone)", "false", "KickEyes_0", "KickEyes_0", "KickMouth_0", "1", "true", "true" },
            Values(session));
    }

    [Fact]
    public void PatPatLoadedBeforeStartGetsTheFaceAndTheOverlayMovedToItsCard()
    {
        // The model is made before the first frame: the mouth's own material and the overlay do
        // not exist yet, so only the bridge can share the one and place the other.
        HostSession session = HostSession.Run(
            "load PatPat\nscout Scout local\ncall PatPatModelManager CreatePattableModelIfDoesntExists Scout\nwait 0.1\n" +
            "get Scout:PatPatModel.HeadVisualGroupDuplicationRoot\n" +
            "call Scout:CharacterAfflictions AddStatus Injury 0.8\nwait 0.1\n" + ReadDuplicateFace +
            "set Scout:Character.data.currentStamina 0.3\nwait 1.2\n" +
            "get \"Scout/Armature/Hip/Mid/AimJoint/Torso/Head/Face/Accessory Card.transform.childCount\"\n" +
            "get \"" + DuplicateOverlay + "._Opacity\"\nget \"" + DuplicateOverlay + ".enabled\"\n" +
            "set \"" + Duplicate + "Accessory Card:MeshRenderer.enabled\" false\nwait 0.05\n" +
            "get \"" + DuplicateOverlay + ".enabled\"\n");

        // Hiding PatPat's card hides the overlay, though the scout's own card is still shown.
        Assert.Equal(
            new[] { "Head(Clone)", "InjuriEyes_1", "InjuriEyes_1", "InjuriMouth_2", "0", "1", "true", "false" },
            Values(session));
    }

    /// <summary>
    /// The values the host printed for the script's `get` lines, in order; a failed `get` prints
    /// an error instead, which leaves the list short.
    /// </summary>
    private static string[] Values(HostSession session)
    {
        return session.Lines
            .Where(line => !line.StartsWith("[") && line.Contains(" = "))
            .Select(line => line.Substring(line.IndexOf(" = ") + 3))
            .ToArray();
    }
}
