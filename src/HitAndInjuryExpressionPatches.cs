/*
 * Harmony patches watch game events (item impacts, fall and status injuries, kicks, pal-boost
 * jumps and mushroom-zombie bites) and forward each one to MouthAnimationManager so a matching
 * face can play. Injury hooks read the Injury status in a Prefix, hand it to the Postfix through
 * Harmony's __state, and report only the rise between the two reads. Bite hooks open a
 * per-character bite context in the Prefix and close it in a Finalizer, and the injury hooks check
 * that shared context so damage dealt during a bite is not also reported as an ordinary injury.
 * Every hook body sits in try/catch and only logs errors, so a failure here stays out of the
 * game's own method.
 */
using HarmonyLib;

using System;
using System.Collections.Generic;
using System.Reflection;

using UnityEngine;

[HarmonyPatch]
internal static class BreakableCollisionHitExpressionPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Breakable), "OnCollisionEnter", new Type[] { typeof(Collision) });
    }

    /// <summary>
    /// Harmony calls Prepare before patching; when the method lookup returns null, this logs a
    /// warning and returns false, which makes Harmony skip this class instead of failing to patch.
    /// </summary>
    private static bool Prepare()
    {
        var found = TargetMethod() != null;

        if (!found) ScoutMouthAnimationPlugin.Log?.LogWarning("[HitExpression] Breakable.OnCollisionEnter(Collision) was not found in this PEAK build; breakable-item hit detection is unavailable.");

        return found;
    }

    /// <summary>
    /// Runs after the game's collision handler, with __0 bound by position to its Collision
    /// argument. Speed must be strictly above minBreakVelocity, so with a threshold of 5 an impact
    /// of exactly 5.00 is ignored.
    /// </summary>
    private static void Postfix(Breakable __instance, Collision __0)
    {
        try
        {
            if (__instance == null || __0 == null || !__instance.breakOnCollision) return;

            var item = __instance.GetComponent<Item>();
            // Only items lying on the ground with a rigidbody count, so a held or stowed item
            // touching a player does not trigger a hit face.
            if (item == null || item.itemState != ItemState.Ground || item.rig == null) return;
            if (__0.relativeVelocity.magnitude <= __instance.minBreakVelocity) return;
            if (!HitExpressionCollisionUtility.TryGetCharacter(__0, out var victim)) return;
            // A missing data object is treated as alive; only an explicit dead flag stops the
            // notification.
            if (!victim.IsPlayerControlled || (victim.data != null && victim.data.dead)) return;

            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[HitExpression] Breakable collision passed break threshold. Item='" +
                __instance.gameObject.name + "', victim='" + victim.name +
                "', speed=" + __0.relativeVelocity.magnitude.ToString("0.00") + ".");

            MouthAnimationManager.NotifyBreakableHit(victim);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("BreakableCollisionHitExpressionPatch: " + ex);
        }
    }
}
[HarmonyPatch]
internal static class KnockOutPlayerOnImpactHitExpressionPatch
{
    /// <summary>
    /// Resolved by name and exact parameter list, so a renamed method or a changed signature yields
    /// null and Prepare disables this patch.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(KnockOutPlayerOnImpact), "OnCollisionEnter", new Type[] { typeof(Collision) });
    }

    private static bool Prepare()
    {
        var found = TargetMethod() != null;

        if (!found) ScoutMouthAnimationPlugin.Log?.LogWarning("[HitExpression] KnockOutPlayerOnImpact.OnCollisionEnter(Collision) was not found; using Bonkable/Breakable hooks only.");

        return found;
    }

    /// <summary>
    /// Uses the same gates and the same hit notification as the Breakable hook, but compares with
    /// "&lt;", so an impact exactly at knockoutVelocity still counts as a hit.
    /// </summary>
    private static void Postfix(KnockOutPlayerOnImpact __instance, Collision __0)
    {
        try
        {
            if (__instance == null || __0 == null) return;

            var item = __instance.GetComponent<Item>();
            if (item == null || item.itemState != ItemState.Ground || item.rig == null) return;
            if (__0.relativeVelocity.magnitude < __instance.knockoutVelocity) return;
            if (!HitExpressionCollisionUtility.TryGetCharacter(__0, out var victim)) return;
            if (!victim.IsPlayerControlled || (victim.data != null && victim.data.dead)) return;

            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[HitExpression] KnockOutPlayerOnImpact collision detected. Item='" +
                __instance.gameObject.name + "', victim='" + victim.name +
                "', speed=" + __0.relativeVelocity.magnitude.ToString("0.00") + ".");

            MouthAnimationManager.NotifyBreakableHit(victim);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("KnockOutPlayerOnImpactHitExpressionPatch: " + ex);
        }
    }
}
[HarmonyPatch(typeof(CharacterMovement), "CheckFallDamage")]
internal static class CharacterMovementFallInjuryExpressionPatch
{
    /// <summary>
    /// Carried from Prefix to Postfix by Harmony; a default value with a null Character tells the
    /// Postfix the Prefix chose to skip.
    /// </summary>
    private struct FallDamageState
    {
        internal Character Character;
        internal float InjuryBefore;
    }

