/*
 * Tracks whether an item is part of a feeding interaction and starts the fed character's mouth
 * animation. Postfixes on Item's secondary-use start, finish and cancel keep a set of items in
 * use-on-friend secondary use. The Character.FeedItem patch counts nested feed calls per item.
 * After a call completes, it stamps a short completion deadline and starts chewing or the
 * drink-end animation when the recipient is local. IsFeedingItem combines the three states for
 * callers to query.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Preserves the semantic origin of a food interaction. Item.SecondaryUse is
/// also used by non-consumable interactions, especially bugles, so the food
/// patch must observe the interaction rather than merely the SecondaryUse key.
/// The completion window covers the gap between the item's own secondary use
/// and Character.FeedItem.
/// </summary>
internal static class FeedMouthAnimationContext
{
    /// <summary>
    /// Seconds of unscaled time. A feed completed at 100.0 keeps IsFeedingItem true until 101.5.
    /// </summary>
    private const float CompletedFeedSuppressionDuration = 1.5f;

    private static readonly HashSet<int> ActiveSecondaryItems =
        new HashSet<int>();

    /// <summary>
    /// A depth counter rather than a flag, so a re-entered FeedItem for the same item stays active
    /// until its outermost call ends.
    /// </summary>
    private static readonly Dictionary<int, int> ActiveFeedCallDepth =
        new Dictionary<int, int>();

    private static readonly Dictionary<int, float> RecentlyCompletedFeedItems =
        new Dictionary<int, float>();

    /// <summary>
    /// Null maps to 0, but every caller checks for null first, so 0 never enters the collections.
    /// </summary>
    private static int GetItemId(Item item)
    {
        return item != null ? item.GetInstanceID() : 0;
    }

    internal static void BeginSecondaryUse(Item item)
    {
        // Only items with canUseOnFriend are recorded, so other secondary uses never count as
        // feeding.
        if (item == null || !item.canUseOnFriend)
        {
            return;
        }

        ActiveSecondaryItems.Add(GetItemId(item));
    }

    internal static void CompleteSecondaryUse(Item item)
    {
        if (item == null)
        {
            return;
        }

        int itemId = GetItemId(item);
        ActiveSecondaryItems.Remove(itemId);
    }

    internal static void CancelSecondaryUse(Item item)
    {
        if (item == null)
        {
            return;
        }

        // Unlike CompleteSecondaryUse, a cancel also drops any recent-completion marker.
        int itemId = GetItemId(item);
        ActiveSecondaryItems.Remove(itemId);
        RecentlyCompletedFeedItems.Remove(itemId);
    }

    internal static void BeginFeedCall(Item item)
    {
        if (item == null)
        {
            return;
        }

        int itemId = GetItemId(item);
        ActiveFeedCallDepth.TryGetValue(itemId, out int depth);
        ActiveFeedCallDepth[itemId] = depth + 1;
    }

    internal static void EndFeedCall(Item item)
    {
        if (item == null)
        {
            return;
        }

        int itemId = GetItemId(item);
        if (!ActiveFeedCallDepth.TryGetValue(itemId, out int depth))
        {
            return;
        }

        // Removing the key at depth 1 keeps an entry present only while its count is positive.
        if (depth > 1)
        {
            ActiveFeedCallDepth[itemId] = depth - 1;
        }
        else
        {
            ActiveFeedCallDepth.Remove(itemId);
        }
    }

    internal static void MarkFeedCompleted(Item item)
    {
        if (item == null)
        {
            return;
        }

        // Unscaled time is used so the window does not stretch or shrink with Time.timeScale.
        RecentlyCompletedFeedItems[GetItemId(item)] =
            UnityEngine.Time.unscaledTime +
            CompletedFeedSuppressionDuration;
    }

    internal static bool IsFeedInteractionActive(Item item)
    {
        if (item == null)
        {
            return false;
        }

        int itemId = GetItemId(item);
        return ActiveSecondaryItems.Contains(itemId) ||
            (ActiveFeedCallDepth.TryGetValue(itemId, out int depth) &&
                depth > 0);
    }

    internal static void ClearCompletedFeedMarker(Item item)
    {
        if (item != null)
        {
            RecentlyCompletedFeedItems.Remove(GetItemId(item));
        }
    }

    /// <summary>
    /// Determines if the item is being fed, either through an active SecondaryUse
    /// interaction or Character.FeedItem call, or through a recently completed
    /// Character.FeedItem call.
    /// </summary>
    /// <param name="item">The item to check.</param>
    /// <returns>True if the item is part of an active or recent food interaction.</returns>
    internal static bool IsFeedingItem(Item item)
    {
        if (item == null)
        {
            return false;
        }

        if (IsFeedInteractionActive(item))
        {
            return true;
        }

        int itemId = GetItemId(item);
        if (RecentlyCompletedFeedItems.TryGetValue(itemId, out float completedAt))
        {
            if (UnityEngine.Time.unscaledTime <= completedAt)
            {
                return true;
            }

            // Expired markers are removed only lazily here, or by the cancel and clear methods.
            RecentlyCompletedFeedItems.Remove(itemId);
        }

        return false;
    }
}

/// <summary>
/// Records only items that the game reports as Use-On-Friend-capable at the
/// start of their own secondary-use state.
/// </summary>
[HarmonyPatch(typeof(Item), "StartUseSecondary")]
internal static class ItemStartFeedMouthContextPatch
{
    private static void Postfix(Item __instance)
    {
        FeedMouthAnimationContext.BeginSecondaryUse(__instance);
    }
}

[HarmonyPatch(typeof(Item), "FinishCastSecondary")]
internal static class ItemFinishFeedMouthContextPatch
{
    private static void Postfix(Item __instance)
    {
        FeedMouthAnimationContext.CompleteSecondaryUse(__instance);
    }
}

[HarmonyPatch]
internal static class ItemCancelFeedMouthContextPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Item), "CancelUseSecondary",
            Type.EmptyTypes);
    }

    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    private static void Postfix(Item __instance)
    {
        FeedMouthAnimationContext.CancelSecondaryUse(__instance);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.FeedItem), new[] { typeof(Item) })]
internal static class CharacterFeedMouthAnimationPatch
{
    // Per-call state that Harmony hands from Prefix to Postfix and Finalizer through __state.
    private sealed class FeedState
    {
        internal Item Item;
        internal bool IsFood;
        internal bool IsDrink;
        internal bool ContextStarted;
    }

    private static void Prefix(Character __instance, Item item,
        out FeedState __state)
    {
        // Always assigned, so the later stages receive an object. Item stays null for items that
        // are neither food nor drink.
        __state = new FeedState();

        if (__instance == null || item == null)
        {
            return;
        }

        bool isDrink = DrinkingItemDetector.IsDrink(item);
        bool eligibleForFeedContext = isDrink ||
            EatingFoodDetector.IsFood(item);
        if (!eligibleForFeedContext)
        {
            return;
        }

        __state.Item = item;
        // An item detected as both drink and food is treated as a drink only.
        __state.IsFood = !isDrink;
        __state.IsDrink = isDrink;

        FeedMouthAnimationContext.BeginFeedCall(item);
        __state.ContextStarted = true;
    }

    private static void Postfix(Character __instance, FeedState __state)
    {
        try
        {
            if (__instance == null || __state?.Item == null)
            {
                return;
            }

            // The completion window is stamped for any recipient. The animations below start only
            // when the recipient is local.
            FeedMouthAnimationContext.MarkFeedCompleted(__state.Item);

            if (__state.IsFood && __instance.IsLocal)
            {
                ScoutMouthAnimationPlugin.Log?.LogInfo(
                    "[FeedAnimation] Food fed to '" + __instance.name +
                    "'. Starting recipient-only chewing.");

                MouthAnimationManager.StartChewing(__instance);
            }
            else if (__state.IsDrink && __instance.IsLocal)
            {
                ScoutMouthAnimationPlugin.Log?.LogInfo(
                    "[FeedAnimation] Drink fed to '" + __instance.name +
                    "'. Starting recipient-only DrinkMouthEnd.");

                MouthAnimationManager.StartDrinkingEnd(__instance);
            }
        }
        catch (Exception exception)
        {
            ScoutMouthAnimationPlugin.Log?.LogError(
                "CharacterFeedMouthAnimationPatch Postfix: " + exception);
        }
    }

    // Harmony runs this even when FeedItem throws, so the depth is always unwound when the Prefix
    // raised it. Returning __exception unchanged lets any original exception propagate.
    private static Exception Finalizer(
        Exception __exception, FeedState __state)
    {
        if (__state?.ContextStarted == true && __state.Item != null)
        {
            FeedMouthAnimationContext.EndFeedCall(__state.Item);
        }

        return __exception;
    }
}
