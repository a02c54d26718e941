/*
 * Decides whether an item counts as a "read" item by building a text identity from its names,
 * child object names and component type names, normalizing it and checking it for fixed
 * substrings, with the result cached per item instance. Start (at use start) and Poll (repeated
 * per character) open the read mouth through MouthAnimationManager, but only for the local,
 * player-controlled, living and not fully passed out holder. ActiveItemByCharacter records which
 * item currently holds the mouth open, so the open and close calls are sent only when that
 * changes. NotifyItemUsed marks an item as consumed while held, which keeps the mouth closed until
 * the item stops reporting primary or secondary use. Stop and StopCharacter close the mouth again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the shared mouth state for item animations that should be driven by an
/// actual item use lifecycle.
/// </summary>
internal static class ReadItemExpressionTracker
{
    /// <summary>
    /// Maps a character instance id to the instance id of the item that last opened its read mouth;
    /// while an entry exists, the last SetReadMouthHeld call for that character was true.
    /// </summary>
    private static readonly Dictionary<int, int> ActiveItemByCharacter = new Dictionary<int, int>();
    /// <summary>
    /// Item instance ids whose use was confirmed by NotifyItemUsed; an id stays here while the item
    /// still reports isUsingPrimary or isUsingSecondary, and Start and Poll will not reopen the
    /// mouth for it.
    /// </summary>
    private static readonly HashSet<int> UsedWhileHeld = new HashSet<int>();
    /// <summary>
    /// Caches the match result per item instance, so the name and component walk below runs once
    /// per instance; entries are never removed here.
    /// </summary>
    private static readonly Dictionary<int, bool> ItemMatchCache = new Dictionary<int, bool>();

    internal static bool IsReadExpressionItem(Item item)
    {
        if (item == null)
            return false;

        int instanceId = item.GetInstanceID();
        bool cachedMatch;
        if (ItemMatchCache.TryGetValue(instanceId, out cachedMatch))
            return cachedMatch;

        // The identity joins, with spaces, the item name, the game object name, the UI item name,
        // GetName(), and for every child transform (inactive ones included, via the true argument)
        // its name and each of its component type names.
        System.Text.StringBuilder rawIdentity = new System.Text.StringBuilder(256);
        rawIdentity.Append(item.name ?? string.Empty);
        rawIdentity.Append(' ').Append(item.gameObject != null ? item.gameObject.name : string.Empty);
        // Each lookup sits in an empty catch, so a throwing getter only drops that piece of text
        // instead of aborting the match.
        try
        {
            if (item.UIData != null)
                rawIdentity.Append(' ').Append(item.UIData.itemName ?? string.Empty);
        }
        catch
        {
        }

        try
        {
            rawIdentity.Append(' ').Append(item.GetName() ?? string.Empty);
        }
        catch
        {
        }

        try
        {
            Transform[] transforms = item.GetComponentsInChildren<Transform>(true);
            foreach (Transform candidate in transforms)
            {
                if (candidate == null)
                    continue;
                rawIdentity.Append(' ').Append(candidate.name ?? string.Empty);
                Component[] components = candidate.GetComponents<Component>();
                foreach (Component component in components)
                {
                    if (component != null)
                        rawIdentity.Append(' ').Append(component.GetType().Name);
                }
            }
        }
        catch
        {
        }

        // The checks are substring tests on the whole normalized identity, so a pattern found in
        // any single part (a child transform name, for instance) is enough to match.
        string normalizedIdentity = EatingFoodDetector.NormalizeNameForMatching(rawIdentity.ToString());
        bool isReadItem =
            normalizedIdentity.Contains("bookofbones") ||
            normalizedIdentity.Contains("bookofbone") ||
            normalizedIdentity.Contains("bookofstones") ||
            normalizedIdentity.Contains("bookofstone") ||
            normalizedIdentity.Contains("unnamedbookofbones") ||
            normalizedIdentity.Contains("cursedskull") ||
            normalizedIdentity.Contains("skullofsacrifice") ||
            normalizedIdentity.Contains("sacrifice") ||
            normalizedIdentity.Contains("scoutspride") ||
            normalizedIdentity.Contains("scoutpride") ||
            normalizedIdentity.Contains("prideofscout") ||
            normalizedIdentity.Contains("scoutcookies") ||
            normalizedIdentity.Contains("scoutcookie");

        // Both outcomes are cached, so a non-match is also never recomputed.
        ItemMatchCache[instanceId] = isReadItem;
        return isReadItem;
    }

    internal static void Start(Item item)
    {
        if (item == null || !IsReadExpressionItem(item))
            return;

        Character holder = item.holderCharacter;
        if (holder == null || !holder.IsLocal || !holder.IsPlayerControlled || holder.data == null || holder.data.dead || holder.data.fullyPassedOut)
            return;

        int itemInstanceId = item.GetInstanceID();
        // A consumed item stays blocked while it is still in use; once both use flags are false
        // the mark is dropped and this start goes ahead.
        if (UsedWhileHeld.Contains(itemInstanceId))
        {
            if (item.isUsingPrimary || item.isUsingSecondary)
                return;
            UsedWhileHeld.Remove(itemInstanceId);
        }
        int characterInstanceId = holder.GetInstanceID();
        int activeItemInstanceId;
        // The same item is already active, so nothing is resent or logged again.
        if (ActiveItemByCharacter.TryGetValue(characterInstanceId, out activeItemInstanceId) && activeItemInstanceId == itemInstanceId)
            return;

        // A different item was active for this character, so its mouth is closed first, keeping
        // each open paired with a close.
        if (ActiveItemByCharacter.ContainsKey(characterInstanceId))
            MouthAnimationManager.SetReadMouthHeld(holder, false);

        ActiveItemByCharacter[characterInstanceId] = itemInstanceId;
        MouthAnimationManager.SetReadMouthHeld(holder, true);
        ScoutMouthAnimationPlugin.Log?.LogInfo(
            "[ReadMouthExpression] Use started for recognized item '" + item.name + "'.");
    }

    internal static void Poll(Character character)
    {
        // An ineligible or null character closes any open mouth; StopCharacter itself ignores
        // null.
        if (character == null || !character.IsLocal || !character.IsPlayerControlled || character.data == null || character.data.dead || character.data.fullyPassedOut)
            {
                StopCharacter(character);
                return;
            }

        Item heldItem = character.data.currentItem;
        // The held item must be a read item and must actually be in primary or secondary use.
        bool isActuallyUsingReadItem =
            heldItem != null &&
            IsReadExpressionItem(heldItem) &&
            (heldItem.isUsingPrimary || heldItem.isUsingSecondary);
        int characterInstanceId = character.GetInstanceID();
        if (isActuallyUsingReadItem && heldItem != null)
        {
            int heldItemInstanceId = heldItem.GetInstanceID();
            if (UsedWhileHeld.Contains(heldItemInstanceId))
            {
                StopCharacter(character);
                return;
            }

            int activeItemInstanceId;
            // The mouth is opened only when no item is active for this character or a different
            // one is; the same item leaves everything unchanged.
            if (!ActiveItemByCharacter.TryGetValue(characterInstanceId, out activeItemInstanceId) || activeItemInstanceId != heldItemInstanceId)
            {
                if (ActiveItemByCharacter.ContainsKey(characterInstanceId))
                    MouthAnimationManager.SetReadMouthHeld(character, false);
                ActiveItemByCharacter[characterInstanceId] = heldItemInstanceId;
                MouthAnimationManager.SetReadMouthHeld(character, true);
                ScoutMouthAnimationPlugin.Log?.LogInfo(
                    "[ReadMouthExpression] Matched held item '" + heldItem.name + "'.");
            }
        }
        else
        {
            StopCharacter(character);
            // When the held item is idle its consumed mark is cleared, so its next use can open
            // the mouth again.
            if (heldItem != null && !heldItem.isUsingPrimary && !heldItem.isUsingSecondary)
                UsedWhileHeld.Remove(heldItem.GetInstanceID());
        }
    }

    internal static void NotifyItemUsed(Item item)
    {
        if (item == null || !IsReadExpressionItem(item))
            return;

        int itemInstanceId = item.GetInstanceID();
        // Closes the holder's mouth even when no entry was active.
        UsedWhileHeld.Add(itemInstanceId);
        Character holder = item.holderCharacter;
        if (holder != null)
        {
            ActiveItemByCharacter.Remove(holder.GetInstanceID());
            MouthAnimationManager.SetReadMouthHeld(holder, false);
        }

        ScoutMouthAnimationPlugin.Log?.LogInfo(
            "[ReadMouthExpression] Item use confirmed for '" + item.name + "'; restoring the normal face.");
    }

    internal static void Stop(Item item)
    {
        if (item == null || !IsReadExpressionItem(item))
            return;

        Character holder = item.holderCharacter;
        if (holder != null)
        {
            int characterInstanceId = holder.GetInstanceID();
            int activeItemInstanceId;
            // Only closes when this item is the active one, so stopping a stale item cannot close
            // a mouth opened by another.
            if (ActiveItemByCharacter.TryGetValue(characterInstanceId, out activeItemInstanceId) &&
                activeItemInstanceId == item.GetInstanceID())
            {
                ActiveItemByCharacter.Remove(characterInstanceId);
                MouthAnimationManager.SetReadMouthHeld(holder, false);
            }
        }

        // The consumed mark is kept while the item is still flagged in use.
        if (!item.isUsingPrimary && !item.isUsingSecondary)
            UsedWhileHeld.Remove(item.GetInstanceID());
    }

    private static void StopCharacter(Character character)
    {
        if (character == null)
            return;

        int characterInstanceId = character.GetInstanceID();
        // False is sent only when an entry was actually removed, so repeated polls of an idle
        // character send nothing.
        if (ActiveItemByCharacter.Remove(characterInstanceId))
            MouthAnimationManager.SetReadMouthHeld(character, false);
    }
}
