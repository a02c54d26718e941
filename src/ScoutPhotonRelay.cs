/*
 * Lets facial-expression events made on the owning client (sweat, zombie bite, campfire hold and
 * ignition, spore bomb explosion and knockback) reach other players as Photon PUN RPCs and be
 * applied there, and detects slips. Each sender checks that the view is live and owned locally,
 * makes sure a relay sits on that view, and sends to the other clients. Each receiving handler
 * drops calls on the owning client, finds the Character, and passes the event to the expression
 * code. The sliding state is read through a method found once by reflection. Harmony postfixes on
 * the banana peel and jellyfish triggers route those slips to the same slip expression.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Only one relay may sit on a GameObject, so EnsureForView can find the existing one with
/// GetComponent instead of stacking copies.
/// </summary>
[DisallowMultipleComponent]
public sealed class ScoutPhotonRelay : MonoBehaviour
{
    /// <summary>
    /// PUN finds RPCs by method name, so each of these strings must match its [PunRPC] method below
    /// exactly, or the RPC will not be delivered.
    /// </summary>
    private const string SweatRpcName = "ES_RPC_ApplySweatState";

    private const string ZombieBiteRpcName = "ES_RPC_ApplyZombieBite";

    private const string CampfireHoldRpcName = "ES_RPC_ApplyCampfireHold";
    private const string CampfireIgnitionRpcName = "ES_RPC_ApplyCampfireIgnition";

    private const string SporeBombExplosionRpcName = "ES_RPC_NotifySporeBombExplosion";
    private const string SporeBombKnockbackRpcName = "ES_RPC_ApplySporeBombKnockback";

    /// <summary>
    /// Set in Awake and replaced by EnsureForView when the view changes; the RPC handlers fall back
    /// to GetComponent while it is null.
    /// </summary>
    private PhotonView cachedView;
    private static MethodInfo refreshRpcCacheMethod;
    /// <summary>
    /// Set to true before the lookup so a failed lookup is not repeated; a null
    /// refreshRpcCacheMethod then makes each refresh a no-op.
    /// </summary>
    private static bool refreshRpcCacheMethodResolved;

    private void Awake()
    {
        cachedView = GetComponent<PhotonView>();
    }


    /// <summary>
    /// Tries the character's refs.view first, then the character's own object, its children
    /// (inactive ones included), then its parents; returns null for a null character or when no
    /// view is found.
    /// </summary>
    internal static PhotonView ResolveViewForCharacter(Character character)
    {
        if (character == null) return null;
        PhotonView view = null;
        if (character.refs != null) view = character.refs.view;
        if (view == null) view = character.GetComponent<PhotonView>();
        if (view == null) view = character.GetComponentInChildren<PhotonView>(true);
        if (view == null) view = character.GetComponentInParent<PhotonView>();
        return view;
    }

    internal static ScoutPhotonRelay EnsureForCharacter(Character character)
    {
        PhotonView view = ResolveViewForCharacter(character);
        return view != null ? EnsureForView(view) : null;
    }

    /// <summary>
    /// The extra !view check uses Unity's overloaded bool to reject a destroyed view that still
    /// passes a plain C# null check. The cache is refreshed only when the relay was just added or
    /// was bound to a different view, so repeat sends do not pay for a refresh.
    /// </summary>
    private static ScoutPhotonRelay EnsureForView(PhotonView view)
    {
        if (view == null || !view || view.gameObject == null) return null;
        ScoutPhotonRelay relay = view.GetComponent<ScoutPhotonRelay>();
        bool cacheNeedsRefresh = false;
        if (relay == null)
        {
            relay = view.gameObject.AddComponent<ScoutPhotonRelay>();
            cacheNeedsRefresh = true;
        }
        if (relay.cachedView != view)
        {
            relay.cachedView = view;
            cacheNeedsRefresh = true;
        }
        if (cacheNeedsRefresh) RefreshRpcBehaviourCache(view);
        return relay;
    }

    /// <summary>
    /// Refreshes even when EnsureForView made no change, so on a first call the cache may be
    /// refreshed twice.
    /// </summary>
    internal static void RefreshRpcCacheForCharacter(Character character)
    {
        PhotonView view = ResolveViewForCharacter(character);
        if (view == null) return;
        EnsureForView(view);
        RefreshRpcBehaviourCache(view);
    }

    /// <summary>
    /// The method is looked up by name with public and non-public flags. Any failure is logged at
    /// debug level and swallowed, so a send still goes ahead.
    /// </summary>
    private static void RefreshRpcBehaviourCache(PhotonView view)
    {
        if (view == null || !view) return;
        try
        {
            // Refresh PUN's RPC method cache after the relay is attached dynamically.
            if (!refreshRpcCacheMethodResolved)
            {
                refreshRpcCacheMethodResolved = true;
                refreshRpcCacheMethod = typeof(PhotonView).GetMethod(
                    "RefreshRpcMonoBehaviourCache",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            refreshRpcCacheMethod?.Invoke(view, null);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogDebug("[PhotonRelay] RPC cache refresh skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// A send goes ahead only inside a room, from the owning client, on an active view with a
    /// positive ViewID. The Find check makes sure the view registered under that ID is this very
    /// instance, so a stale or duplicate object carrying the same ID returns false.
    /// </summary>
    private static bool IsLiveOwnedView(PhotonView view)
    {
        if (!PhotonNetwork.InRoom || view == null || !view || !view.isActiveAndEnabled) return false;
        if (!view.IsMine || view.ViewID <= 0) return false;
        PhotonView resolved = PhotonView.Find(view.ViewID);
        return resolved != null && resolved == view;
    }

    /// <summary>
    /// Returns true only when view.RPC did not throw. RpcTarget.Others leaves the sender out, so
    /// the local client does not run its own handler through this path.
    /// </summary>
    internal static bool SendSweatState(PhotonView view, bool active)
    {
        if (!IsLiveOwnedView(view)) return false;
        if (EnsureForView(view) == null) return false;

        try
        {
            // The argument order and types must match the parameters of ES_RPC_ApplySweatState.
            view.RPC(SweatRpcName, RpcTarget.Others, active);
            return true;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[SweatNetwork] PUN RPC send failed for ViewID " + view.ViewID + ": " + ex);
            return false;
        }
    }

    /// <summary>
    /// This RPC has no payload; the receiving side only needs to know which character's view it
    /// arrived on.
    /// </summary>
    internal static bool SendZombieBiteExpression(PhotonView view)
    {
        if (!IsLiveOwnedView(view)) return false;
        if (EnsureForView(view) == null) return false;

        try
        {
            view.RPC(ZombieBiteRpcName, RpcTarget.Others);
            return true;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[ZombieBiteExpression] PUN RPC send failed for ViewID " + view.ViewID + ": " + ex);
            return false;
        }
    }

    /// <summary>
    /// The eye and mouth indices are sent as given, with no range check here, and reach
    /// SetCampfireHoldFace unchanged.
    /// </summary>
    internal static bool SendCampfireHoldState(PhotonView view, bool held, int eyesIndex, int mouthIndex)
    {
        if (!IsLiveOwnedView(view) || EnsureForView(view) == null) return false;
        try
        {
            view.RPC(CampfireHoldRpcName, RpcTarget.Others, held, eyesIndex, mouthIndex);
            return true;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[CampfireExpression] Hold RPC send failed for ViewID " + view.ViewID + ": " + ex);
            return false;
        }
    }

    /// <summary>
    /// The arguments are sent in the order eyes, mouth, position, eventId, which must match
    /// ES_RPC_ApplyCampfireIgnition's parameter list.
    /// </summary>
    internal static bool SendCampfireIgnition(PhotonView view, int eyesIndex, int greatMouthIndex, Vector3 firePosition, int eventId)
    {
        if (!IsLiveOwnedView(view) || EnsureForView(view) == null) return false;
        try
        {
            view.RPC(
                CampfireIgnitionRpcName,
                RpcTarget.Others,
                eyesIndex,
                greatMouthIndex,
                firePosition,
                eventId);
            return true;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[CampfireExpression] Ignition RPC send failed for ViewID " + view.ViewID + ": " + ex);
            return false;
        }
    }

    /// <summary>
    /// The eventId goes along with the position so the receiving tracker can key the explosion by
    /// it.
    /// </summary>
    internal static bool SendSporeBombExplosion(PhotonView view, int eventId, Vector3 position)
    {
        if (!IsLiveOwnedView(view) || EnsureForView(view) == null) return false;
        try
        {
            view.RPC(SporeBombExplosionRpcName, RpcTarget.Others, eventId, position);
            return true;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[SporeBombExpression] Explosion RPC send failed for ViewID " + view.ViewID + ": " + ex);
            return false;
        }
    }

    /// <summary>
    /// Only the eventId is sent; the knockback handler passes it on with the resolved character.
    /// </summary>
    internal static bool SendSporeBombKnockback(PhotonView view, int eventId)
    {
        if (!IsLiveOwnedView(view) || EnsureForView(view) == null) return false;
        try
        {
            view.RPC(SporeBombKnockbackRpcName, RpcTarget.Others, eventId);
            return true;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[SporeBombExpression] Knockback RPC send failed for ViewID " + view.ViewID + ": " + ex);
            return false;
        }
    }

    /// <summary>
    /// Looks on this object first, then its parents, then its children including inactive ones;
    /// returns null when none is found.
    /// </summary>
    private Character ResolveCharacter()
    {
        Character character = GetComponent<Character>();
        if (character == null) character = GetComponentInParent<Character>();
        if (character == null) character = GetComponentInChildren<Character>(true);
        return character;
    }

    /// <summary>
    /// Each handler returns early when the view is owned locally, so the owner never applies a
    /// remote copy of its own event.
    /// </summary>
    [PunRPC]
    public void ES_RPC_ApplySweatState(bool active)
    {
        PhotonView view = cachedView != null ? cachedView : GetComponent<PhotonView>();
        if (view != null && view.IsMine) return;

        Character character = ResolveCharacter();
        if (character == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[SweatNetwork] Received sweat RPC but Character could not be resolved. ViewID=" + (view != null ? view.ViewID : -1) + ".");
            return;
        }

        // The overlay controller is added on first use when the character has none yet.
        ScoutSweatOverlayController controller = character.GetComponent<ScoutSweatOverlayController>();
        if (controller == null) controller = character.gameObject.AddComponent<ScoutSweatOverlayController>();
        controller.ApplyRemoteSweatState(active);
    }

    [PunRPC]
    public void ES_RPC_ApplyZombieBite()
    {
        PhotonView view = cachedView != null ? cachedView : GetComponent<PhotonView>();
        if (view != null && view.IsMine) return;

        Character character = ResolveCharacter();
        if (character == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[ZombieBiteExpression] Received bite RPC but Character could not be resolved. ViewID=" +
                (view != null ? view.ViewID : -1) + ".");
            return;
        }

        // Logged at Info level, so each received bite shows up in the log.
        ScoutMouthAnimationPlugin.Log?.LogInfo("[ZombieBiteExpression] Remote PUN RPC received for '" + character.name + "'.");
        MouthAnimationManager.NotifyRemoteZombieBite(character);
    }

    [PunRPC]
    public void ES_RPC_ApplyCampfireHold(bool held, int eyesIndex, int mouthIndex)
    {
        PhotonView view = cachedView != null ? cachedView : GetComponent<PhotonView>();
        if (view != null && view.IsMine) return;
        Character character = ResolveCharacter();
        if (character == null) return;
        MouthAnimationManager.SetCampfireHoldFace(character, held, eyesIndex, mouthIndex);
    }

    [PunRPC]
    public void ES_RPC_ApplyCampfireIgnition(int eyesIndex, int greatMouthIndex, Vector3 firePosition, int eventId)
    {
        PhotonView view = cachedView != null ? cachedView : GetComponent<PhotonView>();
        if (view != null && view.IsMine) return;
        Character character = ResolveCharacter();
        if (character == null) return;
        MouthAnimationManager.ApplyCampfireIgnition(character, eyesIndex, greatMouthIndex, firePosition, eventId);
    }

    [PunRPC]
    public void ES_RPC_NotifySporeBombExplosion(int eventId, Vector3 position)
    {
        PhotonView view = cachedView != null ? cachedView : GetComponent<PhotonView>();
        if (view != null && view.IsMine) return;
        // No Character is resolved here; the explosion is registered only by its eventId and
        // position.
        SporeBombExplosionTracker.RegisterNetworkExplosion(eventId, position);
    }

    [PunRPC]
    public void ES_RPC_ApplySporeBombKnockback(int eventId)
    {
        PhotonView view = cachedView != null ? cachedView : GetComponent<PhotonView>();
        if (view != null && view.IsMine) return;
        Character character = ResolveCharacter();
        if (character == null) return;
        MouthAnimationManager.NotifyRemoteSporeBombKnockback(character, eventId);
    }
}
/// <summary>
/// Reads a character's sliding state through an IsSliding method found at runtime. It prefers a
/// compiled delegate, then an instance method invoke, then a static IsSliding(Character) helper. A
/// false return means the state could not be read, which is kept separate from isSliding being
/// false.
/// </summary>
internal static class CharacterSlipStateDetector
{
    private static bool resolved;
    private static MethodInfo instanceIsSliding;
    private static MethodInfo extensionIsSliding;
    private static Func<Character, bool> isSlidingDelegate;
    private static bool loggedMissingMethod;
    private static bool loggedInvocationFailure;
    /// <summary>
    /// One shared argument array is reused for the static-helper invoke, and its slot is
    /// overwritten on each call.
    /// </summary>
    private static readonly object[] OneCharacterArgument = new object[1];

    internal static bool TryGetIsSliding(Character character, out bool isSliding)
    {
        isSliding = false;
        if (character == null) return false;
        // ResolveMethods sets resolved first, so the assembly scan runs at most once even when
        // nothing is found.
        if (!resolved) ResolveMethods();

        try
        {
            if (isSlidingDelegate != null)
            {
                isSliding = isSlidingDelegate(character);
                return true;
            }
            // These Invoke paths are used only when delegate creation failed; a result that is not
            // a bool falls through to return false.
            if (instanceIsSliding != null)
            {
                object value = instanceIsSliding.Invoke(character, null);
                if (value is bool sliding)
                {
                    isSliding = sliding;
                    return true;
                }
            }
            else if (extensionIsSliding != null)
            {
                OneCharacterArgument[0] = character;
                object value = extensionIsSliding.Invoke(null, OneCharacterArgument);
                if (value is bool sliding)
                {
                    isSliding = sliding;
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Only the first failure is logged, so a throwing method cannot flood the log on every
            // query.
            if (!loggedInvocationFailure)
            {
                loggedInvocationFailure = true;
                ScoutMouthAnimationPlugin.Log?.LogWarning("[SlipExpression] Could not query Character.IsSliding: " + ex.GetType().Name + ": " + ex.Message + ". Hazard-specific slip hooks remain active.");
            }
        }
        return false;
    }

    private static void ResolveMethods()
    {
        resolved = true;
        // Looks for a parameterless instance method; it is accepted only when it returns bool.
        instanceIsSliding = AccessTools.Method(typeof(Character), "IsSliding", Type.EmptyTypes);
        if (instanceIsSliding != null && instanceIsSliding.ReturnType == typeof(bool))
        {
            try { isSlidingDelegate = (Func<Character, bool>)Delegate.CreateDelegate(typeof(Func<Character, bool>), instanceIsSliding); }
            catch { isSlidingDelegate = null; }
            ScoutMouthAnimationPlugin.Log?.LogInfo("[SlipExpression] Resolved Character.IsSliding() instance method. Delegate=" + (isSlidingDelegate != null) + ".");
            return;
        }

        // Cleared so that an IsSliding with a non-bool return type is not invoked later.
        instanceIsSliding = null;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            // A partial load still gives the types that did load, with null entries for the rest,
            // which is why nulls are skipped below.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            catch { continue; }

            foreach (Type type in types)
            {
                if (type == null) continue;
                MethodInfo[] methods;
                try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static); }
                catch { continue; }

                foreach (MethodInfo method in methods)
                {
                    // The first static method named IsSliding that returns bool, is not generic
                    // and takes exactly one Character is used, and the scan stops there.
                    if (!string.Equals(method.Name, "IsSliding", StringComparison.Ordinal) || method.ReturnType != typeof(bool) || method.ContainsGenericParameters) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != 1 || parameters[0].ParameterType != typeof(Character)) continue;
                    extensionIsSliding = method;
                    try { isSlidingDelegate = (Func<Character, bool>)Delegate.CreateDelegate(typeof(Func<Character, bool>), method); }
                    catch { isSlidingDelegate = null; }
                    ScoutMouthAnimationPlugin.Log?.LogInfo("[SlipExpression] Resolved IsSliding(Character) helper: " + (type.FullName ?? type.Name) + "." + method.Name + ". Delegate=" + (isSlidingDelegate != null) + ".");
                    return;
                }
            }
        }

        // Since resolved is already true, this warning can be reached only once in practice.
        if (!loggedMissingMethod)
        {
            loggedMissingMethod = true;
            ScoutMouthAnimationPlugin.Log?.LogWarning("[SlipExpression] Character.IsSliding() was not found in loaded assemblies. BananaPeel and SlipperyJellyfish event hooks remain as fallback.");
        }
    }
}

/// <summary>
/// Resolves a slip target from a Photon ViewID and starts the slip expression. Non-positive IDs are
/// ignored, and a missing view or Character is only logged at debug level. Exceptions are logged
/// rather than rethrown, so a failure here does not escape into the patched game method.
/// </summary>
internal static class SlipExpressionTarget
{
    internal static void Apply(int viewId, string source)
    {
        try
        {
            if (viewId <= 0) return;
            PhotonView view = PhotonView.Find(viewId);
            if (view == null)
            {
                ScoutMouthAnimationPlugin.Log?.LogDebug("[SlipExpression] Target PhotonView " + viewId + " was not found. Source=" + source + ".");
                return;
            }

            Character character = view.GetComponent<Character>();
            if (character == null) character = view.GetComponentInParent<Character>();
            if (character == null)
            {
                ScoutMouthAnimationPlugin.Log?.LogDebug("[SlipExpression] Character was not found on target PhotonView " + viewId + ". Source=" + source + ".");
                return;
            }
            MouthAnimationManager.NotifySlip(character, source);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[SlipExpression] Failed to apply slip expression. Source=" + source + ": " + ex);
        }
    }
}

/// <summary>
/// TargetMethod picks BananaPeel.RPCA_TriggerBanana(int); Prepare returns false when it is missing,
/// so Harmony skips this patch instead of failing to apply it.
/// </summary>
[HarmonyPatch]
internal static class BananaPeelSlipEyesPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(BananaPeel), "RPCA_TriggerBanana", new Type[] { typeof(int) });
    }

    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    /// <summary>
    /// Harmony binds postfix parameters by name, so viewID must keep the target method's parameter
    /// name.
    /// </summary>
    private static void Postfix(int viewID)
    {
        SlipExpressionTarget.Apply(viewID, "BananaPeel");
    }
}

/// <summary>
/// Patches SlipperyJellyfish.Trigger(int) in the same way, and Prepare likewise skips the patch
/// when that method is missing.
/// </summary>
[HarmonyPatch]
internal static class SlipperyJellyfishSlipEyesPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(SlipperyJellyfish), "Trigger", new Type[] { typeof(int) });
    }

    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    /// <summary>
    /// targetID must match the Trigger parameter's name for Harmony to pass the value in.
    /// </summary>
    private static void Postfix(int targetID)
    {
        SlipExpressionTarget.Apply(targetID, "SlipperyJellyfish");
    }
}
