/*
 * Drives the local player's facial expression while they aim a launcher-type item or a blowpipe,
 * using Harmony postfixes on item use, dart firing and use-reduction methods. Start and Continue
 * create or refresh an ActiveUse entry in a shared static dictionary keyed by item instance ID,
 * and set a holding face. Stop either drops the entry or marks it released and restores face state
 * 0. A shot reported by FireDart or ReduceUsesRPC goes through MarkShot, which sets the fired face
 * once per entry. Entries released without a shot are kept for 0.85 s of unscaled time so a late
 * use confirmation can still count, and are pruned after that.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

internal static class AimingWeaponFaceTracker
{
    /// <summary>
    /// One aiming session for one item. ShotAlreadyRegistered guards the fired face so it is set at
    /// most once per entry, and entries are replaced rather than reset.
    /// </summary>
    private sealed class ActiveUse
    {
        internal Item Item;

        internal Character Character;

        internal bool IsBlowpipe;

        /// <summary>
        /// Starts true. Stop clears it when aim ends without a shot, and ReleasedAt then opens the
        /// 0.85 s window after which PruneExpiredReleasedUses drops the entry.
        /// </summary>
        internal bool InputHeld = true;

        internal bool ShotAlreadyRegistered;

        internal float ReleasedAt;

        /// <summary>
        /// Refreshed by Start and Continue. PollBlowpipeAim still treats a blowpipe as held for up
        /// to 0.22 s after this time, even with no press visible.
        /// </summary>
        internal float LastContinueAt;
    }

    /// <summary>
    /// Passed as plain ints to MouthAnimationManager.SetAimingWeaponFaceState. Stop passes 0 to
    /// restore the normal face.
    /// </summary>
    private enum FaceState
    {
        HoldingAim = 1,
        FiredMouth1 = 2,
        BlowpipeHolding = 4,
        BlowpipeFired = 5
    }

    /// <summary>
    /// Holds at most one entry per item, keyed by GetInstanceID. It is shared by every method here,
    /// so it only works while all callers stay on Unity's main thread.
    /// </summary>
    private static readonly Dictionary<int, ActiveUse> ActiveItems = new Dictionary<int, ActiveUse>();

    /// <summary>
    /// Tries cheap checks first: the UI item name and an Action_RaycastDart component mark a
    /// blowpipe. Otherwise it joins the item names, every child transform name and every component
    /// type name into one string, normalizes it, and looks for substrings. A blowpipe match sets
    /// isBlowpipe; a launcher match returns true with isBlowpipe left false. The whole hierarchy is
    /// walked on every call that reaches the fallback.
    /// </summary>
    internal static bool IsAimingWeapon(Item item, out bool isBlowpipe)
    {
        isBlowpipe = false;
        if (item == null)
        {
            return false;
        }

        bool blowgunByName = item.UIData != null && string.Equals(item.UIData.itemName, "Blowgun", System.StringComparison.OrdinalIgnoreCase);
        bool blowgunByComponent = item.GetComponentInChildren<Action_RaycastDart>(true) != null;
        bool blowgunByArrowFallback = item.UIData != null && string.Equals(item.UIData.itemName, "ARROW_BLOWGUN", System.StringComparison.OrdinalIgnoreCase);
        if (blowgunByName || blowgunByComponent || blowgunByArrowFallback)
        {
            isBlowpipe = true;
            return true;
        }

        System.Text.StringBuilder searchable = new System.Text.StringBuilder(256);
        searchable.Append(item.name ?? string.Empty);
        if (item.gameObject != null)
        {
            searchable.Append(' ').Append(item.gameObject.name);
        }
        if (item.UIData != null)
        {
            searchable.Append(' ').Append(item.UIData.itemName);
        }
        // GetName is allowed to throw. The exception is swallowed, so that name is simply left out
        // of the searchable text.
        try
        {
            searchable.Append(' ').Append(item.GetName());
        }
        catch
        {
        }

        Transform[] transforms = item.GetComponentsInChildren<Transform>(true);
        foreach (Transform childTransform in transforms)
        {
            if (childTransform == null)
            {
                continue;
            }

            searchable.Append(' ').Append(childTransform.name);
            Component[] components = childTransform.GetComponents<Component>();
            foreach (Component component in components)
            {
                if (component != null)
                {
                    searchable.Append(' ').Append(component.GetType().Name);
                }
            }
        }

        // The substring tests below run against the normalized text, not the raw names.
        string hierarchyText = EatingFoodDetector.NormalizeNameForMatching(searchable.ToString());
        if (hierarchyText.Contains("blowpipe") || hierarchyText.Contains("blowgun") || hierarchyText.Contains("blowdart") || hierarchyText.Contains("dartpipe"))
        {
            isBlowpipe = true;
            return true;
        }

        // Any single launcher substring is enough to return true, with isBlowpipe still false.
        return hierarchyText.Contains("chainlauncher")
            || hierarchyText.Contains("chaincannon")
            || hierarchyText.Contains("chainshooter")
            || hierarchyText.Contains("ropecannon")
            || hierarchyText.Contains("ropeshooter")
            || hierarchyText.Contains("ropeshooteranti")
            || hierarchyText.Contains("antiropecannon")
            || hierarchyText.Contains("antiropeshooter")
            || hierarchyText.Contains("antizooka")
            || hierarchyText.Contains("antizookacannon")
            || hierarchyText.Contains("actionantizooka");
    }

    /// <summary>
    /// Removes entries whose input was released more than 0.85 s ago; held entries are never pruned
    /// here. For example, an entry released at 10.00 survives a call at 10.80 and is removed at
    /// 10.90. Keys are collected first because removing from a Dictionary while enumerating it
    /// throws. Unscaled time keeps the window independent of time scale.
    /// </summary>
    private static void PruneExpiredReleasedUses()
    {
        float now = Time.unscaledTime;
        List<int> expired = new List<int>();
        foreach (KeyValuePair<int, ActiveUse> kvp in ActiveItems)
        {
            ActiveUse use = kvp.Value;
            if (!use.InputHeld && now - use.ReleasedAt > 0.85f)
            {
                expired.Add(kvp.Key);
            }
        }

        foreach (int key in expired)
        {
            ActiveItems.Remove(key);
        }
    }

    /// <summary>
    /// Entry point for the StartUsePrimary and StartUseSecondary postfixes. The current local
    /// character is passed as a fallback holder.
    /// </summary>
    internal static void Start(Item item)
    {
        Start(item, Character.localCharacter);
    }

    private static void Start(Item item, Character localCharacterOverride)
    {
        try
        {
            PruneExpiredReleasedUses();

            if (item == null || !IsAimingWeapon(item, out bool isBlowpipe))
            {
                return;
            }

            // Prefers the item's holder. The override is used only if it is local and its current
            // item is this exact item.
            Character character = item.holderCharacter;
            if (character == null || !character.IsLocal)
            {
                if (localCharacterOverride != null
                    && localCharacterOverride.IsLocal
                    && localCharacterOverride.data != null
                    && localCharacterOverride.data.currentItem == item)
                {
                    character = localCharacterOverride;
                }
            }

            // Only local, player-controlled characters are tracked, so remote players' items never
            // reach the dictionary or the face here.
            if (character == null || !character.IsPlayerControlled || !character.IsLocal)
            {
                return;
            }

            int itemId = item.GetInstanceID();
            // A repeated Start while the entry is held only refreshes the timestamp and leaves the
            // face alone. This includes a blowpipe entry kept after MarkShot. A released entry is
            // replaced below, which also clears its shot flag.
            if (ActiveItems.TryGetValue(itemId, out ActiveUse existing) && existing.InputHeld)
            {
                existing.LastContinueAt = Time.unscaledTime;
                return;
            }

            ActiveItems[itemId] = new ActiveUse
            {
                Item = item,
                Character = character,
                IsBlowpipe = isBlowpipe,
                ShotAlreadyRegistered = false,
                InputHeld = true,
                LastContinueAt = Time.unscaledTime
            };

            MouthAnimationManager.SetAimingWeaponFaceState(character, isBlowpipe ? (int)FaceState.BlowpipeHolding : (int)FaceState.HoldingAim);
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[AimingExpression] Aim started for item '" + item.name + "'. Blowpipe=" + isBlowpipe + ".");
        }
        catch (System.Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[AimingExpression] Start failed: " + ex);
        }
    }

    /// <summary>
    /// Handles blowpipes only. It is reached from the ContinueUsePrimary postfix and from
    /// PollBlowpipeAim. It refreshes an existing entry, or falls back to Start with the resolved
    /// local character as the override holder.
    /// </summary>
    internal static void Continue(Item item)
    {
        try
        {
            if (item == null || !IsAimingWeapon(item, out bool isBlowpipe) || !isBlowpipe)
            {
                return;
            }

            Character character = item.holderCharacter;
            Character activeLocal = Character.localCharacter;
            if (character == null || !character.IsLocal)
            {
                if (activeLocal != null
                    && activeLocal.IsLocal
                    && activeLocal.data != null
                    && activeLocal.data.currentItem == item)
                {
                    character = activeLocal;
                }
            }

            if (character == null || !character.IsLocal || !character.IsPlayerControlled)
            {
                return;
            }

            int itemId = item.GetInstanceID();
            if (ActiveItems.TryGetValue(itemId, out ActiveUse existing))
            {
                // Once a shot is registered, the entry is no longer refreshed, so PollBlowpipeAim
                // can mark it stale and Stop removes it.
                if (existing.ShotAlreadyRegistered)
                {
                    return;
                }

                existing.Character = character;
                existing.IsBlowpipe = true;
                // This can revive an entry that Stop had released, which keeps it from being
                // pruned. The face state is not set again here.
                existing.InputHeld = true;
                existing.LastContinueAt = Time.unscaledTime;
                return;
            }

            Start(item, character);
        }
        catch (System.Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[AimingExpression] Continue failed: " + ex);
        }
    }

    /// <summary>
    /// Called with a character. If that character's current item is a blowpipe in primary use, or
    /// the use input is pressed, Continue refreshes it. It then looks for the first held blowpipe
    /// entry of this character that is stale and stops it. An entry is stale if a different item is
    /// now current, or if neither the item nor the input shows use and the last Continue was more
    /// than 0.22 s ago (a Continue at 5.00 with no press is stale at 5.30). Stop runs after the
    /// loop, so the dictionary is not changed during enumeration, and at most one entry is stopped
    /// per call.
    /// </summary>
    internal static void PollBlowpipeAim(Character character)
    {
        try
        {
            PruneExpiredReleasedUses();

            if (character == null || !character.IsLocal || character.data == null)
            {
                return;
            }

            Item currentItem = character.data.currentItem;
            // detected is the isBlowpipe output, so launchers are never continued from here.
            bool currentIsBlowpipe = currentItem != null && IsAimingWeapon(currentItem, out bool detected) && detected;
            bool usePressed = character.input != null && character.input.usePrimaryIsPressed;
            if (currentIsBlowpipe && currentItem != null && (currentItem.isUsingPrimary || usePressed))
            {
                Continue(currentItem);
            }

            float now = Time.unscaledTime;
            Item staleItem = null;
            foreach (KeyValuePair<int, ActiveUse> kvp in ActiveItems)
            {
                ActiveUse use = kvp.Value;
                if (!use.IsBlowpipe || use.Character != character || !use.InputHeld)
                {
                    continue;
                }

                bool sameItem = currentItem == use.Item;
                bool recentInput = now - use.LastContinueAt <= 0.22f;
                bool itemUsingPrimary = use.Item != null && use.Item.isUsingPrimary;
                bool characterUsePressed = character.input != null && character.input.usePrimaryIsPressed;

                if (!sameItem || (!itemUsingPrimary && !characterUsePressed && !recentInput))
                {
                    staleItem = use.Item;
                    break;
                }
            }

            if (staleItem != null)
            {
                Stop(staleItem);
            }
        }
        catch (System.Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[AimingExpression] Blowpipe polling failed: " + ex);
        }
    }

    /// <summary>
    /// Called from Action_RaycastDart.FireDart. Recreates the tracker for the local holder
    /// if the start event was missed.
    /// </summary>
    internal static void NotifyBlowpipeShot(Action_RaycastDart action)
    {
        try
        {
            if (action == null)
            {
                return;
            }

            // Looks for the Item on the same object first, then on parents, then on children,
            // including inactive ones.
            Item item = action.GetComponent<Item>();
            if (item == null)
            {
                item = action.GetComponentInParent<Item>();
            }
            if (item == null)
            {
                item = action.GetComponentInChildren<Item>(true);
            }

            if (item == null || !IsAimingWeapon(item, out bool isBlowpipe) || !isBlowpipe)
            {
                return;
            }

            if (!ActiveItems.TryGetValue(item.GetInstanceID(), out ActiveUse existing))
            {
                Character character = item.holderCharacter;
                Character activeLocal = Character.localCharacter;
                if (character == null || !character.IsLocal)
                {
                    if (activeLocal != null
                        && activeLocal.IsLocal
                        && activeLocal.data != null
                        && activeLocal.data.currentItem == item)
                    {
                        character = activeLocal;
                    }
                }

                if (character == null || !character.IsLocal || !character.IsPlayerControlled)
                {
                    ScoutMouthAnimationPlugin.Log?.LogDebug(
                        "[AimingExpression] Blowgun fired without a resolvable local holder; skipping local face reaction.");
                    return;
                }

                // Recovered entry. InputHeld mirrors whether primary use is still active.
                // ReleasedAt is set to now, so an entry that is not held gets the full 0.85 s
                // window from the shot.
                existing = new ActiveUse
                {
                    Item = item,
                    Character = character,
                    IsBlowpipe = true,
                    InputHeld = item.isUsingPrimary,
                    ReleasedAt = Time.unscaledTime,
                    LastContinueAt = Time.unscaledTime
                };
                ActiveItems[item.GetInstanceID()] = existing;

                ScoutMouthAnimationPlugin.Log?.LogWarning(
                    "[AimingExpression] Recovered the blowgun shot tracker from Action_RaycastDart.FireDart.");
            }

            // A second FireDart for the same entry is ignored until the entry is replaced.
            if (existing.ShotAlreadyRegistered)
            {
                return;
            }

            MarkShot(existing);
        }
        catch (System.Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[AimingExpression] Blowpipe shot hook failed: " + ex);
        }
    }

    /// <summary>
    /// Called from the cancel postfixes and from PollBlowpipeAim. Without a shot, the entry stays
    /// as released and the face goes back to 0, so NotifyUsesReduced can still register a delayed
    /// shot within 0.85 s. With a shot already registered, which only happens for kept blowpipe
    /// entries, the entry is removed and the face is not touched here.
    /// </summary>
    internal static void Stop(Item item)
    {
        if (item == null)
        {
            return;
        }

        int itemId = item.GetInstanceID();
        if (!ActiveItems.TryGetValue(itemId, out ActiveUse use))
        {
            return;
        }

        if (use.Character == null)
        {
            ActiveItems.Remove(itemId);
            return;
        }

        bool awaitingConfirmedShot = !use.ShotAlreadyRegistered;

        if (awaitingConfirmedShot)
        {
            use.InputHeld = false;
            use.ReleasedAt = Time.unscaledTime;
            MouthAnimationManager.SetAimingWeaponFaceState(use.Character, 0);
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[AimingExpression] Aim released without a confirmed shot; normal face restored. Waiting briefly for delayed use confirmation.");
        }
        else
        {
            ActiveItems.Remove(itemId);
        }
    }

    /// <summary>
    /// Called after ReduceUsesRPC. Untracked or already-shot items are ignored, and a released
    /// entry past its window is dropped instead of firing.
    /// </summary>
    internal static void NotifyUsesReduced(Item item)
    {
        PruneExpiredReleasedUses();
        if (item == null || !ActiveItems.TryGetValue(item.GetInstanceID(), out ActiveUse use) || use.ShotAlreadyRegistered)
        {
            return;
        }

        if (!use.InputHeld && Time.unscaledTime - use.ReleasedAt > 0.85f)
        {
            ActiveItems.Remove(item.GetInstanceID());
            return;
        }

        MarkShot(use);
    }

    /// <summary>
    /// The flag is set before anything else, so further calls return early. Launcher entries are
    /// removed at once. Blowpipe entries stay, so a Start or Continue during the same hold sees the
    /// flag and does not restart the holding face; Stop removes them later. What the fired state
    /// animates afterwards is up to MouthAnimationManager.
    /// </summary>
    private static void MarkShot(ActiveUse use)
    {
        if (use == null || use.Character == null || use.ShotAlreadyRegistered)
        {
            return;
        }

        use.ShotAlreadyRegistered = true;
        if (use.Item != null && !use.IsBlowpipe)
        {
            ActiveItems.Remove(use.Item.GetInstanceID());
        }
        int firedState = use.IsBlowpipe ? (int)FaceState.BlowpipeFired : (int)FaceState.FiredMouth1;
        MouthAnimationManager.SetAimingWeaponFaceState(use.Character, firedState);
        ScoutMouthAnimationPlugin.Log?.LogInfo(
            use.IsBlowpipe
                ? "[AimingExpression] Blowpipe shot registered; AimingMouth_4 flashes, then the face resets."
                : "[AimingExpression] Launcher shot registered; AimingMouth_1 -> _2 plays for 3 seconds total.");
    }
}

[HarmonyPatch(typeof(Item), "StartUsePrimary")]
internal static class ItemStartAimingFacePatch
{
    /// <summary>
    /// The postfix runs after the game's StartUsePrimary, so the item's use state is already
    /// updated when the trackers inspect it.
    /// </summary>
    private static void Postfix(Item __instance)
    {
        AimingWeaponFaceTracker.Start(__instance);
        ReadItemExpressionTracker.Start(__instance);
    }
}

[HarmonyPatch(typeof(Item), "ContinueUsePrimary")]
internal static class ItemContinueAimingFacePatch
{
    /// <summary>
    /// If there is no parameterless ContinueUsePrimary, Harmony skips this patch instead of failing
    /// to apply it.
    /// </summary>
    private static bool Prepare()
    {
        return AccessTools.Method(typeof(Item), "ContinueUsePrimary", System.Type.EmptyTypes) != null;
    }

    private static void Postfix(Item __instance)
    {
        AimingWeaponFaceTracker.Continue(__instance);
    }
}

[HarmonyPatch(typeof(Item), "CancelUsePrimary")]
internal static class ItemCancelAimingFacePatch
{
    private static void Postfix(Item __instance)
    {
        AimingWeaponFaceTracker.Stop(__instance);
        ReadItemExpressionTracker.Stop(__instance);
    }
}

[HarmonyPatch(typeof(Item), "StartUseSecondary")]
internal static class ItemStartSecondaryAimingFacePatch
{
    private static bool Prepare()
    {
        return AccessTools.Method(typeof(Item), "StartUseSecondary", System.Type.EmptyTypes) != null;
    }

    private static void Postfix(Item __instance)
    {
        AimingWeaponFaceTracker.Start(__instance);
        ReadItemExpressionTracker.Start(__instance);
    }
}

[HarmonyPatch(typeof(Item), "CancelUseSecondary")]
internal static class ItemCancelSecondaryAimingFacePatch
{
    private static bool Prepare()
    {
        return AccessTools.Method(typeof(Item), "CancelUseSecondary", System.Type.EmptyTypes) != null;
    }

    private static void Postfix(Item __instance)
    {
        AimingWeaponFaceTracker.Stop(__instance);
        ReadItemExpressionTracker.Stop(__instance);
    }
}

[HarmonyPatch(typeof(Action_RaycastDart), "RPC_DartImpact")]
internal static class BlowgunDartImpactHitFacePatch
{
    /// <summary>
    /// characterID is a PhotonView ID, and values of 0 or less mean no character was hit. This runs
    /// on every peer that receives the RPC, so, unlike the aiming face, the hit face is applied to
    /// any struck player, not only the local one.
    /// </summary>
    private static void Postfix(Action_RaycastDart __instance, int characterID, Vector3 origin, Vector3 endpoint)
    {
        try
        {
            if (__instance == null || characterID <= 0)
            {
                return;
            }

            var view = Photon.Pun.PhotonNetwork.GetPhotonView(characterID);
            if (view == null)
            {
                return;
            }

            Character struckCharacter = view.GetComponent<Character>();
            if (struckCharacter == null)
            {
                struckCharacter = view.GetComponentInParent<Character>();
            }

            if (struckCharacter == null || !struckCharacter.IsPlayerControlled
                || (struckCharacter.data != null && struckCharacter.data.dead))
            {
                return;
            }

            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[HitExpression] Blowgun RPC_DartImpact confirmed character ViewID=" + characterID
                + " ('" + struckCharacter.name + "'). Applying HitMouth_0 + HitEyes_0 on this peer.");
            MouthAnimationManager.NotifyDartHit(struckCharacter);
        }
        catch (System.Exception e)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("BlowgunDartImpactHitFacePatch: " + e);
        }
    }
}

[HarmonyPatch(typeof(Action_RaycastDart), "FireDart")]
internal static class BlowgunFireDartAimingFacePatch
{
    private static void Postfix(Action_RaycastDart __instance)
    {
        AimingWeaponFaceTracker.NotifyBlowpipeShot(__instance);
    }
}

[HarmonyPatch(typeof(Action_ReduceUses), "ReduceUsesRPC")]
internal static class AimingWeaponReduceUsesFacePatch
{
    /// <summary>
    /// ReduceUsesActionAccess.GetItem finds the item behind the action, and the same event is
    /// forwarded to both trackers.
    /// </summary>
    private static void Postfix(Action_ReduceUses __instance)
    {
        try
        {
            if (__instance == null)
            {
                return;
            }

            Item item = ReduceUsesActionAccess.GetItem(__instance);
            if (item != null)
            {
                AimingWeaponFaceTracker.NotifyUsesReduced(item);
                ReadItemExpressionTracker.NotifyItemUsed(item);
            }
        }
        catch (System.Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[AimingExpression] ReduceUses hook failed: " + ex);
        }
    }
}

[HarmonyPatch]
internal static class ReadItemConsumeDelayedPatch
{
    /// <summary>
    /// Resolves ConsumeDelayed by name. Prepare turns the patch off when the method is absent.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Item), "ConsumeDelayed");
    }

    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    private static void Postfix(Item __instance)
    {
        ReadItemExpressionTracker.NotifyItemUsed(__instance);
    }
}
