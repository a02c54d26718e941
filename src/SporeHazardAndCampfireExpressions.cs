/*
 * Detects spore and mushroom hazards around a character and drives the facial expressions for
 * lighting a campfire. SporeHazardScanner.Scan classifies every collider in a sphere around the
 * character by a signature string built from names and component type names up the parent chain.
 * It then checks a resident set of mushroom roots, refreshed at most every 1.5 seconds, and
 * reports four flags through out parameters. CampfireExpressionTracker keeps at most one pending
 * ignition per campfire instance ID: Harmony patches call StartHold when an interaction starts,
 * CancelHold when a cast is cancelled, and OnLightRpc around Light_Rpc. Tick expires stale holds.
 * Each face change is applied locally through MouthAnimationManager and also sent through
 * ScoutPhotonRelay when in a Photon room.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

internal static class SporeHazardScanner
{
    /// <summary>
    /// Serves as the overlap sphere radius and also as the distance cut-off for placed clouds in
    /// the first pass and for every resident root in the second pass.
    /// </summary>
    private const float ScanRadius = 5.25f;
    /// <summary>
    /// Degrees between the character's look direction and the head-to-target vector; anything wider
    /// fails IsVisibleToPlayer before any raycast, so the visible cone is about 164 degrees across.
    /// </summary>
    private const float VisibilityAngle = 82f;
    /// <summary>
    /// Native gas counts as contact at 3 units or less, measured to the collider's closest point or
    /// to the root or renderer bounds.
    /// </summary>
    private const float GasContactRadius = 3f;

    /// <summary>
    /// Rebuilt by RefreshKnownMushroomRoots and read only by the second pass of Scan.
    /// </summary>
    private static readonly List<Transform> KnownMushroomRoots = new List<Transform>();
    /// <summary>
    /// Keyed by instance ID, but an entry also holds the Transform so a hit must be the same
    /// object. It is cleared on every root refresh and whenever it grows past 4096 entries.
    /// </summary>
    private static readonly Dictionary<int, HazardSignatureCacheEntry> HazardSignatureCache = new Dictionary<int, HazardSignatureCacheEntry>();
    /// <summary>
    /// Per-root signature and renderer caches, keyed like KnownMushroomRoots. Refresh fills both,
    /// and Scan adds any entry it does not find; a stored renderer may be null.
    /// </summary>
    private static readonly Dictionary<int, string> KnownMushroomSignatures = new Dictionary<int, string>();
    private static readonly Dictionary<int, Renderer> KnownMushroomRenderers = new Dictionary<int, Renderer>();
    private static readonly Collider[] OverlapBuffer = new Collider[256];
    /// <summary>
    /// Unscaled time before which RefreshKnownMushroomRoots returns without work.
    /// </summary>
    private static float nextKnownRootRefreshTime;
    /// <summary>
    /// The resolved flag is kept apart from the type so that a null lookup result is remembered and
    /// not retried.
    /// </summary>
    private static Type eventOnItemCollisionType;
    private static bool eventOnItemCollisionTypeResolved;

    private sealed class HazardSignatureCacheEntry
    {
        internal Transform Root = null;
        internal string Signature = string.Empty;
    }

    // Native mushroom gas is an AoE-style hazard: read the same local area scan
    // the Scout FOG priority already uses, rather than requiring a direct spore
    // brush. Vision is still required so blindness cannot intentionally hide it.
    internal static void Scan(Character character,
        out bool explosiveVisible,
        out bool gasVisible,
        out bool gasContact,
        out bool gasCloudNearby)
    {
        // Every output starts false so an early return still leaves all four flags defined; the
        // scan only ever sets them to true.
        explosiveVisible = false;
        gasVisible = false;
        gasContact = false;
        gasCloudNearby = false;
        if (character == null) return;

        // All layers (~0) with triggers included, so trigger-only clouds are found too; if more
        // than 256 colliders overlap, the extra ones are not returned.
        int count = Physics.OverlapSphereNonAlloc(
            character.Center,
            ScanRadius,
            OverlapBuffer,
            ~0,
            QueryTriggerInteraction.Collide);

        for (int i = 0; i < count; i++)
        {
            Collider collider = OverlapBuffer[i];
            // Drops colliders that belong to any Character, not just the scanning one, so other
            // players never count as hazards.
            if (collider == null || collider.transform == null ||
                collider.transform == character.transform ||
                collider.transform.IsChildOf(character.transform) ||
                collider.GetComponentInParent<Character>() != null) continue;

            string signature = GetHazardSignature(collider.transform);
            // Jungle-plant bomb shrooms expose the actual explosive effect on
            // their child FX. The parent root is only a source marker; walking
            // into that source is not itself the explosion.
            bool rootMarkerExplosive = signature.Contains("junglesporemushroomexplo") ||
                                      signature.Contains("sporemushroomexplo") ||
                                      signature.Contains("mushroomexplo") ||
                                      signature.Contains("poisonmushspherexplo");
            bool isCloud = signature.Contains("cloud");
            // A placed cloud is any of the three explicit tokens, or "cloud" together with a
            // spore, poison, mushroom or fungus token; for example a signature holding "cloud" and
            // "fungus" qualifies.
            bool isPlacedFungusCloud = signature.Contains("cloudfungusplaced") ||
                                      signature.Contains("sporecloud") ||
                                      signature.Contains("sporeemitter") ||
                                      (isCloud && (signature.Contains("spore") || signature.Contains("poison") || signature.Contains("mushroom") || signature.Contains("fungus")));
            // "junglesporemushroomexplo" also contains "sporemushroom", so an explosion marker can
            // be native gas here as well; the explosive branch below is tested first and wins.
            bool isNativeGas = !isPlacedFungusCloud &&
                              (signature.Contains("junglesporemushroom") ||
                               signature.Contains("sporemushroom") ||
                               signature.Contains("poisonmush"));
            bool isGas = signature.Contains("spore") || signature.Contains("poison") ||
                         isPlacedFungusCloud || isNativeGas;

            // Coarse filter: a collider whose signature has none of these tokens is skipped before
            // any distance or raycast work.
            bool isHazardCandidate = rootMarkerExplosive || signature.Contains("bomb") ||
                                     signature.Contains("shroom") || signature.Contains("mushroom") ||
                                     signature.Contains("explosive") || signature.Contains("explo") ||
                                     signature.Contains("knockback") || isPlacedFungusCloud ||
                                     (signature.Contains("cloud") && isGas) ||
                                     (isNativeGas && signature.Contains("eventonitemcollision"));
            if (!isHazardCandidate) continue;

            // Bomb-shrooms contain a generic spore cloud in the same hierarchy.
            // Treat any mushroom/shroom/bomb/explosive/explo marker as an
            // explosive hazard, including knockback FX. A separate spore cloud
            // is only selected when it is not part of a bomb-shroom hierarchy.
            bool isExplosive = rootMarkerExplosive ||
                              signature.Contains("explosive") ||
                               signature.Contains("knockback") ||
                               signature.Contains("explosionbomb") ||
                               signature.Contains("explosiveshroom") ||
                               (signature.Contains("bombshroom") && !isGas);
            // Placed clouds stay gas candidates even when a token has also made them explosive.
            // Because isExplosive is tested first at the branch below, a signature with both
            // "sporecloud" and "knockback" only sets explosiveVisible.
            bool isGasCandidate = isPlacedFungusCloud || (!isExplosive && isGas);
            if (!isExplosive && !isGasCandidate) continue;

            // ClosestPoint returns the query point itself when the center is inside the collider,
            // which gives a distance of 0.
            Vector3 closest = collider.ClosestPoint(character.Center);
            float distance = Vector3.Distance(character.Center, closest);
            // Visibility aims at the bounds center, not the closest point, and passes the
            // collider's transform so a ray that hits the hazard itself still counts as a clear
            // line.
            bool visible = IsVisibleToPlayer(character, collider.bounds.center, collider.transform);

            if (isExplosive)
            {
                // Explosives need only visibility in this pass; their distance is not used.
                if (visible) explosiveVisible = true;
            }
            else if (isGasCandidate)
            {
                // Sleeping gas and active explosive mushrooms are both mushroom-family
                // hazards. Keep their preview routes separate: not-yet-active
                // explosive mushrooms use the explosive brush/vision gate,
                // while native gas uses the local AoE/contact gate instead.
                if (isNativeGas)
                {
                    // Native gas sets the visible and contact flags independently: hidden gas 2
                    // units away still sets gasContact.
                    if (visible) gasVisible = true;
                    if (distance <= GasContactRadius) gasContact = true;
                }
                else if (distance <= ScanRadius)
                {
                    // Placed clouds ignore visibility and set only the nearby flag.
                    gasCloudNearby = true;
                }
            }
        }

        // Worm-owned bomb shrooms use a client-authored BrambleExplosion that
        // temporarily adds the cloud/parent hierarchy to Brambles. Those roots
        // can also be NativeFeudal's permanent mushroom sources, so the resident
        // set provides a fallback even when that temporary activation gets no
        // Physics overlap callback on the observing client.
        RefreshKnownMushroomRoots();
        // Runs on every call, whether or not the overlap pass found anything, and can only add to
        // the flags it already set.
        foreach (Transform root in KnownMushroomRoots)
        {
            // Inactive roots are skipped for hazard flags, but the loop never reaches
            // ObserveActivation for them.
            if (root == null || !root.gameObject.activeInHierarchy) continue;

            // Runtime evidence shows some native source roots are initially inactive,
            // then later become active once the grove wakes/initializes. Start
            // observing immediately so that later activation records its birth.
            SporeBombExplosionTracker.ObserveActivation(root);
            // The signature is normally stored by the refresh; the lookup below only computes it
            // when no entry exists.
            int rootId = root.GetInstanceID();
            string rootSignature;
            if (!KnownMushroomSignatures.TryGetValue(rootId, out rootSignature))
            {
                rootSignature = GetHazardSignature(root);
                KnownMushroomSignatures[rootId] = rootSignature;
            }
            // The prefab root is a permanent mushroom with
            // EventOnItemCollision; FX_JungleSporeMushroomExplo is only the
            // visual explosion cloud beneath it. Treat that cloud as explosive
            // hazard, never as a FOG target.
            bool isExplosion = rootSignature.Contains("junglesporemushroomexplo") ||
                               rootSignature.Contains("sporemushroomexplo") ||
                               rootSignature.Contains("mushroomexplo");
            // The token sets here are narrower than in the first pass: no "poisonmush" and no
            // explicit cloud tokens, so a root must match one of these three shapes or it is
            // skipped.
            bool isCloud = rootSignature.Contains("cloud");
            bool isPlacedFungusCloud = !isExplosion && isCloud &&
                                      (rootSignature.Contains("spore") || rootSignature.Contains("poison") || rootSignature.Contains("mushroom") || rootSignature.Contains("fungus"));
            bool isGas = !isExplosion && !isPlacedFungusCloud &&
                        (rootSignature.Contains("junglesporemushroom") ||
                         rootSignature.Contains("sporemushroom"));
            if (!isExplosion && !isGas && !isPlacedFungusCloud) continue;

            // Default probe is 0.35 units above the root pivot, used when the root has no
            // renderer.
            Vector3 probe = root.position + Vector3.up * 0.35f;
            float distance = Vector3.Distance(character.Center, root.position);

            Renderer cachedRenderer;
            // A null renderer is cached too, so a root without one is not searched again until the
            // next refresh clears the cache.
            if (!KnownMushroomRenderers.TryGetValue(rootId, out cachedRenderer))
            {
                cachedRenderer = root.GetComponentInChildren<Renderer>(true);
                KnownMushroomRenderers[rootId] = cachedRenderer;
            }
            // With a renderer, the probe moves to the bounds center and the distance takes the
            // nearer of pivot and bounds. Example: pivot 6 units away, bounds face 4 units away,
            // so the distance is 4 and passes the 5.25 cut-off.
            if (cachedRenderer != null)
            {
                Bounds bounds = cachedRenderer.bounds;
                probe = bounds.center;
                Vector3 rendererClosest = bounds.ClosestPoint(character.Center);
                distance = Mathf.Min(distance, Vector3.Distance(character.Center, rendererClosest));
            }

            // Distance is checked before visibility, so roots out of range cost no raycast.
            if (distance > ScanRadius) continue;
            bool visible = IsVisibleToPlayer(character, probe, root);
            if (isExplosion)
            {
                if (visible) explosiveVisible = true;
            }
            else if (isGas)
            {
                if (visible) gasVisible = true;
                // Same 3-unit contact rule as native gas in the overlap pass.
                if (distance <= GasContactRadius) gasContact = true;
            }
            else if (isPlacedFungusCloud)
            {
                // A real sleeping spore cloud is deliberately a little more generous than
                // a physical brush. Visibility is enough for its owning brain swap;
                // lack of one makes it remain AoE-only for creature FOG priority and for
                // the other FOG-eligible Scout brains.
                gasCloudNearby = true;
            }
        }
    }

    /// <summary>
    /// Rebuilds the resident mushroom set from scene objects, throttled to once every 1.5 unscaled
    /// seconds.
    /// </summary>
    private static void RefreshKnownMushroomRoots()
    {
        if (Time.unscaledTime < nextKnownRootRefreshTime) return;
        nextKnownRootRefreshTime = Time.unscaledTime + 1.5f;

        // All three collections are cleared together so roots, signatures and renderers always
        // describe the same set of instance IDs. The signature cache goes too, so a root that was
        // reparented or gained components since is read afresh.
        KnownMushroomRoots.Clear();
        KnownMushroomSignatures.Clear();
        KnownMushroomRenderers.Clear();
        HazardSignatureCache.Clear();
        // Resolved by name through HarmonyLib once per process; the result, even null, is reused.
        if (!eventOnItemCollisionTypeResolved)
        {
            eventOnItemCollisionType = AccessTools.TypeByName("EventOnItemCollision");
            eventOnItemCollisionTypeResolved = true;
        }

        // Do not rely on a name/activity string alone. Build the resident
        // candidate universe from the component the observed FX_OnCollision
        // chain touches. NativeFeudal owns a dozen separate mushroom roots, and
        // a static scene has no worm/FX event to teach the plugin about them.
        if (eventOnItemCollisionType != null)
        {
            // This overload returns only active objects, so a root that is inactive at refresh
            // time joins the set on a later refresh after it activates.
            UnityEngine.Object[] components = UnityEngine.Object.FindObjectsByType(
                eventOnItemCollisionType,
                FindObjectsSortMode.None);
            foreach (var component in components)
            {
                Component unityComponent = component as Component;
                if (unityComponent == null || unityComponent.transform == null) continue;
                // The signature includes the parents' names and components, so a component deep
                // inside a mushroom hierarchy matches through its ancestors.
                string signature = GetHazardSignature(unityComponent.transform);
                if (signature.Contains("junglesporemushroom") ||
                    signature.Contains("sporemushroom"))
                {
                    // The component's own transform becomes the root, so probes and distances in
                    // Scan are measured from that object.
                    KnownMushroomRoots.Add(unityComponent.transform);
                    int rootId = unityComponent.transform.GetInstanceID();
                    KnownMushroomSignatures[rootId] = signature;
                    KnownMushroomRenderers[rootId] = unityComponent.transform.GetComponentInChildren<Renderer>(true);
                }
            }
            // Returns here so the name scan below only runs when the component type cannot be
            // resolved.
            return;
        }

        // If the type is unavailable, keep the legacy permanent-name scan as a
        // compatibility fallback rather than disabling hazard detection.
        Transform[] allTransforms = UnityEngine.Object.FindObjectsByType<Transform>(
            FindObjectsSortMode.None);
        foreach (Transform candidate in allTransforms)
        {
            if (candidate == null) continue;
            // Here only the object's own normalized name decides membership, while the stored
            // signature is the full hierarchy one used by Scan.
            string normalizedName = EatingFoodDetector.NormalizeNameForMatching(candidate.name);
            if (normalizedName.Contains("junglesporemushroom") ||
                normalizedName.Contains("sporemushroom"))
            {
                KnownMushroomRoots.Add(candidate);
                int rootId = candidate.GetInstanceID();
                KnownMushroomSignatures[rootId] = GetHazardSignature(candidate);
                KnownMushroomRenderers[rootId] = candidate.GetComponentInChildren<Renderer>(true);
            }
        }
    }

    /// <summary>
    /// True when the target lies within the view cone and either the terrain line check hits
    /// nothing or it hits the target's own hierarchy.
    /// </summary>
    private static bool IsVisibleToPlayer(Character character, Vector3 targetPosition, Transform targetTransform = null)
    {
        // A character without data has no look direction, so it is treated as seeing nothing.
        if (character == null || character.data == null) return false;

        Vector3 toHazard = targetPosition - character.Head;
        // Example: a target directly behind the head is 180 degrees off and fails; one at 45
        // degrees goes on to the raycast.
        if (Vector3.Angle(character.data.lookDirection, toHazard) > VisibilityAngle) return false;

        // Only the TerrainMap layer type is tested and triggers are ignored, so gas clouds and
        // other colliders never block the line.
        RaycastHit hit = HelperFunctions.LineCheck(
            character.Head,
            targetPosition,
            HelperFunctions.LayerType.TerrainMap,
            0f,
            QueryTriggerInteraction.Ignore);
        // No hit means nothing on that layer lies between head and target.
        if (hit.transform == null) return true;

        // Mushroom roots can contain the raycast hit as a child, and active hit
        // colliders can report a parent. Both are the same visible explosive
        // mushroom, whereas terrain/buildings still block line of sight.
        return targetTransform != null &&
               (hit.transform == targetTransform || hit.transform.IsChildOf(targetTransform) ||
                targetTransform.IsChildOf(hit.transform));
    }

    /// <summary>
    /// Builds a matching string from the start transform and up to 11 ancestors (12 levels),
    /// appending each name and then the type name of each of its components. Example: "Cloud" with
    /// a ParticleSystem under "Spore" yields "Cloud Transform ParticleSystem Spore Transform ..."
    /// before normalization.
    /// </summary>
    private static string GetHazardSignature(Transform start)
    {
        if (start == null) return string.Empty;
        int instanceId = start.GetInstanceID();
        HazardSignatureCacheEntry cachedEntry;
        // The stored Transform must be the same object as start, otherwise the signature is
        // rebuilt and the entry replaced.
        if (HazardSignatureCache.TryGetValue(instanceId, out cachedEntry) && ReferenceEquals(cachedEntry.Root, start))
        {
            return cachedEntry.Signature;
        }

        System.Text.StringBuilder builder = new System.Text.StringBuilder(128);
        Transform current = start;
        int depth = 0;
        while (current != null && depth < 12)
        {
            builder.Append(current.name).Append(' ');
            Component[] components = current.GetComponents<Component>();
            for (int i = 0; i < components.Length; i++)
            {
                // Null component entries are skipped so the type name call never runs on null.
                if (components[i] != null) builder.Append(components[i].GetType().Name).Append(' ');
            }

            current = current.parent;
            depth++;
        }

        // Normalization goes through EatingFoodDetector.NormalizeNameForMatching, so every
        // Contains check in this class compares against its output.
        string signature = EatingFoodDetector.NormalizeNameForMatching(builder.ToString());
        HazardSignatureCache[instanceId] = new HazardSignatureCacheEntry
        {
            Root = start,
            Signature = signature
        };
        // The size cap is checked after inserting, so passing 4096 wipes the whole cache,
        // including the new entry; the signature is still returned to the caller.
        if (HazardSignatureCache.Count > 4096) HazardSignatureCache.Clear();
        return signature;
    }
}

// Exact campfire/torch ignition facial choreography.
internal static class CampfireExpressionTracker
{
    /// <summary>
    /// At most one pending ignition per campfire instance ID; a hold from a different interactor
    /// replaces the entry.
    /// </summary>
    private static readonly Dictionary<int, PendingIgnition> PendingByFire = new Dictionary<int, PendingIgnition>();
    /// <summary>
    /// Frame number of the last Tick that did work, so repeat calls in the same frame return at
    /// once.
    /// </summary>
    private static int lastTickFrame = -1;

    /// <summary>
    /// Eyes and mouth indices are rolled at hold start; the eyes index is reused for the ignition
    /// face, while the mouth is replaced by a new roll from CampfireGreatMouth.
    /// </summary>
    private sealed class PendingIgnition
    {
        internal Campfire Fire = null;
        internal Character Interactor = null;
        internal int EyesIndex;
        internal int MouthIndex;
        internal float StartedAt;
    }

    /// <summary>
    /// Accepts the fire itself, a component on the same object, or one under a Campfire parent; a
    /// non-Component instance gives null.
    /// </summary>
    internal static Campfire ResolveCampfire(object instance)
    {
        Component component = instance as Component;
        if (component == null) return null;
        Campfire fire = component as Campfire;
        if (fire == null) fire = component.GetComponent<Campfire>();
        if (fire == null) fire = component.GetComponentInParent<Campfire>();
        return fire;
    }

    /// <summary>
    /// Returns the first argument that is a Character, or null if none is.
    /// </summary>
    internal static Character ResolveInteractor(object[] args)
    {
        if (args == null) return null;
        for (int i = 0; i < args.Length; i++)
        {
            Character character = args[i] as Character;
            if (character != null) return character;
        }
        return null;
    }

    /// <summary>
    /// Only a local, player-controlled, living and conscious character starting on an unlit fire
    /// gets a hold face.
    /// </summary>
    internal static void StartHold(Campfire fire, Character interactor, string source)
    {
        try
        {
            if (fire == null || interactor == null || !interactor.IsLocal ||
                !interactor.IsPlayerControlled || fire.Lit || interactor.data == null ||
                interactor.data.dead || interactor.data.fullyPassedOut) return;
            // Exact counts are required; with any other count the hold is refused and logged, and
            // no state is recorded.
            if (MouthAnimationAssets.CampfireOnEyes.Length != 3 ||
                MouthAnimationAssets.CampfireOnMouth.Length != 5 ||
                MouthAnimationAssets.CampfireGreatMouth.Length != 4)
            {
                ScoutMouthAnimationPlugin.Log?.LogWarning(
                    "[CampfireExpression] Start ignored: CampfireOnEyes_0..2, CampfireOnMouth_0..4 and CampfireGreatMouth_0..3 must all be present in the bundle.");
                return;
            }

            int fireId = fire.GetInstanceID();
            PendingIgnition existing;
            // A repeat start by the same interactor keeps the first roll, so the face does not
            // change while the hold continues.
            if (PendingByFire.TryGetValue(fireId, out existing) && existing.Interactor == interactor) return;

            // Integer Random.Range excludes the upper bound, giving eyes 0..2 and mouth 0..4.
            int eyes = UnityEngine.Random.Range(0, MouthAnimationAssets.CampfireOnEyes.Length);
            int mouth = UnityEngine.Random.Range(0, MouthAnimationAssets.CampfireOnMouth.Length);
            PendingByFire[fireId] = new PendingIgnition
            {
                Fire = fire,
                Interactor = interactor,
                EyesIndex = eyes,
                MouthIndex = mouth,
                StartedAt = Time.unscaledTime
            };
            // The face is applied locally first; the network copy is sent only in a room and only
            // when a PhotonView is found for the character.
            MouthAnimationManager.SetCampfireHoldFace(interactor, true, eyes, mouth);
            var view = ScoutPhotonRelay.ResolveViewForCharacter(interactor);
            if (PhotonNetwork.InRoom && view != null) ScoutPhotonRelay.SendCampfireHoldState(view, true, eyes, mouth);
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[CampfireExpression] Hold started through " + source + " for '" + interactor.name + "'. CampfireOnEyes_" + eyes + " + CampfireOnMouth_" + mouth + ".");
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so the patched game method still runs.
            ScoutMouthAnimationPlugin.Log?.LogError("[CampfireExpression] StartHold failed: " + ex);
        }
    }

    /// <summary>
    /// A null interactor cancels whoever holds the fire; otherwise only that interactor's own hold
    /// is cancelled.
    /// </summary>
    internal static void CancelHold(Campfire fire, Character interactor, string source)
    {
        try
        {
            if (fire == null) return;
            int fireId = fire.GetInstanceID();
            PendingIgnition pending;
            if (!PendingByFire.TryGetValue(fireId, out pending)) return;
            if (interactor != null && pending.Interactor != interactor) return;
            PendingByFire.Remove(fireId);
            // Indices 0, 0 go with the false flag when clearing the hold face.
            MouthAnimationManager.SetCampfireHoldFace(pending.Interactor, false, 0, 0);
            var view = ScoutPhotonRelay.ResolveViewForCharacter(pending.Interactor);
            if (PhotonNetwork.InRoom && view != null) ScoutPhotonRelay.SendCampfireHoldState(view, false, 0, 0);
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[CampfireExpression] Hold cancelled through " + source + " for '" + pending.Interactor.name + "'.");
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[CampfireExpression] CancelHold failed: " + ex);
        }
    }

    /// <summary>
    /// wasLit comes from the Light_Rpc prefix, so only a change from unlit to lit fires the
    /// reaction; a repeat call on a lit fire returns early.
    /// </summary>
    internal static void OnLightRpc(Campfire fire, bool wasLit)
    {
        try
        {
            if (fire == null || wasLit || !fire.Lit) return;
            int fireId = fire.GetInstanceID();
            PendingIgnition pending;
            if (!PendingByFire.TryGetValue(fireId, out pending)) return;
            // The entry is removed before the local check, so a confirmed lighting always uses up
            // the pending hold even when nothing is played.
            PendingByFire.Remove(fireId);

            Character interactor = pending.Interactor;
            if (interactor == null || !interactor.IsLocal) return;
            // Great mouth index is rolled from 0..3, guarded in advance by the count check in
            // StartHold.
            int greatMouthIndex = UnityEngine.Random.Range(0, MouthAnimationAssets.CampfireGreatMouth.Length);
            Vector3 center = fire.transform.position;
            // One event ID derived from the fire, so every client sees the same value for the same
            // lighting event.
            int eventId = GetStableEventId(fire);
            MouthAnimationManager.ApplyCampfireIgnition(interactor, pending.EyesIndex, greatMouthIndex, center, eventId);
            var view = ScoutPhotonRelay.ResolveViewForCharacter(interactor);
            if (PhotonNetwork.InRoom && view != null)
            {
                ScoutPhotonRelay.SendCampfireIgnition(view, pending.EyesIndex, greatMouthIndex, center, eventId);
            }
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[CampfireExpression] Campfire Light_Rpc confirmed. Igniter='" + interactor.name +
                "', retained eyes=" + pending.EyesIndex + ", great mouth=" + greatMouthIndex +
                ", bystander range=11m / chance=85%.");
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[CampfireExpression] OnLightRpc failed: " + ex);
        }
    }

    /// <summary>
    /// Clears holds whose fire or interactor was destroyed, whose fire is already lit, or that are
    /// older than 15 unscaled seconds.
    /// </summary>
    internal static void Tick()
    {
        if (lastTickFrame == Time.frameCount) return;
        lastTickFrame = Time.frameCount;
        if (PendingByFire.Count == 0) return;
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        List<int> expired = new List<int>();
        foreach (KeyValuePair<int, PendingIgnition> pair in PendingByFire)
        {
            PendingIgnition pending = pair.Value;
            if (pending.Fire == null || pending.Interactor == null || pending.Fire.Lit || Time.unscaledTime - pending.StartedAt > 15f) expired.Add(pair.Key);
        }
        for (int i = 0; i < expired.Count; i++)
        {
            PendingIgnition pending;
            // Looked up again before removal so a key that is already gone is skipped.
            if (!PendingByFire.TryGetValue(expired[i], out pending)) continue;
            PendingByFire.Remove(expired[i]);
            MouthAnimationManager.SetCampfireHoldFace(pending.Interactor, false, 0, 0);
            var view = ScoutPhotonRelay.ResolveViewForCharacter(pending.Interactor);
            if (PhotonNetwork.InRoom && view != null) ScoutPhotonRelay.SendCampfireHoldState(view, false, 0, 0);
            ScoutMouthAnimationPlugin.Log?.LogWarning("[CampfireExpression] Pending ignition expired without a confirmed Light_Rpc; face restored.");
        }
    }

    // Attacks can bypass the normal local-harvest callback. Use the real
    // Campfire PhotonView ID when one exists, otherwise a world-stable scene
    // coordinate quantum. Never use Time.time or the object's local ID, because
    // every scout would emit a different key for the same fire event.
    private static int GetStableEventId(Campfire fire)
    {
        var view = fire.GetComponent<PhotonView>();
        // A positive ViewID is used as is.
        if (view != null && view.ViewID > 0) return view.ViewID;
        Vector3 p = fire.transform.position;
        // Position is rounded to tenths of a unit; for example x = 12.34 gives 123, so small float
        // differences between clients map to the same value.
        int x = Mathf.RoundToInt(p.x * 10f), y = Mathf.RoundToInt(p.y * 10f), z = Mathf.RoundToInt(p.z * 10f);
        int id = (x * 73856093) ^ (y * 19349663) ^ (z * 83492791);
        // A hash of exactly 0 becomes 1, so the returned ID is never 0.
        return id == 0 ? 1 : id;
    }
}

[HarmonyPatch]
internal static class CampfireInteractionStartFacePatch
{
    /// <summary>
    /// Filled once and shared by Prepare and TargetMethods; an empty result is still non-null, so
    /// the search is not repeated.
    /// </summary>
    private static MethodBase[] cachedTargets;

    /// <summary>
    /// Walks Campfire and CharacterInteractible and each base type up to object, keeping
    /// non-static, non-abstract, non-generic void methods with one of the listed names and a
    /// Character parameter.
    /// </summary>
    private static MethodBase[] ResolveTargets()
    {
        if (cachedTargets != null) return cachedTargets;
        HashSet<MethodBase> targets = new HashSet<MethodBase>();
        // Types.Campfire is the actual concrete type. CharacterInteractible marks
        // it Interactible, but its hold-start entry is the cast callback below.
        Type campfireType = AccessTools.TypeByName("Campfire");
        Type interactibleType = AccessTools.TypeByName("CharacterInteractible");
        // A type name that does not resolve gives null, and the loop condition then skips that
        // root.
        Type[] roots = { campfireType, interactibleType };
        string[] names = { "Interact", "Interact_CastStarted", "InteractCastStarted" };
        foreach (Type root in roots)
        {
            for (Type type = root; type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
                {
                    // The HashSet below keeps a method reached from both roots through a shared
                    // base type only once.
                    if (Array.IndexOf(names, method.Name) < 0 || method.IsStatic || method.IsAbstract ||
                        method.ContainsGenericParameters || method.ReturnType != typeof(void)) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    bool hasCharacter = false;
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        if (parameters[i].ParameterType == typeof(Character)) { hasCharacter = true; break; }
                    }
                    if (hasCharacter) targets.Add(method);
                }
            }
        }
        cachedTargets = new List<MethodBase>(targets).ToArray();
        return cachedTargets;
    }

    /// <summary>
    /// Returning false makes Harmony skip this patch class; otherwise each hooked method is logged.
    /// </summary>
    static bool Prepare()
    {
        MethodBase[] targets = ResolveTargets();
        if (targets.Length == 0)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[CampfireExpression] Could not find a Campfire / CharacterInteractible Interact start method. Hold-face activation will be unavailable; Light_Rpc reaction hook remains active.");
            return false;
        }
        for (int i = 0; i < targets.Length; i++) ScoutMouthAnimationPlugin.Log?.LogInfo("[CampfireExpression] Hooked hold-start method: " + targets[i].DeclaringType?.Name + "." + targets[i].Name + ".");
        return true;
    }

    static IEnumerable<MethodBase> TargetMethods()
    {
        return ResolveTargets();
    }

    /// <summary>
    /// Runs before the original, so StartHold's Lit check sees the fire as it was before the
    /// interaction.
    /// </summary>
    static void Prefix(object __instance, object[] __args)
    {
        CampfireExpressionTracker.StartHold(CampfireExpressionTracker.ResolveCampfire(__instance), CampfireExpressionTracker.ResolveInteractor(__args), "Interact start");
    }
}

/// <summary>
/// Mirrors the start patch with the cancel method names, leaving Tick's 15-second expiry as the
/// only cleanup when no such method exists.
/// </summary>
[HarmonyPatch]
internal static class CampfireInteractionCancelFacePatch
{
    private static MethodBase[] cachedTargets;

    private static MethodBase[] ResolveTargets()
    {
        if (cachedTargets != null) return cachedTargets;
        HashSet<MethodBase> targets = new HashSet<MethodBase>();
        Type campfireType = AccessTools.TypeByName("Campfire");
        Type interactibleType = AccessTools.TypeByName("CharacterInteractible");
        Type[] roots = { campfireType, interactibleType };
        string[] names = { "CancelCast", "Interact_CastCanceled", "Interact_CastCancelled", "InteractCastCancelled" };
        foreach (Type root in roots)
        {
            for (Type type = root; type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
                {
                    if (Array.IndexOf(names, method.Name) < 0 || method.IsStatic || method.IsAbstract || method.ContainsGenericParameters || method.ReturnType != typeof(void)) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    bool hasCharacter = false;
                    for (int i = 0; i < parameters.Length; i++) if (parameters[i].ParameterType == typeof(Character)) { hasCharacter = true; break; }
                    if (hasCharacter) targets.Add(method);
                }
            }
        }
        cachedTargets = new List<MethodBase>(targets).ToArray();
        return cachedTargets;
    }

    static bool Prepare()
    {
        MethodBase[] targets = ResolveTargets();
        if (targets.Length == 0)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[CampfireExpression] No CancelCast method found; pending hold expressions will use the timeout fallback.");
            return false;
        }
        return true;
    }

    static IEnumerable<MethodBase> TargetMethods()
    {
        return ResolveTargets();
    }

    /// <summary>
    /// Runs after the original cancel, so the hold face is cleared once the game has handled the
    /// cancel.
    /// </summary>
    static void Postfix(object __instance, object[] __args)
    {
        CampfireExpressionTracker.CancelHold(CampfireExpressionTracker.ResolveCampfire(__instance), CampfireExpressionTracker.ResolveInteractor(__args), "CancelCast");
    }
}

[HarmonyPatch(typeof(Campfire), "Light_Rpc")]
internal static class CampfireLightRpcFacePatch
{
    /// <summary>
    /// Captures Lit before Light_Rpc runs; Harmony passes it through __state to the postfix.
    /// </summary>
    static void Prefix(Campfire __instance, out bool __state)
    {
        // A null instance is recorded as not lit, and OnLightRpc then returns on the null fire.
        __state = __instance != null && __instance.Lit;
    }

    static void Postfix(Campfire __instance, bool __state)
    {
        CampfireExpressionTracker.OnLightRpc(__instance, __state);
    }
}
