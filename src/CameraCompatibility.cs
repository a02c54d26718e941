/*
 * Decides whether a Unity camera should count as a first-person view. It checks two camera mods
 * through reflection, then falls back to Camera.main and a distance test. IsFirstPersonCamera
 * keeps one result per frame for the last camera and anchor pair. ResolveFirstPersonCamera runs
 * the checks in a fixed order: the PeakCinema camera is rejected, an active SnorriCam controller
 * decides, Camera.main is accepted, any detected mod rejects unknown cameras, and finally
 * proximity to the head anchor decides. Mod lookups rescan loaded assemblies at most once per
 * second of unscaled time and read mod state through cached PropertyInfo and FieldInfo handles.
 */
using System;
using System.Reflection;
using UnityEngine;

internal static class CameraCompatibility
{
    private const string PeakCinemaAssemblyName = "PeakCinema";
    private const string PeakCinemaPluginTypeName = "PeakCinema.Plugin";
    private const string SnorriControllerTypeName = "PeakSnorriCam.SnorriCamController";
    /// <summary>
    /// Includes non-public members so that private fields of the mods can be read.
    /// </summary>
    private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private const BindingFlags StaticFlags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

    private static PropertyInfo peakCinemaCameraProperty;
    private static FieldInfo peakCinemaCameraField;
    /// <summary>
    /// Unscaled time after which ResolvePeakCinemaMembersIfNeeded scans the assemblies again.
    /// </summary>
    private static float nextPeakCinemaSearchTime;
    private static bool peakCinemaSearchCompleted;
    /// <summary>
    /// True when an assembly named PeakCinema is loaded, even if its plugin type or camera member
    /// was not found.
    /// </summary>
    private static bool cachedPeakCinemaLoaded;

    private static MonoBehaviour cachedSnorriController;
    /// <summary>
    /// True when any loaded assembly name contains "Snorri" in any case. It is only recomputed
    /// during a search, and searches stop once a controller is cached.
    /// </summary>
    private static bool snorriAssemblyLoaded;
    private static MemberInfo snorriActiveMember;
    private static MemberInfo snorriSwingMember;
    private static MemberInfo snorriCameraMember;
    private static float nextSnorriSearchTime;

    private static Camera cachedCamera;
    private static Transform cachedHeadAnchor;
    /// <summary>
    /// Starts at -1 so the first call can never match, because Time.frameCount is never negative.
    /// </summary>
    private static int cachedFrame = -1;
    private static bool cachedFirstPersonResult;

    internal static bool PeakCinemaLoaded
    {
        get
        {
            // Reading this property can trigger an assembly rescan when the one-second interval
            // has passed.
            ResolvePeakCinemaMembersIfNeeded();
            return cachedPeakCinemaLoaded;
        }
    }

    /// <summary>
    /// Single-entry memo: calling with two different cameras in the same frame recomputes on every
    /// switch, while repeated calls with one pair reuse the first answer.
    /// </summary>
    internal static bool IsFirstPersonCamera(Camera camera, Transform headAnchor)
    {
        if (camera == null)
        {
            return false;
        }

        int frame = Time.frameCount;
        if (cachedFrame == frame && cachedCamera == camera && cachedHeadAnchor == headAnchor)
        {
            return cachedFirstPersonResult;
        }

        bool result = ResolveFirstPersonCamera(camera, headAnchor);
        cachedFrame = frame;
        cachedCamera = camera;
        cachedHeadAnchor = headAnchor;
        cachedFirstPersonResult = result;
        return result;
    }

    private static bool ResolveFirstPersonCamera(Camera camera, Transform headAnchor)
    {
        // Also refreshes cachedPeakCinemaLoaded, which the mod check further down relies on.
        if (IsPeakCinemaCamera(camera))
        {
            return false;
        }

        // Also refreshes snorriAssemblyLoaded through FindSnorriControllerIfNeeded before the
        // fallback checks read it.
        if (TryGetSnorriCamMode(camera, out bool snorriIsFirstPerson))
        {
            return snorriIsFirstPerson;
        }

        if (camera == Camera.main)
        {
            return true;
        }

        if (cachedPeakCinemaLoaded || snorriAssemblyLoaded)
        {
            // These mods can render sibling/unknown cameras while only their
            // known camera member identifies the viewing camera. Stay exclusive.
            return false;
        }

        if (headAnchor == null)
        {
            return false;
        }

        // Squared lengths avoid a square root. For example, a limit of 0.3 gives 0.09, and a
        // camera 0.25 from the anchor gives 0.0625, which counts as first person.
        float maximumDistance = ScoutMouthAnimationPlugin.FirstPersonCameraDistance;
        return (camera.transform.position - headAnchor.position).sqrMagnitude <= maximumDistance * maximumDistance;
    }

