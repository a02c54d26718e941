// Stand-in for the PatPat mod, written for this project from what the plug-in's bridge reads by
// reflection; it is not the mod's code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// PatPat makes a scout pattable by giving it a model: a duplicate of the scout's head with its
/// face renderers, which PatPat animates in place of the original.
/// </summary>
public static class PatPatModelManager
{
    /// <summary>
    /// The duplicate visual, the renderer pairs and the map from each original transform to its
    /// copy. HeadVisualGroupDuplicationRoot is left for others to point at the duplicated head.
    /// </summary>
    public class PatPatModel : MonoBehaviour
    {
        public Transform VisualRoot;
        public List<MeshBind> MeshBinds = new List<MeshBind>();
        public Dictionary<Transform, Transform> OriginalToDuplication = new Dictionary<Transform, Transform>();

        public Transform HeadVisualGroupDuplicationRoot { get; set; }
    }

    public class MeshBind
    {
        public Renderer originalRenderer;
        public Renderer duplicationRenderer;
    }

    public static PatPatModel CreatePattableModelIfDoesntExists(GameObject character)
    {
        PatPatModel model = character.GetComponent<PatPatModel>();
        if (model != null)
            return model;

        Transform head = character.transform.Find("Scout/Armature/Hip/Mid/AimJoint/Torso/Head");
        model = character.AddComponent<PatPatModel>();
        model.VisualRoot = new GameObject("PatPatVisual").transform;
        model.VisualRoot.SetParent(character.transform, false);
        if (head != null)
        {
            GameObject copy = Object.Instantiate(head.gameObject, model.VisualRoot, false);
            Pair(head, copy.transform, model);
        }
        return model;
    }

    private static void Pair(Transform original, Transform duplicate, PatPatModel model)
    {
        model.OriginalToDuplication[original] = duplicate;
        Renderer originalRenderer = original.GetComponent<Renderer>();
        if (originalRenderer != null)
            model.MeshBinds.Add(new MeshBind { originalRenderer = originalRenderer, duplicationRenderer = duplicate.GetComponent<Renderer>() });
        for (int i = 0; i < original.childCount; i++)
            Pair(original.GetChild(i), duplicate.GetChild(i), model);
    }
}
