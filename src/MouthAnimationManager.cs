/*
 * Three static helpers decide whether a held item counts as food or drink, and forward character
 * events to a per-character mouth animation driver. EatingFoodDetector asks DrinkingItemDetector
 * and BugleMouthTracker first, so anything that counts as a drink or bugle is never food. Both
 * detectors normalize names by keeping only lowercase letters and digits before they match
 * substrings. MouthAnimationManager null-checks each entry point, and most entry points go through
 * GetDriver. GetDriver attaches the relay setup, the sweat overlay and the driver on first use, so
 * sending an event is also what sets a character up. Campfire ignition also picks nearby
 * bystanders with a hash of the event id and each bystander's id, so the choice is repeatable for
 * that pair.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Checks run in a fixed order: null, drink, bugle, name blacklist, explicit berry-nana match, then
/// consumable components. An earlier rejection always wins over a later acceptance.
/// </summary>
internal static class EatingFoodDetector
{
    /// <summary>
    /// Entries are stored already normalized, because lookups use the output of
    /// NormalizeNameForMatching. Example: "Pandora's Lunchbox" normalizes to "pandoraslunchbox",
    /// which is an exact entry.
    /// </summary>
    private static readonly HashSet<string> KnownNonFoodItemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "pandora",
        "pandoraslunchbox",
        "strangecrystal",
        "crystalofmystery"
    };

    /// <summary>
    /// Returns true for berry-nana and banana items by normalized name,
    /// excluding peels and shroom variants.
    /// </summary>
    private static bool IsExplicitlyKnownFood(Item item)
    {
        // Joins all name sources with spaces. Normalization then removes the spaces, so a match
        // can span two sources or words. Example: "Berrynana Peel(Clone)" becomes
        // "berrynanapeelclone", which contains both "berrynana" and "peel", so the item is
        // rejected.
        string candidate = (item.name ?? string.Empty)
            + " " + (item.gameObject != null ? item.gameObject.name : string.Empty)
            + " " + (item.UIData != null ? item.UIData.itemName : string.Empty);
        // Exceptions from GetName are swallowed, so the names gathered above still decide the
        // result.
        try { candidate += " " + item.GetName(); } catch { }
        string normalized = NormalizeNameForMatching(candidate);
        bool isBerryNana = normalized.Contains("berrynana") || normalized.Contains("banana");
        return isBerryNana && !normalized.Contains("peel") && !normalized.Contains("shroom");
    }

    internal static bool IsFood(Item item)
    {
        // Because drinks are excluded here, an item that meets both the drink and the food rules
        // is treated only as a drink.
        if (item == null || DrinkingItemDetector.IsDrink(item) || BugleMouthTracker.IsBugleItem(item))
            return false;

        // The blacklist runs before the explicit-food check, so a blacklisted name wins even if it
        // also contains "banana".
        if (HasKnownNonFoodName(item))
            return false;

        if (IsExplicitlyKnownFood(item))
            return true;

        bool hasConsume = false;
        // Passing true includes inactive children, so components on disabled child objects still
        // count.
        Action_Consume[] consumes = item.GetComponentsInChildren<Action_Consume>(true);
        foreach (Action_Consume consume in consumes)
        {
            if (consume != null) { hasConsume = true; break; }
        }

        bool hasReduceUses = item.GetComponentInChildren<Action_ReduceUses>(true) != null;

        // Bites/consumption actions are the reliable food marker; the Eat
        // animation alone is too broad a food identifier.
        if (!hasConsume && !hasReduceUses)
            return false;

        // An Eat animation is only considered once a consume or reduce-uses component has been
        // found.
        ItemUseFeedback[] feedbacks = item.GetComponentsInChildren<ItemUseFeedback>(true);
        foreach (ItemUseFeedback feedback in feedbacks)
        {
            if (feedback != null && string.Equals(feedback.useAnimation, "Eat", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // A consumable with no Eat feedback still counts as food when it restores hunger.
        if (item.GetComponentInChildren<Action_RestoreHunger>(true) != null)
            return true;

        return false;
    }

    // Explicit blacklist for consumable items that are not food.
    private static bool HasKnownNonFoodName(Item item)
    {
        // Each name source is tested on its own, unlike IsExplicitlyKnownFood, which joins them.
        // The GameObject name is not tested here.
        if (MatchesKnownNonFoodName(item.name))
            return true;
        if (item.UIData != null && MatchesKnownNonFoodName(item.UIData.itemName))
            return true;
        try
        {
            return MatchesKnownNonFoodName(item.GetName());
        }
        catch
        {
            return false;
        }
    }

    private static bool MatchesKnownNonFoodName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        // An empty or null name was already rejected above, so normalizing cannot fail on null
        // here.
        string normalized = NormalizeNameForMatching(name);
        if (KnownNonFoodItemNames.Contains(normalized))
            return true;
        // Names that merely contain these words are excluded as well.
        return normalized.Contains("pandora") || normalized.Contains("strangecrystal") || normalized.Contains("crystalofmystery");
    }

    /// <summary>
    /// Keeps letters and digits only, lowercased with the invariant culture. Example: "Strange
    /// Crystal(Clone)" becomes "strangecrystalclone". A null argument throws when Length is read.
    /// The callers in this file pass either a non-null string or a name already checked for null.
    /// </summary>
    internal static string NormalizeNameForMatching(string name)
    {
        var builder = new System.Text.StringBuilder(name.Length);
        for (int i = 0; i < name.Length; i++)
        {
            char character = name[i];
            if (char.IsLetterOrDigit(character))
                builder.Append(char.ToLowerInvariant(character));
        }
        return builder.ToString();
    }
}

/// <summary>
/// Decides whether an item is a drink by substring tests on one combined string. That string covers
/// the item's names, every child transform name and every component type name.
/// </summary>
internal static class DrinkingItemDetector
{
    /// <summary>
    /// Entries are matched as substrings of the normalized candidate, not exactly. For example,
    /// "energydrink" also matches a candidate containing "energydrinkclone".
    /// </summary>
    private static readonly HashSet<string> KnownDrinkItemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // Antidote
        "antidote",
        // Panacea / cure-all
        "cureall",
        "cureallpotion",
        "panacea",
        "panaceapotion",
        "curesome",
        // Energy elixir
        "energyelixir",
        // Energy / sports drink
        "energydrink",
        "sportsdrink",
        // Fortified milk
        "fortifiedmilk"
    };

    internal static bool IsDrink(Item item)
    {
        if (item == null)
            return false;

        string candidate = item.name ?? string.Empty;
        if (item.gameObject != null)
            candidate += " " + item.gameObject.name;
        if (item.UIData != null)
            candidate += " " + item.UIData.itemName;
        try
        {
            candidate += " " + item.GetName();
        }
        catch
        {
        }

        // Passing true includes inactive children, and the result includes the item's own
        // transform. A child object or component type named after a drink is therefore enough to
        // mark the whole item as a drink.
        Transform[] transforms = item.GetComponentsInChildren<Transform>(true);
        foreach (Transform transform in transforms)
        {
            if (transform == null)
            {
                continue;
            }

            candidate += " " + transform.name;

            Component[] components = transform.GetComponents<Component>();
            foreach (Component component in components)
            {
                if (component != null)
                    candidate += " " + component.GetType().Name;
            }
        }

        string normalizedCandidate = NormalizeItemName(candidate);

        foreach (string knownName in KnownDrinkItemNames)
        {
            // Each entry is normalized again on every call; because entries are already
            // normalized, this leaves them unchanged.
            string normalizedKnownName = NormalizeItemName(knownName);
            if (normalizedCandidate.Contains(normalizedKnownName))
                return true;
        }

        // Some custom drink items may not match exact names, so keep a robust keyword fallback.
        if (normalizedCandidate.Contains("panacea") || normalizedCandidate.Contains("cureall") || normalizedCandidate.Contains("curesome"))
        {
            return true;
        }

        // The "cure", "potion" and "elixir" keyword rules also require Action_ReduceUses. Without
        // it, only the known names, the keyword fallback above, or a Drink animation can mark a
        // drink.
        bool hasReduceUses = item.GetComponentInChildren<Action_ReduceUses>(true) != null;
        // Only items with Action_ReduceUses and "cure" in their names count as drinks.
        if (normalizedCandidate.Contains("cure") && hasReduceUses)
            return true;

        if ((normalizedCandidate.Contains("potion") || normalizedCandidate.Contains("elixir")) && hasReduceUses)
        {
            return true;
        }

        // This is the final fallback, and unlike the keyword rules above it does not require
        // Action_ReduceUses.
        ItemUseFeedback[] feedbacks = item.GetComponentsInChildren<ItemUseFeedback>(true);
        foreach (ItemUseFeedback feedback in feedbacks)
        {
            if (feedback != null && string.Equals(feedback.useAnimation, "Drink", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string NormalizeItemName(string name)
    {
        var builder = new System.Text.StringBuilder(name.Length);
        for (int i = 0; i < name.Length; i++)
        {
            char character = name[i];
            if (char.IsLetterOrDigit(character))
                builder.Append(char.ToLowerInvariant(character));
        }
        return builder.ToString();
    }
}

internal static class MouthAnimationManager
{
    /// <summary>
    /// Returns null only for a null character. The setup steps run on every call, but each one adds
    /// a component only when it is missing, so repeated calls attach nothing new.
    /// </summary>
    private static ScoutMouthAnimationDriver GetDriver(Character character)
    {
        if (character == null)
            return null;

        // Create the character relay here, then refresh its RPC cache once a new driver is added.
        ScoutPhotonRelay.EnsureForCharacter(character);

        // The sweat overlay is attached here even though this method returns only the driver, so
        // every entry point that uses GetDriver also sets up the overlay.
        ScoutSweatOverlayController oldOverlay = character.GetComponent<ScoutSweatOverlayController>();
        if (oldOverlay == null)
            character.gameObject.AddComponent<ScoutSweatOverlayController>();

        ScoutMouthAnimationDriver driver = character.GetComponent<ScoutMouthAnimationDriver>();
        if (driver == null)
        {
            driver = character.gameObject.AddComponent<ScoutMouthAnimationDriver>();
            ScoutPhotonRelay.RefreshRpcCacheForCharacter(character);
        }

        return driver;
    }

    internal static void EnsureDriver(Character character)
    {
        GetDriver(character);
    }

    internal static void StartBite(Character character)
    {
        // The readiness check comes before GetDriver, so no components are attached while the
        // assets are not ready. Bite and chewing depend on IsReady; the drinking methods depend on
        // IsDrinkReady instead.
        if (character == null || !MouthAnimationAssets.IsReady)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.BeginBite(character);
    }

    internal static void StartChewing(Character character)
    {
        if (character == null || !MouthAnimationAssets.IsReady)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.BeginChewing(character);
    }

    internal static void StartDrinking(Character character)
    {
        if (character == null || !MouthAnimationAssets.IsDrinkReady)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.BeginDrinking(character);
    }

    /// <summary>
    /// Unlike the other Start methods, this one logs a warning on failure. That includes the case
    /// where the driver's BeginDrinkingEnd returns false.
    /// </summary>
    internal static void StartDrinkingEnd(Character character)
    {
        if (character == null)
            return;

        if (!MouthAnimationAssets.IsDrinkReady)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[DrinkAnimation] Cannot start DrinkMouthEnd sequence: drink textures are not ready. " +
                $"HoldFrames={MouthAnimationAssets.DrinkingFrames.Length}, EndFrames={MouthAnimationAssets.DrinkingEndFrames.Length}.");
            return;
        }

        ScoutMouthAnimationDriver driver = GetDriver(character);
        if (driver == null || !driver.BeginDrinkingEnd(character))
        {
            string targetName = character != null ? character.name : "<null target>";
            bool localOwner = character != null && character.IsLocal;
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                $"[DrinkAnimation] DrinkMouthEnd sequence did not start for '{targetName}'. LocalOwner={localOwner}.");
        }
    }

    /// <summary>
    /// Uses GetComponent rather than GetDriver, so cancelling on a character that never started an
    /// animation attaches nothing.
    /// </summary>
    internal static void CancelBite(Character character)
    {
        if (character == null)
            return;

        ScoutMouthAnimationDriver driver = character.GetComponent<ScoutMouthAnimationDriver>();
        driver?.CancelBite();
    }

    internal static void CancelDrinking(Character character)
    {
        if (character == null)
            return;

        ScoutMouthAnimationDriver driver = character.GetComponent<ScoutMouthAnimationDriver>();
        driver?.CancelDrinking();
    }

    internal static void PlayClimbingLunge(Character character)
    {
        // This requires exactly two lunge frames; any other count skips the event without a log.
        // The help-hand methods below require exactly three textures in the same way.
        if (character == null || MouthAnimationAssets.ClimbingLungeFrames.Length != 2)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.PlayClimbingLunge(character);
    }

    internal static void NotifyVineRopeGrab(Character character)
    {
        if (character == null || MouthAnimationAssets.VineRopeMouthTexture == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.NotifyVineRopeGrab();
    }

    internal static void NotifyHelpHandHelper(Character helper)
    {
        if (helper == null || MouthAnimationAssets.HelpHandMouthTextures.Length != 3)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(helper);
        driver?.NotifyHelpHandHelper();
    }

    internal static void NotifyHelpHandPulled(Character target)
    {
        if (target == null || MouthAnimationAssets.HelpHandMouthTextures.Length != 3)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(target);
        driver?.NotifyHelpHandPulledByLocalHelper();
    }

    internal static void SetBugleMouthHeld(Character character, bool held)
    {
        if (character == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.SetBugleMouthHeld(held);
    }

    internal static void SetAimingWeaponFaceState(Character character, int state)
    {
        if (character == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.SetAimingWeaponFaceState(state);
    }

    internal static void SetReadMouthHeld(Character character, bool held)
    {
        if (character == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.SetReadMouthHeld(held);
    }

    internal static void SetCampfireHoldFace(Character character, bool held, int eyesIndex, int mouthIndex)
    {
        if (character == null)
            return;
        GetDriver(character)?.SetCampfireHoldFaceState(held, eyesIndex, mouthIndex);
    }

    internal static void ApplyCampfireIgnition(Character igniter, int eyesIndex, int greatMouthIndex, Vector3 firePosition, int eventId)
    {
        if (igniter == null)
            return;

        GetDriver(igniter)?.ApplyCampfireIgnitedFace(eyesIndex, greatMouthIndex);

        // Squared distances are compared to avoid a square root: a radius of 11 gives 121.
        const float bystanderRadiusSqr = 11f * 11f; // localized proximity test, not a global spectator reaction
        List<Character> characters = Character.AllCharacters;
        // Without the great mouths there is nothing to pick from, and the modulo below needs them.
        if (characters == null || MouthAnimationAssets.CampfireGreatMouth.Length == 0)
            return;

        foreach (Character other in characters)
        {
            // A bystander is skipped if it is the igniter, not player-controlled, dead, fully
            // passed out or airborne.
            if (other == null || other == igniter || !other.IsPlayerControlled || other.data == null || other.data.dead || other.data.fullyPassedOut)
                continue;
            if (!other.data.isGrounded)
                continue;
            if ((other.Center - firePosition).sqrMagnitude > bystanderRadiusSqr)
                continue;

            // Stable per-event chance derived from the event and the character's view id.
            PhotonView otherView = ScoutPhotonRelay.ResolveViewForCharacter(other);
            // A positive ViewID is used when available; otherwise the fallback is the Unity
            // instance id, which is not a Photon id.
            int otherStableId = otherView != null && otherView.ViewID > 0 ? otherView.ViewID : other.GetInstanceID();
            // Unchecked lets the multiplications wrap around instead of throwing. The shifts and
            // multiply mix the bits of the combined ids.
            unchecked
            {
                uint rollHash = (uint)(eventId * 73856093 ^ otherStableId * 19349663);
                rollHash ^= rollHash >> 16;
                rollHash *= 0x85ebca77u;
                rollHash ^= rollHash >> 13;
                // Remainders 0 to 84 react and 85 to 99 skip, so roughly 85 in 100 nearby scouts
                // react.
                if ((rollHash % 100) >= 85)
                    continue;

                // Dividing by 101 before taking the modulo makes the mouth choice use different
                // bits from the roll above. Example: rollHash 1010 gives 1010 % 100 = 10, so the
                // scout reacts; with four great mouths, 1010 / 101 = 10 and 10 % 4 = 2.
                int mouthIndex = (int)((rollHash / 101) % (uint)MouthAnimationAssets.CampfireGreatMouth.Length);
                GetDriver(other)?.ApplyCampfireBystanderFace(mouthIndex);
            }
        }
    }

    internal static void NotifySlip(Character character, string source)
    {
        // Slips are ignored entirely when the slip eyes texture is missing, so no driver is
        // attached for them.
        if (character == null || MouthAnimationAssets.SlipEyesTexture == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.NotifySlip(source);
    }

    internal static void NotifyPalBooster(Character character)
    {
        if (character == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.NotifyPalBooster();
    }

    internal static void NotifyPalBoosted(Character character)
    {
        if (character == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.NotifyPalBoosted();
    }

    internal static void NotifyBonkHit(Character character)
    {
        if (character == null)
            return;
        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.NotifyBonkHit();
    }

    internal static void NotifyDartHit(Character character)
    {
        if (character == null)
            return;
        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.NotifyDartHit();
    }

    internal static void NotifyBreakableHit(Character character)
    {
        if (character == null)
            return;
        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.NotifyBreakableHit();
    }

    /// <summary>
    /// Calls the driver's broadcasting method. NotifyRemoteZombieBite below calls the from-network
    /// start instead, so callers must choose by where the bite was detected.
    /// </summary>
    internal static void NotifyZombieBite(Character victim)
    {
        if (victim == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(victim);
        driver?.BroadcastZombieBiteExpression();
    }

    internal static void NotifyRemoteZombieBite(Character victim)
    {
        if (victim == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(victim);
        driver?.StartZombieBiteExpressionFromNetwork();
    }

    internal static void NotifyRemoteSporeBombKnockback(Character victim, int explosionId)
    {
        if (victim == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(victim);
        driver?.ApplyRemoteSporeBombKnockback(explosionId);
    }

    internal static void NotifyReachStarted(Character helper)
    {
        // Only helpers that are not bots get reach expressions. The other Notify methods accept
        // any character.
        if (helper == null || !helper.IsPlayerControlled)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(helper);
        driver?.NotifyReachStarted();
    }

    /// <summary>
    /// Passes the injury amount through unchanged; any thresholds are decided by the driver.
    /// </summary>
    internal static void NotifyFallInjury(Character character, float actualInjuryAmount)
    {
        if (character == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.NotifyFallInjury(actualInjuryAmount);
    }

    internal static void NotifyKickWindup(Character character)
    {
        if (character == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.NotifyKickWindup();
    }

    internal static void NotifyKickImpact(Character character)
    {
        if (character == null)
            return;

        ScoutMouthAnimationDriver driver = GetDriver(character);
        driver?.NotifyKickImpact();
    }

}
