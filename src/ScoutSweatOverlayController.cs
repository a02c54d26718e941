/*
 * Draws a sweat overlay on a scout character's face and keeps it matched between the local player
 * and remote copies over Photon. The owning client reads stamina each frame, turns it into an
 * on/off sweat state with hysteresis, and sends that state through ScoutPhotonRelay; remote copies
 * receive it through ApplyRemoteSweatState. Every copy then fades the overlay in or out on its
 * own, pushing opacity through a MaterialPropertyBlock. UpdateOverlayRenderState is the one place
 * that decides whether the overlay renderer is enabled, combining fade, face card visibility and
 * camera hiding. Render callbacks hide the owner's overlay while a first-person camera draws.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

[DisallowMultipleComponent]
public sealed class ScoutSweatOverlayController : MonoBehaviour
{
    /// <summary>
    /// Cached shader property ID, shared by the validity check in TryCreateOverlay and every
    /// opacity write in ApplyMaterialProperties.
    /// </summary>
    private static readonly int OpacityId = Shader.PropertyToID("_Opacity");
    /// <summary>
    /// Fixed chain of child names from the Scout node down to Torso; FindAccessoryCardTransform
    /// resolves the first entry separately and walks the rest.
    /// </summary>
    private static readonly string[] PathToTorso = new string[]
    {
        "Scout",
        "Armature",
        "Hip",
        "Mid",
        "AimJoint",
        "Torso"
    };

    /// <summary>
    /// Seconds for a full 0→1 fade; the per-frame step is unscaledDeltaTime divided by this.
    /// </summary>
    private const float FadeInDuration = 1f;
    /// <summary>
    /// Seconds for a full 1→0 fade, so sweat disappears at half the speed it appears.
    /// </summary>
    private const float FadeOutDuration = 2f;
    /// <summary>
    /// Extra stamina needed above the start threshold before an active sweat state turns off, so
    /// stamina hovering at the threshold does not flicker the overlay.
    /// </summary>
    private const float SweatReleaseHysteresis = 0.02f;
    /// <summary>
    /// Also reused as the interval between overlay creation attempts and between room player count
    /// checks.
    /// </summary>
    private const float NetworkRetryInterval = 1f;

    private Character character;
    private PhotonView characterView;
    /// <summary>
    /// The PhotonView for which EnsureForCharacter last succeeded; comparing against characterView
    /// avoids calling EnsureForCharacter again every frame.
    /// </summary>
    private PhotonView relayRegisteredView;
    private GameObject overlayObject;
    private MeshRenderer overlayRenderer;
    /// <summary>
    /// Second overlay renderer supplied from outside; it receives the same opacity and enabled
    /// state as overlayRenderer.
    /// </summary>
    private MeshRenderer patPatDuplicateOverlayRenderer;
    /// <summary>
    /// When set, its visibility replaces the vanilla card's visibility in UpdateOverlayRenderState.
    /// </summary>
    private MeshRenderer patPatDuplicateCardRenderer;
    private MeshRenderer sourceCardRenderer;
    /// <summary>
    /// Transform passed to CameraCompatibility to decide whether a camera counts as first-person;
    /// resolved lazily from the card's Head ancestor.
    /// </summary>
    private Transform cameraHeadAnchor;
    private Transform patPatVisualParent;
    private MaterialPropertyBlock propertyBlock;
    /// <summary>
    /// The _Opacity value read from the source material, clamped to 0..1; the faded opacity is this
    /// value times the eased fade.
    /// </summary>
    private float configuredMaterialOpacity = 1f;

    /// <summary>
    /// Linear fade progress in 0..1, moved toward 0 or 1 each frame by UpdateOverlayOpacity.
    /// </summary>
    private float currentFadeFactor;

    /// <summary>
    /// Unscaled time before which Update will not retry TryCreateOverlay.
    /// </summary>
    private float nextOverlaySearchTime;
    /// <summary>
    /// Unscaled time before which no sweat RPC is attempted, set after every send attempt, success
    /// or failure.
    /// </summary>
    private float nextNetworkRetryTime;

    /// <summary>
    /// False until the first local evaluation or remote RPC; until then the overlay's requested
    /// fade is 0.
    /// </summary>
    private bool hasSweatState;
    private bool sweatActive;
    private bool hasSentInitialNetworkState;
    private bool lastSentNetworkState;
    /// <summary>
    /// Set once a live owned view has been resolved; lets a later disappearance be told apart from
    /// a view that is not ready yet.
    /// </summary>
    private bool hadValidNetworkView;
    /// <summary>
    /// When true, no further sweat RPCs go out until leaving the room or changing to a different
    /// room object.
    /// </summary>
    private bool networkSyncStopped;
    private bool loggedNetworkViewLost;
    /// <summary>
    /// The room object seen last, compared by reference to notice a switch to another room.
    /// </summary>
    private object lastNetworkRoomIdentity;
    /// <summary>
    /// -1 means no count has been recorded yet, so the first reading never counts as someone
    /// joining.
    /// </summary>
    private int lastObservedRoomPlayerCount = -1;
    private float nextRoomPlayerCountCheckTime;
    private bool loggedMissingMaterial;
    private bool loggedMissingCard;
    private bool loggedOverlayVisible;
    /// <summary>
    /// The camera currently rendering with the overlay turned off; non-null forces the renderer off
    /// in UpdateOverlayRenderState.
    /// </summary>
    private Camera cameraTemporarilyHidingOverlay;
    private float nextCameraDiagnosticTime;

    /// <summary>
    /// Exposes the canonical overlay renderer, which is null until TryCreateOverlay succeeds.
    /// </summary>
    internal MeshRenderer OverlayRenderer => overlayRenderer;

    /// <summary>
    /// Either check is enough, so ownership still holds if only one of character or characterView
    /// is available.
    /// </summary>
    private bool IsLocalOwner =>
        (character != null && character.IsLocal) ||
        (characterView != null && characterView.IsMine);

    /// <summary>
    /// Subscribes to both render callback families so camera hiding works whichever render pipeline
    /// is active.
    /// </summary>
    private void OnEnable()
    {
        RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
        RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
        Camera.onPreCull += OnCameraPreCull;
        Camera.onPostRender += OnCameraPostRender;
    }

    /// <summary>
    /// Unsubscribes and clears any camera hiding so the overlay is not left disabled by a camera
    /// whose end event will no longer arrive here.
    /// </summary>
    private void OnDisable()
    {
        RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
        RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
        Camera.onPreCull -= OnCameraPreCull;
        Camera.onPostRender -= OnCameraPostRender;
        RestoreOverlayAfterCamera();
    }

    // The built-in pipeline raises the global Camera callbacks, while scriptable
    // pipelines raise the RenderPipelineManager events. Both are handled.
    private void OnCameraPreCull(Camera camera) => BeginCameraRender(camera);
    private void OnCameraPostRender(Camera camera) => EndCameraRender(camera);
    private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera) => BeginCameraRender(camera);
    private void OnEndCameraRendering(ScriptableRenderContext context, Camera camera) => EndCameraRender(camera);

    /// <summary>
    /// Only the local owner's overlay is hidden, and only from cameras judged first-person; remote
    /// characters and other cameras always see it.
    /// </summary>
    private void BeginCameraRender(Camera camera)
    {
        if (!IsLocalOwner ||
            overlayRenderer == null ||
            camera == null)
        {
            return;
        }

        // A new camera is starting while another is still marked as hiding, meaning that camera's
        // end event never reached here; clear it before judging this one.
        if (cameraTemporarilyHidingOverlay != null && cameraTemporarilyHidingOverlay != camera)
        {
            string previousCamera = cameraTemporarilyHidingOverlay.name;
            cameraTemporarilyHidingOverlay = null;
            UpdateOverlayRenderState();
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                $"[SweatCamera] Released stale first-person suppression after camera switch from '{previousCamera}' to '{camera.name}'.");
        }

        // With HideOwnSweatInFirstPerson turned off, every camera is treated as not first-person,
        // so the overlay is never hidden.
        bool firstPersonCamera =
            ScoutMouthAnimationPlugin.HideOwnSweatInFirstPerson &&
            IsFirstPersonCamera(camera);

        if (!firstPersonCamera)
        {
            // A third-person/action camera has to restore the overlay immediately.
            // RenderPipelineManager.endCameraRendering is not emitted by the legacy
            // built-in render path, so cleanup cannot rely exclusively on that event.
            if (cameraTemporarilyHidingOverlay == camera)
            {
                cameraTemporarilyHidingOverlay = null;
                UpdateOverlayRenderState();
                ScoutMouthAnimationPlugin.Log?.LogInfo(
                    $"[SweatCamera] Sweat restored for camera '{camera.name}' because it is no longer recognized as first-person.");
            }

            return;
        }

        // Only the first begin for a camera changes state; repeated callbacks for the same camera
        // skip the render-state update.
        if (cameraTemporarilyHidingOverlay != camera)
        {
            cameraTemporarilyHidingOverlay = camera;
            UpdateOverlayRenderState();
        }

        // The diagnostic is throttled to at most one log line every five unscaled seconds while
        // hiding keeps happening.
        if (Time.unscaledTime >= nextCameraDiagnosticTime)
        {
            nextCameraDiagnosticTime = Time.unscaledTime + 5f;
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                $"[SweatCamera] Hidden from local first-person camera '{camera.name}' (recognized as a first-person camera)." );
        }
    }

    /// <summary>
    /// Decides first-person status either through the compatibility helper, which gets the head
    /// anchor, or by plain identity with Camera.main.
    /// </summary>
    private bool IsFirstPersonCamera(Camera camera)
    {
        if (cameraHeadAnchor == null)
        {
            // Until the overlay exists there is no source card, so this stays null and is retried
            // on the next call.
            cameraHeadAnchor = FindCameraHeadAnchor();
        }

        if (ScoutMouthAnimationPlugin.CameraModCompatibility)
        {
            return CameraCompatibility.IsFirstPersonCamera(camera, cameraHeadAnchor);
        }

        return camera == Camera.main;
    }

    /// <summary>
    /// Turns the overlay back on after the hiding camera finishes; end events from any other camera
    /// are ignored.
    /// </summary>
    private void EndCameraRender(Camera camera)
    {
        if (cameraTemporarilyHidingOverlay != camera)
        {
            return;
        }

        cameraTemporarilyHidingOverlay = null;
        UpdateOverlayRenderState();
    }

    /// <summary>
    /// Clears camera hiding unconditionally and recomputes visibility from fade and card state
    /// alone.
    /// </summary>
    private void RestoreOverlayAfterCamera()
    {
        cameraTemporarilyHidingOverlay = null;
        UpdateOverlayRenderState();
    }

    /// <summary>
    /// Resolves the character, its PhotonView and relay registration once at startup; Update
    /// repeats the same steps for anything not ready yet.
    /// </summary>
    private void Awake()
    {
        character = GetComponent<Character>();

        // Resolve the exact character view so ownership checks and Photon RPCs
        // use the same network identity.
        characterView = character != null
            ? ScoutPhotonRelay.ResolveViewForCharacter(character)
            : GetComponent<PhotonView>();

        // Ensure the mod-owned relay exists wherever this character appears.
        if (character != null && characterView != null && ScoutPhotonRelay.EnsureForCharacter(character) != null)
        {
            // Recorded only when EnsureForCharacter returns a relay, so a failed attempt is
            // retried from Update.
            relayRegisteredView = characterView;
        }

        // One reusable property block, filled from each renderer before writing, avoids per-frame
        // allocations and material instances.
        propertyBlock = new MaterialPropertyBlock();

        ScoutMouthAnimationPlugin.Log?.LogInfo(
            "Sweat controller Awake. Character=" +
            (character != null ? character.name : "NULL") +
            ", Character.IsLocal=" +
            (character != null && character.IsLocal) +
            ", PhotonView.IsMine=" +
            (characterView != null && characterView.IsMine) +
            ", PeakCinemaDetected=" +
            CameraCompatibility.PeakCinemaLoaded);
    }

    /// <summary>
    /// Per frame: re-resolve identities, evaluate and send sweat state if owned, retry overlay
    /// creation, then advance the fade, which runs on every copy, owned or remote.
    /// </summary>
    private void Update()
    {
        if (character == null)
        {
            character = GetComponent<Character>();
        }

        if (character == null)
        {
            return;
        }

        // Character may replace/update its PhotonView after the relay appears.
        if (characterView == null)
        {
            // Retried every frame while null, since the view may not exist yet when Awake runs.
            characterView = ScoutPhotonRelay.ResolveViewForCharacter(character);
        }

        // Registration is redone whenever characterView differs from the view last registered,
        // covering views replaced after startup.
        if (characterView != null &&
            !ReferenceEquals(relayRegisteredView, characterView) &&
            ScoutPhotonRelay.EnsureForCharacter(character) != null)
        {
            relayRegisteredView = characterView;
        }

        if (IsLocalOwner)
        {
            // Only the owner derives state from stamina; remote copies get theirs from
            // ApplyRemoteSweatState.
            UpdateLocalSweatState();
        }

        if (overlayRenderer == null && Time.unscaledTime >= nextOverlaySearchTime)
        {
            // Creation is attempted at most once per second while it keeps failing, for example
            // while the face hierarchy is not built yet.
            nextOverlaySearchTime = Time.unscaledTime + NetworkRetryInterval;
            TryCreateOverlay();
        }

        UpdateOverlayOpacity();
    }

    /// <summary>
    /// Returns the stamina value that drives sweat, substituting 1 for a missing character or data
    /// and for the listed states, so those never read as exhausted.
    /// </summary>
    private float ReadCurrentStamina()
    {
        if (character == null || character.data == null)
        {
            return 1f;
        }

        CharacterData data = character.data;

        // Non-player-controlled characters, infinite stamina and dead/fully passed out
        // states are treated as full stamina.
        bool staminaFrozenByGame =
            !character.IsPlayerControlled ||
            character.infiniteStam ||
            data.dead ||
            data.fullyPassedOut;

        if (staminaFrozenByGame)
        {
            return 1f;
        }

        return data.currentStamina;
    }

    /// <summary>
    /// Converts stamina into the on/off sweat state and always hands off to network sync, even
    /// without a change, so pending or retried sends still go out.
    /// </summary>
    private void UpdateLocalSweatState()
    {
        float rawStamina = ReadCurrentStamina();

        // Example with a start threshold of 0.30: the state turns on at stamina ≤ 0.30, then stays
        // on until stamina reaches 0.32 (0.30 + 0.02), and only then turns off; at 0.31 an active
        // state remains on.
        bool requestedActive = !hasSweatState
            ? rawStamina <= ScoutMouthAnimationPlugin.SweatStartStamina
            : sweatActive
                ? rawStamina < ScoutMouthAnimationPlugin.SweatStartStamina + SweatReleaseHysteresis
                : rawStamina <= ScoutMouthAnimationPlugin.SweatStartStamina;

        // The very first evaluation counts as a change, so an initial state is logged and sent
        // even when it is off.
        bool stateChanged = !hasSweatState || requestedActive != sweatActive;

        if (stateChanged)
        {
            sweatActive = requestedActive;
            hasSweatState = true;

            ScoutMouthAnimationPlugin.Log?.LogInfo(
                $"[SweatNetwork] Local sweat state changed to " +
                $"{(sweatActive ? "ON" : "OFF")} at raw stamina " +
                $"{rawStamina:0.000}.");
        }

        SynchronizeSweatStateIfNeeded(stateChanged);
    }

    /// <summary>
    /// Sends the current state over Photon when it is new, unsent or differs from what was last
    /// sent, at most once per NetworkRetryInterval and only through a view confirmed live and
    /// owned.
    /// </summary>
    private void SynchronizeSweatStateIfNeeded(bool stateChanged)
    {
        // Runs first so a new room or a joined player can reset the send flags before shouldSend
        // is computed.
        UpdateRoomJoinState();

        if (!PhotonNetwork.InRoom)
        {
            // Outside a room every sync flag is reset, so entering a room starts from a fresh
            // initial snapshot.
            hasSentInitialNetworkState = false;
            lastNetworkRoomIdentity = null;
            lastObservedRoomPlayerCount = -1;
            networkSyncStopped = false;
            hadValidNetworkView = false;
            return;
        }

        if (networkSyncStopped)
        {
            return;
        }

        // A state that changes within a second of the last send is held by the retry timer, and it
        // stays pending because sweatActive then differs from lastSentNetworkState.
        bool shouldSend =
            !hasSentInitialNetworkState ||
            !hasSweatState ||
            stateChanged ||
            sweatActive != lastSentNetworkState;

        if (!shouldSend || Time.unscaledTime < nextNetworkRetryTime)
        {
            return;
        }

        PhotonView networkView = ResolveLiveOwnedPhotonView();

        if (networkView == null)
        {
            // Waits another interval before the next attempt, whether or not sync stops below.
            nextNetworkRetryTime = Time.unscaledTime + NetworkRetryInterval;

            // Before a valid view has ever been seen, keep retrying the initial snapshot.
            // Once a previously valid view disappears, stop syncing.
            if (hadValidNetworkView && !loggedNetworkViewLost)
            {
                networkSyncStopped = true;
                loggedNetworkViewLost = true;
                ScoutMouthAnimationPlugin.Log?.LogInfo(
                    "[SweatNetwork] Stopped syncing because this character PhotonView was destroyed or unregistered.");
            }

            return;
        }

        hadValidNetworkView = true;

        // SendSweatState returning false leaves hasSentInitialNetworkState and
        // lastSentNetworkState untouched, so the same state is retried after the interval.
        if (ScoutPhotonRelay.SendSweatState(networkView, sweatActive))
        {
            hasSentInitialNetworkState = true;
            lastSentNetworkState = sweatActive;
            nextNetworkRetryTime = Time.unscaledTime + NetworkRetryInterval;

            ScoutMouthAnimationPlugin.Log?.LogInfo(
                $"[SweatNetwork] Reliable PUN RPC sent. ViewID={networkView.ViewID}, Active={sweatActive}.");
        }
        else
        {
            nextNetworkRetryTime = Time.unscaledTime + NetworkRetryInterval;
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[SweatNetwork] State RPC could not be queued. It will retry once the character PhotonView is valid.");
        }
    }

    /// <summary>
    /// Checked once per interval while in a room: a different room object resets all send flags,
    /// and a higher player count schedules the current state to be sent again so newcomers get it.
    /// </summary>
    private void UpdateRoomJoinState()
    {
        if (!PhotonNetwork.InRoom)
        {
            return;
        }

        if (Time.unscaledTime < nextRoomPlayerCountCheckTime)
        {
            return;
        }

        nextRoomPlayerCountCheckTime = Time.unscaledTime + NetworkRetryInterval;

        object room = GetCurrentRoomObject();
        if (room == null)
        {
            return;
        }

        int playerCount = GetRoomPlayerCount(room);
        // A count below 1, including the -1 failure value, is ignored and leaves the recorded
        // count as it was.
        if (playerCount < 1)
        {
            return;
        }

        // Rooms are compared by object reference, so switching rooms resets sync state even when
        // the player count is unchanged.
        if (!ReferenceEquals(room, lastNetworkRoomIdentity))
        {
            lastNetworkRoomIdentity = room;
            lastObservedRoomPlayerCount = playerCount;
            hasSentInitialNetworkState = false;
            networkSyncStopped = false;
            hadValidNetworkView = false;
            // Zero lets the next SynchronizeSweatStateIfNeeded send immediately instead of waiting
            // out the retry timer.
            nextNetworkRetryTime = 0f;
            return;
        }

        // A growing player count means someone joined; resend the current state.
        if (lastObservedRoomPlayerCount >= 0 && playerCount > lastObservedRoomPlayerCount)
        {
            hasSentInitialNetworkState = false;
            nextNetworkRetryTime = 0f;
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                $"[SweatNetwork] Room player count increased to {playerCount}; scheduling a current-state snapshot.");
        }

        // Recorded on drops too, so after 4 → 3 → 4 players the return to 4 still counts as a
        // join.
        lastObservedRoomPlayerCount = playerCount;
    }

    /// <summary>
    /// Reads the current room by reflection, trying the CurrentRoom property, then a
    /// case-insensitive "room" property, then a "currentRoom" field; any exception yields null.
    /// </summary>
    private static object GetCurrentRoomObject()
    {
        try
        {
            System.Type photonNetworkType = typeof(PhotonNetwork);

            System.Reflection.PropertyInfo property =
                photonNetworkType.GetProperty(
                    "CurrentRoom",
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static) ??
                photonNetworkType.GetProperty(
                    "room",
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.IgnoreCase);

            if (property != null)
            {
                return property.GetValue(null, null);
            }

            System.Reflection.FieldInfo field = photonNetworkType.GetField(
                "currentRoom",
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.IgnoreCase);

            return field?.GetValue(null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the room's player count by reflection, from a property and then a field named
    /// PlayerCount, case-insensitive; returns -1 when neither exists or reading fails.
    /// </summary>
    private static int GetRoomPlayerCount(object room)
    {
        try
        {
            System.Type roomType = room.GetType();

            System.Reflection.PropertyInfo property = roomType.GetProperty(
                "PlayerCount",
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.IgnoreCase);

            if (property != null)
            {
                // Convert.ToInt32 accepts any numeric member type, not only int.
                return System.Convert.ToInt32(property.GetValue(room, null));
            }

            System.Reflection.FieldInfo field = roomType.GetField(
                "PlayerCount",
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.IgnoreCase);

            if (field != null)
            {
                return System.Convert.ToInt32(field.GetValue(room));
            }
        }
        catch (System.Exception exception)
        {
            ScoutMouthAnimationPlugin.Log?.LogDebug(
                "[SweatNetwork] Could not read Photon room player count: " + exception.Message);
        }

        return -1;
    }

    /// <summary>
    /// Returns characterView only when the character and view are alive and enabled, owned locally,
    /// have a positive ViewID, and Photon's registry maps that ID to this very instance; otherwise
    /// null, which the caller treats as not ready or lost.
    /// </summary>
    private PhotonView ResolveLiveOwnedPhotonView()
    {
        // The boolean check catches Unity objects that were destroyed but whose C# reference is
        // still non-null.
        if (character == null || !character || !character.isActiveAndEnabled)
        {
            return null;
        }

        // Re-resolve in case the character swapped its view during the retry.
        if (characterView == null)
        {
            characterView = ScoutPhotonRelay.ResolveViewForCharacter(character);
        }

        if (characterView != null &&
            !ReferenceEquals(relayRegisteredView, characterView) &&
            ScoutPhotonRelay.EnsureForCharacter(character) != null)
        {
            relayRegisteredView = characterView;
        }

        if (characterView == null || !characterView || !characterView.isActiveAndEnabled)
        {
            return null;
        }

        if (!characterView.IsMine || characterView.ViewID <= 0)
        {
            return null;
        }

        // A view whose ID is now registered to a different instance, or to none, is not used for
        // sending.
        PhotonView registeredView = PhotonView.Find(characterView.ViewID);

        if (registeredView == null || !ReferenceEquals(registeredView, characterView))
        {
            return null;
        }

        return characterView;
    }

    /// <summary>
    /// Applies a sweat state received from the network to a non-owned copy; the owner ignores it so
    /// its stamina-derived state cannot be overwritten.
    /// </summary>
    internal void ApplyRemoteSweatState(bool active)
    {
        if (character == null)
        {
            character = GetComponent<Character>();
        }

        if (character == null || IsLocalOwner)
        {
            return;
        }

        bool stateChanged = !hasSweatState || sweatActive != active;

        sweatActive = active;
        hasSweatState = true;

        // Turning off only updates the render state here; the actual fade-out then runs in
        // UpdateOverlayOpacity over FadeOutDuration.
        if (!active)
        {
            currentFadeFactor = Mathf.Min(currentFadeFactor, 1f);
            UpdateOverlayRenderState();
        }

        if (stateChanged)
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                $"[SweatNetwork] Remote PUN RPC state applied. Character='{character.name}', " +
                $"Active={active}.");
        }
    }

    /// <summary>
    /// Registers a second overlay renderer and immediately gives it the current opacity and enabled
    /// state; passing the same renderer again does nothing.
    /// </summary>
    internal void SetPatPatDuplicateOverlayRenderer(MeshRenderer duplicateRenderer)
    {
        if (patPatDuplicateOverlayRenderer == duplicateRenderer)
        {
            return;
        }

        patPatDuplicateOverlayRenderer = duplicateRenderer;
        ApplyMaterialProperties();
        UpdateOverlayRenderState();
    }

    /// <summary>
    /// Switching to a duplicate card makes visibility follow that card; passing null falls back to
    /// the vanilla card.
    /// </summary>
    internal void SetPatPatDuplicateAccessoryCardRenderer(MeshRenderer duplicateRenderer)
    {
        if (patPatDuplicateCardRenderer == duplicateRenderer)
        {
            return;
        }

        patPatDuplicateCardRenderer = duplicateRenderer;
        UpdateOverlayRenderState();
    }

    /// <summary>
    /// Reparents the overlay under the given transform at identity local pose; a null parent only
    /// clears the duplicate overlay renderer and keeps the previous parent.
    /// </summary>
    internal void SetPatPatVisualParent(Transform visualParent)
    {
        // Cleared on every call, before the null check, so a duplicate overlay must be registered
        // again after any parent change.
        patPatDuplicateOverlayRenderer = null;

        if (visualParent == null)
        {
            return;
        }

        patPatVisualParent = visualParent;

        // With no overlay yet, the stored parent is picked up later by TryCreateOverlay.
        if (overlayObject == null)
        {
            return;
        }

        if (overlayObject.transform.parent != visualParent)
        {
            overlayObject.transform.SetParent(visualParent, false);
            overlayObject.transform.localPosition = Vector3.zero;
            overlayObject.transform.localRotation = Quaternion.identity;
            overlayObject.transform.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Builds the overlay once: checks the material, finds the face card, then creates a child
    /// object sharing the card's mesh, drawn one sorting step after it; returns false on any
    /// missing piece so Update retries.
    /// </summary>
    private bool TryCreateOverlay()
    {
        if (character == null)
        {
            return false;
        }

        Material sourceMaterial = MouthAnimationAssets.SweatOverlayMaterial;
        if (sourceMaterial == null)
        {
            // Logged once; this check then fails silently on every retry.
            if (!loggedMissingMaterial)
            {
                ScoutMouthAnimationPlugin.Log?.LogError(
                    "Sweat overlay material is missing. Expected M_ExpressiveScouts_SweatOverlay in the AssetBundle.");
                loggedMissingMaterial = true;
            }

            return false;
        }

        // This failure logs on every retry, once per second, while the material stays invalid.
        if (sourceMaterial.shader == null || !sourceMaterial.HasProperty(OpacityId))
        {
            ScoutMouthAnimationPlugin.Log?.LogError(
                "Sweat overlay material has an invalid shader or missing _Opacity property.");
            return false;
        }

        configuredMaterialOpacity = Mathf.Clamp01(sourceMaterial.GetFloat(OpacityId));

        Transform accessoryCard = FindAccessoryCardTransform();
        if (accessoryCard == null)
        {
            if (!loggedMissingCard)
            {
                ScoutMouthAnimationPlugin.Log?.LogWarning(
                    "Sweat overlay: Accessory Card was not found. Expected path: " +
                    "Scout/Armature/Hip/Mid/AimJoint/Torso/Head/Face/Accessory Card " +
                    "(also supports Torso/Detail/Head for prefab variants). The controller will retry.");
                loggedMissingCard = true;
            }

            return false;
        }

        MeshFilter sourceFilter = accessoryCard.GetComponent<MeshFilter>();
        MeshRenderer sourceRenderer = accessoryCard.GetComponent<MeshRenderer>();

        if (sourceFilter == null || sourceFilter.sharedMesh == null || sourceRenderer == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogError(
                "Sweat overlay: Face/Accessory Card was found, but it does not have both a valid MeshFilter and MeshRenderer. " +
                "MeshFilter=" + (sourceFilter != null) +
                ", Mesh=" + (sourceFilter != null && sourceFilter.sharedMesh != null) +
                ", MeshRenderer=" + (sourceRenderer != null));
            return false;
        }

        // Lists the card's material names and shaders for the log; null slots are skipped.
        Material[] sourceMaterials = sourceRenderer.sharedMaterials;
        string sourceMaterialNames = "";
        for (int i = 0; i < sourceMaterials.Length; i++)
        {
            if (sourceMaterials[i] == null)
            {
                continue;
            }

            if (sourceMaterialNames.Length > 0)
            {
                sourceMaterialNames += ", ";
            }

            sourceMaterialNames += sourceMaterials[i].name +
                " [" +
                (sourceMaterials[i].shader != null ? sourceMaterials[i].shader.name : "no shader") +
                "]";
        }

        ScoutMouthAnimationPlugin.Log?.LogInfo(
            "Sweat overlay source selected by exact hierarchy. Path=" +
            GetRelativeHierarchyPath(character.transform, accessoryCard) +
            ", Mesh=" + sourceFilter.sharedMesh.name +
            ", SourceMaterials=" + sourceMaterialNames);

        overlayObject = new GameObject("ExpressiveScouts_SweatOverlay");
        // Copying the card's layer makes the overlay subject to the same camera culling masks.
        overlayObject.layer = accessoryCard.gameObject.layer;
        overlayObject.transform.SetParent(
            patPatVisualParent != null ? patPatVisualParent : accessoryCard,
            false);
        overlayObject.transform.localPosition = Vector3.zero;
        overlayObject.transform.localRotation = Quaternion.identity;
        overlayObject.transform.localScale = Vector3.one;

        MeshFilter targetFilter = overlayObject.AddComponent<MeshFilter>();
        // Assigned as sharedMesh, so the overlay reuses the card's mesh asset rather than a copy.
        targetFilter.sharedMesh = sourceFilter.sharedMesh;

        overlayRenderer = overlayObject.AddComponent<MeshRenderer>();
        sourceCardRenderer = sourceRenderer;
        cameraHeadAnchor = FindCameraHeadAnchor(accessoryCard);

        overlayRenderer.sharedMaterial = sourceMaterial;
        overlayRenderer.shadowCastingMode = ShadowCastingMode.Off;
        overlayRenderer.receiveShadows = false;
        overlayRenderer.lightProbeUsage = LightProbeUsage.Off;
        overlayRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        overlayRenderer.sortingLayerID = sourceRenderer.sortingLayerID;
        // One above the card so the overlay sorts after it.
        overlayRenderer.sortingOrder = sourceRenderer.sortingOrder + 1;
        overlayRenderer.allowOcclusionWhenDynamic = sourceRenderer.allowOcclusionWhenDynamic;
        // Starts disabled; UpdateOverlayRenderState enables it only once fade, card visibility and
        // camera allow.
        overlayRenderer.enabled = false;

        ApplyMaterialProperties();

        ScoutMouthAnimationPlugin.Log?.LogInfo(
            "Sweat overlay created successfully. Parent=" + accessoryCard.name +
            ", Mesh=" + sourceFilter.sharedMesh.name +
            ", Material=" + sourceMaterial.name +
            ", Shader=" + sourceMaterial.shader.name +
            ", Layer=" + overlayObject.layer);

        return true;
    }

    /// <summary>
    /// Walks an exact child-name path from the character to the face card, allowing a nested
    /// Character root, a Torso/Detail/Head variant and an alternate card spelling; logs a
    /// diagnostic and returns null at the first missing step.
    /// </summary>
    private Transform FindAccessoryCardTransform()
    {
        if (character == null)
        {
            return null;
        }

        Transform characterRoot = character.transform;

        // Resolve only the known names. Do not fall back to a recursive name search:
        // that would accidentally bind the overlay to mirrored Detail/Scout meshes.
        Transform scoutRoot = FindDirectChild(characterRoot, "Scout");
        if (scoutRoot == null)
        {
            Transform nestedCharacter = FindDirectChild(characterRoot, "Character");
            if (nestedCharacter != null)
            {
                scoutRoot = FindDirectChild(nestedCharacter, "Scout");
                if (scoutRoot != null)
                {
                    characterRoot = nestedCharacter;
                }
            }
        }

        if (scoutRoot == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "Sweat overlay hierarchy diagnostic: Scout child not found directly under Character or under nested Character. " +
                "Root=" + GetHierarchyNames(character.transform));
            return null;
        }

        Transform cursor = scoutRoot;
        // Starts at index 1 because "Scout" was already resolved above.
        for (int i = 1; i < PathToTorso.Length; i++)
        {
            Transform next = FindDirectChild(cursor, PathToTorso[i]);
            if (next == null)
            {
                ScoutMouthAnimationPlugin.Log?.LogWarning(
                    "Sweat overlay hierarchy diagnostic: missing node '" + PathToTorso[i] +
                    "' after '" + cursor.name + "'. Current hierarchy branch=" + GetHierarchyNames(cursor));
                return null;
            }

            cursor = next;
        }

        Transform head = FindDirectChild(cursor, "Head");
        if (head == null)
        {
            Transform detail = FindDirectChild(cursor, "Detail");
            if (detail != null)
            {
                head = FindDirectChild(detail, "Head");
            }
        }

        if (head == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "Sweat overlay hierarchy diagnostic: Head was not found directly under Torso or under Torso/Detail. " +
                "Current hierarchy branch=" + GetHierarchyNames(cursor));
            return null;
        }

        Transform faceRoot = FindDirectChild(head, "Face");
        if (faceRoot == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "Sweat overlay hierarchy diagnostic: Face child was not found under Head. Head children=" +
                GetHierarchyNames(head));
            return null;
        }

        // Prefer the conventional spelling, but support PEAK's runtime spelling.
        Transform accessoryCard = FindDirectChild(faceRoot, "Accessory Card");
        if (accessoryCard == null)
        {
            // Tried only after the standard spelling is missing.
            accessoryCard = FindDirectChild(faceRoot, "Accesory Card");
            if (accessoryCard != null)
            {
                ScoutMouthAnimationPlugin.Log?.LogInfo(
                    "Sweat overlay matched PEAK runtime name 'Accesory Card'.");
            }
        }

        if (accessoryCard == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "Sweat overlay hierarchy diagnostic: neither 'Accessory Card' nor PEAK runtime alias 'Accesory Card' was found under Head/Face. " +
                "Direct Face children=" + GetDirectChildNames(faceRoot));
            return null;
        }

        return accessoryCard;
    }

    /// <summary>
    /// Case-insensitive match on immediate children only; returns the first match in child order,
    /// or null.
    /// </summary>
    private static Transform FindDirectChild(Transform parent, string childName)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (string.Equals(child.name, childName, System.StringComparison.OrdinalIgnoreCase))
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a slash-separated path from just below root down to target; if root is not an
    /// ancestor, the path runs to the scene root.
    /// </summary>
    private static string GetRelativeHierarchyPath(Transform root, Transform target)
    {
        string path = target.name;
        Transform cursor = target.parent;

        while (cursor != null && cursor != root)
        {
            path = cursor.name + "/" + path;
            cursor = cursor.parent;
        }

        return path;
    }

    /// <summary>
    /// Comma-separated immediate child names, or a placeholder when there are none.
    /// </summary>
    private static string GetDirectChildNames(Transform root)
    {
        string names = "";
        for (int i = 0; i < root.childCount; i++)
        {
            if (names.Length > 0)
            {
                names += ", ";
            }

            names += root.GetChild(i).name;
        }

        return names.Length > 0 ? names : "<no children>";
    }

    /// <summary>
    /// Follows only the first child at each level, at most four levels, so the output shows the
    /// root plus up to four names of a single branch.
    /// </summary>
    private static string GetHierarchyNames(Transform root)
    {
        string names = root.name;
        Transform cursor = root;

        for (int depth = 0; depth < 4 && cursor.childCount > 0; depth++)
        {
            cursor = cursor.GetChild(0);
            names += "/" + cursor.name;
        }

        return names;
    }

    /// <summary>
    /// Moves currentFadeFactor toward 1 when sweat is enabled and active, otherwise toward 0, then
    /// refreshes opacity and visibility and logs when visibility flips.
    /// </summary>
    private void UpdateOverlayOpacity()
    {
        if (overlayRenderer == null)
        {
            return;
        }

        float requestedFactor =
            ScoutMouthAnimationPlugin.SweatEnabled &&
            hasSweatState &&
            sweatActive
                ? 1f
                : 0f;

        // Direction picks the speed: rising uses FadeInDuration, falling uses FadeOutDuration.
        float fadeDuration = requestedFactor > currentFadeFactor
            ? FadeInDuration
            : FadeOutDuration;

        // At 60 fps (delta 0.0167) a fade-in steps about 0.0167 per frame, about 60 frames, and a
        // fade-out about 0.0083, about 120 frames; the 0.01 floor guards against division by a
        // zero duration.
        float maxChange = Time.unscaledDeltaTime / Mathf.Max(0.01f, fadeDuration);
        float previousFade = currentFadeFactor;
        currentFadeFactor = Mathf.MoveTowards(currentFadeFactor, requestedFactor, maxChange);

        // Property blocks are rewritten only while the fade is moving, not every frame.
        if (!Mathf.Approximately(previousFade, currentFadeFactor))
        {
            ApplyMaterialProperties();
        }

        // Called every frame so changes in card visibility are picked up even when the fade is
        // steady.
        UpdateOverlayRenderState();

        bool renderedVisible = currentFadeFactor > 0.0001f;

        if (!loggedOverlayVisible && renderedVisible)
        {
            loggedOverlayVisible = true;
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                $"Sweat overlay fade became visible. Fade={currentFadeFactor:0.000}, Unity material opacity={configuredMaterialOpacity:0.000}");
        }
        else if (loggedOverlayVisible && !renderedVisible)
        {
            loggedOverlayVisible = false;
            ScoutMouthAnimationPlugin.Log?.LogInfo(
                $"Sweat overlay fade reached zero. StateActive={sweatActive}, HasState={hasSweatState}.");
        }
    }

    /// <summary>
    /// Enables the overlay only when the fade is above the near-zero threshold, the relevant face
    /// card is shown and no camera is hiding it, and mirrors the result onto the duplicate overlay
    /// renderer.
    /// </summary>
    private void UpdateOverlayRenderState()
    {
        if (overlayRenderer == null)
        {
            return;
        }

        bool hasOpacity = currentFadeFactor > 0.0001f;
        // Before the source card is known, the card counts as visible.
        bool vanillaCardVisible =
            sourceCardRenderer == null ||
            (sourceCardRenderer.enabled &&
             sourceCardRenderer.gameObject.activeInHierarchy);

        // When a PatPat duplicate card is known, follow its visibility instead of
        // the vanilla card's.
        bool hasPatPatDuplicateCardState =
            patPatDuplicateCardRenderer != null;

        bool patPatDuplicateCardVisible =
            patPatDuplicateCardRenderer != null &&
            patPatDuplicateCardRenderer.enabled &&
            patPatDuplicateCardRenderer.gameObject.activeInHierarchy;

        bool cardOverlayVisible =
            hasPatPatDuplicateCardState
                ? patPatDuplicateCardVisible
                : vanillaCardVisible;

        // Any hiding camera turns off both renderers for every camera until it is cleared.
        bool cameraVisible = cameraTemporarilyHidingOverlay == null;
        bool shouldRender = hasOpacity && cardOverlayVisible && cameraVisible;

        if (overlayRenderer.enabled != shouldRender)
        {
            overlayRenderer.enabled = shouldRender;
        }

        // Keep the duplicate overlay mirroring the canonical renderer.
        if (patPatDuplicateOverlayRenderer != null &&
            patPatDuplicateOverlayRenderer != overlayRenderer &&
            patPatDuplicateOverlayRenderer.enabled != shouldRender)
        {
            patPatDuplicateOverlayRenderer.enabled = shouldRender;
        }
    }

    /// <summary>
    /// Resolves the head anchor from the stored source card; returns null until the overlay exists.
    /// </summary>
    private Transform FindCameraHeadAnchor()
    {
        if (sourceCardRenderer == null)
        {
            return null;
        }

        return FindCameraHeadAnchor(sourceCardRenderer.transform);
    }

    /// <summary>
    /// Uses the card's grandparent, Head in the expected Head/Face/card layout, and falls back to
    /// the card itself when that level is missing.
    /// </summary>
    private static Transform FindCameraHeadAnchor(Transform accessoryCard)
    {
        Transform face = accessoryCard.parent;
        Transform head = face != null ? face.parent : null;

        return head != null ? head : accessoryCard;
    }

    /// <summary>
    /// Writes the eased opacity into the overlay renderer's property block and into the
    /// duplicate's, keeping any other properties already set there.
    /// </summary>
    private void ApplyMaterialProperties()
    {
        if (overlayRenderer == null || propertyBlock == null)
        {
            return;
        }

        // Ease the fade instead of using a linear value.
        float easedFade = Mathf.SmoothStep(0f, 1f, currentFadeFactor);
        float opacity = configuredMaterialOpacity * easedFade;

        // Reading the renderer's existing block first keeps other values set on it from being lost
        // when the block is written back.
        overlayRenderer.GetPropertyBlock(propertyBlock);
        propertyBlock.SetFloat(OpacityId, opacity);
        overlayRenderer.SetPropertyBlock(propertyBlock);

        if (patPatDuplicateOverlayRenderer != null &&
            patPatDuplicateOverlayRenderer != overlayRenderer)
        {
            patPatDuplicateOverlayRenderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetFloat(OpacityId, opacity);
            patPatDuplicateOverlayRenderer.SetPropertyBlock(propertyBlock);
        }
    }

    /// <summary>
    /// Unsubscribes the render callbacks, destroys the overlay object created here and drops all
    /// renderer and transform references.
    /// </summary>
    private void OnDestroy()
    {
        RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
        RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
        Camera.onPreCull -= OnCameraPreCull;
        Camera.onPostRender -= OnCameraPostRender;
        RestoreOverlayAfterCamera();

        if (overlayObject != null)
        {
            Destroy(overlayObject);
        }

        overlayObject = null;
        overlayRenderer = null;
        patPatDuplicateOverlayRenderer = null;
        patPatDuplicateCardRenderer = null;
        sourceCardRenderer = null;
        cameraHeadAnchor = null;
        propertyBlock = null;
    }
}