    private static void Prefix(CharacterMovement __instance, out FallDamageState __state)
    {
        // Assigned before the try block so the out parameter holds a value on every path,
        // including when an exception is caught.
        __state = default(FallDamageState);

        try
        {
            if (__instance == null) return;

            // Resolve the owning Character on this object or its parents.
            var character = __instance.GetComponent<Character>();
            if (character == null) character = __instance.GetComponentInParent<Character>();

            if (character == null) return;
            // Only the local, living, player-controlled character is tracked, so remote players'
            // fall checks never drive this client's face.
            if (!character.IsLocal) return;
            if (!character.IsPlayerControlled) return;
            if (character.data == null || character.data.dead) return;
            if (character.refs == null || character.refs.afflictions == null) return;
            // Damage landing while a zombie bite context is open for this character belongs to the
            // bite, so it is not also counted as a fall injury.
            if (ZombieBiteExpressionTrigger.IsDamageInsideZombieBite(character)) return;

            __state.Character = character;
            // Read before CheckFallDamage runs, giving the baseline for the difference the Postfix
            // computes.
            __state.InjuryBefore = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("CharacterMovementFallInjuryExpressionPatch Prefix: " + ex);
        }
    }

    private static void Postfix(FallDamageState __state)
    {
        try
        {
            var character = __state.Character;
            // The character is checked again because the state may be default or the references
            // may have changed while the original ran.
            if (character == null || !character.IsLocal || character.refs == null || character.refs.afflictions == null)
            {
                return;
            }

            var injuryAfter = character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            var appliedInjury = injuryAfter - __state.InjuryBefore;

            // Ignores float noise and falls that add no Injury. Example: 0.20 before and 0.25
            // after gives 0.05, which passes and is logged as "5.0%".
            if (appliedInjury <= 0.0001f) return;

            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[FallInjuryExpression] CharacterMovement.CheckFallDamage applied " +
                (appliedInjury * 100.0f).ToString("0.0") + "% Injury to '" + character.name + "'.");

            MouthAnimationManager.NotifyFallInjury(character, appliedInjury);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("CharacterMovementFallInjuryExpressionPatch Postfix: " + ex);
        }
    }
}
/// <summary>
/// Injury-expression path for any Injury status added through
/// CharacterAfflictions.AddStatus on the local player.
/// </summary>
[HarmonyPatch]
internal static class CharacterAfflictionsInjuryExpressionPatch
{
    /// <summary>
    /// Valid stays false in the default value, so any early return in the Prefix leaves the Postfix
    /// with nothing to act on.
    /// </summary>
    private struct InjuryStatusState
    {
        internal Character Character;
        internal CharacterAfflictions Afflictions;
        internal float Before;
        internal bool Valid;
    }

