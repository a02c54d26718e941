/*
 * Shows a yellow, localized text warning on the HUD by cloning the fog-warning layout found under
 * GUIManager/Canvas_HUD/TheFogRises/Fog. TryShow is the entry point; EnsureNotification builds the
 * clone once, caches its root, text, CanvasGroup and driver in static fields, and rebuilds them
 * when the cached root's scene is no longer valid. The clone keeps only its TMPro components
 * enabled, sits 52 units above the original, and receives text and color through reflection on
 * TMP's text and color properties. ScoutmasterWarningHudDriver then runs fade-in, hold and
 * fade-out on unscaled time, reapplying the color each frame and deactivating the root when
 * finished.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Custom warning HUD built from a copy of PEAK's fog-warning layout.
/// The copy has its LocalizedText, Animator, Animation, AudioSource and other non-TMP
/// MonoBehaviour components disabled, and is animated by ScoutmasterWarningHudDriver.
/// The vanilla fog-rise notification itself is left unchanged.
/// </summary>
internal static class ScoutmasterTargetWarningNotification
{
    /// <summary>
    /// With these defaults, one showing lasts 0.38 + 2.45 + 0.62 = 3.45 seconds.
    /// </summary>
    private const float FadeInDuration = 0.38f;
    private const float HoldDuration = 2.45f;
    private const float FadeOutDuration = 0.62f;
    /// <summary>
    /// Anchored-position units. The clone is raised by this amount, and the driver slides within
    /// SlideDistance of that raised spot.
    /// </summary>
    private const float CloneVerticalOffset = 52f;
    private const float SlideDistance = 16f;

    private static GameObject notificationRoot;
    private static Component notificationText;
    private static CanvasGroup notificationCanvasGroup;
    private static ScoutmasterWarningHudDriver notificationDriver;
    /// <summary>
    /// Used as a 0/1 flag so an initialization warning is logged once, until a successful build
    /// resets it.
    /// </summary>
    private static int loggedInitializationFailure;
    /// <summary>
    /// These three fields cache the color property lookup for one component type. The cache is
    /// discarded when a component of another type is passed.
    /// </summary>
    private static Type cachedWarningColorType;
    private static PropertyInfo cachedWarningColorProperty;
    private static bool warningColorPropertyResolved;

    private static string GetLocalizedWarningText()
    {
        // LocalizedText language indices:
        // 0=English, 1=French, 2=Italian, 3=German, 4=Spanish, 5=Castilian Spanish,
        // 6=Brazilian Portuguese, 7=Russian ... 14=Turkish.
        int language = GetCurrentGameLanguageIndex();
        // Any index outside 0 to 14, including the -1 from a failed read, falls to the default
        // English line.
        switch (language)
        {
            case 0: return "YOU HAVE A BAD FEELING...";
            case 1: return "VOUS AVEZ UN MAUVAIS PRESSENTIMENT...";
            case 2: return "HAI UN BRUTTO PRESENTIMENTO...";
            case 3: return "DU HAST EIN SCHLECHTES GEFÜHL...";
            case 4: return "TIENES UN MAL PRESENTIMIENTO...";
            case 5: return "TIENES UN MAL PRESENTIMIENTO...";
            case 6: return "VOCÊ TEM UM MAU PRESSENTIMENTO...";
            case 7: return "У ВАС ПЛОХОЕ ПРЕДЧУВСТВИЕ...";
            case 8: return "У ВАС ПОГАНЕ ПЕРЕДЧУТТЯ...";
            case 9: return "你有种不祥的预感……";
            case 10: return "你有種不祥的預感……";
            case 11: return "何か嫌な予感がする……";
            case 12: return "불길한 예감이 든다...";
            case 13: return "MASZ ZŁE PRZECZUCIE...";
            case 14: return "İÇİNE KÖTÜ BİR ÖNSEZİ DOĞUYOR...";
            default: return "YOU HAVE A BAD FEELING...";
        }
    }

    /// <summary>
    /// Reads the static CURRENT_LANGUAGE field by reflection. Returns -1 when the type or field is
    /// missing, the value is null, or the read or conversion throws.
    /// </summary>
    private static int GetCurrentGameLanguageIndex()
    {
        try
        {
            Type localizedTextType = AccessTools.TypeByName("LocalizedText");
            FieldInfo field = localizedTextType?.GetField("CURRENT_LANGUAGE", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            object value = field?.GetValue(null);
            if (value != null) return Convert.ToInt32(value);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogDebug($"[ScoutmasterWarning] Could not read PEAK language; using English fallback: {ex.Message}");
        }
        return -1;
    }

    /// <summary>
    /// Returns false when no clone can be built. Otherwise it rewrites the text in the current
    /// language and restarts the animation from the beginning.
    /// </summary>
    internal static bool TryShow()
    {
        if (!EnsureNotification() || notificationRoot == null || notificationText == null || notificationCanvasGroup == null || notificationDriver == null)
        {
            return false;
        }

        try
        {
            // Deactivating first means an already visible warning is reactivated and restarted
            // rather than continued.
            if (notificationRoot.activeSelf) notificationRoot.SetActive(false);
            SetWarningText(notificationText);
            notificationRoot.SetActive(true);
            notificationDriver.Begin(
                notificationCanvasGroup,
                notificationRoot.transform as RectTransform,
                FadeInDuration,
                HoldDuration,
                FadeOutDuration,
                SlideDistance);
            ScoutMouthAnimationPlugin.Log?.LogInfo("[ScoutmasterWarning] Started custom yellow warning animation (#FFD633). Vanilla fog-rise notification remains unchanged.");
            return true;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogError($"[ScoutmasterWarning] Failed to start custom warning animation: {ex}");
            return false;
        }
    }

    private static bool EnsureNotification()
    {
        // A cached clone is reused only while every part survives. Unity's null checks and
        // scene.IsValid catch objects destroyed or orphaned by a scene unload.
        if (notificationRoot != null && notificationText != null && notificationCanvasGroup != null && notificationDriver != null && notificationRoot.scene.IsValid())
        {
            return true;
        }

        // The template is the LocalizedText on Fog, and its parent TheFogRises object is what gets
        // cloned.
        Component template = FindFogLocalizedText();
        if (template == null || template.transform.parent == null)
        {
            LogInitializationFailure("Could not find GUIManager/Canvas_HUD/TheFogRises/Fog to use as the layout template.");
            return false;
        }

        GameObject parent = template.transform.parent.gameObject;
        // The clone is parented beside the original without keeping world position, so it inherits
        // the same canvas layout.
        GameObject clone = UnityEngine.Object.Instantiate(parent, parent.transform.parent, false);
        clone.name = "ScoutmasterTargetWarning_Custom";
        // As the last sibling, it renders above the other HUD elements under the same parent.
        clone.transform.SetAsLastSibling();

        Type localizedTextType = AccessTools.TypeByName("LocalizedText");
        if (localizedTextType != null)
        {
            Component[] clonedTextComponents = clone.GetComponentsInChildren(localizedTextType, true);
            foreach (Component component in clonedTextComponents)
            {
                // Stops the copied localization components from running on the clone, which gets
                // its text from SetWarningText instead.
                if (component is Behaviour behaviour) behaviour.enabled = false;
            }
        }

        Animator[] animators = clone.GetComponentsInChildren<Animator>(true);
        foreach (Animator animator in animators) animator.enabled = false;

        Animation[] animations = clone.GetComponentsInChildren<Animation>(true);
        foreach (Animation animation in animations) animation.enabled = false;

        AudioSource[] audioSources = clone.GetComponentsInChildren<AudioSource>(true);
        foreach (AudioSource audioSource in audioSources)
        {
            // Stopped before disabling so any sound already copied in a playing state goes silent.
            audioSource.Stop();
            audioSource.enabled = false;
        }

        // All other inherited MonoBehaviour HUD logic is disabled; TMP components stay enabled.
        MonoBehaviour[] monoBehaviours = clone.GetComponentsInChildren<MonoBehaviour>(true);
        // The namespace check keeps TMP rendering alive. The driver is added only after this loop,
        // and its Initialize re-enables it in any case.
        foreach (MonoBehaviour behaviour in monoBehaviours)
        {
            if (behaviour == null) continue;
            string typeName = behaviour.GetType().FullName;
            if (typeName != null && typeName.StartsWith("TMPro.", StringComparison.Ordinal)) continue;
            behaviour.enabled = false;
        }

        // FindTmpText returns the first TMPro component with a writable string text and a writable
        // Color color.
        Component text = FindTmpText(clone);
        if (text == null || !SetWarningText(text))
        {
            // A failed build leaves no partial copy behind. The next TryShow tries again, but the
            // warning is logged only once.
            UnityEngine.Object.Destroy(clone);
            LogInitializationFailure("The cloned HUD layout is missing a writable TMP text component.");
            return false;
        }

        CanvasGroup group = clone.GetComponent<CanvasGroup>();
        if (group == null) group = clone.AddComponent<CanvasGroup>();
        // Starts invisible and ignores input, so the overlay never intercepts clicks on the HUD.
        group.alpha = 0f;
        group.interactable = false;
        group.blocksRaycasts = false;

        RectTransform rect = clone.transform as RectTransform;
        // For example, an anchored position of (0, -100) becomes (0, -48). The driver captures
        // this raised position as its base.
        if (rect != null) rect.anchoredPosition += Vector2.up * CloneVerticalOffset;

        ScoutmasterWarningHudDriver driver = clone.GetComponent<ScoutmasterWarningHudDriver>();
        if (driver == null) driver = clone.AddComponent<ScoutmasterWarningHudDriver>();
        driver.Initialize(text);
        // Kept inactive until TryShow activates it.
        clone.SetActive(false);

        notificationRoot = clone;
        notificationText = text;
        notificationCanvasGroup = group;
        notificationDriver = driver;
        // Resetting the flag allows a later failure to be logged again.
        loggedInitializationFailure = 0;
        ScoutMouthAnimationPlugin.Log?.LogInfo("[ScoutmasterWarning] Created isolated HUD copy with native Animator disabled and custom animation enabled.");
        return true;
    }

    private static Component FindFogLocalizedText()
    {
        Type localizedTextType = AccessTools.TypeByName("LocalizedText");
        if (localizedTextType == null) return null;
        // FindObjectsOfTypeAll also returns inactive objects and assets. The scene.IsValid test
        // below keeps only objects that live in a scene.
        UnityEngine.Object[] objects = Resources.FindObjectsOfTypeAll(localizedTextType);
        foreach (UnityEngine.Object obj in objects)
        {
            Component component = obj as Component;
            if (component == null || component.gameObject == null || !component.gameObject.scene.IsValid()) continue;
            Transform transform = component.transform;
            // Every parent name on the path must match exactly, and the first matching component
            // wins.
            if (transform.name == "Fog" &&
                transform.parent != null && transform.parent.name == "TheFogRises" &&
                transform.parent.parent != null && transform.parent.parent.name == "Canvas_HUD" &&
                transform.parent.parent.parent != null && transform.parent.parent.parent.name == "GUIManager")
            {
                return component;
            }
        }
        return null;
    }

    private static Component FindTmpText(GameObject root)
    {
        // Inactive children are searched too, and the first qualifying component in
        // GetComponentsInChildren order is returned.
        Component[] components = root.GetComponentsInChildren<Component>(true);
        foreach (Component component in components)
        {
            if (component == null) continue;
            string typeName = component.GetType().FullName;
            if (typeName == null || !typeName.StartsWith("TMPro.", StringComparison.Ordinal)) continue;
            PropertyInfo textProperty = component.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            PropertyInfo colorProperty = component.GetType().GetProperty("color", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (textProperty != null && textProperty.PropertyType == typeof(string) && textProperty.CanWrite && colorProperty != null && colorProperty.PropertyType == typeof(Color) && colorProperty.CanWrite)
            {
                return component;
            }
        }
        return null;
    }

    /// <summary>
    /// Called every frame by the driver. It sets the text color to (1, 0.839, 0.2), the #FFD633
    /// named in TryShow's log. Failures are only logged at debug level.
    /// </summary>
    internal static void ReapplyWarningColor(Component textComponent)
    {
        if (textComponent == null) return;
        try
        {
            Type componentType = textComponent.GetType();
            if (cachedWarningColorType != componentType)
            {
                cachedWarningColorType = componentType;
                cachedWarningColorProperty = null;
                warningColorPropertyResolved = false;
            }
            if (!warningColorPropertyResolved)
            {
                cachedWarningColorProperty = componentType.GetProperty("color", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                warningColorPropertyResolved = true;
            }
            PropertyInfo colorProperty = cachedWarningColorProperty;
            // A missing, read-only or non-Color property leaves the color unchanged.
            if (colorProperty == null || colorProperty.PropertyType != typeof(Color) || !colorProperty.CanWrite) return;
            colorProperty.SetValue(textComponent, new Color(1f, 0.8392157f, 0.2f, 1f), null);
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogDebug($"[ScoutmasterWarning] Color refresh skipped: {ex.Message}");
        }
    }
    /// <summary>
    /// Both properties are checked before anything is written, so a rejected component is left
    /// untouched. Returns false on that check or on any exception.
    /// </summary>
    private static bool SetWarningText(Component textComponent)
    {
        Type type = textComponent.GetType();
        PropertyInfo textProperty = type.GetProperty("text", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        PropertyInfo colorProperty = type.GetProperty("color", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        if (textProperty == null || textProperty.PropertyType != typeof(string) || !textProperty.CanWrite ||
            colorProperty == null || colorProperty.PropertyType != typeof(Color) || !colorProperty.CanWrite)
        {
            return false;
        }

        try
        {
            textProperty.SetValue(textComponent, GetLocalizedWarningText(), null);
            ReapplyWarningColor(textComponent);

            PropertyInfo gradientProperty = type.GetProperty("enableVertexGradient", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (gradientProperty != null && gradientProperty.PropertyType == typeof(bool) && gradientProperty.CanWrite)
            {
                // Turning off the vertex gradient leaves the single color set above as the text's
                // tint.
                gradientProperty.SetValue(textComponent, false, null);
            }

            // Build the TMP mesh before activation.
            MethodInfo forceMeshUpdate = type.GetMethod("ForceMeshUpdate", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // Looked up as the parameterless overload. If it is absent, the call is skipped and
            // the text is still reported as set.
            forceMeshUpdate?.Invoke(textComponent, null);
            return true;
        }
        catch (Exception ex)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning($"[ScoutmasterWarning] Failed to configure custom TMP text: {ex.Message}");
            return false;
        }
    }

    private static void LogInitializationFailure(string message)
    {
        // After the first warning, further failures stay silent until EnsureNotification succeeds.
        if (loggedInitializationFailure != 0) return;
        loggedInitializationFailure = 1;
        ScoutMouthAnimationPlugin.Log?.LogWarning($"[ScoutmasterWarning] {message}");
    }
}

/// <summary>
/// Only one driver can exist on the clone, so GetComponent in EnsureNotification finds the one to
/// reuse.
/// </summary>
[DisallowMultipleComponent]
public sealed class ScoutmasterWarningHudDriver : MonoBehaviour
{
    private Component textComponent;
    private CanvasGroup canvasGroup;
    private RectTransform rectTransform;
    /// <summary>
    /// Captured on the first Begin and restored on later ones, so repeated showings do not compound
    /// the slide and scale offsets.
    /// </summary>
    private Vector2 basePosition;
    private Vector3 baseScale;
    private float startedAt;
    private float fadeInDuration;
    private float holdDuration;
    private float fadeOutDuration;
    private float slideDistance;
    private bool isRunning;
    private bool hasCapturedBaseTransform;

    internal void Initialize(Component text)
    {
        textComponent = text;
        isRunning = false;
        enabled = true;
    }

    /// <summary>
    /// Fade durations are clamped to at least 0.01 so Update never divides by zero. Hold and slide
    /// are clamped to zero or more. Unscaled time keeps the animation running when timeScale is 0.
    /// </summary>
    internal void Begin(CanvasGroup group, RectTransform rect, float fadeIn, float hold, float fadeOut, float slide)
    {
        canvasGroup = group;
        rectTransform = rect;
        fadeInDuration = Mathf.Max(0.01f, fadeIn);
        holdDuration = Mathf.Max(0f, hold);
        fadeOutDuration = Mathf.Max(0.01f, fadeOut);
        slideDistance = Mathf.Max(0f, slide);
        startedAt = Time.unscaledTime;

        if (rectTransform != null)
        {
            if (!hasCapturedBaseTransform)
            {
                basePosition = rectTransform.anchoredPosition;
                baseScale = rectTransform.localScale;
                hasCapturedBaseTransform = true;
            }
            else
            {
                rectTransform.anchoredPosition = basePosition;
                rectTransform.localScale = baseScale;
            }
        }
        if (canvasGroup != null) canvasGroup.alpha = 0f;
        isRunning = true;
        enabled = true;
    }

    private void Update()
    {
        if (!isRunning || canvasGroup == null) return;
        ScoutmasterTargetWarningNotification.ReapplyWarningColor(textComponent);

        float elapsed = Time.unscaledTime - startedAt;
        float alpha;
        float slideAmount;
        float scale;
        // Ease-out cubic. For example, at 0.19 s of 0.38, raw is 0.5 and eased is 0.875, giving
        // alpha 0.875, a 2-unit offset (16 × 0.125) above base, and scale 0.9925.
        if (elapsed < fadeInDuration)
        {
            float rawProgress = Mathf.Clamp01(elapsed / fadeInDuration);
            float eased = 1f - Mathf.Pow(1f - rawProgress, 3f);
            alpha = eased;
            slideAmount = 1f - eased;
            scale = Mathf.Lerp(0.94f, 1f, eased);
        }
        else if (elapsed < fadeInDuration + holdDuration)
        {
            alpha = 1f;
            slideAmount = 0f;
            scale = 1f;
        }
        else
        {
            // Quadratic ease-in. For example, at raw 0.5, alpha is 0.75, the text sits 8 units
            // below base, and scale is 1.0125, moving toward 1.025.
            float rawProgress = Mathf.Clamp01((elapsed - fadeInDuration - holdDuration) / fadeOutDuration);
            float eased = rawProgress * rawProgress;
            alpha = 1f - eased;
            slideAmount = -rawProgress;
            scale = Mathf.Lerp(1f, 1.025f, rawProgress);
        }

        canvasGroup.alpha = alpha;
        if (rectTransform != null)
        {
            rectTransform.anchoredPosition = basePosition + Vector2.up * (slideDistance * slideAmount);
            rectTransform.localScale = baseScale * scale;
        }

        // At the end, the transform is restored and the object is deactivated, which stops Update
        // until TryShow activates it again.
        if (elapsed >= fadeInDuration + holdDuration + fadeOutDuration)
        {
            isRunning = false;
            canvasGroup.alpha = 0f;
            if (rectTransform != null)
            {
                rectTransform.anchoredPosition = basePosition;
                rectTransform.localScale = baseScale;
            }
            gameObject.SetActive(false);
        }
    }
}
