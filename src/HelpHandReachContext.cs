/*
 * Plays help-hand mouth expressions when the local player reaches toward someone who can be
 * helped, by running a Reach-time check after the game's own CharacterGrabbing methods. After each
 * Reach call, the postfix gathers nearby targets that are within 4 units and 60 degrees of the
 * helper's look direction and that TargetCanBeHelped accepts. ActivePullTargets is shared state
 * keyed by helper: it holds the previous call's target set, so MouthAnimationManager is notified
 * only when a target newly enters that set. The start-reaching patch signals reach start for
 * player-controlled characters, and the stop-reaching patch clears the helper's entry.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Derives the helper/target association for help-hand expressions from the
/// CharacterGrabbing reach validation, using the same nearby target checks.
/// </summary>
internal static class HelpHandReachContext
{
    /// <summary>
    /// Reflected handle to the private field. ResolveHelper falls back to component lookups if
    /// reading it yields no Character.
    /// </summary>
    internal static readonly FieldInfo CharacterField = AccessTools.Field(typeof(CharacterGrabbing), "character");
    /// <summary>
    /// Keyed by helper GetInstanceID. Each value holds the target instance IDs found on that
    /// helper's last Reach postfix.
    /// </summary>
    internal static readonly Dictionary<int, HashSet<int>> ActivePullTargets = new Dictionary<int, HashSet<int>>();

    /// <summary>
    /// Tries the reflected field first, then a Character on the same object, then one on a parent.
    /// Returns null for a null grabbing or when none is found.
    /// </summary>
    internal static Character ResolveHelper(CharacterGrabbing grabbing)
    {
        if (grabbing == null) return null;
        try
        {
            // The c != null test is Unity's null check, so a destroyed Character falls through to
            // the component lookups.
            if (CharacterField?.GetValue(grabbing) is Character c && c != null) return c;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning($"[HelpHandExpression] Could not read CharacterGrabbing.character: {ex.Message}");
        }

        Character fallback = grabbing.GetComponent<Character>();
        if (fallback == null) fallback = grabbing.GetComponentInParent<Character>();
        return fallback;
    }

    internal static void ClearHelper(Character helper)
    {
        // Null helpers are ignored, and removing a key that is absent does nothing.
        if (helper != null) ActivePullTargets.Remove(helper.GetInstanceID());
    }
}

[HarmonyPatch(typeof(CharacterGrabbing), "Reach")]
internal static class CharacterGrabbingReachExpressionPatch
{
    private static void Postfix(CharacterGrabbing __instance)
    {
        try
        {
            Character helper = HelpHandReachContext.ResolveHelper(__instance);
            // Only the locally owned, currently reaching helper is tracked. Otherwise its entry is
            // dropped, so targets notify afresh on the next reach.
            if (helper == null || helper.data == null || helper.refs == null || helper.refs.view == null || !helper.refs.view.IsMine || !helper.data.isReaching)
            {
                HelpHandReachContext.ClearHelper(helper);
                return;
            }

            int helperId = helper.GetInstanceID();
            HashSet<int> lastTargets = null;
            bool hadTargets = HelpHandReachContext.ActivePullTargets.TryGetValue(helperId, out lastTargets);
            HashSet<int> currentTargets = new HashSet<int>();

            foreach (Character target in Character.AllCharacters)
            {
                if (target == null || target == helper || target.data == null) continue;

                float distance = Vector3.Distance(helper.Center, target.Center);
                // For example, a target 4.5 units away is skipped.
                if (distance > 4f) continue;

                // Angle between the look direction and the direction to the target. A target
                // straight to the side is at 90 degrees and is skipped.
                float angle = Vector3.Angle(helper.data.lookDirection, target.Center - helper.Center);
                if (angle > 60f) continue;
                if (!CharacterGrabbing.TargetCanBeHelped(target, helper)) continue;

                int targetId = target.GetInstanceID();
                currentTargets.Add(targetId);
                // The target is recorded before this check so it stays tracked, but notifications
                // fire only on the call where it first appears.
                if (hadTargets && lastTargets.Contains(targetId)) continue;

                ScoutMouthAnimationPlugin.Log?.LogInfo($"[HelpHandExpression] Original PEAK Reach target confirmed. Helper='{helper.name}', target='{target.name}'. Playing HelpHand_2 for helper and HelpHand_0 -> HelpHand_1 for target.");
                MouthAnimationManager.NotifyHelpHandHelper(helper);
                MouthAnimationManager.NotifyHelpHandPulled(target);
            }

            // Replacing the set lets a target that left the cone notify again when it returns. An
            // empty result removes the entry instead of storing an empty set.
            if (currentTargets.Count > 0) HelpHandReachContext.ActivePullTargets[helperId] = currentTargets;
            else HelpHandReachContext.ActivePullTargets.Remove(helperId);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError($"CharacterGrabbingReachExpressionPatch Postfix: {ex}");
        }
    }
}

[HarmonyPatch(typeof(CharacterGrabbing), "RPCA_StartReaching")]
internal static class CharacterGrabbingStartReachingExpressionPatch
{
    private static void Postfix(CharacterGrabbing __instance)
    {
        try
        {
            Character helper = HelpHandReachContext.ResolveHelper(__instance);
            // Non-player-controlled characters get no reach-start expression.
            if (helper == null || !helper.IsPlayerControlled) return;
            MouthAnimationManager.NotifyReachStarted(helper);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError($"CharacterGrabbingStartReachingExpressionPatch: {ex}");
        }
    }
}

[HarmonyPatch(typeof(CharacterGrabbing), "RPCA_StopReaching")]
internal static class CharacterGrabbingStopReachingExpressionPatch
{
    private static void Postfix(CharacterGrabbing __instance)
    {
        Character helper = HelpHandReachContext.ResolveHelper(__instance);
        // Clearing here makes the next reach treat every target as new.
        HelpHandReachContext.ClearHelper(helper);
    }
}
