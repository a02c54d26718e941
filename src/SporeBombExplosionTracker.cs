/*
 * Keeps a short, time-stamped list of spore mushroom explosions gathered from three sources: a
 * Harmony patch on TriggerEvent.OnTriggerEnter that catches the call which switches hasActivated
 * on, ObserveActivation polling the same flag, and explosion events received from peers. Local
 * explosions get an id built from a timestamp, the position and a counter, and are sent to peers
 * through ScoutPhotonRelay when in a Photon room. Duplicates are dropped per source within 0.3 s,
 * and for network events by id or by nearby position within 0.45 s. Records older than 2.5 s are
 * pruned whenever the list is used, and TryFindRecentExplosion returns the closest remaining
 * record within a given age and distance. TriggerEvent and its members are found by name through
 * AccessTools reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

internal static class SporeBombExplosionTracker
{
    private static readonly List<ExplosionRecord> RecentExplosions = new List<ExplosionRecord>();
    /// <summary>
    /// Last seen hasActivated value per TriggerEvent component instance, used to detect the
    /// false-to-true edge.
    /// </summary>
    private static readonly Dictionary<int, bool> LastActivationStates = new Dictionary<int, bool>();
    private static Type triggerEventType;
    /// <summary>
    /// Set after the first lookup even when it found nothing, so a failed type lookup is not
    /// retried.
    /// </summary>
    private static bool triggerEventTypeResolved;

    private sealed class ExplosionRecord
    {
        /// <summary>
        /// Id shared with peers: produced by CreateEventId for local records, or the received id
        /// for remote ones.
        /// </summary>
        internal int Id;
        /// <summary>
        /// Component instance id for local records; remote records store their event id here
        /// instead.
        /// </summary>
        internal int SourceInstanceId;
        internal Vector3 Position;
        /// <summary>
        /// Seconds on the Time.unscaledTime clock.
        /// </summary>
        internal float Time;
    }

    private static int nextExplosionId;

    internal static void ObserveActivation(Transform root)
    {
        if (root == null)
            return;

        Component component = GetTriggerEventComponent(root);
        if (component == null)
            return;

        int instanceId = component.GetInstanceID();
        bool activated = ReadBoolMember(component, "hasActivated");
        bool wasActivated;
        bool hadPreviousState = LastActivationStates.TryGetValue(instanceId, out wasActivated);

        // Registers on a first sighting that is already true or on a false-to-true change; for the
        // polled sequence false, true, true, only the second poll registers.
        if (activated && !(hadPreviousState && wasActivated))
            RegisterExplosion(instanceId, root.position);

        LastActivationStates[instanceId] = activated;
    }

    internal static void RegisterExplosion(int sourceInstanceId, Vector3 position)
    {
        float now = Time.unscaledTime;
        Prune(now);

        // Per-source debounce: if the patch registers at t=10.00 and the same source comes in
        // again at t=10.10, the second call is dropped because 0.10 < 0.3.
        for (int i = RecentExplosions.Count - 1; i >= 0; i--)
        {
            ExplosionRecord record = RecentExplosions[i];
            if (record.SourceInstanceId == sourceInstanceId && now - record.Time < 0.3f)
                return;
        }

        int eventId = CreateEventId(position);
        RecentExplosions.Add(new ExplosionRecord
        {
            Id = eventId,
            SourceInstanceId = sourceInstanceId,
            Position = position,
            Time = now
        });
        // Records the state as activated so a later ObserveActivation poll sees no new edge for
        // this source.
        LastActivationStates[sourceInstanceId] = true;

        BroadcastExplosionToPeers(eventId, position);

        ScoutMouthAnimationPlugin.Log?.LogInfo(
            "[SporeBombExpression] Jungle_SporeMushroomExplo activation recorded and broadcast at " +
            position + " (eventId=" + eventId + ").");
    }

    internal static void RegisterNetworkExplosion(int eventId, Vector3 position)
    {
        // Zero is the empty id, which is also what TryFindRecentExplosion reports when nothing is
        // found.
        if (eventId == 0)
            return;

        float now = Time.unscaledTime;
        Prune(now);

        for (int i = RecentExplosions.Count - 1; i >= 0; i--)
        {
            ExplosionRecord record = RecentExplosions[i];
            // A local record at (0,0,0) from t=5.0 absorbs a peer event at (0.5,0.5,0) arriving at
            // t=5.2, because the squared distance 0.5 is ≤ 1 and the age 0.2 is < 0.45. Remote
            // events are stored but never rebroadcast.
            if (record.Id == eventId ||
                ((record.Position - position).sqrMagnitude <= 1f && now - record.Time < 0.45f))
                return;
        }

        RecentExplosions.Add(new ExplosionRecord
        {
            Id = eventId,
            SourceInstanceId = eventId,
            Position = position,
            Time = now
        });
        ScoutMouthAnimationPlugin.Log?.LogInfo(
            "[SporeBombExpression] Remote explosion event received at " + position +
            " (eventId=" + eventId + ").");
    }

    private static void BroadcastExplosionToPeers(int eventId, Vector3 position)
    {
        if (!PhotonNetwork.InRoom)
            return;

        // Sends only from a local character, and skips sending when the relay resolves no
        // PhotonView for it.
        Character localCharacter = Character.localCharacter;
        if (localCharacter == null || !localCharacter.IsLocal)
            return;

        PhotonView view = ScoutPhotonRelay.ResolveViewForCharacter(localCharacter);
        if (view != null)
            ScoutPhotonRelay.SendSporeBombExplosion(view, eventId, position);
    }

    private static int CreateEventId(Vector3 position)
    {
        int rawTime;
        try
        {
            // Milliseconds: the Photon server timestamp when in a room, otherwise the local
            // unscaled time times 1000, which the catch also uses if the Photon read throws.
            rawTime = PhotonNetwork.InRoom ? PhotonNetwork.ServerTimestamp : Mathf.RoundToInt(Time.unscaledTime * 1000f);
        }
        catch
        {
            rawTime = Mathf.RoundToInt(Time.unscaledTime * 1000f);
        }

        // Because * binds tighter than ^, each coordinate, rounded to tenths of a unit, is
        // multiplied by its own constant and the products are XORed; in C#'s default unchecked
        // context the products wrap instead of throwing.
        int positionHash =
            Mathf.RoundToInt(position.x * 10f) * 73856093 ^
            Mathf.RoundToInt(position.y * 10f) * 19349663 ^
            Mathf.RoundToInt(position.z * 10f) * 83492791;

        int eventId = rawTime * 397 ^ positionHash ^ ((++nextExplosionId) * 486187739);
        // Zero is rejected by receivers, so a zero result is replaced by the next counter value.
        return eventId != 0 ? eventId : ++nextExplosionId;
    }

    /// <summary>
    /// The caller's now should come from the same unscaled clock, since pruning and the age checks
    /// use it. Records with negative age or older than maxAge are skipped, and so is a maxAge above
    /// 2.5 s, since pruning has already removed those records. With maxDistance 5 the bound starts
    /// at 25; a record 3 units away (9) tightens it, and a later one 4 units away (16) is rejected.
    /// Because the scan runs newest to oldest and equal distances pass, a tie goes to the older
    /// record.
    /// </summary>
    internal static bool TryFindRecentExplosion(
        Vector3 characterPosition,
        float now,
        float maxAge,
        float maxDistance,
        out int explosionId,
        out Vector3 explosionPosition)
    {
        Prune(now);
        explosionId = 0;
        explosionPosition = Vector3.zero;
        float bestDistanceSq = maxDistance * maxDistance;
        bool found = false;
        for (int i = RecentExplosions.Count - 1; i >= 0; i--)
        {
            ExplosionRecord record = RecentExplosions[i];
            float age = now - record.Time;
            if (age < 0f || age > maxAge)
                continue;

            float distanceSq = (characterPosition - record.Position).sqrMagnitude;
            if (distanceSq > bestDistanceSq)
                continue;

            bestDistanceSq = distanceSq;
            explosionId = record.Id;
            explosionPosition = record.Position;
            found = true;
        }

        return found;
    }

    private static Component GetTriggerEventComponent(Transform root)
    {
        if (!triggerEventTypeResolved)
        {
            triggerEventType = AccessTools.TypeByName("TriggerEvent");
            triggerEventTypeResolved = true;
        }

        return triggerEventType == null ? null : root.GetComponent(triggerEventType);
    }

    internal static bool ReadBoolMember(Component component, string memberName)
    {
        // Tries a field first, then a property; a missing or non-bool member reads as false, that
        // is, as "not activated".
        Type type = component.GetType();
        FieldInfo field = AccessTools.Field(type, memberName);
        if (field != null && field.GetValue(component) is bool fieldValue)
            return fieldValue;

        PropertyInfo property = AccessTools.Property(type, memberName);
        if (property != null && property.GetValue(component, null) is bool propertyValue)
            return propertyValue;

        return false;
    }

    private static void Prune(float now)
    {
        // Drops records older than 2.5 s, scanning backwards so RemoveAt does not shift entries
        // that have not been checked yet.
        for (int i = RecentExplosions.Count - 1; i >= 0; i--)
        {
            if (now - RecentExplosions[i].Time > 2.5f)
                RecentExplosions.RemoveAt(i);
        }
    }
}

/// <summary>
/// Harmony patch whose target is resolved by name at patch time instead of through attributes.
/// </summary>
[HarmonyPatch]
internal static class SporeBombTriggerActivationPatch
{
    private static MethodBase TargetMethod()
    {
        Type triggerEventType = AccessTools.TypeByName("TriggerEvent");
        return triggerEventType == null
            ? null
            : AccessTools.Method(triggerEventType, "OnTriggerEnter", new[] { typeof(Collider) });
    }

    /// <summary>
    /// Returning false makes Harmony skip this patch; ObserveActivation polling still detects
    /// activations.
    /// </summary>
    private static bool Prepare()
    {
        MethodBase target = TargetMethod();
        if (target == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[SporeBombExpression] TriggerEvent.OnTriggerEnter(Collider) was not found; the replicated hasActivated polling fallback remains enabled.");
            return false;
        }

        ScoutMouthAnimationPlugin.Log?.LogInfo(
            "[SporeBombExpression] Hooked TriggerEvent.OnTriggerEnter(Collider) for actual bomb activation.");
        return true;
    }

    /// <summary>
    /// __state becomes true only for a spore explosion object that had neither hasActivated nor
    /// hasTriggered set before the original method ran; Harmony passes it to Postfix.
    /// </summary>
    private static void Prefix(Component __instance, out bool __state)
    {
        __state = false;
        try
        {
            if (__instance == null)
                return;
            string normalizedName = EatingFoodDetector.NormalizeNameForMatching(__instance.gameObject.name);
            if (normalizedName.IndexOf("junglesporemushroomexplo", StringComparison.Ordinal) < 0)
                return;

            bool activatedBefore = SporeBombExplosionTracker.ReadBoolMember(__instance, "hasActivated");
            bool triggeredBefore = SporeBombExplosionTracker.ReadBoolMember(__instance, "hasTriggered");
            __state = !activatedBefore && !triggeredBefore;
        }
        catch (Exception exception)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[SporeBombExpression] TriggerEvent prefix failed: " + exception);
        }
    }

    /// <summary>
    /// Registers only when Prefix found the trigger idle and hasActivated is now true, so only the
    /// call that performed the activation counts. Exceptions are logged and not rethrown, so the
    /// game's own trigger handling goes on.
    /// </summary>
    private static void Postfix(Component __instance, bool __state)
    {
        try
        {
            if (!__state || __instance == null ||
                !SporeBombExplosionTracker.ReadBoolMember(__instance, "hasActivated"))
            {
                return;
            }

            string normalizedName = EatingFoodDetector.NormalizeNameForMatching(__instance.gameObject.name);
            if (normalizedName.IndexOf("junglesporemushroomexplo", StringComparison.Ordinal) < 0)
                return;

            SporeBombExplosionTracker.RegisterExplosion(__instance.GetInstanceID(), __instance.transform.position);
        }
        catch (Exception exception)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[SporeBombExpression] TriggerEvent postfix failed: " + exception);
        }
    }
}