    // PEAK has multiple CharacterAfflictions.AddStatus overloads. Do not name-
    // resolve just "AddStatus" alone; Harmony's Postfix signature needs the
    // single concrete overload. We patch every instance AddStatus(STATUSTYPE,
    // float[, bool...]) overload and only act for Injury additions.
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Only methods declared on CharacterAfflictions are scanned, so inherited methods named
        // AddStatus are left alone.
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(CharacterAfflictions)))
        {
            if (!string.Equals(method.Name, "AddStatus", StringComparison.Ordinal)) continue;
            if (method.IsStatic || method.ContainsGenericParameters) continue;

            var parameters = method.GetParameters();

            // Any extra parameters after the status type and float amount are allowed, so each
            // such overload gets the same Prefix and Postfix.
            if (parameters.Length >= 2 &&
                parameters[0].ParameterType == typeof(CharacterAfflictions.STATUSTYPE) &&
                parameters[1].ParameterType == typeof(float))
            {
                yield return method;
            }
        }
    }

    /// <summary>
    /// __args hands over the arguments as an object array, which lets one Prefix serve overloads
    /// with different parameter lists.
    /// </summary>
    private static void Prefix(CharacterAfflictions __instance, object[] __args, out InjuryStatusState __state)
    {
        __state = default(InjuryStatusState);
        try
        {
            if (__instance == null || __args == null || __args.Length < 2) return;
            if (!(__args[0] is CharacterAfflictions.STATUSTYPE type)) return;
            if (type != CharacterAfflictions.STATUSTYPE.Injury) return;
            // Zero or negative amounts, such as AddStatus(Injury, -0.1), are skipped because they
            // cannot raise Injury.
            if (!(__args[1] is float amount) || amount <= 0f) return;

            var character = __instance.GetComponent<Character>();
            if (character == null) character = __instance.GetComponentInParent<Character>();
            if (character == null || !character.IsLocal || !character.IsPlayerControlled || character.data == null || character.data.dead) return;
            if (ZombieBiteExpressionTrigger.IsDamageInsideZombieBite(character)) return;

            __state.Character = character;
            __state.Afflictions = __instance;
            // The baseline is read from the same afflictions instance the Postfix reads again, so
            // both readings describe one status store.
            __state.Before = __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            __state.Valid = true;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("CharacterAfflictionsInjuryExpressionPatch Prefix: " + ex);
        }
    }

    private static void Postfix(InjuryStatusState __state)
    {
        try
        {
            if (!__state.Valid || __state.Character == null || __state.Afflictions == null || !__state.Character.IsLocal) return;

            var after = __state.Afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            // The reported value is how far the status actually rose, which may differ from the
            // amount that was requested.
            var appliedInjury = after - __state.Before;
            if (appliedInjury <= 0.0001f) return;

            ScoutMouthAnimationPlugin.Log?.LogInfo(
                "[InjuryExpression] CharacterAfflictions.AddStatus applied " +
                (appliedInjury * 100.0f).ToString("0.0") + "% Injury to '" + __state.Character.name + "'.");

            // Any Injury addition on the local player reuses the fall-injury notification, passing
            // the measured rise.
            MouthAnimationManager.NotifyFallInjury(__state.Character, appliedInjury);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("CharacterAfflictionsInjuryExpressionPatch Postfix: " + ex);
        }
    }
}
[HarmonyPatch(typeof(CharacterGrabbing), "KickCast")]
internal static class CharacterGrabbingKickCastExpressionPatch
{
    /// <summary>
    /// Runs after KickCast for whichever character owns this CharacterGrabbing; no locality check
    /// is made here.
    /// </summary>
    private static void Postfix(CharacterGrabbing __instance)
    {
        try
        {
            if (__instance == null) return;

            var character = __instance.GetComponent<Character>();
            if (character == null) character = __instance.GetComponentInParent<Character>();

            // The warning is logged on every failed lookup, not only the first time.
            if (character == null)
            {
                ScoutMouthAnimationPlugin.Log?.LogWarning("[KickExpression] CharacterGrabbing was found, but no Character component was found on it or its parents. Kick face was skipped.");
                return;
            }

            MouthAnimationManager.NotifyKickWindup(character);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("CharacterGrabbingKickCastExpressionPatch: " + ex);
        }
    }
}
[HarmonyPatch(typeof(CharacterGrabbing), "RPCA_Kick")]
internal static class CharacterGrabbingKickRpcExpressionPatch
{
    /// <summary>
    /// The kick RPC sends the same windup notification as KickCast, so a kick can produce the
    /// windup notification from both hooks.
    /// </summary>
    private static void Postfix(CharacterGrabbing __instance)
    {
        try
        {
            if (__instance == null) return;

            var character = __instance.GetComponent<Character>();
            if (character == null) character = __instance.GetComponentInParent<Character>();

            if (character == null)
            {
                ScoutMouthAnimationPlugin.Log?.LogWarning("[KickExpression] CharacterGrabbing was found, but no Character component was found on it or its parents. Kick face was skipped.");
                return;
            }

            MouthAnimationManager.NotifyKickWindup(character);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("CharacterGrabbingKickRpcExpressionPatch: " + ex);
        }
    }
}
[HarmonyPatch(typeof(CharacterGrabbing), "RPCA_KickImpact")]
internal static class CharacterGrabbingKickImpactExpressionPatch
{
    /// <summary>
    /// The impact RPC drives a separate notification from the windup, so one kick can pass through
    /// windup and impact phases.
    /// </summary>
    private static void Postfix(CharacterGrabbing __instance)
    {
        try
        {
            if (__instance == null) return;

            var character = __instance.GetComponent<Character>();
            if (character == null) character = __instance.GetComponentInParent<Character>();

            if (character == null)
            {
                ScoutMouthAnimationPlugin.Log?.LogWarning("[KickExpression] RPCA_KickImpact was found, but no Character component was found on CharacterGrabbing or its parents. Impact eye phase was skipped.");
                return;
            }

            MouthAnimationManager.NotifyKickImpact(character);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("CharacterGrabbingKickImpactExpressionPatch: " + ex);
        }
    }
}
/// <summary>
/// Prefixing CheckForPalJump lets us read the boostee (the movement's own
/// character) and the booster (`c`) before the jump timers are changed.
/// </summary>
[HarmonyPatch(typeof(CharacterMovement), "CheckForPalJump")]
internal static class CharacterMovementPalBoostExpressionPatch
{
    /// <summary>
    /// Looked up once when the class is initialised; the field may be non-public, and a null result
    /// is absorbed by the null-conditional read below.
    /// </summary>
    private static readonly FieldInfo CharacterField =
        typeof(CharacterMovement).GetField("character", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    /// <summary>
    /// Static, so the missing-boostee warning is written at most once per session.
    /// </summary>
    private static bool warnedMissingCharacter;

    /// <summary>
    /// Prefers the movement's own character field and falls back to a component search on the
    /// object and then its parents; a reflection error is logged and the fallback is used.
    /// </summary>
    private static Character ResolveMovementCharacter(CharacterMovement movement)
    {
        if (movement == null) return null;

        try
        {
            var value = CharacterField?.GetValue(movement) as Character;
            if (value != null) return value;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[PalBoostExpression] Could not read CharacterMovement.character through reflection: " + ex.Message);
        }

        var c = movement.GetComponent<Character>();
        if (c == null) c = movement.GetComponentInParent<Character>();
        return c;
    }

    /// <summary>
    /// Harmony binds the parameter c by name to the original method's parameter of the same name,
    /// which is the booster.
    /// </summary>
    private static void Prefix(CharacterMovement __instance, Character c)
    {
        try
        {
            if (__instance == null || c == null) return;
            var boostee = ResolveMovementCharacter(__instance);
            var booster = c;

            if (boostee == null)
            {
                if (!warnedMissingCharacter)
                {
                    warnedMissingCharacter = true;
                    ScoutMouthAnimationPlugin.Log?.LogWarning("[PalBoostExpression] CheckForPalJump fired, but the boostee Character could not be resolved. The private CharacterMovement.character field was not available and component fallback failed.");
                }
                return;
            }

            if (!boostee.IsPlayerControlled || !booster.IsPlayerControlled || boostee.data == null || booster.data == null) return;
            // Both events must be recent. Example: boostee stood on a player 0.1 s ago and booster
            // jumped 0.2 s ago, so it continues; either value at 0.3 s or more ends it.
            if (boostee.data.sinceStandOnPlayer >= 0.3f || booster.data.sinceJump >= 0.3f) return;

            // This prefix executes before vanilla zeroes booster.data.sinceJump.
            // Guard locality because every client also processes the RPC.
            if (booster.IsLocal) MouthAnimationManager.NotifyPalBooster(booster);
            // Each side is checked on its own, so a client that owns both characters receives both
            // notifications.
            if (boostee.IsLocal) MouthAnimationManager.NotifyPalBoosted(boostee);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("CharacterMovementPalBoostExpressionPatch: " + ex);
        }
    }
}
[HarmonyPatch(typeof(MushroomZombie), "OnBitCharacter", new System.Type[] { typeof(Character) })]
internal static class MushroomZombieOnBitCharacterExpressionPatch
{
    private struct BiteDamageState
    {
        internal Character Victim;
        internal bool ContextStarted;
    }

