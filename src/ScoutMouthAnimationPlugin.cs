/*
 * Loads and clamps the configuration into static fields that other code reads, loads the animation
 * asset bundle from the plugin's own folder, and applies every Harmony patch class in this
 * assembly. Patching only happens if the bundle loads; if it fails, the component disables itself
 * and no patches are applied. Each patch class is registered on its own, so one failing class is
 * logged and counted and the rest are still applied. The same Harmony instance is then handed to
 * PatPatCompatibilityBootstrap. OnDestroy reverses this: the bootstrap is shut down, this
 * instance's patches are removed, and the shared pull-target collection is cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// The plugin GUID is the same string used as the Harmony ID in Awake, and UnpatchSelf in OnDestroy
/// depends on that ID.
/// </summary>
[BepInPlugin("com.mivaro.expressivescouts", "Expressive Scouts", "0.5.27")]
public class ScoutMouthAnimationPlugin : BaseUnityPlugin
{
    internal static ManualLogSource Log;
    /// <summary>
    /// These are defaults. Awake overwrites them with clamped config values, so any read before
    /// Awake runs sees the numbers written here.
    /// </summary>
    internal static float FrameInterval = 0.14f;
    internal static float DrinkingFrameInterval = 0.16f;

    internal static float ClimbSlideThreshold = 0.05f;
    internal static float VineRopeLowStaminaThreshold = 0.10f;
    internal static float ClimbSlideFrameInterval = 0.25f;
    internal static float ClimbingLungeDuration = 0.45f;
    /// <summary>
    /// Unlike the fields above, this threshold is a constant and has no config entry.
    /// </summary>
    internal const float SweatStartStamina = 0.45f;

    internal static ConfigEntry<bool> SweatEnabledConfig;
    internal static ConfigEntry<bool> HideOwnSweatInFirstPersonConfig;
    internal static ConfigEntry<bool> CameraModCompatibilityConfig;
    internal static ConfigEntry<float> FirstPersonCameraDistanceConfig;

    /// <summary>
    /// The null-conditional fallback returns the default when a property is read before Awake has
    /// bound its entry. These properties read .Value on every access, so they follow later config
    /// changes.
    /// </summary>
    internal static bool SweatEnabled => SweatEnabledConfig?.Value ?? true;
    internal static bool HideOwnSweatInFirstPerson => HideOwnSweatInFirstPersonConfig?.Value ?? true;
    internal static bool CameraModCompatibility => CameraModCompatibilityConfig?.Value ?? true;
    /// <summary>
    /// The configured distance is clamped on each read, so 5 gives 3 and 0.1 gives 0.25.
    /// </summary>
    internal static float FirstPersonCameraDistance => Mathf.Clamp(FirstPersonCameraDistanceConfig?.Value ?? 1.15f, 0.25f, 3f);

    private Harmony harmony;

    private void Awake()
    {
        Log = Logger;

        SweatEnabledConfig = Config.Bind(
            "Sweat",
            "Enabled",
            true,
            "Enables or disables the sweat overlay. Sigh timing still follows the stamina threshold.");
        HideOwnSweatInFirstPersonConfig = Config.Bind(
            "Sweat",
            "HideOwnSweatInFirstPerson",
            true,
            "When enabled, your own sweat is hidden from your first-person view but remains visible to other players and third-person cameras.");
        CameraModCompatibilityConfig = Config.Bind(
            "Sweat",
            "CameraModCompatibility",
            true,
            "Detects PeakCinema/PeakSnorriCam camera views so your sweat is visible in their third-person/free-camera modes.");
        FirstPersonCameraDistanceConfig = Config.Bind(
            "Sweat",
            "FirstPersonCameraDistance",
            1.15f,
            "Head-to-camera distance in meters used to identify first-person/free-camera modes when no exact camera-mod state is available. Allowed range: 0.25-3.0.");

        // Each value is bound and clamped only once, at startup, so later edits to these entries
        // have no effect until the next load. For example, an eating FrameInterval of 0.01 becomes
        // 0.04.
        FrameInterval = Mathf.Clamp(Config.Bind("Eating", "FrameInterval", 0.14f, "Time between eating and chewing animation frames.").Value, 0.04f, 1f);
        DrinkingFrameInterval = Mathf.Clamp(Config.Bind("Drinking", "FrameInterval", 0.16f, "Time between DrinkMouth hold-animation frames. Slightly slower than the eating animation.").Value, 0.04f, 1f);
        ClimbSlideThreshold = Mathf.Clamp(Config.Bind("Climbing", "LowStaminaThreshold", 0.05f, "Stamina threshold for the first climbing expression.").Value, 0.001f, 0.5f);
        VineRopeLowStaminaThreshold = Mathf.Clamp(Config.Bind("Climbing", "VineRopeLowStaminaThreshold", 0.10f, "Stamina threshold for the looping mouth animation while climbing vines, ropes or chains.").Value, 0.01f, 0.5f);
        ClimbSlideFrameInterval = Mathf.Clamp(Config.Bind("Climbing", "AnimationFrameInterval", 0.25f, "Time between exhausted climbing mouth animation frames.").Value, 0.05f, 1f);
        ClimbingLungeDuration = Mathf.Clamp(Config.Bind("Climbing", "LungeMouthDuration", 0.45f, "How long the climbing lunge mouth expression remains visible.").Value, 0.05f, 2f);

        // GetDirectoryName returns null for a root path, and in that case the BepInEx plugin
        // folder is used instead.
        string pluginDir = Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;
        string bundlePath = Path.Combine(pluginDir, "scoutslivingfaces.peakbundle");

        // Returning here means the Harmony instance is never created, so OnDestroy finds it null
        // and skips unpatching.
        if (!MouthAnimationAssets.Load(bundlePath, Logger))
        {
            Logger.LogError("Expressive Scouts: failed to load required animation assets.");
            enabled = false;
            return;
        }

        harmony = new Harmony("com.mivaro.expressivescouts");

        PatchHarmonyClassesSafely(Assembly.GetExecutingAssembly());

        // The bootstrap receives the same instance, so UnpatchSelf also removes any patches it
        // applies through it.
        PatPatCompatibilityBootstrap.Initialize(harmony);

        Logger.LogInfo(
            "Expressive Scouts 0.5.27 loaded. SweatEnabled=" +
            SweatEnabled +
            ", HideOwnSweatInFirstPerson=" + HideOwnSweatInFirstPerson +
            ", CameraModCompatibility=" + CameraModCompatibility +
            ", FirstPersonCameraDistance=" + FirstPersonCameraDistance.ToString("0.00") +
            ", DrinkingFrameInterval=" + DrinkingFrameInterval.ToString("0.00") +
            ", VineRopeLowStaminaThreshold=" + VineRopeLowStaminaThreshold.ToString("0.00") +
            ", PeakCinemaDetected=" + CameraCompatibility.PeakCinemaLoaded);
    }



    /// <summary>
    /// Finds classes marked with HarmonyPatch and patches each one in its own try block, so one
    /// failure does not stop the rest. At the end it logs how many classes succeeded and how many
    /// failed.
    /// </summary>
    private void PatchHarmonyClassesSafely(Assembly assembly)
    {
        int patched = 0;
        int failed = 0;

        Type[] types;

        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types fail to load, ReflectionTypeLoadException.Types holds null in their
            // places, so only the non-null entries are kept.
            List<Type> loadedTypes = new List<Type>();

            foreach (Type type in ex.Types)
            {
                if (type != null)
                    loadedTypes.Add(type);
            }

            types = loadedTypes.ToArray();

            Logger.LogWarning("[Harmony] Some plugin types could not be loaded. Continuing with " + types.Length + " available types. " + ex.Message);
        }
        catch (Exception ex)
        {
            Logger.LogError("[Harmony] Could not enumerate plugin types. Harmony registration was skipped safely. " + ex);
            // No patch from this assembly is applied when enumeration fails this way.
            return;
        }

        foreach (Type type in types)
        {
            bool isPatchClass;

            try
            {
                // Only a HarmonyPatch attribute on the class itself is checked, with inherit
                // false. A class whose attributes sit only on its methods is skipped.
                isPatchClass = type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0;
            }
            catch (Exception ex)
            {
                failed++;
                Logger.LogError("[Harmony] Could not inspect patch attributes on '" + type.FullName + "'. Continuing with other classes. " + ex);
                continue;
            }

            if (!isPatchClass)
                continue;

            try
            {
                // A failure here counts the whole class as failed.
                harmony.CreateClassProcessor(type).Patch();
                patched++;
            }
            catch (Exception ex)
            {
                failed++;
                Logger.LogError("[Harmony] Failed to register patch class '" + type.FullName + "'. Remaining patch classes will still be processed. " + ex);
            }
        }

        Logger.LogInfo("[Harmony] Patch registration finished. Successful classes=" + patched + ", failed classes=" + failed + ".");
    }
    private void OnDestroy()
    {
        // The bootstrap is shut down while the Harmony instance still exists, before the patches
        // are removed.
        PatPatCompatibilityBootstrap.Shutdown();
        if (harmony != null)
        {
            harmony.UnpatchSelf();
            harmony = null;
        }

        // ActivePullTargets is static, so it is cleared here to keep entries from outliving the
        // plugin.
        HelpHandReachContext.ActivePullTargets.Clear();
    }
}
