/*
 * Harmony patches that drive drink mouth animations from item use. Starting primary use on a drink
 * starts the drinking animation, cancelling it cancels the animation, and a finished use starts
 * the DrinkMouthEnd sequence. Single-use drinks finish through Item.Consume: its prefix resolves
 * the consuming Character and hands it to the postfix through Harmony's __state. Drinks carrying
 * an Action_ReduceUses component instead finish per dose in ReduceUsesRPC. Every patch skips items
 * tied to a feed interaction, and each logs exceptions rather than disturbing the game method it
 * wraps.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

[HarmonyPatch(typeof(Item), nameof(Item.StartUsePrimary))]
internal static class ItemStartDrinkingPatch
{
    private static void Postfix(Item __instance)
    {
        try
        {
            // An active feed interaction returns before the marker is cleared, so the state of
            // that feed is left untouched.
            if (__instance == null || FeedMouthAnimationContext.IsFeedInteractionActive(__instance))
                return;

            // The completed-feed marker is cleared before the drink check, so any ordinary use of
            // the item drops it, whether or not the item is a drink.
            FeedMouthAnimationContext.ClearCompletedFeedMarker(__instance);

            if (!DrinkingItemDetector.IsDrink(__instance))
                return;

            // Only the holding character is animated. With no holder, nothing starts.
            Character character = __instance.holderCharacter;
            if (character != null)
            {
                ScoutMouthAnimationPlugin.Log?.LogInfo(
                    "[DrinkAnimation] Drinking started for item '" + __instance.name +
                    "' (UI name='" + (__instance.UIData != null ? __instance.UIData.itemName : "<none>") + "').");
                MouthAnimationManager.StartDrinking(character);
            }
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("StartDrinkingPatch: " + ex);
        }
    }
}

[HarmonyPatch(typeof(Item), nameof(Item.CancelUsePrimary))]
internal static class ItemCancelDrinkingPatch
{
    private static void Postfix(Item __instance)
    {
        try
        {
            if (__instance == null || FeedMouthAnimationContext.IsFeedInteractionActive(__instance))
                return;

            FeedMouthAnimationContext.ClearCompletedFeedMarker(__instance);

            if (!DrinkingItemDetector.IsDrink(__instance))
                return;

            Character character = __instance.holderCharacter;
            // This uses the same holder lookup as the start patch, so the cancel reaches the
            // character whose animation was started there.
            if (character != null)
                MouthAnimationManager.CancelDrinking(character);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("CancelDrinkingPatch: " + ex);
        }
    }
}

[HarmonyPatch(typeof(Item), nameof(Item.Consume))]
internal static class ItemConsumeDrinkingPatch
{
    /// <summary>
    /// The Consume prefix reports the consuming Character through __state, and Harmony passes it to
    /// the Postfix. Every early return leaves it null, so the Postfix then does nothing. __args is
    /// the original call's argument array.
    /// </summary>
    private static void Prefix(Item __instance, object[] __args, out Character __state)
    {
        __state = null;

        try
        {
            if (__instance == null || FeedMouthAnimationContext.IsFeedingItem(__instance))
                return;
            if (!DrinkingItemDetector.IsDrink(__instance))
                return;

            // Drinks with an Action_ReduceUses component get their DrinkMouthEnd per dose from
            // MultiUseDrinkReduceUsesPatch. Returning here keeps the end sequence from being
            // started in both places.
            if (__instance.GetComponentInChildren<Action_ReduceUses>(true) != null)
                return;

            __state = __instance.holderCharacter;

            // If the holder is unavailable, resolve the character from the call's
            // arguments (PhotonView, Character or PhotonView ID).
            if (__state == null && __args != null)
            {
                // Arguments are tried in order, and the first one that yields a Character wins.
                // For example, with (a PhotonView without a Character, 42), the view is passed
                // over by continue and view ID 42 is then looked up.
                foreach (object arg in __args)
                {
                    PhotonView argView = arg as PhotonView;
                    if (argView != null)
                    {
                        __state = argView.GetComponent<Character>();
                        if (__state != null)
                            break;
                        continue;
                    }

                    Character argCharacter = arg as Character;
                    if (argCharacter != null)
                    {
                        __state = argCharacter;
                        break;
                    }

                    // Only positive ints are treated as PhotonView IDs; 0 and negative values are
                    // ignored. The parent lookup covers a view that sits on a child object of the
                    // Character.
                    if (arg is int characterViewIdArg && characterViewIdArg > 0)
                    {
                        PhotonView consumerView = PhotonNetwork.GetPhotonView(characterViewIdArg);
                        if (consumerView == null)
                            continue;
                        __state = consumerView.GetComponent<Character>();
                        if (__state == null)
                            __state = consumerView.GetComponentInParent<Character>();
                        if (__state != null)
                            break;
                    }
                }
            }

            if (__state != null)
            {
                ScoutMouthAnimationPlugin.Log?.LogInfo(
                    "[DrinkAnimation] Consume captured for '" + __instance.name +
                    "', character='" + __state.name + "'. End sequence will play for this use.");
            }
            else
            {
                ScoutMouthAnimationPlugin.Log?.LogWarning(
                    "[DrinkAnimation] Consume detected for '" + __instance.name +
                    "', but its consuming Character could not be resolved. End sequence skipped.");
            }
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("Drink Consume Prefix: " + ex);
        }
    }

    /// <summary>
    /// This runs after Consume returns and receives the Character found by the Prefix. A null value
    /// means a feed, a non-drink, a multi-use drink or an unresolved consumer.
    /// </summary>
    private static void Postfix(Character __state)
    {
        try
        {
            if (__state == null)
                return;

            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[DrinkAnimation] Consume completed for character '" + __state.name +
                "'. Starting DrinkMouthEnd sequence.");
            MouthAnimationManager.StartDrinkingEnd(__state);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("Drink Consume Postfix: " + ex);
        }
    }
}

[HarmonyPatch(typeof(Action_ReduceUses), nameof(Action_ReduceUses.ReduceUsesRPC))]
internal static class MultiUseDrinkReduceUsesPatch
{
    /// <summary>
    /// The item and character are read before the RPC body runs. The Postfix also copes with an
    /// Item that reads as null afterwards.
    /// </summary>
    private static void Prefix(Action_ReduceUses __instance, out ReduceUseContext __state)
    {
        __state = null;

        try
        {
            if (__instance == null)
                return;

            Item item = ReduceUsesActionAccess.GetItem(__instance);
            if (item == null || FeedMouthAnimationContext.IsFeedingItem(item))
                return;
            if (!DrinkingItemDetector.IsDrink(item))
                return;

            // The action's own character field is preferred, and the item holder is the fallback.
            Character character = ReduceUsesActionAccess.GetCharacter(__instance);
            if (character == null)
                character = item.holderCharacter;
            // Characters that are not local are skipped, so this patch starts no end sequence for
            // them.
            if (character == null || !character.IsLocal)
                return;

            __state = new ReduceUseContext
            {
                Item = item,
                Character = character
            };
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("MultiUseDrinkReduceUsesPatch Prefix: " + ex);
        }
    }

    /// <summary>
    /// DrinkMouthEnd starts once for each dose handled by ReduceUsesRPC, while Consume covers
    /// drinks without the component.
    /// </summary>
    private static void Postfix(ReduceUseContext __state)
    {
        try
        {
            if (__state?.Character == null)
                return;

            string itemName = __state.Item != null ? __state.Item.name : "<consumed drink>";
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[DrinkAnimation] Multi-use drink dose completed: item='" + itemName +
                "', character='" + __state.Character.name + "'. Starting DrinkMouthEnd for this dose.");
            MouthAnimationManager.StartDrinkingEnd(__state.Character);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("MultiUseDrinkReduceUsesPatch Postfix: " + ex);
        }
    }

    /// <summary>
    /// Carries the item and character from Prefix to Postfix through __state. A null context means
    /// the RPC was not for a local character's drink.
    /// </summary>
    private sealed class ReduceUseContext
    {
        internal Item Item;
        internal Character Character;
    }
}