    // Opens a bite context for a local, living victim so injury hooks that fire during the bite
    // skip that damage; the state records that the context must be closed.
    private static void Prefix(Character c, out BiteDamageState __state)
    {
        __state = default(BiteDamageState);

        try
        {
            if (c == null || !c.IsLocal || !c.IsPlayerControlled || (c.data != null && c.data.dead)) return;

            ZombieBiteExpressionTrigger.BeginBiteDamageContext(c);
            __state.Victim = c;
            __state.ContextStarted = true;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("MushroomZombieOnBitCharacterExpressionPatch Prefix: " + ex);
        }
    }

    // Notifies whenever a character was passed in; Notify itself enforces the local and alive
    // checks.
    private static void Postfix(Character c)
    {
        try
        {
            if (c != null) ZombieBiteExpressionTrigger.Notify(c, "MushroomZombie.OnBitCharacter");
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("MushroomZombieOnBitCharacterExpressionPatch Postfix: " + ex);
        }
    }

    // Harmony runs a Finalizer whether or not the original threw, so the context always closes and
    // the depth count cannot leak. Returning __exception rethrows it unchanged, and returns null
    // when nothing was thrown.
    private static Exception Finalizer(Exception __exception, BiteDamageState __state)
    {
        if (__state.ContextStarted && __state.Victim != null)
        {
            ZombieBiteExpressionTrigger.EndBiteDamageContext(__state.Victim);
        }

        return __exception;
    }
}
[HarmonyPatch(typeof(MushroomZombieBiteCollider), "OnTriggerEnter", new System.Type[] { typeof(Collider) })]
internal static class MushroomZombieBiteColliderFallbackExpressionPatch
{
    // Carries the victim, the bite time seen before the original ran, and flags telling the
    // Postfix and Finalizer what the Prefix did.
    private struct BiteState
    {
        public Character Victim;
        public float PreviousBiteTime;
        public bool Candidate;
        public bool BiteDamageContextStarted;
    }

