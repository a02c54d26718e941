/*
 * Tracks when the local player's character is playing a bugle-family item and turns a held-mouth
 * animation on and off. Many Harmony postfixes send start and stop signals into BugleMouthTracker:
 * Item primary and secondary use, cast finish, the global bugle-tooted event, the BugleSFX toot
 * RPCs, and callbacks found by reflection over component types. The tracker maps each active
 * item's instance ID to the holder recorded at start and counts active items per character.
 * MouthAnimationManager.SetBugleMouthHeld is called with true only when a character's count goes
 * from 0 to 1, and with false only when it returns to 0. Several hooks can report the same toot,
 * so a repeated Start for an item already active is ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

internal static class BugleMouthTracker
{
    /// <summary>
    /// Keyed by Item.GetInstanceID(). The value is the holder chosen in Start, and Stop releases
    /// that stored character rather than re-reading item.holderCharacter.
    /// </summary>
    private static readonly Dictionary<int, Character> ActiveItems =
        new Dictionary<int, Character>();

    /// <summary>
    /// Keyed by Character.GetInstanceID(). Stop removes an entry when it reaches zero, so an entry
    /// means that character has at least one active item.
    /// </summary>
    private static readonly Dictionary<int, int> ActiveItemCountsByCharacter =
        new Dictionary<int, int>();

    /// <summary>
    /// Tries three tests in order, cheapest first: the combined object and UI names, then
    /// Item.GetName(), then the type names of every component in the item's hierarchy, inactive
    /// ones included. Returns false for null.
    /// </summary>
    internal static bool IsBugleItem(Item item)
    {
        if (item == null)
        {
            return false;
        }

        // Joins the three names with spaces so that one IsBugleName call covers all of them. A
        // missing GameObject or UIData contributes an empty piece instead of throwing.
        string names =
            (item.name ?? string.Empty) + " " +
            (item.gameObject != null ? item.gameObject.name : string.Empty) + " " +
            (item.UIData != null ? item.UIData.itemName : string.Empty);

        if (IsBugleName(names))
        {
            return true;
        }

        try
        {
            string itemName = item.GetName();
            if (!string.IsNullOrEmpty(itemName) && IsBugleName(itemName))
            {
                return true;
            }
        }
        catch
        {
            // GetName can throw on unusual prefabs/UI-only preview items.
        }

        // Search the item hierarchy generically by component type name.
        Component[] components = item.GetComponentsInChildren<Component>(true);
        // Null entries are skipped. Unity returns null for components whose script failed to load.
        foreach (Component component in components)
        {
            if (component == null)
            {
                continue;
            }

            System.Type componentType = component.GetType();
            string typeName = componentType.Name;
            bool isItemAction =
                typeof(ItemActionBase).IsAssignableFrom(componentType);

            // A type name containing "Bugle" counts unless it also contains "Shroom".
            // "Friendship", "Trumpet" or "Horn" count only on ItemActionBase subclasses. For
            // example, "BugleShroomAction" fails the first test, and a plain "HornMesh" component
            // fails the second.
            if ((typeName.IndexOf("Bugle", StringComparison.OrdinalIgnoreCase) >= 0 &&
                 typeName.IndexOf("Shroom", StringComparison.OrdinalIgnoreCase) < 0) ||
                ((typeName.IndexOf("Friendship", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  typeName.IndexOf("Trumpet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  typeName.IndexOf("Horn", StringComparison.OrdinalIgnoreCase) >= 0) &&
                 isItemAction))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches against the output of EatingFoodDetector.NormalizeNameForMatching. "horn" must equal
    /// the whole normalized string, so a longer name that merely contains "horn" does not match.
    /// "friendshiphorn", "scoutmasterhorn", "bugle" and "trumpet" may appear anywhere in it.
    /// </summary>
    private static bool IsBugleName(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        string normalized = EatingFoodDetector.NormalizeNameForMatching(value);

        // Mushroom items, including the Bugle Shroom, are never treated as bugles.
        if (normalized.Contains("shroom"))
        {
            return false;
        }

        return normalized.Contains("bugle") ||
               normalized.Contains("trumpet") ||
               normalized == "horn" ||
               normalized.Contains("friendshiphorn") ||
               normalized.Contains("scoutmasterhorn");
    }

    // Fallback for bugle uses that bypass Item.StartUsePrimary and StartCast.
    internal static void StartFromGlobalBugleEvent(Item item)
    {
        // Passes forceBugleEvent as true, so the IsBugleItem check is skipped. The holder is null,
        // so Start falls back to item.holderCharacter and then to Character.localCharacter.
        Start(item, null, true);
    }

    /// <summary>
    /// Resolves the Item through reflection on the BugleSFX instance, with no call arguments.
    /// Unlike the global-event path, this returns without starting when item.holderCharacter is
    /// still null.
    /// </summary>
    internal static void StartFromBugleSfx(object bugleSfx)
    {
        Item item = ResolveItemFromAction(bugleSfx, Array.Empty<object>());
        if (item == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[BugleExpression] BugleSFX.RPC_StartToot fired, but its Item field could not be resolved.");
            return;
        }

        Character resolvedHolder = item.holderCharacter;
        if (resolvedHolder == null)
        {
            // The item's holder may not be populated yet when the toot starts.
            ScoutMouthAnimationPlugin.Log?.LogDebug(
                "[BugleExpression] BugleSFX start received before Item.holderCharacter was available.");
            return;
        }

        Start(item, resolvedHolder, true);
    }

    /// <summary>
    /// Stops the mouth hold for the item found on the BugleSFX instance. If no Item can be
    /// resolved, it logs a warning and does nothing.
    /// </summary>
    internal static void StopFromBugleSfx(object bugleSfx)
    {
        Item item = ResolveItemFromAction(bugleSfx, Array.Empty<object>());
        if (item == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[BugleExpression] BugleSFX.RPC_EndToot fired, but its Item field could not be resolved.");
            return;
        }

        Stop(item);
    }

    /// <summary>
    /// Called for discovered start callbacks. The holder may resolve to null, in which case Start
    /// applies its own fallbacks. The call is not forced, so IsBugleItem must accept the item; this
    /// filters out the many non-bugle ItemActionBase types the discovery scan includes.
    /// </summary>
    internal static void StartFromAction(object action, object[] args)
    {
        Item item = ResolveItemFromAction(action, args);
        if (item == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[BugleExpression] BugleEventProc start callback fired, but its Item could not be resolved.");
            return;
        }

        Character holder = ResolveCharacterFromAction(action, args, item);
        Start(item, holder);
    }

    /// <summary>
    /// If no Item resolves, this returns without logging, unlike the start path. A resolved Item
    /// with no active entry is harmless, because Stop then only removes a missing key.
    /// </summary>
    internal static void StopFromAction(object action, object[] args)
    {
        Item item = ResolveItemFromAction(action, args);
        if (item == null)
        {
            return;
        }

        Stop(item);
    }

    /// <summary>
    /// Resolution order: the first argument that is a Character, or a PhotonView with a Character
    /// on the same GameObject; then a "character" or "_character" field on the action's type chain;
    /// then item.holderCharacter; then a Character above or below the action component. Returns
    /// null when every step fails.
    /// </summary>
    private static Character ResolveCharacterFromAction(
        object action,
        object[] args,
        Item item)
    {
        if (args != null)
        {
            foreach (object arg in args)
            {
                if (arg is Character character)
                {
                    return character;
                }

                if (arg is PhotonView view)
                {
                    Character viewCharacter = view.GetComponent<Character>();
                    if (viewCharacter != null)
                    {
                        return viewCharacter;
                    }
                }
            }
        }

        System.Type type = action != null ? action.GetType() : null;
        // Moves to the base type whenever no field is found or its value is not a live Character.
        while (type != null)
        {
            FieldInfo field =
                AccessTools.Field(type, "character") ??
                AccessTools.Field(type, "_character");
            if (field != null)
            {
                try
                {
                    // The explicit != null check uses Unity's overloaded comparison, so a
                    // destroyed Character that still passes the type pattern is skipped.
                    if (field.GetValue(action) is Character character &&
                        character != null)
                    {
                        return character;
                    }
                }
                catch (Exception exception)
                {
                    ScoutMouthAnimationPlugin.Log?.LogDebug(
                        "[BugleExpression] Could not read action Character field: " +
                        exception.Message);
                }
            }

            type = type.BaseType;
        }

        if (item.holderCharacter != null)
        {
            return item.holderCharacter;
        }

        if (action is Component actionComponent)
        {
            Character parent =
                actionComponent.GetComponentInParent<Character>();
            if (parent != null)
            {
                return parent;
            }

            Character child =
                actionComponent.GetComponentInChildren<Character>(true);
            if (child != null)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Same search order as ResolveCharacterFromAction: an Item argument, the action itself, an
    /// "item" or "_item" field up the type chain, then an Item in the component's parents and then
    /// its children.
    /// </summary>
    private static Item ResolveItemFromAction(object action, object[] args)
    {
        if (args != null)
        {
            foreach (object arg in args)
            {
                if (arg is Item item)
                {
                    return item;
                }
            }
        }

        if (action is Item directItem)
        {
            return directItem;
        }

        System.Type type = action != null ? action.GetType() : null;
        while (type != null)
        {
            FieldInfo field =
                AccessTools.Field(type, "item") ??
                AccessTools.Field(type, "_item");
            if (field != null)
            {
                try
                {
                    if (field.GetValue(action) is Item item && item != null)
                    {
                        return item;
                    }
                }
                catch (Exception exception)
                {
                    ScoutMouthAnimationPlugin.Log?.LogDebug(
                        "[BugleExpression] Could not read action Item field: " +
                        exception.Message);
                }
            }

            type = type.BaseType;
        }

        // An action that is neither an Item nor a Component, and has no readable item field,
        // yields null.
        if (!(action is Component actionComponent))
        {
            return null;
        }

        Item parentItem = actionComponent.GetComponentInParent<Item>();
        return parentItem != null
            ? parentItem
            : actionComponent.GetComponentInChildren<Item>(true);
    }

    /// <summary>
    /// Entry point for the Item use hooks. The item must pass IsBugleItem, and the holder comes
    /// from the item or the local character.
    /// </summary>
    internal static void Start(Item item)
    {
        Start(item, null);
    }

    /// <summary>
    /// Example: one character starts bugles A and B, so the count goes 0→1 (mouth held) and then
    /// 1→2. Stopping A leaves 1 and keeps the mouth held; stopping B reaches 0 and releases it.
    /// </summary>
    private static void Start(
        Item item,
        Character resolvedHolder,
        bool forceBugleEvent = false)
    {
        try
        {
            if (item == null ||
                (!forceBugleEvent && !IsBugleItem(item)))
            {
                return;
            }

            // A holder passed in by the caller wins. Otherwise the item's holder is used, and then
            // the local character.
            Character holder = resolvedHolder ?? item.holderCharacter;
            if (holder == null)
            {
                holder = Character.localCharacter;
            }

            // Only a local, player-controlled holder gets the mouth state. Remote characters and
            // unresolved holders are logged at debug level and ignored.
            if (holder == null || !holder.IsLocal || !holder.IsPlayerControlled)
            {
                ScoutMouthAnimationPlugin.Log?.LogDebug(
                    "[BugleExpression] Recognized Bugle item '" + item.name +
                    "' but could not resolve a locally controlled holder. " +
                    "ActionHolder=" + (resolvedHolder != null ? resolvedHolder.name : "NULL") +
                    ", ItemHolder=" + (item.holderCharacter != null ? item.holderCharacter.name : "NULL") + ".");
                return;
            }

            int itemId = item.GetInstanceID();
            // The first hook to report an item wins and fixes its holder. Later reports from other
            // hooks for the same item do not raise the count again.
            if (ActiveItems.ContainsKey(itemId))
            {
                return;
            }

            ActiveItems[itemId] = holder;
            int characterId = holder.GetInstanceID();

            ActiveItemCountsByCharacter.TryGetValue(
                characterId,
                out int previousCount);

            ActiveItemCountsByCharacter[characterId] = previousCount + 1;

            if (previousCount == 0)
            {
                MouthAnimationManager.SetBugleMouthHeld(holder, true);
            }

            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[BugleExpression] Started holding Bugle primary action. Item='" +
                item.name + "', holder='" + holder.name + "'.");
        }
        catch (Exception exception)
        {
            // Errors are logged and swallowed so that nothing escapes into the patched game
            // method.
            ScoutMouthAnimationPlugin.Log?.LogError(
                "BugleMouthTracker.Start: " + exception);
        }
    }

    /// <summary>
    /// Releases the holder stored at Start. An item that was never started, or was already stopped,
    /// changes nothing.
    /// </summary>
    internal static void Stop(Item item)
    {
        try
        {
            if (item == null)
            {
                return;
            }

            int itemId = item.GetInstanceID();

            // If the stored holder has been destroyed, the item entry is dropped but the
            // per-character count is left as it is.
            if (!ActiveItems.TryGetValue(itemId, out Character holder) ||
                holder == null)
            {
                ActiveItems.Remove(itemId);
                return;
            }

            ActiveItems.Remove(itemId);

            int characterId = holder.GetInstanceID();

            ActiveItemCountsByCharacter.TryGetValue(
                characterId,
                out int currentCount);

            // A missing count entry reads as 0, and the clamp keeps it at 0 rather than -1, so the
            // release still runs.
            currentCount = Math.Max(0, currentCount - 1);

            if (currentCount == 0)
            {
                ActiveItemCountsByCharacter.Remove(characterId);

                MouthAnimationManager.SetBugleMouthHeld(holder, false);
            }
            else
            {
                ActiveItemCountsByCharacter[characterId] = currentCount;
            }

            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[BugleExpression] Released Bugle primary action. Holder='" +
                holder.name + "'.");
        }
        catch (Exception exception)
        {
            ScoutMouthAnimationPlugin.Log?.LogError(
                "BugleMouthTracker.Stop: " + exception);
        }
    }
}

/// <summary>
/// Postfix on StartUsePrimary. It runs after the game method and asks the tracker to start, subject
/// to IsBugleItem.
/// </summary>
[HarmonyPatch(typeof(Item), nameof(Item.StartUsePrimary))]
internal static class ItemStartBugleMouthPatch
{
    private static void Postfix(Item __instance)
    {
        BugleMouthTracker.Start(__instance);
    }
}

/// <summary>
/// Postfix on CancelUsePrimary; stops tracking for the item.
/// </summary>
[HarmonyPatch(typeof(Item), nameof(Item.CancelUsePrimary))]
internal static class ItemCancelBugleMouthPatch
{
    private static void Postfix(Item __instance)
    {
        BugleMouthTracker.Stop(__instance);
    }
}

/// <summary>
/// Prepare returning false makes Harmony skip this patch class, so patching does not fail when Item
/// lacks a parameterless StartUseSecondary.
/// </summary>
[HarmonyPatch(typeof(Item), "StartUseSecondary")]
internal static class ItemStartBugleSecondaryMouthPatch
{
    private static bool Prepare()
    {
        return AccessTools.Method(typeof(Item), "StartUseSecondary", Type.EmptyTypes) != null;
    }

    private static void Postfix(Item __instance)
    {
        BugleMouthTracker.Start(__instance);
    }
}

/// <summary>
/// Secondary-cancel counterpart, guarded the same way by Prepare.
/// </summary>
[HarmonyPatch(typeof(Item), "CancelUseSecondary")]
internal static class ItemCancelBugleSecondaryMouthPatch
{
    private static bool Prepare()
    {
        return AccessTools.Method(typeof(Item), "CancelUseSecondary", Type.EmptyTypes) != null;
    }

    private static void Postfix(Item __instance)
    {
        BugleMouthTracker.Stop(__instance);
    }
}

/// <summary>
/// The target is looked up by name at runtime. Prepare skips the patch when FinishCastPrimary(),
/// with no parameters, is absent.
/// </summary>
[HarmonyPatch]
internal static class ItemFinishBugleMouthPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Item),
            "FinishCastPrimary", Type.EmptyTypes);
    }

    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    private static void Postfix(Item __instance)
    {
        BugleMouthTracker.Stop(__instance);
    }
}

/// <summary>
/// Same as the primary finish patch, for FinishCastSecondary().
/// </summary>
[HarmonyPatch]
internal static class ItemFinishBugleSecondaryMouthPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Item),
            "FinishCastSecondary", Type.EmptyTypes);
    }

    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    private static void Postfix(Item __instance)
    {
        BugleMouthTracker.Stop(__instance);
    }
}

// GlobalEvents.TriggerBugleTooted(Item) reports a bugle-family item that is
// actively tooting; start the mouth hold for that item.
[HarmonyPatch]
internal static class GlobalBugleTootedMouthPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(
            typeof(GlobalEvents),
            nameof(GlobalEvents.TriggerBugleTooted),
            new[] { typeof(Item) });
    }

    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    /// <summary>
    /// __0 is Harmony's name for the first parameter of the patched method, here the tooted Item.
    /// </summary>
    private static void Postfix(Item __0)
    {
        BugleMouthTracker.StartFromGlobalBugleEvent(__0);
    }
}

[HarmonyPatch]
internal static class BugleSfxStartTootMouthPatch
{
    private static MethodBase TargetMethod()
    {
        // BugleSFX is found by name at runtime, and the signature must match RPC_StartToot(int,
        // float) exactly.
        Type bugleSfxType = AccessTools.TypeByName("BugleSFX");
        return bugleSfxType == null
            ? null
            : AccessTools.Method(
                bugleSfxType,
                "RPC_StartToot",
                new[] { typeof(int), typeof(float) });
    }

    private static bool Prepare()
    {
        MethodBase target = TargetMethod();
        if (target == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[BugleExpression] BugleSFX.RPC_StartToot was not found; start tracking is disabled.");
            return false;
        }

        ScoutMouthAnimationPlugin.Log?.LogInfo(
            "[BugleExpression] Hooked BugleSFX.RPC_StartToot(int, float).");
        return true;
    }

    /// <summary>
    /// The instance is typed object because BugleSFX is resolved only through reflection.
    /// </summary>
    private static void Postfix(object __instance)
    {
        BugleMouthTracker.StartFromBugleSfx(__instance);
    }
}

/// <summary>
/// Counterpart of the start-toot patch for the parameterless RPC_EndToot. It logs whether the hook
/// was installed.
/// </summary>
[HarmonyPatch]
internal static class BugleSfxEndTootMouthPatch
{
    private static MethodBase TargetMethod()
    {
        Type bugleSfxType = AccessTools.TypeByName("BugleSFX");
        return bugleSfxType == null
            ? null
            : AccessTools.Method(
                bugleSfxType,
                "RPC_EndToot",
                Type.EmptyTypes);
    }

    private static bool Prepare()
    {
        MethodBase target = TargetMethod();
        if (target == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[BugleExpression] BugleSFX.RPC_EndToot was not found; stop tracking is disabled.");
            return false;
        }

        ScoutMouthAnimationPlugin.Log?.LogInfo(
            "[BugleExpression] Hooked BugleSFX.RPC_EndToot().");
        return true;
    }

    private static void Postfix(object __instance)
    {
        BugleMouthTracker.StopFromBugleSfx(__instance);
    }
}

/// <summary>
/// Builds the set of component types whose methods the start and stop callback patches inspect. It
/// covers concrete Component types that derive from ItemActionBase or whose name contains Bugle,
/// Friendship, Trumpet or Horn, plus BugleEventProc. The result is computed once and cached in a
/// static field shared by both patches.
/// </summary>
internal static class BugleActionMethodDiscovery
{
    private static Type[] cachedComponentTypes;

    internal static Type[] GetBugleComponentTypes()
    {
        if (cachedComponentTypes != null)
        {
            return cachedComponentTypes;
        }

        HashSet<Type> discovered = new HashSet<Type>();
        int itemActionCandidateCount = 0;

        // Only assemblies already loaded at the first call are scanned. Later calls return the
        // cache.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                // Types that failed to load appear as null entries in exception.Types, and the
                // null check below skips them.
                types = exception.Types;
            }
            catch
            {
                continue;
            }

            foreach (Type type in types)
            {
                if (type == null || type.IsAbstract ||
                    !typeof(Component).IsAssignableFrom(type))
                {
                    continue;
                }

                // Every concrete ItemActionBase is kept whatever its name. Narrowing to bugles
                // happens later in IsBugleItem, when StartFromAction resolves the item.
                bool isItemAction = typeof(ItemActionBase).IsAssignableFrom(type);
                string typeName = type.Name;

                bool hasExplicitBugleName =
                    typeName.IndexOf("Bugle",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Friendship",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Trumpet",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Horn",
                        StringComparison.OrdinalIgnoreCase) >= 0;

                if (!isItemAction && !hasExplicitBugleName)
                {
                    continue;
                }

                if (isItemAction)
                {
                    itemActionCandidateCount++;
                }

                discovered.Add(type);
            }
        }

        // BugleEventProc is added by name even when the filters above rejected it.
        Type eventProc = AccessTools.TypeByName("BugleEventProc");
        if (eventProc != null)
        {
            discovered.Add(eventProc);
        }

        cachedComponentTypes = new List<Type>(discovered).ToArray();
        ScoutMouthAnimationPlugin.Log?.LogInfo(
            "[BugleExpression] Discovered " + itemActionCandidateCount +
            " concrete ItemActionBase component types for generic bugle callback scanning; " +
            cachedComponentTypes.Length + " component types will be inspected.");
        return cachedComponentTypes;
    }

    /// <summary>
    /// A lazy iterator over the instance methods declared from the given type up to, but excluding,
    /// object. It skips abstract methods and methods with open generic parameters. The set keeps
    /// any MethodInfo from being yielded twice.
    /// </summary>
    internal static IEnumerable<MethodInfo> GetMethodsIncludingBaseTypes(Type type)
    {
        HashSet<MethodInfo> yielded = new HashSet<MethodInfo>();

        for (Type current = type;
             current != null && current != typeof(object);
             current = current.BaseType)
        {
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(current))
            {
                if (method.IsAbstract || method.IsStatic ||
                    method.ContainsGenericParameters)
                {
                    continue;
                }

                if (yielded.Add(method))
                {
                    yield return method;
                }
            }
        }
    }
}

/// <summary>
/// Hooks the primary-start callbacks found on every discovered bugle-related
/// component type, so no single exact class name is required.
/// </summary>
[HarmonyPatch]
internal static class BugleEventProcStartMouthPatch
{
    /// <summary>
    /// Cached so that Prepare and TargetMethods, both called by Harmony, share a single scan.
    /// </summary>
    private static MethodBase[] cachedTargetMethods;

    /// <summary>
    /// Selects methods whose names contain "PrimaryStarted" or "OnPrimaryStart",
    /// case-insensitively. A method inherited by several discovered types is added and logged once.
    /// </summary>
    private static MethodBase[] ResolveTargetMethods()
    {
        if (cachedTargetMethods != null)
        {
            return cachedTargetMethods;
        }

        HashSet<MethodBase> discovered = new HashSet<MethodBase>();

        foreach (Type componentType in BugleActionMethodDiscovery.GetBugleComponentTypes())
        {
            foreach (MethodInfo method in
                BugleActionMethodDiscovery.GetMethodsIncludingBaseTypes(componentType))
            {
                string methodName = method.Name;
                if (methodName.IndexOf("PrimaryStarted",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    methodName.IndexOf("OnPrimaryStart",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (discovered.Add(method))
                    {
                        ScoutMouthAnimationPlugin.Log?.LogInfo(
                            "[BugleExpression] Hooking start callback: " +
                            componentType.FullName + "." + methodName + ".");
                    }
                }
            }
        }

        if (discovered.Count == 0)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[BugleExpression] No Bugle primary-start callback was found. Item primary-use and GlobalEvents fallback hooks remain enabled.");
        }

        cachedTargetMethods = new List<MethodBase>(discovered).ToArray();
        return cachedTargetMethods;
    }

    private static bool Prepare()
    {
        // With no matching methods, Harmony skips this patch, and the Item and GlobalEvents hooks
        // still apply.
        return ResolveTargetMethods().Length > 0;
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        return ResolveTargetMethods();
    }

    /// <summary>
    /// __args holds the patched method's arguments, which StartFromAction searches for an Item and
    /// a Character.
    /// </summary>
    private static void Postfix(object __instance, object[] __args)
    {
        BugleMouthTracker.StartFromAction(__instance, __args);
    }
}

[HarmonyPatch]
internal static class BugleEventProcStopMouthPatch
{
    private static MethodBase[] cachedTargetMethods;

    private static MethodBase[] ResolveTargetMethods()
    {
        if (cachedTargetMethods != null)
        {
            return cachedTargetMethods;
        }

        HashSet<MethodBase> discovered = new HashSet<MethodBase>();

        foreach (Type componentType in BugleActionMethodDiscovery.GetBugleComponentTypes())
        {
            foreach (MethodInfo method in
                BugleActionMethodDiscovery.GetMethodsIncludingBaseTypes(componentType))
            {
                string methodName = method.Name;
                // A name must contain "Primary" together with an ending or cancelling word. For
                // example, "OnPrimaryFinished" matches through "Finish", while "OnPrimaryStarted"
                // does not.
                bool mentionsPrimary =
                    methodName.IndexOf("Primary",
                        StringComparison.OrdinalIgnoreCase) >= 0;

                bool endsOrCancels =
                    methodName.IndexOf("Finish",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    methodName.IndexOf("Finished",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    methodName.IndexOf("Stop",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    methodName.IndexOf("Stopped",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    methodName.IndexOf("Cancel",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    methodName.IndexOf("Cancelled",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    methodName.IndexOf("Ended",
                        StringComparison.OrdinalIgnoreCase) >= 0;

                if (mentionsPrimary && endsOrCancels && discovered.Add(method))
                {
                    ScoutMouthAnimationPlugin.Log?.LogInfo(
                        "[BugleExpression] Hooking stop callback: " +
                        componentType.FullName + "." + methodName + ".");
                }
            }
        }

        if (discovered.Count == 0)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[BugleExpression] No Bugle primary-stop callback was found. Item cancel/finish fallback hooks remain enabled.");
        }

        cachedTargetMethods = new List<MethodBase>(discovered).ToArray();
        return cachedTargetMethods;
    }

    private static bool Prepare()
    {
        return ResolveTargetMethods().Length > 0;
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        return ResolveTargetMethods();
    }

    private static void Postfix(object __instance, object[] __args)
    {
        // Stop callbacks are not filtered by IsBugleItem, but Stop has no effect on items that
        // Start never recorded.
        BugleMouthTracker.StopFromAction(__instance, __args);
    }
}
