/*
 * Harmony patches for eating mouth animations, parallel to the drink patches but selected by
 * EatingFoodDetector.IsFood. Starting primary use on food starts a bite, cancelling it cancels the
 * bite, and each finished portion starts chewing. Food without Action_ReduceUses finishes in
 * Item.Consume, where the consumer comes from the consumerID's PhotonView. Food with that
 * component starts chewing per portion from ReduceUsesRPC, reading the action's item and character
 * fields, which are declared on ItemActionBase, through reflection. Feed interactions are skipped
 * throughout, and every patch logs exceptions instead of letting them escape.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

[HarmonyPatch(typeof(Item), nameof(Item.StartUsePrimary))]
internal static class ItemStartEatingPatch
{
    private static void Postfix(Item __instance)
    {
        try
        {
            // A feed interaction in progress returns before the completed-feed marker is cleared.
            if (__instance == null || FeedMouthAnimationContext.IsFeedInteractionActive(__instance))
                return;

            FeedMouthAnimationContext.ClearCompletedFeedMarker(__instance);

            if (!EatingFoodDetector.IsFood(__instance))
                return;

            Character character = __instance.holderCharacter;
            // A bite starts only for the item's holder; an unheld item is ignored.
            if (character != null)
                MouthAnimationManager.StartBite(character);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("StartEatingPatch: " + ex);
        }
    }
}

[HarmonyPatch(typeof(Item), nameof(Item.CancelUsePrimary))]
internal static class ItemCancelEatingPatch
{
    private static void Postfix(Item __instance)
    {
        try
        {
            if (__instance == null || FeedMouthAnimationContext.IsFeedInteractionActive(__instance))
                return;

            FeedMouthAnimationContext.ClearCompletedFeedMarker(__instance);

            if (!EatingFoodDetector.IsFood(__instance))
                return;

            Character character = __instance.holderCharacter;
            // This mirrors the start patch, cancelling the bite for the current holder.
            if (character != null)
                MouthAnimationManager.CancelBite(character);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("CancelEatingPatch: " + ex);
        }
    }
}

[HarmonyPatch(typeof(Item), nameof(Item.Consume))]
internal static class ItemConsumeEatingPatch
{
    /// <summary>
    /// Harmony binds consumerID by name to Consume's parameter. Unlike the drink patch, there is no
    /// holder or argument fallback: the Character comes only from this view ID.
    /// </summary>
    private static void Prefix(Item __instance, int consumerID, out Character __state)
    {
        __state = null;

        try
        {
            if (__instance == null || FeedMouthAnimationContext.IsFeedingItem(__instance))
                return;
            if (!EatingFoodDetector.IsFood(__instance))
                return;

            // Items with an Action_ReduceUses component are handled per portion by the
            // ReduceUsesRPC patch below; only the remaining items start chewing here.
            if (__instance.GetComponentInChildren<Action_ReduceUses>(true) != null)
                return;

            // If no PhotonView is found, or it has no Character, __state stays null and no chewing
            // starts.
            PhotonView view = PhotonNetwork.GetPhotonView(consumerID);
            if (view != null)
                __state = view.GetComponent<Character>();
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("Consume Prefix: " + ex);
        }
    }

    private static void Postfix(Character __state)
    {
        try
        {
            // Chewing starts only after Consume has run, for single-portion food.
            if (__state != null)
                MouthAnimationManager.StartChewing(__state);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("Consume Postfix: " + ex);
        }
    }
}

/// <summary>
/// Resolves the private item/character fields on the Action_ReduceUses component so
/// the context captured in the Prefix can be stored and restored in the Postfix.
/// </summary>
internal static class ReduceUsesActionAccess
{
    /// <summary>
    /// AccessTools.Field returns null when the field cannot be found. GetItem and GetCharacter then
    /// yield null through ?. instead of throwing, and the ReduceUses prefixes return early.
    /// </summary>
    private static readonly System.Reflection.FieldInfo ItemField =
        HarmonyLib.AccessTools.Field(typeof(ItemActionBase), "item");

    private static readonly System.Reflection.FieldInfo CharacterField =
        HarmonyLib.AccessTools.Field(typeof(ItemActionBase), "character");

    internal static Item GetItem(Action_ReduceUses action)
    {
        // The as cast also returns null when the stored value is not an Item.
        return ItemField?.GetValue(action) as Item;
    }

    internal static Character GetCharacter(Action_ReduceUses action)
    {
        return CharacterField?.GetValue(action) as Character;
    }
}

[HarmonyPatch(typeof(Action_ReduceUses), nameof(Action_ReduceUses.ReduceUsesRPC))]
internal static class MultiUseFoodReduceUsesPatch
{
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
            if (!EatingFoodDetector.IsFood(item))
                return;

            Character character = ReduceUsesActionAccess.GetCharacter(__instance);
            // The action's character is preferred, with the item holder as the fallback, matching
            // the drink patch.
            if (character == null)
                character = item.holderCharacter;
            // Characters that are not local are skipped, so chewing starts only for a local
            // character.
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
            ScoutMouthAnimationPlugin.Log?.LogError("MultiUseFoodReduceUsesPatch Prefix: " + ex);
        }
    }

    /// <summary>
    /// Chewing starts once per portion. '&lt;consumed food&gt;' stands in for an Item that reads as
    /// null after the RPC.
    /// </summary>
    private static void Postfix(ReduceUseContext __state)
    {
        try
        {
            if (__state?.Character == null)
                return;

            string itemName = __state.Item != null ? __state.Item.name : "<consumed food>";
            ScoutMouthAnimationPlugin.Log?.LogInfo("[EatingAnimation] Multi-use food portion completed: item='" + itemName +
                "', character='" + __state.Character.name + "'. Starting chewing sequence for this portion.");
            MouthAnimationManager.StartChewing(__state.Character);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("MultiUseFoodReduceUsesPatch Postfix: " + ex);
        }
    }

    /// <summary>
    /// Holds the food and eater between Prefix and Postfix; it is null when the portion is not a
    /// local character's food.
    /// </summary>
    private sealed class ReduceUseContext
    {
        internal Item Item;
        internal Character Character;
    }
}