    private static void Prefix(MushroomZombieBiteCollider __instance, Collider other, out BiteState __state)
    {
        __state = default(BiteState);

        // This Prefix has no try block, so it returns before anything else when either argument is
        // missing.
        if (__instance == null || other == null) return;

        // Captured before the cooldown check so the Postfix always has a value to compare against.
        __state.PreviousBiteTime = __instance.lastBitLocalCharacter;

        // Mirrors PEAK's own gate. This protects against odd duplicate colliders
        // and makes the notification match the moment real damage can land.
        if (Time.time - __instance.lastBitLocalCharacter < 5f) return;

        // Only a local victim starts a context, since this client only reacts to bites on its own
        // character.
        if (CharacterRagdoll.TryGetCharacterFromCollider(other, out Character victim) && victim != null && victim.IsLocal)
        {
            __state.Victim = victim;
            __state.Candidate = true;

            ZombieBiteExpressionTrigger.BeginBiteDamageContext(victim);
            __state.BiteDamageContextStarted = true;
        }
    }

    private static void Postfix(MushroomZombieBiteCollider __instance, BiteState __state)
    {
        try
        {
            if (__instance == null || !__state.Candidate || __state.Victim == null) return;

            // Only notify when the bite time actually changed, i.e. a bite landed.
            if (Mathf.Approximately(__instance.lastBitLocalCharacter, __state.PreviousBiteTime))
            {
                return;
            }

            ZombieBiteExpressionTrigger.Notify(__state.Victim, "MushroomZombieBiteCollider.OnTriggerEnter");
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("MushroomZombieBiteColliderFallbackExpressionPatch: " + ex);
        }
    }