    /// <summary>
    /// Reads the plugin's static CinemaCamComponent, preferring a property over a field, and
    /// compares the camera it resolves to with the given one.
    /// </summary>
    private static bool IsPeakCinemaCamera(Camera camera)
    {
        ResolvePeakCinemaMembersIfNeeded();
        try
        {
            object value = null;
            if (peakCinemaCameraProperty != null)
            {
                value = peakCinemaCameraProperty.GetValue(null, null);
            }
            else if (peakCinemaCameraField != null)
            {
                value = peakCinemaCameraField.GetValue(null);
            }

            Camera peakCinemaCamera = ResolveCamera(value);
            // When the value is a Component with no Camera on itself or its children, its
            // camera-named members may still point to one.
            if (peakCinemaCamera == null && value != null)
            {
                peakCinemaCamera = ResolveCameraFromNamedMember(
                    value,
                    "Camera",
                    "camera",
                    "_camera",
                    "Cam",
                    "cam",
                    "_cam"
                );
            }

            // A missing PeakCinema camera matches nothing, so a null lookup never rejects a real
            // camera.
            return peakCinemaCamera != null && peakCinemaCamera == camera;
        }
        catch (Exception exception)
        {
            // Any reflection failure downgrades to "not the cinema camera" instead of breaking the
            // caller.
            ScoutMouthAnimationPlugin.Log?.LogDebug(
                "[CameraCompatibility] Could not read PeakCinema.Plugin.CinemaCamComponent: " + exception.Message
            );
            return false;
        }
    }

