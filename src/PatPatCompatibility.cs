/*
 * Keeps the face renderers duplicated by the PatPat mod in step with the Scout originals they
 * copy. The bootstrap looks for a loaded assembly whose name contains "PatPat" and finds a type
 * named PatPatModelManager in it. It puts a Harmony postfix on that type's model-creation method
 * and also scans for models that already exist; each model's GameObject gets a bridge component
 * that is handed the model. The bridge reads the model's MeshBinds and OriginalToDuplication
 * members by reflection to pair mouth, eye, Accessory Card and sweat overlay renderers with their
 * duplicates, retrying until the set is complete. Once ready, LateUpdate copies enabled state,
 * shared materials and property blocks on throttled timers, re-points the model's head duplicate
 * root and passes the duplicates to the sweat overlay controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Optional PatPat compatibility bridge for the full face duplication set.
///
/// This class consumes the already-created PatPat model and keeps the mouth and eye duplicate
/// renderers in phase with their originals.
///
/// Every PatPat method, field and type is resolved by reflection, so the mod can still run
/// if PatPat is absent or changes its private implementation details.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(10000)]
internal sealed class PatPatCompatibilityBridge : MonoBehaviour
{
    /// <summary>
    /// All three intervals are in unscaled seconds. Materials are compared only on a visual pass
    /// that falls after MaterialSyncInterval, so with 0.05 and 0.2 they are checked about every
    /// fourth pass.
    /// </summary>
    private const float VisualSyncInterval = 0.05f;
    private const float MaterialSyncInterval = 0.2f;
    private const float BuildRetryInterval = 0.25f;

    /// <summary>
    /// Held as object because the model type is reached only through reflection. While it is null,
    /// LateUpdate returns at once.
    /// </summary>
    private object patPatModel;
    private ScoutSweatOverlayController sweatController;
    /// <summary>
    /// Set during a build when a mesh bind's original is named as an Accessory Card. The build
    /// cannot complete while this is null.
    /// </summary>
    private Transform duplicatedAccessoryCard;
    /// <summary>
    /// Cached by BuildFaceRendererPairs. TryRepairHeadVisualGroup reads the root again from the
    /// model whenever this is null.
    /// </summary>
    private Transform patPatVisualRoot;
    /// <summary>
    /// Becomes true only when exactly two eyes, the mouth (if one exists) and the Accessory Card
    /// were all paired in the same build.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Limits the "waiting" warning to one per attach instead of one per retry.
    /// </summary>
    private bool loggedNoFacePairs;
    private bool loggedHeadGroupRepair;
    private float nextVisualSyncTime;
    private float nextMaterialSyncTime;
    private float nextBuildAttemptTime;
    private float nextHeadRepairTime;

    /// <summary>
    /// Rebuilt from scratch on each build attempt, so it holds only the pairs from the latest
    /// mapping.
    /// </summary>
    private readonly List<RendererPair> faceRendererPairs = new List<RendererPair>();
    /// <summary>
    /// One scratch block reused for every property-block copy, so no new block is made on each
    /// pass.
    /// </summary>
    private readonly MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();

    /// <summary>
    /// Shared by every bridge. The resolved flag means the reflective lookup is tried only once per
    /// process, even when it finds nothing.
    /// </summary>
    private static MethodInfo findEyeRenderersMethod;
    private static bool findEyeRenderersMethodResolved;

    /// <summary>
    /// Called by the bootstrap for new and already existing models, and it may be called again on
    /// the same component. Zeroing the timers makes the next LateUpdate run every pass at once.
    /// </summary>
    internal void AttachModel(object model)
    {
        // A null model leaves any earlier attachment and its pairs untouched.
        if (model == null) return;
        patPatModel = model;
        initialized = false;
        loggedNoFacePairs = false;
        nextBuildAttemptTime = 0f;
        nextHeadRepairTime = 0f;
        nextVisualSyncTime = 0f;
        nextMaterialSyncTime = 0f;

        // Tries to pair right away. If the mapping is still incomplete, LateUpdate retries every
        // BuildRetryInterval.
        BuildFaceRendererPairs();
        TryRepairHeadVisualGroup();
    }

    /// <summary>
    /// The execution order of 10000 makes this LateUpdate run after components with lower order.
    /// The duplicates therefore copy the state the originals end the frame with.
    /// </summary>
    private void LateUpdate()
    {
        if (patPatModel == null) return;

        // Unscaled time keeps the throttles advancing when the game's time scale is zero.
        float now = Time.unscaledTime;
        if (!initialized && now >= nextBuildAttemptTime)
        {
            nextBuildAttemptTime = now + BuildRetryInterval;
            BuildFaceRendererPairs();
        }
        // No copying happens until a build has produced the complete face set.
        if (!initialized) return;

        if (now >= nextVisualSyncTime)
        {
            nextVisualSyncTime = now + VisualSyncInterval;
            // Example: a pass at now=1.00 syncs materials and sets the next material time to 1.20.
            // Passes near 1.05, 1.10 and 1.15 skip materials, and the first pass at or after 1.20
            // syncs them again.
            bool syncMaterials = now >= nextMaterialSyncTime;
            if (syncMaterials) nextMaterialSyncTime = now + MaterialSyncInterval;

            foreach (RendererPair pair in faceRendererPairs)
            {
                if (pair.Original == null || pair.Duplicate == null) continue;
                // Material sync runs before the property-block copy because it sets MaterialCount,
                // which decides how many per-material blocks are copied. Before the first material
                // sync, MaterialCount is zero.
                if (syncMaterials) SyncMaterials(pair);

                bool runtimeEnabled = pair.Original.enabled;
                // The duplicate's enabled flag is written only on the first pass and when the
                // original's flag changes. A change made to the duplicate alone is left as is
                // until the original toggles.
                if (!pair.HasLastEnabled || pair.LastEnabled != runtimeEnabled)
                {
                    pair.Duplicate.enabled = runtimeEnabled;
                    pair.LastEnabled = runtimeEnabled;
                    pair.HasLastEnabled = true;
                }

                // Property blocks are copied only while both objects are active in the hierarchy.
                // Enable state and materials are still copied when they are not.
                if (pair.Original.gameObject.activeInHierarchy && pair.Duplicate.gameObject.activeInHierarchy)
                {
                    SyncPropertyBlocks(pair.Original, pair.Duplicate, pair.MaterialCount);
                }
            }
        }

        // The head root is checked every 0.5 seconds, separately from the visual timers.
        if (now >= nextHeadRepairTime)
        {
            nextHeadRepairTime = now + 0.5f;
            TryRepairHeadVisualGroup();
        }

        // Runs every frame once the build is ready, so the sweat controller picks up a sweat
        // overlay controller added later.
        SyncSweatOverlayLink();
    }

    /// <summary>
    /// Pairing happens in three steps: collect original/duplicate pairs from MeshBinds, add eye
    /// pairs from OriginalToDuplication, then keep only the face categories. After that it counts
    /// the results to decide readiness.
    /// </summary>
    private void BuildFaceRendererPairs()
    {
        faceRendererPairs.Clear();
        duplicatedAccessoryCard = null;
        patPatVisualRoot = GetVisualRoot(patPatModel);
        if (patPatVisualRoot == null) return;

        // Each item is expected to expose originalRenderer and duplicationRenderer members. If
        // MeshBinds is missing, the build stops with nothing paired and retries later.
        IEnumerable meshBinds = ReadMember(patPatModel, "MeshBinds") as IEnumerable;
        if (meshBinds == null) return;

        if (sweatController == null) sweatController = GetComponent<ScoutSweatOverlayController>();
        MeshRenderer animatedMouth = FindAnimatedMouthRenderer();
        Character character = GetComponent<Character>();
        // Falls back to children, including inactive ones, when the Character is not on this
        // GameObject.
        if (character == null) character = GetComponentInChildren<Character>(true);
        HashSet<Renderer> eyeRenderers = ResolveEyeRenderers(character);
        HashSet<Renderer> pairedOriginals = new HashSet<Renderer>();
        // Holds every candidate pair before filtering, so the eye lookup below can see which
        // originals MeshBinds already covers.
        List<(Renderer original, Renderer duplicate)> renderMeshBindPairs = new List<(Renderer, Renderer)>();

        foreach (object meshBind in meshBinds)
        {
            if (meshBind == null) continue;
            Renderer original = ReadMember(meshBind, "originalRenderer") as Renderer;
            Renderer duplicate = ReadMember(meshBind, "duplicationRenderer") as Renderer;
            // Pairs with a missing side or a renderer paired with itself are skipped.
            if (original == null || duplicate == null || original == duplicate) continue;
            renderMeshBindPairs.Add((original, duplicate));
            // If several binds match, the last matching duplicate becomes the card.
            if (IsAccessoryCard(original.transform)) duplicatedAccessoryCard = duplicate.transform;
        }

        // Eye renderers missing from MeshBinds are looked up in the original-to-duplicate map.
        IDictionary originalMap = ReadMember(patPatModel, "OriginalToDuplication") as IDictionary;
        // The map's keys and values are Transforms, so a renderer is found on the duplicate
        // Transform rather than read from the map.
        if (originalMap != null)
        {
            foreach (Renderer possibleOriginal in eyeRenderers)
            {
                bool alreadyPaired = false;
                for (int i = 0; i < renderMeshBindPairs.Count; i++)
                {
                    if (renderMeshBindPairs[i].original == possibleOriginal)
                    {
                        alreadyPaired = true;
                        break;
                    }
                }
                if (alreadyPaired || !originalMap.Contains(possibleOriginal.transform)) continue;

                Transform duplicateTransform = originalMap[possibleOriginal.transform] as Transform;
                if (duplicateTransform == null) continue;

                // First asks for a component of the original's exact renderer type, then for any
                // Renderer, so the duplicate matches the original's kind when it can.
                Renderer duplicateRenderer = duplicateTransform.GetComponent(possibleOriginal.GetType()) as Renderer;
                if (duplicateRenderer == null) duplicateRenderer = duplicateTransform.GetComponent<Renderer>();
                if (duplicateRenderer != null && duplicateRenderer != possibleOriginal)
                    renderMeshBindPairs.Add((possibleOriginal, duplicateRenderer));
            }
        }

        // Binds that are not mouth, eye, Accessory Card or sweat overlay are dropped here and are
        // never synced.
        foreach ((Renderer original, Renderer duplicate) in renderMeshBindPairs)
        {
            bool isMouth = animatedMouth != null && original == animatedMouth;
            bool isEye = eyeRenderers.Contains(original);
            bool isAccessoryCard = IsAccessoryCard(original.transform);
            bool isSweatOverlay = sweatController != null && original == sweatController.OverlayRenderer;

            if (isMouth || isEye || isAccessoryCard || isSweatOverlay)
            {
                // A renderer can fit more than one category but is added only once.
                AddPair(original, duplicate, pairedOriginals);
            }
        }

        int pairedEyeCount = 0;
        // Starts true when there is no AnimatedMouth, so a mouthless character is not held back by
        // the mouth check.
        bool mouthPaired = animatedMouth == null;
        foreach (RendererPair pair in faceRendererPairs)
        {
            if (eyeRenderers.Contains(pair.Original)) pairedEyeCount++;
            if (animatedMouth != null && pair.Original == animatedMouth) mouthPaired = true;
        }

        // Wait until both eyes, the mouth and the Accessory Card belong to the same pair set.
        bool eyesReady = eyeRenderers.Count == 2 && pairedEyeCount == 2;
        // Example: eyeRenderers has 2 entries, 2 are paired, no mouth exists and a card was found,
        // so initialized becomes true. If eye discovery returned 3 renderers, eyesReady stays
        // false however many are paired.
        bool accessoryCardReady = duplicatedAccessoryCard != null;
        initialized = eyesReady && mouthPaired && accessoryCardReady;

        // The warning is logged once per waiting period. A successful build clears the flag, so a
        // later incomplete rebuild warns again.
        if (!initialized && !loggedNoFacePairs)
        {
            loggedNoFacePairs = true;
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[PatPat Compatibility] Face bridge is waiting for complete face mapping. " +
                "Eye renderers=" + eyeRenderers.Count +
                ", paired eyes=" + pairedEyeCount +
                ", mouth paired=" + mouthPaired +
                ", Accessory Card=" + accessoryCardReady +
                ". Retrying shortly.");
        }
        else if (initialized)
        {
            loggedNoFacePairs = false;
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[PatPat Compatibility] Face bridge ready. Face renderer pairs=" + faceRendererPairs.Count +
                ", paired eyes=" + pairedEyeCount +
                ", duplicated Accessory Card=" + accessoryCardReady + ".");
        }

        // Runs even while the build is incomplete, so the sweat controller still gets the card
        // duplicate when one was found.
        SyncSweatOverlayLink();
    }

    /// <summary>
    /// Eye renderers come from a static FindEyeRenderers(Character) method found by reflection in
    /// this plugin's own assembly. Any failure returns an empty or partial set.
    /// </summary>
    private static HashSet<Renderer> ResolveEyeRenderers(Character character)
    {
        HashSet<Renderer> result = new HashSet<Renderer>();
        if (character == null) return result;

        if (!findEyeRenderersMethodResolved)
        {
            findEyeRenderersMethodResolved = true;
            Type mouthAnimationDriver = typeof(ScoutMouthAnimationPlugin).Assembly
                .GetType("ScoutMouthAnimationDriver", false);
            findEyeRenderersMethod = mouthAnimationDriver?.GetMethod(
                "FindEyeRenderers",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(Character) },
                null);
        }

        // When the method cannot be found, this warning is logged on every call, meaning once per
        // build attempt.
        if (findEyeRenderersMethod == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[PatPat Compatibility] Could not resolve MouthAnimationManager.FindEyeRenderers. " +
                "Eye renderer pairs cannot be mirrored until the method is available.");
            return result;
        }

        try
        {
            object found = findEyeRenderersMethod.Invoke(null, new object[] { character });
            // A result that is not enumerable is ignored. Items that are not Renderers are
            // skipped.
            if (found is IEnumerable enumerable)
            {
                foreach (object item in enumerable)
                {
                    // The second check relies on Unity's overloaded equality, which also drops
                    // renderers that have been destroyed.
                    if (item is Renderer renderer && renderer != null) result.Add(renderer);
                }
            }
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[PatPat Compatibility] Eye renderer discovery failed: " + ex.GetBaseException().Message);
        }
        return result;
    }

    /// <summary>
    /// Returns null when there is no AnimatedMouth or its mouthRenderer is not a MeshRenderer.
    /// Either case counts as having no mouth to pair.
    /// </summary>
    private MeshRenderer FindAnimatedMouthRenderer()
    {
        AnimatedMouth animatedMouth = GetComponent<AnimatedMouth>();
        if (animatedMouth == null) animatedMouth = GetComponentInChildren<AnimatedMouth>(true);
        return animatedMouth != null ? animatedMouth.mouthRenderer as MeshRenderer : null;
    }

    private void AddPair(Renderer original, Renderer duplicate, HashSet<Renderer> addedOriginals)
    {
        // HashSet.Add returns false for an original that is already present, so the first pair for
        // an original wins.
        if (original == null || duplicate == null || original == duplicate || !addedOriginals.Add(original)) return;

        faceRendererPairs.Add(new RendererPair
        {
            Original = original,
            Duplicate = duplicate,
        });
    }

    /// <summary>
    /// Gives the sweat controller the duplicate overlay and duplicate card renderers. The card is
    /// used as the visual parent only when the overlay itself is not paired.
    /// </summary>
    private void SyncSweatOverlayLink()
    {
        if (sweatController == null) sweatController = GetComponent<ScoutSweatOverlayController>();
        if (sweatController == null) return;

        MeshRenderer originalOverlay = sweatController.OverlayRenderer;
        if (originalOverlay != null)
        {
            // Linear search over the pairs list, which holds at most the filtered face pairs.
            for (int i = 0; i < faceRendererPairs.Count; i++)
            {
                if (faceRendererPairs[i].Original == originalOverlay)
                {
                    sweatController.SetPatPatDuplicateOverlayRenderer(faceRendererPairs[i].Duplicate as MeshRenderer);
                    MeshRenderer duplicateCard = duplicatedAccessoryCard != null
                        ? duplicatedAccessoryCard.GetComponent<MeshRenderer>()
                        : null;
                    sweatController.SetPatPatDuplicateAccessoryCardRenderer(duplicateCard);
                    // Returning here skips SetPatPatVisualParent.
                    return;
                }
            }
        }

        // When the overlay is not paired, the duplicate overlay is cleared and the card renderer,
        // or null, is still passed on.
        sweatController.SetPatPatDuplicateOverlayRenderer(null);
        MeshRenderer duplicateCardFallback = duplicatedAccessoryCard != null
            ? duplicatedAccessoryCard.GetComponent<MeshRenderer>()
            : null;
        sweatController.SetPatPatDuplicateAccessoryCardRenderer(duplicateCardFallback);

        // Adopt PatPat's duplicated Accessory Card only when it is available.
        if (duplicatedAccessoryCard != null) sweatController.SetPatPatVisualParent(duplicatedAccessoryCard);
    }

    /// <summary>
    /// Points PatPat's HeadVisualGroupDuplicationRoot at the duplicated head found through
    /// PatPat's own OriginalToDuplication map, when that duplicate lies under the visual root.
    /// </summary>
    private bool TryRepairHeadVisualGroup()
    {
        // Returns true only when the model's HeadVisualGroupDuplicationRoot already equals, or now
        // holds, the duplicated head.
        if (patPatModel == null) return false;

        // Prefers the root cached by the last build, unless PatPat has destroyed it since.
        Transform visualRoot = patPatVisualRoot != null ? patPatVisualRoot : GetVisualRoot(patPatModel);
        // Every step below returns false quietly, except a failed write, which logs a warning.
        if (visualRoot == null) return false;

        // Read fresh on each call so that entries PatPat adds later are seen.
        IDictionary originalToDuplication = ReadMember(patPatModel, "OriginalToDuplication") as IDictionary;
        if (originalToDuplication == null) return false;

        Transform originalHead = FindOriginalHeadTransform(originalToDuplication);
        if (originalHead == null || !originalToDuplication.Contains(originalHead)) return false;

        Transform duplicatedHead = originalToDuplication[originalHead] as Transform;
        // IsChildOf also accepts the root itself, and it rejects duplicates outside the visual
        // root.
        if (duplicatedHead == null || !duplicatedHead.IsChildOf(visualRoot)) return false;

        Transform current = ReadMember(patPatModel, "HeadVisualGroupDuplicationRoot") as Transform;
        // When the value is already correct nothing is written, so the half-second repeats do
        // nothing.
        if (current == duplicatedHead) return true;

        // Tries a property setter first, then a field of that name or the auto-property's backing
        // field.
        if (!TryWriteMember(patPatModel, "HeadVisualGroupDuplicationRoot", duplicatedHead))
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[PatPat Compatibility] Found the correct duplicated Head transform, but could not update " +
                "PatPat.HeadVisualGroupDuplicationRoot.");
            return false;
        }

        // The successful repair is logged once for the lifetime of this component.
        if (!loggedHeadGroupRepair)
        {
            loggedHeadGroupRepair = true;
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[PatPat Compatibility] Repaired HeadVisualGroupDuplicationRoot using OriginalToDuplication. " +
                "Original='" + originalHead.name + "', duplicate='" + duplicatedHead.name + "'.");
        }
        return true;
    }

    /// <summary>
    /// Returns null when neither the fixed path nor the name-based scan finds a head that is a key
    /// in the map.
    /// </summary>
    private Transform FindOriginalHeadTransform(IDictionary map)
    {
        // Resolve Scout's default head path first so an unrelated bone with the same name
        // cannot become the PatPat head anchor.
        Transform scout = transform.Find("Scout");
        if (scout != null)
        {
            // The path is searched below the "Scout" child, and its end is accepted only if it is
            // a key in the map.
            Transform expected = scout.Find("Armature/Hip/Mid/AimJoint/Torso/Head");
            if (expected != null && map.Contains(expected)) return expected;
        }

        Transform fallback = null;
        // The fallback needs a key named Head whose parent is Torso and whose grandparent is
        // AimJoint, all case-insensitive. Among such keys, the first in the map's enumeration
        // order that lies under Scout is taken. Any key qualifies when there is no Scout child.
        foreach (DictionaryEntry entry in map)
        {
            Transform key = entry.Key as Transform;
            if (key == null || !string.Equals(key.name, "Head", StringComparison.OrdinalIgnoreCase))
                continue;

            Transform torso = key.parent;
            Transform aimJoint = torso != null ? torso.parent : null;
            if (torso == null || aimJoint == null || !string.Equals(torso.name, "Torso", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(aimJoint.name, "AimJoint", StringComparison.OrdinalIgnoreCase))
                continue;

            if (scout == null || key.IsChildOf(scout))
            {
                fallback = key;
                break;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Case-insensitive substring match on either spelling, so names like "accessory card (1)" also
    /// count.
    /// </summary>
    private static bool IsAccessoryCard(Transform candidate)
    {
        if (candidate == null) return false;
        string name = candidate.name;
        return name.IndexOf("Accessory Card", StringComparison.OrdinalIgnoreCase) >= 0 ||
               name.IndexOf("Accesory Card", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Prefers a VisualRoot property or field, then a GetVisualRoot instance method. A missing
    /// getter gives null, and an exception is caught and logged at debug level.
    /// </summary>
    private static Transform GetVisualRoot(object model)
    {
        object raw = ReadMember(model, "VisualRoot");
        if (raw is Transform root) return root;

        MethodInfo getter = model.GetType().GetMethod(
            "GetVisualRoot",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        try
        {
            return getter?.Invoke(model, null) as Transform;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogDebug("[PatPat Compatibility] GetVisualRoot reflection failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The instance must not be null, because GetType is called outside the try. Looks for a
    /// non-indexed property first, then a field, public or not. It returns null when neither exists
    /// or reading throws.
    /// </summary>
    private static object ReadMember(object instance, string name)
    {
        Type type = instance.GetType();
        try
        {
            PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // Indexed properties are skipped because GetValue with no index arguments would fail
            // on them.
            if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(instance, null);

            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null) return field.GetValue(instance);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogDebug("[PatPat Compatibility] Could not read '" + name + "': " + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Returns true only after a value is written. It tries a setter (private ones included), then
    /// a field by name, then a field following the auto-property backing field naming pattern.
    /// </summary>
    private static bool TryWriteMember(object instance, string name, object value)
    {
        Type type = instance.GetType();
        try
        {
            PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            MethodInfo setter = property?.GetSetMethod(true);
            if (setter != null)
            {
                setter.Invoke(instance, new[] { value });
                return true;
            }

            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ??
                              type.GetField("<" + name + ">k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null)
            {
                field.SetValue(instance, value);
                return true;
            }
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogDebug("[PatPat Compatibility] Could not update '" + name + "': " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Compares the original's material slots by reference with the last snapshot and assigns the
    /// duplicate only when something differs. Example: a snapshot of [A, C] against a source of [A,
    /// B] differs at index 1, so the duplicate gets [A, B].
    /// </summary>
    private static void SyncMaterials(RendererPair pair)
    {
        Material[] source = pair.Original.sharedMaterials;
        // Updated on every material pass, even with no change, so the property-block loop matches
        // the original's current slot count.
        pair.MaterialCount = source.Length;
        bool changed = pair.LastMaterials == null || pair.LastMaterials.Length != source.Length;
        if (!changed)
        {
            for (int i = 0; i < source.Length; i++)
            {
                if (pair.LastMaterials[i] != source[i])
                {
                    changed = true;
                    break;
                }
            }
        }

        if (changed)
        {
            pair.Duplicate.sharedMaterials = source;
            // A separate copy of the array is stored so the next comparison uses the state that
            // was last applied.
            pair.LastMaterials = (Material[])source.Clone();
        }
    }

    /// <summary>
    /// Copies the renderer-wide block first, then each slot's block, so both kinds of override
    /// reach the duplicate.
    /// </summary>
    private void SyncPropertyBlocks(Renderer original, Renderer duplicate, int materialCount)
    {
        propertyBlock.Clear();
        original.GetPropertyBlock(propertyBlock);
        duplicate.SetPropertyBlock(propertyBlock);

        for (int materialIndex = 0; materialIndex < materialCount; materialIndex++)
        {
            // The shared block is cleared before each read so a slot does not carry values from
            // the block read before it.
            propertyBlock.Clear();
            original.GetPropertyBlock(propertyBlock, materialIndex);
            duplicate.SetPropertyBlock(propertyBlock, materialIndex);
        }
    }

    /// <summary>
    /// A class, so changes to its fields inside LateUpdate's foreach are stored in the list entry.
    /// </summary>
    private sealed class RendererPair
    {
        internal Renderer Original;
        internal Renderer Duplicate;
        /// <summary>
        /// Snapshot used by SyncMaterials. A null value forces the first material sync to assign.
        /// </summary>
        internal Material[] LastMaterials;
        internal int MaterialCount;
        internal bool LastEnabled;
        /// <summary>
        /// Stays false until the first pass, so the first pass always writes the enabled flag.
        /// </summary>
        internal bool HasLastEnabled;
    }
}

/// <summary>
/// Discovers PatPat's compiled assembly without a hard build dependency and hooks the creation
/// of its nested PatPatModel so a face bridge is attached to each model.
/// </summary>
internal static class PatPatCompatibilityBootstrap
{
    /// <summary>
    /// The Harmony instance passed to Initialize. While it is null, no patch is installed.
    /// </summary>
    private static Harmony harmony;
    private static bool patched;
    /// <summary>
    /// Ensures the AssemblyLoad handler is subscribed only once, even when Initialize is called
    /// again.
    /// </summary>
    private static bool listening;

    /// <summary>
    /// Listens for assemblies loaded later and also scans those already loaded, so PatPat is found
    /// whichever loads first.
    /// </summary>
    internal static void Initialize(Harmony ownerHarmony)
    {
        // A null Harmony leaves every earlier setting as it was.
        if (ownerHarmony == null) return;
        harmony = ownerHarmony;

        if (!listening)
        {
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            listening = true;
        }

        TryInstallPatchInLoadedAssemblies();
    }

    /// <summary>
    /// Clearing patched and harmony lets a later Initialize install the hook again.
    /// </summary>
    internal static void Shutdown()
    {
        if (listening)
        {
            AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
            listening = false;
        }
        harmony = null;
        patched = false;
    }

    private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
    {
        Assembly assembly = args.LoadedAssembly;
        if (assembly == null) return;
        string name = assembly.GetName().Name;
        // Only assemblies whose name contains "PatPat", in any case, are inspected.
        if (name == null || name.IndexOf("PatPat", StringComparison.OrdinalIgnoreCase) < 0) return;
        TryInstallPatch(assembly);
    }

    private static void TryInstallPatchInLoadedAssemblies()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            string name = assembly.GetName().Name;
            if (name == null || name.IndexOf("PatPat", StringComparison.OrdinalIgnoreCase) < 0) continue;
            TryInstallPatch(assembly);
            // Scanning stops after the first assembly that gets patched.
            if (patched) return;
        }
    }

    /// <summary>
    /// Looks for a static CreatePattableModelIfDoesntExists(GameObject) on the manager type, adds
    /// ModelCreatedPostfix to it, then attaches to models that already exist.
    /// </summary>
    private static void TryInstallPatch(Assembly assembly)
    {
        if (patched || harmony == null) return;

        Type managerType = FindPatPatModelManagerType(assembly);
        if (managerType == null) return;

        try
        {
            MethodInfo creator = managerType.GetMethod(
                "CreatePattableModelIfDoesntExists",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(GameObject) },
                null);

            if (creator == null)
            {
                ScoutMouthAnimationPlugin.Log?.LogWarning(
                    "[PatPat Compatibility] Nested PatPatModelManager was found, but " +
                    "CreatePattableModelIfDoesntExists(GameObject) was not found. No PatPat hook was installed.");
                return;
            }

            MethodInfo postfix = typeof(PatPatCompatibilityBootstrap).GetMethod(
                "ModelCreatedPostfix",
                BindingFlags.NonPublic | BindingFlags.Static);
            if (postfix == null) return;

            // The flag is set only after Patch returns. If it throws, the error is logged and a
            // later matching assembly load can try again.
            harmony.Patch(creator, postfix: new HarmonyMethod(postfix));
            patched = true;
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[PatPat Compatibility] Hook installed on " + managerType.FullName +
                ".CreatePattableModelIfDoesntExists(GameObject).");

            // Models created before the hook would never reach the postfix, so they are found and
            // attached here.
            AttachExistingPatPatModels(managerType);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[PatPat Compatibility] Failed to install PatPat model hook: " + ex);
        }
    }

    private static void AttachExistingPatPatModels(Type managerType)
    {
        try
        {
            // The model type is looked up as a type nested in the manager, public or not.
            Type modelType = managerType.GetNestedType("PatPatModel", BindingFlags.NonPublic | BindingFlags.Public);
            if (modelType == null) return;

            MonoBehaviour[] behaviours = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            int attached = 0;
            foreach (MonoBehaviour behaviour in behaviours)
            {
                // IsInstanceOfType also matches subclasses of the model type.
                if (behaviour == null || !modelType.IsInstanceOfType(behaviour)) continue;
                PatPatCompatibilityBridge bridge = behaviour.gameObject.GetComponent<PatPatCompatibilityBridge>();
                // An existing bridge is reused, and AttachModel resets its state for the model.
                if (bridge == null) bridge = behaviour.gameObject.AddComponent<PatPatCompatibilityBridge>();
                bridge.AttachModel(behaviour);
                attached++;
            }

            if (attached > 0)
            {
                ScoutMouthAnimationPlugin.Log?.LogInfo(
                    "[PatPat Compatibility] Attached to " + attached + " PatPat model instance(s) that already existed when the hook was installed.");
            }
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[PatPat Compatibility] Existing PatPat model scan failed safely: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first type whose simple name is exactly "PatPatModelManager" (case-sensitive),
    /// or null.
    /// </summary>
    private static Type FindPatPatModelManagerType(Assembly assembly)
    {
        try
        {
            Type[] types = assembly.GetTypes();
            foreach (Type type in types)
            {
                if (string.Equals(type.Name, "PatPatModelManager", StringComparison.Ordinal)) return type;
            }
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types fail to load, the exception still lists the types that did load,
            // with nulls for the failures, so those are searched.
            foreach (Type type in ex.Types)
            {
                if (type != null && string.Equals(type.Name, "PatPatModelManager", StringComparison.Ordinal)) return type;
            }
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogDebug("[PatPat Compatibility] Could not scan PatPat assembly types: " + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Harmony fills __0 with the patched method's first argument (the GameObject) and __result
    /// with its return value, the model. A null for either means there is nothing to attach.
    /// </summary>
    private static void ModelCreatedPostfix(GameObject __0, object __result)
    {
        if (__0 == null || __result == null) return;
        try
        {
            PatPatCompatibilityBridge bridge = __0.GetComponent<PatPatCompatibilityBridge>();
            // The bridge goes on the GameObject passed to the creation method, and an existing
            // bridge is reused.
            if (bridge == null) bridge = __0.AddComponent<PatPatCompatibilityBridge>();
            bridge.AttachModel(__result);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[PatPat Compatibility] Could not attach face bridge: " + ex);
        }
    }
}