    // Closes the context opened in the Prefix on every exit path, then passes any exception
    // through unchanged.
    private static Exception Finalizer(Exception __exception, BiteState __state)
    {
        if (__state.BiteDamageContextStarted && __state.Victim != null)
        {
            ZombieBiteExpressionTrigger.EndBiteDamageContext(__state.Victim);
        }

        return __exception;
    }
}
/// <summary>
/// Shared between the bite patches and the injury patches; Begin and End calls must be paired,
/// which the Finalizers above guarantee.
/// </summary>
internal static class ZombieBiteExpressionTrigger
{
    // Nesting depth of active zombie-bite damage per Character instance, so
    // injury expressions can skip damage that a bite already accounts for.
    private static readonly Dictionary<int, int> ActiveBiteDamageContextDepth =
        new Dictionary<int, int>();

    /// <summary>
    /// True only while at least one bite context is open for this character; an absent entry means
    /// no bite is in progress.
    /// </summary>
    internal static bool IsDamageInsideZombieBite(Character victim)
    {
        if (victim == null) return false;

        var instanceId = victim.GetInstanceID();
        return ActiveBiteDamageContextDepth.TryGetValue(instanceId, out int depth) && depth > 0;
    }

    internal static void BeginBiteDamageContext(Character victim)
    {
        if (victim == null) return;

        var instanceId = victim.GetInstanceID();
        // TryGetValue leaves depth at 0 for a missing key, so the first Begin stores 1 and a
        // nested Begin stores 2.
        ActiveBiteDamageContextDepth.TryGetValue(instanceId, out int depth);
        ActiveBiteDamageContextDepth[instanceId] = depth + 1;
    }

    internal static void EndBiteDamageContext(Character victim)
    {
        if (victim == null) return;

        var instanceId = victim.GetInstanceID();
        // An End with no matching entry is ignored, so an unpaired call cannot drive the count
        // negative.
        if (!ActiveBiteDamageContextDepth.TryGetValue(instanceId, out int depth)) return;

        // Depth 2 drops to 1; depth 1 removes the entry, so the dictionary does not keep stale
        // characters.
        if (depth <= 1) ActiveBiteDamageContextDepth.Remove(instanceId);
        else ActiveBiteDamageContextDepth[instanceId] = depth - 1;
    }

    internal static void Notify(Character victim, string source)
    {
        // Remote or dead victims are filtered out here, which lets callers pass any character
        // straight through.
        if (victim == null || !victim.IsLocal || (victim.data != null && victim.data.dead)) return;

        ScoutMouthAnimationPlugin.Log?.LogInfo("[ZombieBiteExpression] Confirmed vanilla bite via " + source + " for local Character '" + victim.name + "'.");
        MouthAnimationManager.NotifyZombieBite(victim);
    }
}
