/*
 * After a climbing character's climb-jump RPC runs, this postfix finds the Character on the same
 * object and plays the climbing-lunge mouth animation only for player-controlled characters,
 * logging any exception instead of letting it escape.
 */
using System;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(CharacterClimbing), "RPCA_ClimbJump")]
internal static class CharacterClimbingLungeMouthPatch
{
    private static void Postfix(CharacterClimbing __instance)
    {
        try
        {
            if (__instance == null)
                return;

            Character character = __instance.GetComponent<Character>();
            if (character == null || !character.IsPlayerControlled)
                return;

            MouthAnimationManager.PlayClimbingLunge(character);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("ClimbingLungeMouthPatch: " + ex);
        }
    }
}