    /// <summary>
    /// Results are cleared and rebuilt on every rescan, so PeakCinema loading or unloading is
    /// noticed within about a second.
    /// </summary>
    private static void ResolvePeakCinemaMembersIfNeeded()
    {
        if (peakCinemaSearchCompleted && Time.unscaledTime < nextPeakCinemaSearchTime)
        {
            return;
        }

        peakCinemaSearchCompleted = true;
        nextPeakCinemaSearchTime = Time.unscaledTime + 1f;
        peakCinemaCameraProperty = null;
        peakCinemaCameraField = null;
        cachedPeakCinemaLoaded = false;

        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            string name = assembly.GetName().Name;
            if (!string.Equals(name, PeakCinemaAssemblyName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            cachedPeakCinemaLoaded = true;
            // Without the plugin type, cachedPeakCinemaLoaded stays true. IsPeakCinemaCamera then
            // always returns false, while ResolveFirstPersonCamera still rejects unknown cameras.
            Type peakCinemaPluginType = assembly.GetType(PeakCinemaPluginTypeName, false);
            if (peakCinemaPluginType == null)
            {
                return;
            }

            peakCinemaCameraProperty = peakCinemaPluginType.GetProperty("CinemaCamComponent", StaticFlags);
            if (peakCinemaCameraProperty == null)
            {
                peakCinemaCameraField = peakCinemaPluginType.GetField("CinemaCamComponent", StaticFlags);
            }

            return;
        }
    }

    /// <summary>
    /// Returns true only when a controller is found, enabled and active, and its state was read.
    /// isFirstPerson then carries the mode, and false means the caller uses the fallbacks.
    /// </summary>
    private static bool TryGetSnorriCamMode(Camera camera, out bool isFirstPerson)
    {
        isFirstPerson = false;
        FindSnorriControllerIfNeeded();
        MonoBehaviour controller = cachedSnorriController;
        if (controller == null || !controller.isActiveAndEnabled)
        {
            return false;
        }

        try
        {
            if (snorriActiveMember == null)
            {
                return false;
            }

            object activeValue = ReadMember(controller, snorriActiveMember);
            // A value that Convert.ToBoolean cannot handle throws and lands in the catch, which
            // returns false.
            if (activeValue == null || !Convert.ToBoolean(activeValue))
            {
                return false;
            }

            // If the controller exposes a camera reference, require a match
            // before treating the context as first-person mode.
            object cameraValue = ReadMember(controller, snorriCameraMember);
            Camera registeredCamera = ResolveCamera(cameraValue);
            if (registeredCamera != null && registeredCamera != camera)
            {
                return false;
            }

            // With no camera reference exposed, only Camera.main can be the SnorriCam view.
            if (registeredCamera == null && camera != Camera.main)
            {
                return false;
            }

            // A missing swing member makes ReadMember return null, which counts as an active but
            // not first-person mode.
            object swingValue = ReadMember(controller, snorriSwingMember);
            if (swingValue == null)
            {
                isFirstPerson = false;
                return true;
            }

            // The swing value acts as a blend: 0.7 counts as first person, while 0.3 does not.
            isFirstPerson = Convert.ToSingle(swingValue) >= 0.5f;
            return true;
        }
        catch (Exception exception)
        {
            ScoutMouthAnimationPlugin.Log?.LogDebug(
                "[CameraCompatibility] SnorriCam state read failed; using camera fallback: " + exception.Message
            );
        }

        return false;
    }

    /// <summary>
    /// Once a controller is cached no search runs. A destroyed controller compares equal to null
    /// under Unity's equality, so a new search starts after it is gone.
    /// </summary>
    private static void FindSnorriControllerIfNeeded()
    {
        if (cachedSnorriController != null)
        {
            return;
        }

        if (Time.unscaledTime < nextSnorriSearchTime)
        {
            return;
        }

        // Clears every cached member before scanning so that stale handles from an earlier type
        // never survive.
        nextSnorriSearchTime = Time.unscaledTime + 1f;
        cachedSnorriController = null;
        snorriActiveMember = null;
        snorriSwingMember = null;
        snorriCameraMember = null;

        Type snorriControllerType = null;
        snorriAssemblyLoaded = false;

        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            string name = assembly.GetName().Name;
            if (name != null && name.IndexOf("Snorri", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                snorriAssemblyLoaded = true;
            }
            // The exact full type name is tried in every assembly before any slower scan.
            snorriControllerType = assembly.GetType(SnorriControllerTypeName, false);
            if (snorriControllerType != null)
            {
                break;
            }

            // Only assemblies whose names contain "Snorri" get the full type scan by simple class
            // name, which finds the controller under a different namespace.
            if (name == null
                || name.IndexOf("Snorri", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            try
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (string.Equals(type.Name, "SnorriCamController", StringComparison.OrdinalIgnoreCase))
                    {
                        snorriControllerType = type;
                        break;
                    }
                }
            }
            catch (ReflectionTypeLoadException exception)
            {
                // Types holds null entries for types that failed to load, so each entry is
                // null-checked.
                foreach (Type type in exception.Types)
                {
                    if (type != null
                        && string.Equals(type.Name, "SnorriCamController", StringComparison.OrdinalIgnoreCase))
                    {
                        snorriControllerType = type;
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                ScoutMouthAnimationPlugin.Log?.LogDebug(
                    "[CameraCompatibility] SnorriCam type scan failed: " + exception.Message
                );
            }

            if (snorriControllerType != null)
            {
                break;
            }
        }

        // With no type, all members stay null, although snorriAssemblyLoaded may still be true and
        // keep unknown cameras rejected.
        if (snorriControllerType == null)
        {
            return;
        }

        // Candidate names are tried in order, so the first one present on the type wins.
        snorriActiveMember = FindMember(
            snorriControllerType,
            "_active",
            "active",
            "isActive",
            "_isActive"
        );
        snorriSwingMember = FindMember(
            snorriControllerType,
            "_swingT",
            "swingT",
            "_swing",
            "swing",
            "_firstPersonT"
        );
        snorriCameraMember = FindMember(
            snorriControllerType,
            "_overriddenCam",
            "overriddenCam",
            "_camera",
            "camera",
            "cam",
            "_cam"
        );

        // FindObjectsByType skips inactive objects by default. Only the first matching instance is
        // cached.
        MonoBehaviour[] candidates = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
        foreach (MonoBehaviour candidate in candidates)
        {
            if (candidate != null && snorriControllerType.IsInstanceOfType(candidate))
            {
                cachedSnorriController = candidate;
                // Logs which members were found, since a missing active member keeps
                // TryGetSnorriCamMode returning false.
                ScoutMouthAnimationPlugin.Log?.LogInfo(
                    "[CameraCompatibility] PeakSnorriCam controller found. Active member="
                    + (snorriActiveMember != null)
                    + ", swing member="
                    + (snorriSwingMember != null)
                    + ", camera member="
                    + (snorriCameraMember != null)
                    + "."
                );
                break;
            }
        }
    }

    /// <summary>
    /// For each name a property is tried before a field. Indexed properties are skipped because
    /// they cannot be read without arguments.
    /// </summary>
    private static MemberInfo FindMember(Type type, params string[] names)
    {
        foreach (string name in names)
        {
            PropertyInfo property = type.GetProperty(name, InstanceFlags);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                return property;
            }

            FieldInfo field = type.GetField(name, InstanceFlags);
            if (field != null)
            {
                return field;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null for a null member or any other member kind, which callers treat as "no value".
    /// </summary>
    private static object ReadMember(object instance, MemberInfo member)
    {
        if (member is PropertyInfo property)
        {
            return property.GetValue(instance, null);
        }

        if (member is FieldInfo field)
        {
            return field.GetValue(instance);
        }

        return null;
    }

    /// <summary>
    /// Takes the Camera itself, or from a GameObject, Transform or Component it looks on the object
    /// first and then its children, including inactive ones. Other objects go through their
    /// camera-named members.
    /// </summary>
    private static Camera ResolveCamera(object value)
    {
        if (value == null)
        {
            return null;
        }

        if (value is Camera camera)
        {
            return camera;
        }

        if (value is GameObject gameObject)
        {
            return gameObject.GetComponent<Camera>() ?? gameObject.GetComponentInChildren<Camera>(true);
        }

        if (value is Transform transform)
        {
            return transform.GetComponent<Camera>() ?? transform.GetComponentInChildren<Camera>(true);
        }

        if (value is Component component)
        {
            return component.GetComponent<Camera>() ?? component.GetComponentInChildren<Camera>(true);
        }

        return ResolveCameraFromNamedMember(
            value,
            "Camera",
            "camera",
            "_camera",
            "Cam",
            "cam",
            "_cam"
        );
    }

    /// <summary>
    /// An exception while reading one member is swallowed so the next name is still tried. When
    /// nothing yields a camera, the result is null.
    /// </summary>
    private static Camera ResolveCameraFromNamedMember(object instance, params string[] memberNames)
    {
        Type type = instance.GetType();
        foreach (string memberName in memberNames)
        {
            try
            {
                PropertyInfo property = type.GetProperty(memberName, InstanceFlags);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    Camera propertyCamera = ResolveDirectCameraValue(
                        property.GetValue(instance, null)
                    );

                    if (propertyCamera != null)
                    {
                        return propertyCamera;
                    }
                }

                FieldInfo field = type.GetField(memberName, InstanceFlags);
                if (field != null)
                {
                    Camera fieldCamera = ResolveDirectCameraValue(field.GetValue(instance));
                    if (fieldCamera != null)
                    {
                        return fieldCamera;
                    }
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Same conversion as ResolveCamera but without the named-member fallback, which keeps member
    /// lookup to one level deep.
    /// </summary>
    private static Camera ResolveDirectCameraValue(object value)
    {
        if (value is Camera camera)
        {
            return camera;
        }

        if (value is GameObject gameObject)
        {
            return gameObject.GetComponent<Camera>() ?? gameObject.GetComponentInChildren<Camera>(true);
        }

        if (value is Transform transform)
        {
            return transform.GetComponent<Camera>() ?? transform.GetComponentInChildren<Camera>(true);
        }

        if (value is Component component)
        {
            return component.GetComponent<Camera>() ?? component.GetComponentInChildren<Camera>(true);
        }

        return null;
    }
}
