// Stand-in for the game's scene and scout prefab, written for this project; it is not the game's
// code or assets. It builds what the plug-in looks for: the main camera, the HUD's fog banner and
// the scout's bones, face renderers and components.
using Photon.Pun;
using TMPro;
using UnityEngine;

/// <summary>
/// The level's fixed objects: the main camera and the HUD with its "the fog rises" banner.
/// </summary>
public static class GameScene
{
    public static void Load()
    {
        GameObject camera = new GameObject("Main Camera", typeof(Camera));
        camera.tag = "MainCamera";
        camera.transform.position = new Vector3(0f, 1.6f, 0f);

        GameObject manager = new GameObject("GUIManager");
        GameObject canvas = new GameObject("Canvas_HUD", typeof(RectTransform));
        canvas.transform.SetParent(manager.transform, false);
        GameObject banner = new GameObject("TheFogRises", typeof(RectTransform), typeof(CanvasGroup), typeof(Animator));
        banner.transform.SetParent(canvas.transform, false);
        banner.GetComponent<CanvasGroup>().alpha = 0f;
        GameObject fog = new GameObject("Fog", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LocalizedText));
        fog.transform.SetParent(banner.transform, false);
        fog.GetComponent<TextMeshProUGUI>().text = "THE FOG RISES";
    }
}

/// <summary>
/// Builds a scout the way the game's prefab is laid out, then activates it, so its components wake
/// with every reference in place.
/// </summary>
public static class ScoutPrefab
{
    private static readonly Shader EyeShader = new Shader("Scout/Eye", "_MainTex", "_EyePosition");
    private static readonly Shader MouthShader = new Shader("Scout/Mouth", "_UseTalkSprites", "_TalkSprite");
    private static readonly Shader CardShader = new Shader("Scout/Card", "_MainTex");
    private static readonly Mesh CardMesh = new Mesh { name = "AccessoryCard" };

    public static Character Spawn(string name, bool local, int viewId)
    {
        GameObject root = new GameObject(name);
        root.SetActive(false);

        Transform face = Chain(root.transform, "Scout", "Armature", "Hip", "Mid", "AimJoint", "Torso", "Head", "Face");
        // The hip stands 1 m up and the head 0.5 m above it, with the face just in front.
        root.transform.Find("Scout/Armature/Hip").localPosition = new Vector3(0f, 1f, 0f);
        face.parent.localPosition = new Vector3(0f, 0.5f, 0f);
        face.localPosition = new Vector3(0f, 0.1f, 0.1f);
        Material eyes = new Material(EyeShader);
        Renderer leftEye = Part(face, "Eye_L", eyes);
        Renderer rightEye = Part(face, "Eye_R", eyes);
        Renderer mouth = Part(face, "Mouth", new Material(MouthShader));
        Renderer card = Part(face, "Accessory Card", new Material(CardShader));
        card.gameObject.AddComponent<MeshFilter>().sharedMesh = CardMesh;

        PhotonView view = root.AddComponent<PhotonView>();
        view.ViewID = viewId;
        view.IsMine = local;
        root.AddComponent<CharacterAfflictions>();
        root.AddComponent<CharacterCustomization>().refs.EyeRenderers = new[] { leftEye, rightEye };
        root.AddComponent<AnimatedMouth>().mouthRenderer = mouth;
        Character character = root.AddComponent<Character>();
        root.AddComponent<CharacterClimbing>();
        root.AddComponent<CharacterMovement>();
        root.AddComponent<CharacterGrabbing>();
        BoxCollider body = root.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(0.6f, 1.8f, 0.6f);

        if (local)
            Character.localCharacter = character;
        root.SetActive(true);
        return character;
    }

    private static Transform Chain(Transform parent, params string[] names)
    {
        Transform current = parent;
        foreach (string boneName in names)
        {
            Transform bone = new GameObject(boneName).transform;
            bone.SetParent(current, false);
            current = bone;
        }
        return current;
    }

    private static Renderer Part(Transform parent, string partName, Material material)
    {
        GameObject part = new GameObject(partName);
        part.transform.SetParent(parent, false);
        MeshRenderer renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }
}
