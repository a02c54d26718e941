/*
 * Shares the Scoutmaster's chase state across Photon peers, and hooks climbing start and
 * dropped-item bonks for the face animation system. A ScoutmasterFaceRelay component is attached
 * when the Scoutmaster starts and is re-ensured on every Update. On the owning peer, whether
 * sprint is pressed is published as the chase state, and an RPC goes to the other peers only when
 * that value changes. Receivers store the state through the PunRPC method. Bonks count only for
 * dropped items that are fast enough and hit a living player.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;


[DisallowMultipleComponent]
public sealed class ScoutmasterFaceRelay : MonoBehaviour
{
    /// <summary>
    /// Must match the PunRPC method name below, because Photon finds RPC targets by method name.
    /// </summary>
    private const string ChaseStateRpc = "ES_RPC_SetScoutmasterChasing";

    private PhotonView cachedView;
    private bool isChasing;
    /// <summary>
    /// Stays false until a state is published or received, so readers can tell "not chasing" from
    /// "not known yet".
    /// </summary>
    private bool hasChaseState;

    internal bool IsChasing => isChasing;

    internal bool HasChaseState => hasChaseState;

    private void Awake()
    {
        cachedView = GetComponent<PhotonView>();
    }

    /// <summary>
    /// Safe to call every frame: it adds the relay only if it is missing and re-reads the
    /// PhotonView on each call. When the component is newly added, PhotonView's
    /// RefreshRpcMonoBehaviourCache is invoked through reflection so that the new component's
    /// PunRPC method can be found for incoming calls. If that step fails, it is only logged at
    /// debug level.
    /// </summary>
    internal static ScoutmasterFaceRelay Ensure(Scoutmaster scoutmaster)
    {
        if (scoutmaster == null)
            return null;

        PhotonView view = scoutmaster.GetComponent<PhotonView>();
        var relay = scoutmaster.GetComponent<ScoutmasterFaceRelay>();
        bool created = false;
        if (relay == null)
        {
            relay = scoutmaster.gameObject.AddComponent<ScoutmasterFaceRelay>();
            created = true;
        }

        relay.cachedView = view;

        if (created && view != null)
        {
            try
            {
                System.Reflection.MethodInfo refreshRpcCache = typeof(PhotonView)
                    .GetMethod("RefreshRpcMonoBehaviourCache", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                refreshRpcCache?.Invoke(view, null);
            }
            catch (Exception exception)
            {
                ScoutMouthAnimationPlugin.Log?.LogDebug(
                    "[ScoutmasterFace] Photon RPC cache refresh skipped: " + exception.Message);
            }
        }

        return relay;
    }

    internal void PublishChasing(bool chasing)
    {
        // Inside a room, only the view's owner publishes. Offline, the state is still kept
        // locally.
        if (cachedView == null || !cachedView || (PhotonNetwork.InRoom && !cachedView.IsMine))
            return;

        // Repeated values are dropped, so an RPC goes out only when the state changes or on the
        // first publish.
        if (hasChaseState && isChasing == chasing)
            return;

        isChasing = chasing;
        hasChaseState = true;
        // A view ID of 0 or less has no network identity, so the state stays local. The local copy
        // is already set, so only the other peers are targeted.
        if (PhotonNetwork.InRoom && cachedView.ViewID > 0)
        {
            cachedView.RPC(ChaseStateRpc, RpcTarget.Others, chasing);
        }
    }

    [PunRPC]
    public void ES_RPC_SetScoutmasterChasing(bool chasing)
    {
        // Runs on receiving peers and uses the same fields as PublishChasing, so IsChasing reads
        // the same way on every peer.
        isChasing = chasing;
        hasChaseState = true;
    }
}

[HarmonyPatch(typeof(Scoutmaster), "Start")]
internal static class ScoutmasterFaceRelayStartPatch
{
    private static void Postfix(Scoutmaster __instance)
    {
        try
        {
            ScoutmasterFaceRelay.Ensure(__instance);
        }
        catch (Exception exception)
        {
            ScoutMouthAnimationPlugin.Log?.LogError(
                "[ScoutmasterFace] Could not initialize chase-state relay: " + exception);
        }
    }
}

[HarmonyPatch(typeof(Scoutmaster), "Update")]
internal static class ScoutmasterFaceRelayUpdatePatch
{
    /// <summary>
    /// Runs every frame. Whether sprint is pressed is the only signal used for chasing.
    /// </summary>
    private static void Postfix(Scoutmaster __instance)
    {
        try
        {
            if (__instance == null)
                return;

            ScoutmasterFaceRelay relay = ScoutmasterFaceRelay.Ensure(__instance);
            Character character = __instance.GetComponent<Character>();
            if (relay == null || character == null || character.input == null)
                return;

            relay.PublishChasing(character.input.sprintIsPressed);
        }
        catch (Exception exception)
        {
            ScoutMouthAnimationPlugin.Log?.LogError(
                "[ScoutmasterFace] Chase-state update failed: " + exception);
        }
    }
}

[HarmonyPatch(typeof(CharacterClimbing), "Start")]
internal static class CharacterClimbingDriverPatch
{
    /// <summary>
    /// Used as a per-character setup hook. Every character gets a Photon relay, but only
    /// player-controlled characters get a mouth animation driver.
    /// </summary>
    private static void Postfix(CharacterClimbing __instance)
    {
        try
        {
            if (__instance == null)
            {
                return;
            }

            Character character = __instance.GetComponent<Character>();
            if (character == null)
            {
                return;
            }

            ScoutPhotonRelay.EnsureForCharacter(character);
            if (character.IsPlayerControlled)
            {
                MouthAnimationManager.EnsureDriver(character);
            }
        }
        catch (Exception e)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("CharacterClimbingDriverPatch: " + e);
        }
    }
}

internal static class HitExpressionCollisionUtility
{
    /// <summary>
    /// Tries the ragdoll collider lookup first, then the collider's parents, then the parents of
    /// the collision's game object. The first character found wins.
    /// </summary>
    internal static bool TryGetCharacter(Collision collision, out Character character)
    {
        character = null;
        if (collision == null)
        {
            return false;
        }

        Collider collider = collision.collider;
        if (collider != null)
        {
            Character candidate = null;
            if (CharacterRagdoll.TryGetCharacterFromCollider(collider, out candidate) && candidate != null)
            {
                character = candidate;
                return true;
            }

            candidate = collider.GetComponentInParent<Character>();
            if (candidate != null)
            {
                character = candidate;
                return true;
            }
        }

        if (collision.gameObject != null)
        {
            Character candidate = collision.gameObject.GetComponentInParent<Character>();
            if (candidate != null)
            {
                character = candidate;
                return true;
            }
        }

        return false;
    }
}

[HarmonyPatch(typeof(Bonkable), "Bonk", new Type[] { typeof(Collision) })]
internal static class BonkableHitExpressionPatch
{
    // Accepts only items lying on the ground with a rigidbody, an impact speed strictly above
    // minBonkVelocity, and a living, player-controlled victim. With a minimum of 3.00, a speed of
    // exactly 3.00 is rejected. Every rejection returns silently.
    private static void Postfix(Bonkable __instance, Collision coll)
    {
        try
        {
            if (__instance == null || coll == null)
            {
                return;
            }

            // The Item is looked for on the same object first, then on parents, then on children,
            // including inactive ones.
            Item item = __instance.GetComponent<Item>();
            if (item == null)
            {
                item = __instance.GetComponentInParent<Item>();
            }
            if (item == null)
            {
                item = __instance.GetComponentInChildren<Item>(true);
            }

            if (item == null || item.itemState != ItemState.Ground || item.rig == null)
            {
                return;
            }

            float impactSpeed = coll.relativeVelocity.magnitude;
            if (impactSpeed <= __instance.minBonkVelocity)
            {
                return;
            }

            if (!HitExpressionCollisionUtility.TryGetCharacter(coll, out Character victim))
            {
                return;
            }

            if (!victim.IsPlayerControlled || (victim.data != null && victim.data.dead))
            {
                return;
            }

            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[HitExpression] Valid dropped-item bonk. Item='" + item.name + "', victim='" + victim.name + "', speed=" + impactSpeed.ToString("0.00") + ", minimum=" + __instance.minBonkVelocity.ToString("0.00") + ".");
            MouthAnimationManager.NotifyBonkHit(victim);
        }
        catch (Exception e)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("BonkableHitExpressionPatch: " + e);
        }
    }
}
