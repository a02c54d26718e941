/*
 * Drives a player character's face, meaning the mouth material's talk-sprite texture and the two
 * eye material slots, for a wide set of gameplay reactions, and keeps those faces in step across
 * Photon peers. Update reads game state each frame (slipping, vine and rope climbing, stamina
 * falls, Scoutmaster targeting, spore hazards, aiming) and decides what should show. LateUpdate
 * then writes one mouth texture picked by a fixed priority order and reapplies the eye overrides.
 * The Notify, Begin and Set entry points start an expression on the owning copy and send a PunRPC
 * so remote copies start the same one; most RPC handlers ignore a call on the owner. Eye changes
 * go through MaterialPropertyBlocks whose originals are captured first and written back on
 * restore, mouth changes snapshot the material's talk-sprite values and defer the restore while
 * the character speaks, and coroutines play the bite, chew, drink and sigh frame sequences.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Reads its Character and PhotonView from its own GameObject; the owning copy (IsLocalOwner)
/// detects most events and forwards them, while other copies mostly apply what arrives through the
/// PunRPC handlers.
/// </summary>
public class ScoutMouthAnimationDriver : MonoBehaviour
{
    /// <summary>
    /// Resolved from the same GameObject in Awake, and again by Update and most entry points
    /// whenever it is null, so every path checks it before use.
    /// </summary>
    private Character ownerCharacter;
    private PhotonView characterView;
    /// <summary>
    /// Filled together by CacheMouthReferences; mouthMaterial comes from Renderer.material, which
    /// in Unity is the renderer's own material instance, so the texture writes below change only
    /// this character's mouth.
    /// </summary>
    private AnimatedMouth animatedMouth;
    private Renderer mouthRenderer;
    private Material mouthMaterial;
    /// <summary>
    /// Handle of the single frame-sequence coroutine (bite, chew, drink, drink end, sigh); every
    /// start path calls StopCurrentRoutine first, so two sequences never write currentFrame at
    /// once.
    /// </summary>
    private Coroutine animationCoroutine;
    /// <summary>
    /// Frame the running coroutine wants on the mouth; coroutines only set it, and LateUpdate
    /// writes it to the material.
    /// </summary>
    private Texture2D currentFrame;
    private bool referencesReady;
    /// <summary>
    /// The lunge frame is chosen once by ActivateClimbingLunge and shown until
    /// climbingLungeEndTime; Update clears both fields when that time passes.
    /// </summary>
    private bool climbingLungeActive;
    private float climbingLungeEndTime;
    private Texture2D activeClimbingLungeFrame;
    private float nextClimbFrameTime;
    /// <summary>
    /// wasVineRopeClimbing holds last frame's climb flag for edge detection, while the slide and
    /// fall flags feed DetectFaceState.
    /// </summary>
    private bool wasVineRopeClimbing;
    private bool vineRopeInertiaSliding;
    private bool fallingFromVineRope;
    /// <summary>
    /// A vine or rope slide needs a vertical velocity of -0.85 or lower held for 0.12 s; a fall
    /// after letting go counts only within 1.35 s of release and at -0.55 or lower.
    /// </summary>
    private const float VineRopeSlideSpeedThreshold = -0.85f;
    private const float VineRopeSlideStableDuration = 0.12f;
    private const float VineRopeFallDetectionWindow = 1.35f;
    private const float VineRopeFallVelocityThreshold = -0.55f;
    /// <summary>
    /// For the pulled-player help-hand face, LateUpdate swaps activeBoostMouthTexture to this
    /// texture once helpHandPhase2At is reached.
    /// </summary>
    private Texture2D helpHandPhase2Texture;
    private float helpHandPhase2At;
    private const float HelpHandExpressionDuration = 0.95f;
    private const float HelpHandPulledPhase0Duration = 0.18f;
    private const float HelpHandRetriggerCooldown = 0.65f;
    /// <summary>
    /// Shared slot used by every paired and mouth-only expression (hit, kick, fall injury, zombie
    /// bite, help hand, vine grab, booster, boostee). Only one fits at a time, and starting another
    /// first ends the current one through EndBoostExpression.
    /// </summary>
    private bool boostExpressionActive;
    private float boostExpressionEndTime;
    private Texture2D activeBoostMouthTexture;
    /// <summary>
    /// Set by every boost expression except booster and boostee. While it is set, the
    /// non-overriding starts (booster, boostee, vine grab) refuse to run, and LateUpdate draws the
    /// boost mouth ahead of face states.
    /// </summary>
    private bool pairedExpressionHasPriority;
    /// <summary>
    /// Hit and fall-injury faces set this. Until damageExpressionEndTime it blocks all non-damage
    /// paired and mouth-only starts, makes non-forced EndBoostExpression calls return early, and
    /// makes LateUpdate skip every other mouth source.
    /// </summary>
    private bool damageExpressionPriorityActive;
    private float damageExpressionEndTime;
    private Texture2D activeBoostEyesTexture;
    private Texture2D zombieBitePhase2MouthTexture;
    private float zombieBitePhase2At;
    private const float ZombieBiteEyesPhaseDuration = 0.22f;
    private const float ZombieBiteTotalDuration = 1.05f;
    /// <summary>
    /// Fall injuries under 0.01 show nothing; from 0.3 the medium mouth is used and from 0.7 the
    /// strong one (see NotifyFallInjury).
    /// </summary>
    private const float FallInjuryExpressionDuration = 1.15f;
    private const float FallInjuryRetriggerCooldown = 1.25f;
    private const float MinimumInjuryExpressionThreshold = 0.01f;
    private const float MediumFallInjuryThreshold = 0.3f;
    private const float StrongFallInjuryThreshold = 0.7f;
    private const float HitExpressionDuration = 1f;
    /// <summary>
    /// The retrigger cooldown throttles incoming hit events, while the shorter duplicate guard
    /// stops StartHitExpressionLocal itself from starting twice within 0.15 s; that guard also
    /// covers RPC_ReceiveHitExpression, which has no other throttle.
    /// </summary>
    private const float HitExpressionRetriggerCooldown = 0.25f;
    private const float HitExpressionDuplicateRpcGuard = 0.15f;
    private bool kickExpressionActive;
    private bool kickImpactPhaseActive;
    private const float KickExpressionDuration = 1f;
    private const float KickImpactEyesMinimumDuration = 0.35f;
    private const float KickExpressionRetriggerCooldown = 0.3f;
    private const float KickImpactRetriggerCooldown = 0.1f;
    /// <summary>
    /// Native eye snapshots are the eye property blocks as first captured; capture attempts repeat
    /// at most every 0.5 s until one succeeds.
    /// </summary>
    private bool nativeEyeSnapshotsCaptured;
    private float nextNativeEyeSnapshotCaptureAt;
    private ScoutmasterFaceRelay cachedScoutmasterFaceRelay;
    /// <summary>
    /// Face-eyes layer: one eye texture chosen by GetEffectiveFaceEyesTexture (knockback, spore,
    /// boost, slip, campfire, aiming, falling and Scoutmaster eyes), with its own snapshots kept
    /// apart from the boost snapshots so each layer restores its own originals.
    /// </summary>
    private bool faceEyesActive;
    private Texture2D requestedScoutmasterEyesTexture;
    private Texture2D appliedFaceEyesTexture;
    private float nextFaceEyeReapplyTime;
    private const float FaceEyeReapplyInterval = 0.12f;
    private Texture2D activeScoutmasterMouthTexture;
    /// <summary>
    /// The two end times drive the timed fired phases in UpdateAimingAndSporeExpressions; both are
    /// 0 outside those phases.
    /// </summary>
    private AimingWeaponFaceState aimingWeaponFaceState;
    private float aimingShotMouthPhaseEndTime;
    private float aimingShotMouthEndTime;
    /// <summary>
    /// Rebuilt from scratch every Update by UpdateAimingAndSporeExpressions; LateUpdate draws it
    /// ahead of campfire and Scoutmaster mouths.
    /// </summary>
    private Texture2D activeActionMouthTexture;
    /// <summary>
    /// While the held flag is true, the read mouth cycles its eight frames at 0.16 s each.
    /// </summary>
    private bool readMouthHeld;
    private int readMouthFrameIndex;
    private float readMouthNextFrameTime;
    private const float ReadMouthFrameInterval = 0.16f;
    /// <summary>
    /// campfireHoldActive keeps the campfire face up with no end time; otherwise
    /// campfireFaceEndTime ends it.
    /// </summary>
    private bool campfireFaceActive;
    private bool campfireHoldActive;
    private Texture2D campfireFaceEyesTexture;
    private Texture2D activeCampfireMouthTexture;
    private float campfireFaceEndTime;
    private const float CampfireGreatExpressionDuration = 10f;
    /// <summary>
    /// Each hazard flag is stored as the time it stays true until, so a positive scan every 0.12 s
    /// holds for 0.2 s and bridges the gap to the next scan.
    /// </summary>
    private float nextSporeHazardScanTime;
    private float explosiveVisibleUntil;
    private float gasVisibleUntil;
    private float gasCloseUntil;
    private float gasCloudNearbyUntil;
    /// <summary>
    /// Makes each explosion trigger the knockback face once per character, on the owner and on
    /// remote copies alike.
    /// </summary>
    private int lastProcessedSporeBombExplosionId;
    /// <summary>
    /// Last frame's grounded flag and velocity, used to detect leaving the ground and sudden
    /// velocity jumps.
    /// </summary>
    private bool previousHazardGrounded;
    private Vector3 previousHazardVelocity;
    private bool hasPreviousHazardMotion;
    private bool explosiveBombKnockbackActive;
    private float explosiveBombKnockbackEndTime;
    private float nextExplosiveBombFaceToggleTime;
    private bool explosiveBombFaceToggle;
    /// <summary>
    /// The previous statuses detect rises, sporeCloudLastStatusIncreaseTime times the exit, and the
    /// sigh flag makes the exit sigh play once per exposure.
    /// </summary>
    private bool sporeCloudExposureActive;
    private float sporeGasSeenRecentlyUntil;
    private bool sporeCloudContactPhase;
    private float sporeCloudContactPhaseEndTime;
    private float sporeCloudLastStatusIncreaseTime;
    private float previousSporeStatus;
    private float previousPoisonStatus;
    private bool hasPreviousHazardStatuses;
    private bool shouldPlaySighAfterSporeCloud;
    private float nextFaceEyesRetryTime;
    /// <summary>
    /// Scoutmaster face state machine; every timer here is compared against Time.unscaledTime.
    /// </summary>
    private ScoutmasterFacePhase scoutmasterFacePhase;
    private float scoutmasterPhaseEndTime;
    private float scoutmasterNextLoopFrameTime;
    private int scoutmasterLoopFrameIndex;
    private bool scoutmasterChaseMouth2Active;
    private float scoutmasterChaseMouth2EndTime;
    private float scoutmasterNextChaseMouth2Time;
    private bool scoutmasterChasePending;
    /// <summary>
    /// True after a bystander reaction starts, or fails to start, and cleared only when the
    /// sightline is lost, so one long look gives one reaction.
    /// </summary>
    private bool scoutmasterBystanderLatched;
    /// <summary>
    /// Counts bystander encounters on this component and feeds the seed that picks the mouth.
    /// </summary>
    private int scoutmasterBystanderEncounterCount;
    /// <summary>
    /// Target warning state: shown once per target episode and retried every 0.5 s after a failed
    /// show.
    /// </summary>
    private bool scoutmasterWarningTargetActive;
    private bool scoutmasterWarningShown;
    private float nextScoutmasterWarningRetryTime;
    private const float ScoutmasterTargetNoticeDistance = 10f;
    private const float ScoutmasterTargetLookAngle = 70f;
    private const float ScoutmasterBystanderLookAngle = 80f;
    private const float ScoutmasterRevealMouth3Duration = 0.3f;
    private const float ScoutmasterRevealMouth4Duration = 1f;
    private const float ScoutmasterBystanderPhaseDuration = 3.5f;
    private const float ScoutmasterLoopFrameInterval = 0.18f;
    private const float ScoutmasterChaseMouth2Duration = 0.24f;
    private const float ScoutmasterChaseMouth2FarInterval = 4f;
    private const float ScoutmasterChaseMouth2NearInterval = 1.35f;
    /// <summary>
    /// Slip eyes last 1.25 s after the latest slip notice, and longer while the character keeps
    /// sliding.
    /// </summary>
    private bool slipEyesActive;
    private float slipEyesEndTime;
    private float nextSlipEyesAttemptTime;
    private const float SlipEyesDuration = 1.25f;
    /// <summary>
    /// Mouth material values taken before a boost expression changed them; EndBoostExpression
    /// writes them back.
    /// </summary>
    private Texture originalBoostTalkSprite;
    private float originalBoostUseTalkSprites;
    private bool hasOriginalBoostMouthState;
    /// <summary>
    /// When a restore falls during speech, the original values wait here until LateUpdate sees that
    /// speech has ended.
    /// </summary>
    private bool pendingExpressionMouthRestore;
    private Texture pendingOriginalTalkSprite;
    private float pendingOriginalUseTalkSprites;
    private bool bugleMouthHeld;
    private bool wasCharacterSliding;
    private const float OutahandMouthDuration = 1f;
    /// <summary>
    /// Separate snapshot for the persistent overrides (action, campfire, Scoutmaster, bugle and
    /// reach mouths), taken on the first override and written back by
    /// RestorePersistentMouthOverride.
    /// </summary>
    private bool persistentMouthOverrideApplied;
    private Texture persistentOriginalTalkSprite;
    private float persistentOriginalUseTalkSprites;
    private const float VineRopeGrabExpressionDuration = 1f;
    private const float BoostExpressionDuration = 1.35f;
    private const float BoostExpressionCooldown = 1f;
    /// <summary>
    /// Sigh timing: the first check comes 2 s after the sweat phase begins, later checks every 15
    /// s, each with a 65% roll.
    /// </summary>
    private const float SighStableDuration = 2f;
    private const float SighCheckInterval = 15f;
    private const float SighChancePerCheck = 0.65f;
    private float nextSighCheckTime;

    /// <summary>
    /// Shader property IDs looked up once; _UseTalkSprites and _TalkSprite belong to the mouth
    /// material, and _MainTex together with _EyePosition marks an eye material slot.
    /// </summary>
    private static readonly int UseTalkSprites = Shader.PropertyToID("_UseTalkSprites");
    private static readonly int TalkSprite = Shader.PropertyToID("_TalkSprite");
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int EyePosition = Shader.PropertyToID("_EyePosition");

    /// <summary>
    /// True when either the PhotonView reports ownership or the Character reports being local, so a
    /// missing PhotonView still leaves the Character's flag to decide.
    /// </summary>
    private bool IsLocalOwner
    {
        get
        {
            return (characterView != null && characterView.IsMine) ||
                   (ownerCharacter != null && ownerCharacter.IsLocal);
        }
    }

    /// <summary>
    /// The owner computes its own state in Update; remote copies show the state last received
    /// through RPC_SyncFaceState.
    /// </summary>
    private FaceState ActiveFaceState
    {
        get { return IsLocalOwner ? localFaceState : remoteFaceState; }
    }

    /// <summary>
    /// Tries a first eye snapshot early; Update keeps retrying if the eye renderers are not ready
    /// yet.
    /// </summary>
    private void Awake()
    {
        ownerCharacter = GetComponent<Character>();
        characterView = GetComponent<PhotonView>();
        TryCaptureNativeEyeSnapshots();
    }

    /// <summary>
    /// Takes the unmodified property blocks of the two eye material slots so the eyes can be
    /// returned to them later. Runs at most every 0.5 s until it succeeds, and gives up for that
    /// attempt unless exactly two eye renderers and exactly two qualifying slots are found; for
    /// example, two renderers each with one slot holding _MainTex and _EyePosition give two
    /// snapshots.
    /// </summary>
    private void TryCaptureNativeEyeSnapshots()
    {
        if (nativeEyeSnapshotsCaptured || ownerCharacter == null || Time.unscaledTime < nextNativeEyeSnapshotCaptureAt)
            return;
        // The next attempt time is set before the search, so a failing search costs at most one
        // lookup per half second.
        nextNativeEyeSnapshotCaptureAt = Time.unscaledTime + 0.5f;
        List<Renderer> renderers = FindEyeRenderers(ownerCharacter);
        if (renderers.Count != 2)
            return;

        // Collected in a local list first, so a partial result never replaces the stored set.
        List<EyePropertyBlockSnapshot> snapshots = new List<EyePropertyBlockSnapshot>(2);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
                continue;
            Material[] materials = renderer.sharedMaterials;
            for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                Material material = materials[materialIndex];
                if (material == null || !material.HasProperty(MainTex) || !material.HasProperty(EyePosition))
                    continue;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block, materialIndex);
                snapshots.Add(new EyePropertyBlockSnapshot
                {
                    Renderer = renderer,
                    MaterialIndex = materialIndex,
                    OriginalBlock = block
                });
            }
        }

        if (snapshots.Count != 2)
            return;
        nativeEyeSnapshots.Clear();
        nativeEyeSnapshots.AddRange(snapshots);
        nativeEyeSnapshotsCaptured = true;
        ScoutMouthAnimationPlugin.Log?.LogInfo("[FaceEyes] Captured the two original eye property blocks for safe restoration.");
    }

    /// <summary>
    /// Writes the captured blocks back; used after the other snapshot layers are restored, and
    /// attempts a first capture if none exists yet.
    /// </summary>
    private void RestoreNativeEyeSnapshots()
    {
        if (!nativeEyeSnapshotsCaptured)
        {
            TryCaptureNativeEyeSnapshots();
            if (!nativeEyeSnapshotsCaptured)
                return;
        }
        foreach (EyePropertyBlockSnapshot snapshot in nativeEyeSnapshots)
        {
            if (snapshot.Renderer != null)
                snapshot.Renderer.SetPropertyBlock(snapshot.OriginalBlock, snapshot.MaterialIndex);
        }
    }

    /// <summary>
    /// Caches the Character's mouth component, renderer and material, and fails if any is missing
    /// or if the material lacks the two talk-sprite properties. referencesReady turns true only on
    /// full success, and EnsureMouthReferences rechecks each field anyway.
    /// </summary>
    private bool CacheMouthReferences(Character character)
    {
        ownerCharacter = character;
        if (characterView == null)
            characterView = character.GetComponent<PhotonView>();
        animatedMouth = character.GetComponent<AnimatedMouth>();
        if (animatedMouth == null)
            return false;

        mouthRenderer = animatedMouth.mouthRenderer;
        if (mouthRenderer == null)
            return false;

        mouthMaterial = mouthRenderer.material;
        if (mouthMaterial == null)
            return false;

        // Without both properties the talk-sprite overrides have nothing to write, so the cache
        // stays not ready and this warning repeats on each attempt.
        if (!mouthMaterial.HasProperty(UseTalkSprites) || !mouthMaterial.HasProperty(TalkSprite))
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("Mouth material does not support talk sprites.");
            return false;
        }

        referencesReady = true;
        return true;
    }

    /// <summary>
    /// Cheap check used before every mouth write; when anything is missing it rebuilds the cache
    /// from the owner Character.
    /// </summary>
    private bool EnsureMouthReferences()
    {
        if (referencesReady && animatedMouth != null && mouthRenderer != null && mouthMaterial != null)
            return true;
        if (ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        return ownerCharacter != null && CacheMouthReferences(ownerCharacter);
    }

    /// <summary>
    /// Per-frame decision pass; LateUpdate later writes the textures. Slip detection and the
    /// Scoutmaster and aiming/spore updates run on every copy, while tracker polling, vine and rope
    /// tracking, face-state detection and the exhaustion sigh run only on the owner.
    /// </summary>
    private void Update()
    {
        if (ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        TryCaptureNativeEyeSnapshots();
        CampfireExpressionTracker.Tick();
        // Expires the lunge here, so LateUpdate in the same frame already falls back to other
        // mouths.
        if (climbingLungeActive && Time.unscaledTime >= climbingLungeEndTime)
        {
            climbingLungeActive = false;
            activeClimbingLungeFrame = null;
        }

        if (ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        if (characterView == null)
            characterView = GetComponent<PhotonView>();

        // NotifySlip fires when sliding is seen and slip eyes are off; while sliding continues,
        // wasCharacterSliding keeps LateUpdate from ending the slip eyes.
        if (ownerCharacter != null && CharacterSlipStateDetector.TryGetIsSliding(ownerCharacter, out bool isCurrentlySliding))
        {
            if (isCurrentlySliding && !slipEyesActive)
                NotifySlip("Character.IsSliding");
            wasCharacterSliding = isCurrentlySliding;
        }

        if (ownerCharacter == null)
            return;

        // The trackers that decide aiming and reading are polled only on the owner.
        if (IsLocalOwner && ownerCharacter.data != null)
        {
            AimingWeaponFaceTracker.PollBlowpipeAim(ownerCharacter);
            ReadItemExpressionTracker.Poll(ownerCharacter);
        }

        UpdateScoutmasterExpression();

        UpdateAimingAndSporeExpressions();

        if (!IsLocalOwner)
            return;

        // Without CharacterData the vine and rope tracking is cleared, so a stale fall or slide
        // does not carry into later frames.
        if (ownerCharacter.data == null)
        {
            wasVineRopeClimbing = false;
            vineRopeInertiaSliding = false;
            vineRopeSlideCandidateSince = -1f;
            vineRopeDetachPendingUntil = -1f;
            fallingFromVineRope = false;
            return;
        }

        UpdateVineRopeState(ownerCharacter.data);
        FaceState detectedState = DetectFaceState();
        // Only changes are sent, as the enum's int value; RPC_SyncFaceState on the other peers
        // range-checks it before use.
        if (detectedState != localFaceState)
        {
            SetLocalFaceState(detectedState);
            ScoutMouthAnimationPlugin.Log?.LogInfo("Mouth face state: " + detectedState);
            if (characterView != null && PhotonNetwork.InRoom)
            {
                characterView.RPC("RPC_SyncFaceState", RpcTarget.Others, (int)detectedState);
            }
        }

        UpdateExhaustionSigh();
    }

    /// <summary>
    /// Runs on every copy of a player character and drives how its face reacts to the primary
    /// Scoutmaster. If this character is the target, it walks TargetSelected, the Mouth3/Mouth4
    /// reveal and then the loop or chase phase; otherwise a fresh clear look gives a bystander
    /// reaction of two 3.5 s phases. Each of the three guard exits resets the phase and the
    /// requested eyes.
    /// </summary>
    private void UpdateScoutmasterExpression()
    {
        if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled || ownerCharacter.data == null || ownerCharacter.data.dead || ownerCharacter.data.fullyPassedOut)
        {
            UpdateScoutmasterTargetWarning(false, -1);
            ResetScoutmasterExpression();
            scoutmasterBystanderLatched = false;
            return;
        }

        Scoutmaster scoutmaster;
        // Losing the Scoutmaster also forgets its tracked ID and relay, so the next one found
        // starts from a clean state.
        if (!PrimaryScoutmasterLookupCache.TryGet(out scoutmaster) || scoutmaster == null)
        {
            UpdateScoutmasterTargetWarning(false, -1);
            ResetScoutmasterExpression();
            trackedScoutmasterViewId = -1;
            cachedScoutmasterFaceRelay = null;
            scoutmasterBystanderLatched = false;
            return;
        }

        Character scoutmasterCharacter = scoutmaster.GetComponent<Character>();
        if (scoutmasterCharacter == null || scoutmasterCharacter.data == null)
        {
            UpdateScoutmasterTargetWarning(false, -1);
            ResetScoutmasterExpression();
            return;
        }

        PhotonView viewComponent = scoutmaster.GetComponent<PhotonView>();
        // Identity is the PhotonView ID when positive, else the Unity instance ID; a change of
        // Scoutmaster resets the phase, fetches its relay and clears the bystander latch.
        int scoutmasterId = viewComponent != null && viewComponent.ViewID > 0 ? viewComponent.ViewID : scoutmaster.GetInstanceID();
        if (trackedScoutmasterViewId != scoutmasterId)
        {
            ResetScoutmasterExpression();
            trackedScoutmasterViewId = scoutmasterId;
            cachedScoutmasterFaceRelay = ScoutmasterFaceRelay.Ensure(scoutmaster);
            scoutmasterBystanderLatched = false;
        }
        if (cachedScoutmasterFaceRelay == null)
            cachedScoutmasterFaceRelay = ScoutmasterFaceRelay.Ensure(scoutmaster);

        bool isCurrentTarget = scoutmaster.currentTarget == ownerCharacter;
        UpdateScoutmasterTargetWarning(isCurrentTarget, scoutmasterId);
        float distance = Vector3.Distance(scoutmasterCharacter.Center, ownerCharacter.Center);
        bool clearSightline = CanPlayerSeeScoutmaster(scoutmasterCharacter, isCurrentTarget ? ScoutmasterTargetLookAngle : ScoutmasterBystanderLookAngle);
        // The relay's chase flag is preferred; without one, a local guess from sprint input or
        // velocity toward this character is used.
        bool scoutmasterIsRunning = cachedScoutmasterFaceRelay != null && cachedScoutmasterFaceRelay.HasChaseState
            ? cachedScoutmasterFaceRelay.IsChasing
            : IsScoutmasterRunningAtTarget(scoutmasterCharacter, ownerCharacter);
        // Retries the Scoutmaster eyes after ApplyFaceEyesTexture failed; that failure sets the
        // retry time 0.35 s ahead.
        if (requestedScoutmasterEyesTexture != null && !faceEyesActive && Time.unscaledTime >= nextFaceEyesRetryTime)
        {
            ApplyEffectiveFaceEyes();
        }

        // Target path: the first targeted frame enters TargetSelected, and the reveal starts once
        // the Scoutmaster is under 10 units away and visible within 70 degrees, carrying over a
        // chase already pending or under way.
        if (isCurrentTarget)
        {
            scoutmasterBystanderLatched = false;
            if (!IsScoutmasterTargetPhase(scoutmasterFacePhase))
                StartScoutmasterTargetSelected();
            if (scoutmasterFacePhase == ScoutmasterFacePhase.TargetSelected &&
                distance < ScoutmasterTargetNoticeDistance && clearSightline)
            {
                StartScoutmasterTargetReveal(scoutmasterChasePending || scoutmasterIsRunning);
            }
            UpdateScoutmasterTargetSequence(scoutmasterIsRunning, distance);
            return;
        }

        // Leaving the target role drops the target phases before the bystander logic runs in the
        // same frame.
        if (IsScoutmasterTargetPhase(scoutmasterFacePhase))
        {
            ResetScoutmasterExpression();
            // Only a fresh bystander encounter should start a new 3.5 s reaction.
            // If the Scoutmaster is already looking, wait for a later visual contact.
            scoutmasterBystanderLatched = clearSightline;
        }

        // Bystander timeline: the initial mouth with ScoutmasterEyes_1 holds 3.5 s, then
        // FineScoutmasterMouth_0 holds another 3.5 s with the same eyes, then the face resets. A
        // contact at t = 0 therefore ends at t = 7.
        if (scoutmasterFacePhase == ScoutmasterFacePhase.BystanderInitial)
        {
            if (Time.unscaledTime >= scoutmasterPhaseEndTime)
            {
                scoutmasterFacePhase = ScoutmasterFacePhase.BystanderFine;
                activeScoutmasterMouthTexture = MouthAnimationAssets.FineScoutmasterMouth0Texture;
                scoutmasterPhaseEndTime = Time.unscaledTime + ScoutmasterBystanderPhaseDuration;
                ScoutMouthAnimationPlugin.Log?.LogInfo("[ScoutmasterFace] Bystander reaction: FineScoutmasterMouth_0 phase started.");
            }
        }
        else if (scoutmasterFacePhase == ScoutmasterFacePhase.BystanderFine)
        {
            if (Time.unscaledTime >= scoutmasterPhaseEndTime)
            {
                ResetScoutmasterExpression();
                ScoutMouthAnimationPlugin.Log?.LogInfo("[ScoutmasterFace] Bystander reaction ended; original mouth and eyes restored.");
            }
        }
        else if (!clearSightline)
        {
            // Only a fresh visual encounter should trigger the reaction.
            scoutmasterBystanderLatched = false;
        }
        else if (!scoutmasterBystanderLatched)
        {
            // Reached only with a clear sightline and no latch, that is, on the first frame of a
            // new look.
            StartScoutmasterBystanderReaction(scoutmasterId);
        }
    }

    /// <summary>
    /// Shows the target warning once while the local player is the Scoutmaster's
    /// target. A failed show is retried every half second until the local player
    /// stops being the target.
    /// </summary>
    private void UpdateScoutmasterTargetWarning(bool isCurrentTarget, int scoutmasterId)
    {
        // Only the character whose Character reports IsLocal shows the on-screen warning; copies
        // of other players return here.
        if (ownerCharacter == null || !ownerCharacter.IsLocal)
            return;

        if (!isCurrentTarget)
        {
            scoutmasterWarningTargetActive = false;
            scoutmasterWarningShown = false;
            scoutmasterWarningScoutmasterId = -1;
            nextScoutmasterWarningRetryTime = 0f;
            return;
        }

        // A new target episode or a different Scoutmaster clears the shown flag, so each episode
        // gets its own warning.
        if (!scoutmasterWarningTargetActive || scoutmasterWarningScoutmasterId != scoutmasterId)
        {
            scoutmasterWarningTargetActive = true;
            scoutmasterWarningShown = false;
            scoutmasterWarningScoutmasterId = scoutmasterId;
            nextScoutmasterWarningRetryTime = 0f;
        }

        if (scoutmasterWarningShown || Time.unscaledTime < nextScoutmasterWarningRetryTime)
            return;

        // TryShow reports whether the warning appeared; only success stops further attempts in
        // this episode.
        if (ScoutmasterTargetWarningNotification.TryShow())
        {
            scoutmasterWarningShown = true;
            return;
        }

        // Retry at most once every half second.
        nextScoutmasterWarningRetryTime = Time.unscaledTime + 0.5f;
    }

    /// <summary>
    /// Bystander phases are left out, which is how UpdateScoutmasterExpression tells the two
    /// reaction kinds apart.
    /// </summary>
    private static bool IsScoutmasterTargetPhase(ScoutmasterFacePhase phase)
    {
        return phase == ScoutmasterFacePhase.TargetSelected ||
               phase == ScoutmasterFacePhase.TargetRevealMouth3 ||
               phase == ScoutmasterFacePhase.TargetRevealMouth4 ||
               phase == ScoutmasterFacePhase.TargetLoop ||
               phase == ScoutmasterFacePhase.TargetChase;
    }

    /// <summary>
    /// Visible means within maximumAngle of the look direction, measured from this character's head
    /// toward the Scoutmaster's center, with no TerrainMap hit on the line between them. The limit
    /// differs by role, 70 degrees for the target and 80 for a bystander, so at 75 degrees only a
    /// bystander counts as seeing it.
    /// </summary>
    private bool CanPlayerSeeScoutmaster(Character scoutmasterCharacter, float maximumAngle)
    {
        if (ownerCharacter == null || ownerCharacter.data == null || scoutmasterCharacter == null)
            return false;
        Vector3 toScoutmaster = scoutmasterCharacter.Center - ownerCharacter.Head;
        if (Vector3.Angle(ownerCharacter.data.lookDirection, toScoutmaster) > maximumAngle)
            return false;
        return HelperFunctions.LineCheck(ownerCharacter.Head, scoutmasterCharacter.Center,
            HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform == null;
    }

    /// <summary>
    /// Chase guess used when the relay has no chase state: sprint input alone counts; otherwise the
    /// average speed must be at least 2.4 and point within about 63 degrees of the target (dot
    /// above 0.45). Example: speed 3 straight at the target gives dot 1 and passes, while speed 3
    /// sideways gives dot 0 and fails.
    /// </summary>
    private static bool IsScoutmasterRunningAtTarget(Character scoutmasterCharacter, Character targetCharacter)
    {
        if (scoutmasterCharacter == null || targetCharacter == null)
            return false;
        if (scoutmasterCharacter.input != null && scoutmasterCharacter.input.sprintIsPressed)
            return true;
        if (scoutmasterCharacter.data == null)
            return false;

        Vector3 scoutmasterVelocity = scoutmasterCharacter.data.avarageVelocity;
        Vector3 toTarget = targetCharacter.Center - scoutmasterCharacter.Center;
        if (scoutmasterVelocity.magnitude < 2.4f || toTarget.sqrMagnitude < 0.01f)
            return false;
        return Vector3.Dot(scoutmasterVelocity.normalized, toTarget.normalized) > 0.45f;
    }

    /// <summary>
    /// Phase 1 has no end time; it waits for the reveal condition in UpdateScoutmasterExpression.
    /// </summary>
    private void StartScoutmasterTargetSelected()
    {
        scoutmasterFacePhase = ScoutmasterFacePhase.TargetSelected;
        scoutmasterChasePending = false;
        scoutmasterChaseMouth2Active = false;
        activeScoutmasterMouthTexture = MouthAnimationAssets.ScoutmasterMouth0Texture;
        SetScoutmasterEyes(MouthAnimationAssets.ScoutmasterEyes0Texture);
        ScoutMouthAnimationPlugin.Log?.LogInfo("[ScoutmasterFace] Phase 1: ScoutmasterMouth_0 + ScoutmasterEyes_0 (player selected as target).");
    }

    /// <summary>
    /// Without every reveal and loop texture the phase stays TargetSelected, so the check and the
    /// warning repeat on later frames while the reveal condition holds.
    /// </summary>
    private void StartScoutmasterTargetReveal(bool chasePending)
    {
        if (MouthAnimationAssets.ScoutmasterMouth3Texture == null ||
            MouthAnimationAssets.ScoutmasterMouth4Texture == null ||
            MouthAnimationAssets.ScoutmasterLoopFrames.Length != 3 ||
            MouthAnimationAssets.ScoutmasterEyes1Texture == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[ScoutmasterFace] Target reveal cannot run: one or more Scoutmaster textures are missing.");
            return;
        }

        scoutmasterFacePhase = ScoutmasterFacePhase.TargetRevealMouth3;
        scoutmasterPhaseEndTime = Time.unscaledTime + ScoutmasterRevealMouth3Duration;
        scoutmasterChasePending = chasePending;
        activeScoutmasterMouthTexture = MouthAnimationAssets.ScoutmasterMouth3Texture;
        SetScoutmasterEyes(MouthAnimationAssets.ScoutmasterEyes1Texture);
        ScoutMouthAnimationPlugin.Log?.LogInfo("[ScoutmasterFace] Phase 2: ScoutmasterMouth_3 for 0.30s, then _4; target has seen Scoutmaster.");
    }

    /// <summary>
    /// Advances the target timeline one step per frame: Mouth3 for 0.3 s, Mouth4 for 1 s, then the
    /// loop, or the chase when running was seen at any point. Each transition returns at once, so
    /// the new phase first runs on the next frame.
    /// </summary>
    private void UpdateScoutmasterTargetSequence(bool scoutmasterIsRunning, float distance)
    {
        float now = Time.unscaledTime;
        // Latches a run seen in any target phase, so a sprint during the reveal still leads to the
        // chase loop.
        if (scoutmasterIsRunning && scoutmasterFacePhase != ScoutmasterFacePhase.TargetChase)
            scoutmasterChasePending = true;

        if (scoutmasterFacePhase == ScoutmasterFacePhase.TargetRevealMouth3 && now >= scoutmasterPhaseEndTime)
        {
            scoutmasterFacePhase = ScoutmasterFacePhase.TargetRevealMouth4;
            activeScoutmasterMouthTexture = MouthAnimationAssets.ScoutmasterMouth4Texture;
            scoutmasterPhaseEndTime = now + ScoutmasterRevealMouth4Duration;
            return;
        }

        if (scoutmasterFacePhase == ScoutmasterFacePhase.TargetRevealMouth4 && now >= scoutmasterPhaseEndTime)
        {
            StartScoutmasterTargetLoop(scoutmasterChasePending || scoutmasterIsRunning, distance);
            return;
        }

        if (scoutmasterFacePhase == ScoutmasterFacePhase.TargetLoop)
        {
            // The plain loop is promoted to chase as soon as running is seen; TargetChase has no
            // path back to TargetLoop while this character stays the target.
            if (scoutmasterChasePending || scoutmasterIsRunning)
                StartScoutmasterTargetLoop(true, distance);
            else
                AdvanceScoutmasterLoopFrame(now);
            return;
        }

        if (scoutmasterFacePhase == ScoutmasterFacePhase.TargetChase)
            UpdateScoutmasterChaseLoop(now, distance);
    }

    /// <summary>
    /// Starts the three-frame loop at frame 0 and schedules the first Mouth2 burst by distance.
    /// Without exactly three loop frames it falls back to a still Mouth4 in TargetLoop, and a chase
    /// then calls this again each frame with the same result.
    /// </summary>
    private void StartScoutmasterTargetLoop(bool chasing, float distance)
    {
        if (MouthAnimationAssets.ScoutmasterLoopFrames.Length != 3)
        {
            scoutmasterFacePhase = ScoutmasterFacePhase.TargetLoop;
            activeScoutmasterMouthTexture = MouthAnimationAssets.ScoutmasterMouth4Texture;
            return;
        }

        scoutmasterFacePhase = chasing ? ScoutmasterFacePhase.TargetChase : ScoutmasterFacePhase.TargetLoop;
        scoutmasterLoopFrameIndex = 0;
        activeScoutmasterMouthTexture = MouthAnimationAssets.ScoutmasterLoopFrames[0];
        scoutmasterNextLoopFrameTime = Time.unscaledTime + ScoutmasterLoopFrameInterval;
        scoutmasterChaseMouth2Active = false;
        scoutmasterChasePending = false;
        ScheduleNextScoutmasterChaseMouth2(distance);
        ScoutMouthAnimationPlugin.Log?.LogInfo(chasing
            ? "[ScoutmasterFace] Phase 3: chase loop started; _1/_1.1/_1.2 cycle with distance-based _2 bursts."
            : "[ScoutmasterFace] Target loop started: ScoutmasterMouth_1/_1.1/_1.2.");
    }

    /// <summary>
    /// Moves at most one frame per call, cycling 0, 1, 2, 0, with 0.18 s between frames counted
    /// from the call that advanced.
    /// </summary>
    private void AdvanceScoutmasterLoopFrame(float now)
    {
        if (MouthAnimationAssets.ScoutmasterLoopFrames.Length != 3 || now < scoutmasterNextLoopFrameTime)
            return;
        scoutmasterLoopFrameIndex = (scoutmasterLoopFrameIndex + 1) % 3;
        activeScoutmasterMouthTexture = MouthAnimationAssets.ScoutmasterLoopFrames[scoutmasterLoopFrameIndex];
        scoutmasterNextLoopFrameTime = now + ScoutmasterLoopFrameInterval;
    }

    /// <summary>
    /// While a Mouth2 burst runs the loop pauses, and when the 0.24 s burst ends the loop restarts
    /// at frame 0. Otherwise the loop advances, and a burst starts once its scheduled time is
    /// reached and the texture exists.
    /// </summary>
    private void UpdateScoutmasterChaseLoop(float now, float distance)
    {
        if (scoutmasterChaseMouth2Active)
        {
            if (now < scoutmasterChaseMouth2EndTime)
                return;
            scoutmasterChaseMouth2Active = false;
            scoutmasterLoopFrameIndex = 0;
            activeScoutmasterMouthTexture = MouthAnimationAssets.ScoutmasterLoopFrames.Length == 3
                ? MouthAnimationAssets.ScoutmasterLoopFrames[0]
                : MouthAnimationAssets.ScoutmasterMouth4Texture;
            scoutmasterNextLoopFrameTime = now + ScoutmasterLoopFrameInterval;
            return;
        }

        AdvanceScoutmasterLoopFrame(now);
        if (now < scoutmasterNextChaseMouth2Time || MouthAnimationAssets.ScoutmasterMouth2Texture == null)
            return;
        scoutmasterChaseMouth2Active = true;
        scoutmasterChaseMouth2EndTime = now + ScoutmasterChaseMouth2Duration;
        activeScoutmasterMouthTexture = MouthAnimationAssets.ScoutmasterMouth2Texture;
        ScheduleNextScoutmasterChaseMouth2(distance);
    }

    /// <summary>
    /// Closer Scoutmasters burst more often: proximity runs from 0 at 20 units to 1 at 3 units, and
    /// the interval from 4 s down to 1.35 s. Example: at 11.5 units proximity is 0.5 and the next
    /// burst comes 2.675 s later; beyond 20 units it is 4 s.
    /// </summary>
    private void ScheduleNextScoutmasterChaseMouth2(float distance)
    {
        float proximity = Mathf.InverseLerp(20f, 3f, distance);
        float interval = Mathf.Lerp(ScoutmasterChaseMouth2FarInterval, ScoutmasterChaseMouth2NearInterval, proximity);
        scoutmasterNextChaseMouth2Time = Time.unscaledTime + interval;
    }

    /// <summary>
    /// Picks Mouth2 or Mouth3 from the parity of a seed built from this character's ID, the
    /// Scoutmaster ID and the encounter counter. Since 397, 31 and 7919 are odd, the parity equals
    /// the XOR of the three inputs' parities: with both IDs even, encounter 1 gives an odd seed and
    /// Mouth3, and encounter 2 an even seed and Mouth2.
    /// </summary>
    private void StartScoutmasterBystanderReaction(int scoutmasterId)
    {
        Texture2D selectedMouth = MouthAnimationAssets.ScoutmasterMouth2Texture;
        if (ownerCharacter != null)
        {
            PhotonView characterView = this.characterView != null ? this.characterView : ScoutPhotonRelay.ResolveViewForCharacter(ownerCharacter);
            int characterStableId = characterView != null && characterView.ViewID > 0 ? characterView.ViewID : ownerCharacter.GetInstanceID();
            int seed = unchecked(characterStableId * 397 ^ scoutmasterId * 31 ^ ++scoutmasterBystanderEncounterCount * 7919);
            if ((seed & 1) != 0)
                selectedMouth = MouthAnimationAssets.ScoutmasterMouth3Texture;
        }
        if (selectedMouth == null ||
            MouthAnimationAssets.ScoutmasterEyes1Texture == null ||
            MouthAnimationAssets.FineScoutmasterMouth0Texture == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[ScoutmasterFace] Bystander reaction cannot run: required textures are missing.");
            // The latch is set even on failure, so missing textures give one warning per look
            // rather than one per frame.
            scoutmasterBystanderLatched = true;
            return;
        }

        scoutmasterBystanderLatched = true;
        scoutmasterFacePhase = ScoutmasterFacePhase.BystanderInitial;
        activeScoutmasterMouthTexture = selectedMouth;
        scoutmasterPhaseEndTime = Time.unscaledTime + ScoutmasterBystanderPhaseDuration;
        SetScoutmasterEyes(MouthAnimationAssets.ScoutmasterEyes1Texture);
        ScoutMouthAnimationPlugin.Log?.LogInfo("[ScoutmasterFace] Bystander reaction started: random ScoutmasterMouth_" + (selectedMouth == MouthAnimationAssets.ScoutmasterMouth2Texture ? "2" : "3") + " + ScoutmasterEyes_1 for 3.5s.");
    }

    /// <summary>
    /// Records the Scoutmaster request and lets the eye priority decide what shows; the return
    /// value reports whether that application worked.
    /// </summary>
    private bool SetScoutmasterEyes(Texture2D eyesTexture)
    {
        requestedScoutmasterEyesTexture = eyesTexture;
        return ApplyEffectiveFaceEyes();
    }

    /// <summary>
    /// Eye priority, highest first: spore bomb knockback (toggling two textures), spore cloud,
    /// boost expression eyes, slip, campfire, aiming hold, then the fired states, which return null
    /// and so hide every layer below, then falling eyes during a fast long fall, and last the
    /// Scoutmaster request. Null means the native eyes should show.
    /// </summary>
    private Texture2D GetEffectiveFaceEyesTexture()
    {
        if (explosiveBombKnockbackActive)
        {
            return explosiveBombFaceToggle
                ? MouthAnimationAssets.SporeBombExploEyes0Texture
                : MouthAnimationAssets.SporeBombExploEyes1Texture;
        }
        if (sporeCloudExposureActive)
            return MouthAnimationAssets.SporeExploEyes0Texture;

        if (boostExpressionActive && activeBoostEyesTexture != null)
            return activeBoostEyesTexture;

        if (slipEyesActive && MouthAnimationAssets.SlipEyesTexture != null)
            return MouthAnimationAssets.SlipEyesTexture;

        if (campfireFaceActive && campfireFaceEyesTexture != null &&
            (campfireHoldActive || Time.unscaledTime < campfireFaceEndTime))
        {
            return campfireFaceEyesTexture;
        }

        if (aimingWeaponFaceState == AimingWeaponFaceState.HoldingAim ||
            aimingWeaponFaceState == AimingWeaponFaceState.BlowpipeHolding)
        {
            return MouthAnimationAssets.AimingEyes0Texture;
        }

        if (aimingWeaponFaceState == AimingWeaponFaceState.FiredMouth1 ||
            aimingWeaponFaceState == AimingWeaponFaceState.FiredMouth2 ||
            aimingWeaponFaceState == AimingWeaponFaceState.BlowpipeFired)
        {
            return null;
        }

        // Falling eyes need LongFall and, checked again here, airborne with a vertical velocity at
        // or below -1.25, so they drop as soon as the character lands or slows.
        if (ActiveFaceState == FaceState.LongFall &&
            ownerCharacter != null &&
            ownerCharacter.data != null &&
            !ownerCharacter.data.isGrounded &&
            ownerCharacter.data.avarageVelocity.y <= -1.25f &&
            MouthAnimationAssets.FallingEyes0Texture != null)
        {
            return MouthAnimationAssets.FallingEyes0Texture;
        }

        return requestedScoutmasterEyesTexture;
    }

    /// <summary>
    /// Applies the top layer. When no layer wants a texture and the face layer is active, it
    /// restores the face snapshots and then the native ones, and reports success.
    /// </summary>
    private bool ApplyEffectiveFaceEyes()
    {
        Texture2D eyesTexture = GetEffectiveFaceEyesTexture();
        if (eyesTexture == null)
        {
            if (faceEyesActive)
            {
                RestoreFaceEyeSnapshots();
                RestoreNativeEyeSnapshots();
            }
            return true;
        }
        return ApplyFaceEyesTexture(eyesTexture);
    }

    /// <summary>
    /// The first call of an episode snapshots both eye slots into faceEyeSnapshots and marks the
    /// layer active; later calls reuse those snapshots and only swap _MainTex. The same texture
    /// without forceRefresh changes nothing, and a shortage of renderers or slots schedules a retry
    /// 0.35 s later and returns false.
    /// </summary>
    private bool ApplyFaceEyesTexture(Texture2D eyesTexture, bool forceRefresh = false)
    {
        if (eyesTexture == null || ownerCharacter == null)
            return false;
        if (!forceRefresh && faceEyesActive && appliedFaceEyesTexture == eyesTexture)
            return true;

        if (!faceEyesActive)
        {
            List<Renderer> renderers = FindEyeRenderers(ownerCharacter);
            if (renderers.Count != 2)
            {
                nextFaceEyesRetryTime = Time.unscaledTime + 0.35f;
                ScoutMouthAnimationPlugin.Log?.LogWarning("[FaceExpression] Expected two eye renderers; found " + renderers.Count + ". Will retry.");
                return false;
            }

            // Clears any leftovers before the first capture of this episode.
            faceEyeSnapshots.Clear();
            int slotCount = 0;
            foreach (Renderer renderer in renderers)
            {
                Material[] materials = renderer.sharedMaterials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null || !material.HasProperty(MainTex) || !material.HasProperty(EyePosition))
                        continue;

                    MaterialPropertyBlock original = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(original, materialIndex);
                    faceEyeSnapshots.Add(new EyePropertyBlockSnapshot
                    {
                        Renderer = renderer,
                        MaterialIndex = materialIndex,
                        OriginalBlock = original
                    });
                    slotCount++;
                }
            }
            // A partial capture is rolled back, so faceEyeSnapshots is either empty or holds
            // exactly two slots.
            if (slotCount != 2)
            {
                RestoreFaceEyeSnapshots();
                nextFaceEyesRetryTime = Time.unscaledTime + 0.35f;
                ScoutMouthAnimationPlugin.Log?.LogWarning("[FaceExpression] Expected two eye material slots; found " + slotCount + ". Will retry.");
                return false;
            }
            faceEyesActive = true;
        }

        int appliedCount = 0;
        foreach (EyePropertyBlockSnapshot snapshot in faceEyeSnapshots)
        {
            if (snapshot.Renderer == null)
                continue;
            // Reads the slot's current block into the shared scratch block, so other per-renderer
            // properties are kept and only _MainTex changes.
            snapshot.Renderer.GetPropertyBlock(faceEyeExpressionBlock, snapshot.MaterialIndex);
            faceEyeExpressionBlock.SetTexture(MainTex, eyesTexture);
            snapshot.Renderer.SetPropertyBlock(faceEyeExpressionBlock, snapshot.MaterialIndex);
            appliedCount++;
        }
        // A destroyed renderer makes the count fall short; the layer stays active with its
        // snapshots and the applied texture is left unrecorded.
        if (appliedCount != 2)
            return false;
        appliedFaceEyesTexture = eyesTexture;
        nextFaceEyesRetryTime = 0f;
        return true;
    }

    /// <summary>
    /// Runs every LateUpdate: applies a changed top layer at once and otherwise rewrites the same
    /// texture at most every 0.12 s; when no layer wants eyes, an active face layer is restored.
    /// </summary>
    private void ReapplyFaceEyes()
    {
        Texture2D eyesTexture = GetEffectiveFaceEyesTexture();
        if (eyesTexture == null)
        {
            if (faceEyesActive)
                ApplyEffectiveFaceEyes();
            return;
        }
        if (!faceEyesActive || appliedFaceEyesTexture != eyesTexture)
        {
            ApplyFaceEyesTexture(eyesTexture);
            return;
        }

        float now = Time.unscaledTime;
        if (now < nextFaceEyeReapplyTime)
            return;
        nextFaceEyeReapplyTime = now + FaceEyeReapplyInterval;
        ApplyFaceEyesTexture(eyesTexture, true);
    }

    /// <summary>
    /// Also clears the retry and reapply timers, so the next application runs at once.
    /// </summary>
    private void RestoreFaceEyeSnapshots()
    {
        foreach (EyePropertyBlockSnapshot snapshot in faceEyeSnapshots)
        {
            if (snapshot.Renderer != null)
                snapshot.Renderer.SetPropertyBlock(snapshot.OriginalBlock, snapshot.MaterialIndex);
        }
        faceEyeSnapshots.Clear();
        faceEyesActive = false;
        appliedFaceEyesTexture = null;
        nextFaceEyesRetryTime = 0f;
        nextFaceEyeReapplyTime = 0f;
    }

    /// <summary>
    /// Clears every Scoutmaster timer and request, then recomputes the eyes so another layer or the
    /// native eyes show again.
    /// </summary>
    private void ResetScoutmasterExpression()
    {
        scoutmasterFacePhase = ScoutmasterFacePhase.None;
        activeScoutmasterMouthTexture = null;
        scoutmasterPhaseEndTime = 0f;
        scoutmasterNextLoopFrameTime = 0f;
        scoutmasterLoopFrameIndex = 0;
        scoutmasterChaseMouth2Active = false;
        scoutmasterChaseMouth2EndTime = 0f;
        scoutmasterNextChaseMouth2Time = 0f;
        scoutmasterChasePending = false;
        requestedScoutmasterEyesTexture = null;
        ApplyEffectiveFaceEyes();
    }

    /// <summary>
    /// Rebuilds the action mouth each frame, runs on every copy, and ranks the sources in this
    /// order: spore bomb knockback, spore cloud exposure, reading, a visible explosive bomb, the
    /// aiming states, then a visible gas bomb. It also advances the timed fired aiming states and
    /// updates the knockback and cloud trackers.
    /// </summary>
    private void UpdateAimingAndSporeExpressions()
    {
        // Dead, passed-out or non-player characters drop every action and hazard face at once.
        if (ownerCharacter == null || ownerCharacter.data == null || !ownerCharacter.IsPlayerControlled || ownerCharacter.data.dead || ownerCharacter.data.fullyPassedOut)
        {
            activeActionMouthTexture = null;
            explosiveBombKnockbackActive = false;
            sporeCloudExposureActive = false;
            aimingWeaponFaceState = AimingWeaponFaceState.None;
            aimingShotMouthPhaseEndTime = 0f;
            aimingShotMouthEndTime = 0f;
            ApplyEffectiveFaceEyes();
            return;
        }

        float now = Time.unscaledTime;
        activeActionMouthTexture = null;

        // A non-blowpipe shot shows FiredMouth1 for 0.35 s and FiredMouth2 until 3 s after firing;
        // a blowpipe shot ends 0.25 s after firing. Example: a shot at t = 10 shows mouth 1 until
        // 10.35 and mouth 2 until 13.
        if (aimingWeaponFaceState == AimingWeaponFaceState.FiredMouth1 && now >= aimingShotMouthPhaseEndTime)
        {
            aimingWeaponFaceState = AimingWeaponFaceState.FiredMouth2;
        }
        if ((aimingWeaponFaceState == AimingWeaponFaceState.FiredMouth2 ||
             aimingWeaponFaceState == AimingWeaponFaceState.BlowpipeFired) && now >= aimingShotMouthEndTime)
        {
            aimingWeaponFaceState = AimingWeaponFaceState.None;
            aimingShotMouthPhaseEndTime = 0f;
            aimingShotMouthEndTime = 0f;
        }

        // Scans every 0.12 s; any kind of gas sighting also marks gas as recently seen for 2.5 s,
        // which UpdateSporePoisonCloud accepts as context for a status rise.
        if (now >= nextSporeHazardScanTime)
        {
            nextSporeHazardScanTime = now + 0.12f;
            bool hasExplosive;
            bool hasGasBomb;
            bool hasGasClose;
            bool hasGasCloudNearby;
            SporeHazardScanner.Scan(ownerCharacter, out hasExplosive, out hasGasBomb, out hasGasClose, out hasGasCloudNearby);
            if (hasExplosive)
                explosiveVisibleUntil = now + 0.2f;
            if (hasGasBomb || hasGasClose || hasGasCloudNearby)
                sporeGasSeenRecentlyUntil = now + 2.5f;
            if (hasGasBomb)
                gasVisibleUntil = now + 0.2f;
            if (hasGasClose)
                gasCloseUntil = now + 0.2f;
            if (hasGasCloudNearby)
                gasCloudNearbyUntil = now + 0.2f;
        }

        bool explosiveBombVisible = now <= explosiveVisibleUntil;
        bool gasBombVisible = now <= gasVisibleUntil;
        bool gasContact = now <= gasCloseUntil;
        bool gasCloudNearby = now <= gasCloudNearbyUntil;

        // A nearby bomb or cloud alone is only a visual hint; an actual status
        // increase below starts the exposure expression.
        if (explosiveBombVisible)
            activeActionMouthTexture = MouthAnimationAssets.SporeBombExploMouth0Texture;

        UpdateExplosiveSporeBombKnockback(now);
        UpdateSporePoisonCloud(now, gasBombVisible, gasContact, gasCloudNearby);

        if (explosiveBombKnockbackActive)
        {
            activeActionMouthTexture = explosiveBombFaceToggle
                ? MouthAnimationAssets.SporeBombExploMouth1Texture
                : MouthAnimationAssets.SporeBombExploMouth2Texture;
        }
        else if (sporeCloudExposureActive)
        {
            activeActionMouthTexture = sporeCloudContactPhase && now < sporeCloudContactPhaseEndTime
                ? MouthAnimationAssets.SporeExploMouth1Texture
                : MouthAnimationAssets.SporeExploMouth2Texture;
        }
        else if (readMouthHeld && MouthAnimationAssets.ReadMouthFrames.Length == 8)
        {
            // Catches up after a slow frame while keeping the cadence: 0.35 s overdue gives
            // advanceBy = 1 + floor(0.35 / 0.16) = 3, so the index moves three steps (mod 8) and
            // the next frame time moves 0.48 s forward.
            if (now >= readMouthNextFrameTime)
            {
                float overdue = now - readMouthNextFrameTime;
                int advanceBy = 1 + Mathf.FloorToInt(overdue / ReadMouthFrameInterval);
                readMouthFrameIndex = (readMouthFrameIndex + advanceBy) % 8;
                readMouthNextFrameTime += advanceBy * ReadMouthFrameInterval;
            }
            activeActionMouthTexture = MouthAnimationAssets.ReadMouthFrames[readMouthFrameIndex];
        }
        else
        {
            // Keeps the explosive-bomb mouth set above; the aiming and gas-bomb mouths apply only
            // when it is absent.
            if (activeActionMouthTexture != null)
                return;

            if (aimingWeaponFaceState == AimingWeaponFaceState.HoldingAim)
                activeActionMouthTexture = MouthAnimationAssets.AimingMouth0Texture;
            else if (aimingWeaponFaceState == AimingWeaponFaceState.FiredMouth1)
                activeActionMouthTexture = MouthAnimationAssets.AimingMouth1Texture;
            else if (aimingWeaponFaceState == AimingWeaponFaceState.FiredMouth2)
                activeActionMouthTexture = MouthAnimationAssets.AimingMouth2Texture;
            else if (aimingWeaponFaceState == AimingWeaponFaceState.BlowpipeHolding)
                activeActionMouthTexture = MouthAnimationAssets.AimingMouth3Texture;
            else if (aimingWeaponFaceState == AimingWeaponFaceState.BlowpipeFired)
                activeActionMouthTexture = MouthAnimationAssets.AimingMouth4Texture;
            else if (gasBombVisible)
                activeActionMouthTexture = MouthAnimationAssets.SporeExploMouth0Texture;
        }
    }

    /// <summary>
    /// Detects an airborne launch away from a recent spore bomb explosion and
    /// plays the knockback face until the player has been grounded briefly or
    /// six seconds have passed.
    /// </summary>
    private void UpdateExplosiveSporeBombKnockback(float now)
    {
        if (ownerCharacter == null || ownerCharacter.data == null)
            return;

        CharacterData data = ownerCharacter.data;
        Vector3 currentVelocity = data.avarageVelocity;
        bool grounded = data.isGrounded;
        // leftGroundThisFrame is true when the previous sample was grounded and this one is not.
        // The velocity change is zero on the first sample, so the first frame cannot pass the
        // launch test.
        bool leftGroundThisFrame = hasPreviousHazardMotion && previousHazardGrounded && !grounded;
        Vector3 velocityChange = hasPreviousHazardMotion
            ? currentVelocity - previousHazardVelocity
            : Vector3.zero;
        float velocityChangeMagnitude = velocityChange.magnitude;

        int explosionId;
        Vector3 explosionCenter;
        bool hasBlastCenter = SporeBombExplosionTracker.TryFindRecentExplosion(
            ownerCharacter.Center, now, 1.15f, 13f, out explosionId, out explosionCenter);

        // Only the owner decides a knockback, once per explosion ID and only while airborne;
        // remote copies get it through ApplyRemoteSporeBombKnockback.
        if (IsLocalOwner &&
            !explosiveBombKnockbackActive &&
            hasBlastCenter &&
            explosionId != lastProcessedSporeBombExplosionId &&
            !grounded)
        {
            Vector3 awayFromBlast = ownerCharacter.Center - explosionCenter;
            float awayAlignment = 0f;
            if (awayFromBlast.sqrMagnitude > 0.01f && velocityChange.sqrMagnitude > 0.01f)
            {
                awayAlignment = Vector3.Dot(awayFromBlast.normalized, velocityChange.normalized);
            }

            // A launch needs all of the following: speed of at least 2.0, a velocity jump of at
            // least 1.15, either leftGroundThisFrame or a jump of at least 1.65, and a change not
            // pointing back toward the blast. Example: speed 3.0 with a jump of 1.7 qualifies; a
            // jump of 1.3 qualifies only with leftGroundThisFrame. An alignment left at 0 because a
            // vector was too short passes.
            bool blastLaunch =
                currentVelocity.magnitude >= 2.0f &&
                velocityChangeMagnitude >= 1.15f &&
                (leftGroundThisFrame || velocityChangeMagnitude >= 1.65f) &&
                awayAlignment > -0.1f;

            if (blastLaunch)
            {
                BeginExplosiveSporeBombKnockback(explosionId, now, true);
                ScoutMouthAnimationPlugin.Log?.LogInfo(
                    "[SporeBombExpression] Local owner confirmed blast knockback from Jungle_SporeMushroomExplo. " +
                    "ExplosionId=" + explosionId + ", velocityChange=" + velocityChangeMagnitude.ToString("0.00") +
                    ", awayAlignment=" + awayAlignment.ToString("0.00") +
                    ". Broadcasting Mouth_1/Eyes_0 airborne cycle to all peers.");
            }
        }

        // Runs on every copy: the knockback face ends after 0.45 s of continuous ground contact or
        // at its 6 s limit, whichever comes first. Example: landing at t = 3.0 and staying
        // grounded ends it at t = 3.45.
        if (explosiveBombKnockbackActive)
        {
            if (grounded)
            {
                if (explosiveBombGroundedSince < 0f)
                    explosiveBombGroundedSince = now;
                else if (now - explosiveBombGroundedSince >= 0.45f)
                    EndExplosiveSporeBombKnockback();
            }
            else
            {
                // Any airtime resets the landing timer, so a bounce restarts the 0.45 s count.
                explosiveBombGroundedSince = -1f;
            }

            // The sequence is Mouth_1 -> Mouth_2 -> Mouth_1 -> ... every 2.0 s.
            if (explosiveBombKnockbackActive && now >= nextExplosiveBombFaceToggleTime)
            {
                explosiveBombFaceToggle = !explosiveBombFaceToggle;
                nextExplosiveBombFaceToggleTime = now + 2f;
            }

            if (now >= explosiveBombKnockbackEndTime)
                EndExplosiveSporeBombKnockback();
        }

        // Always recorded, so the next frame's ground-edge and velocity-jump tests compare against
        // this frame.
        previousHazardGrounded = grounded;
        previousHazardVelocity = currentVelocity;
        hasPreviousHazardMotion = true;
    }

    /// <summary>
    /// Starts the knockback face on this copy for at most 6 s. The toggle begins true (Mouth1 with
    /// Eyes0) and first flips after 0.3 s, so a blast at t = 0 shows Mouth1, then Mouth2 from 0.3
    /// s, then Mouth1 again from 2.3 s.
    /// </summary>
    private void BeginExplosiveSporeBombKnockback(int explosionId, float now, bool broadcastToPeers)
    {
        if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;
        // Storing the ID lets the owner ignore the same blast later and lets remote copies drop a
        // repeated message for it.
        lastProcessedSporeBombExplosionId = explosionId;
        explosiveBombKnockbackActive = true;
        explosiveBombFaceToggle = true;
        explosiveBombKnockbackEndTime = now + 6f;
        explosiveBombGroundedSince = -1f;
        nextExplosiveBombFaceToggleTime = now + 0.3f;

        // Falls back to a PhotonView resolved by ScoutPhotonRelay when this component's view is
        // missing or not owned here.
        if (broadcastToPeers && IsLocalOwner && PhotonNetwork.InRoom)
        {
            PhotonView victimView = characterView;
            if (victimView == null || !victimView.IsMine)
                victimView = ScoutPhotonRelay.ResolveViewForCharacter(ownerCharacter);
            if (victimView != null)
                ScoutPhotonRelay.SendSporeBombKnockback(victimView, explosionId);
            else
                ScoutMouthAnimationPlugin.Log?.LogWarning(
                    "[SporeBombExpression] Could not resolve the affected player's PhotonView; observers may not receive the knockback expression.");
        }
    }

    /// <summary>
    /// Remote entry for a knockback decided by the owner; the owner itself, ID 0 and an already
    /// handled ID are ignored.
    /// </summary>
    internal void ApplyRemoteSporeBombKnockback(int explosionId)
    {
        if (ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled || IsLocalOwner || explosionId == 0 || lastProcessedSporeBombExplosionId == explosionId)
            return;
        BeginExplosiveSporeBombKnockback(explosionId, Time.unscaledTime, false);
        ScoutMouthAnimationPlugin.Log?.LogInfo("[SporeBombExpression] Remote blast knockback RPC applied to '" + ownerCharacter.name + "' (ExplosionId=" + explosionId + ").");
    }

    private void EndExplosiveSporeBombKnockback()
    {
        explosiveBombKnockbackActive = false;
        explosiveBombFaceToggle = false;
        explosiveBombGroundedSince = -1f;
        explosiveBombKnockbackEndTime = 0f;
        nextExplosiveBombFaceToggleTime = 0f;
    }

    /// <summary>
    /// Starts the spore cloud face when spore or poison status rises near a
    /// recognized gas source. The first increase shows the quick _1 frame;
    /// later ticks use _2.
    /// </summary>
    private void UpdateSporePoisonCloud(float now, bool gasBombVisible, bool gasContact, bool gasCloudNearby)
    {
        if (ownerCharacter == null)
            return;
        // Enum names are tried in order until one parses, ignoring case, so either spelling of the
        // spore status is accepted.
        float currentSpore = ReadAfflictionStatus("Spores", "Spore");
        float currentPoison = ReadAfflictionStatus("Poison");

        // A rise counts only above 0.0025 and only with gas context: contact, a visible bomb, a
        // nearby cloud, an ongoing exposure, or gas seen within 2.5 s. Example: spores going from
        // 0.100 to 0.103 rise by 0.003 and count, while a rise to 0.102 does not.
        if (hasPreviousHazardStatuses &&
            (currentSpore > previousSporeStatus + 0.0025f ||
             currentPoison > previousPoisonStatus + 0.0025f) &&
            (gasContact || gasBombVisible || gasCloudNearby || sporeCloudExposureActive || now <= sporeGasSeenRecentlyUntil))
        {
            // The first counted rise shows the _1 contact frame for 0.18 s; later rises only
            // extend the exposure.
            if (!sporeCloudExposureActive)
            {
                sporeCloudExposureActive = true;
                sporeCloudContactPhase = true;
                sporeCloudContactPhaseEndTime = now + 0.18f;
                shouldPlaySighAfterSporeCloud = true;
                ScoutMouthAnimationPlugin.Log?.LogInfo("[SporeCloudExpression] Bomb cloud status increase detected; _1 contact frame started, then _2.");
            }
            sporeCloudLastStatusIncreaseTime = now;
        }

        // Recorded every frame, so each comparison is against the previous frame's value.
        previousSporeStatus = currentSpore;
        previousPoisonStatus = currentPoison;
        hasPreviousHazardStatuses = true;

        // Exposure ends once no cloud or contact is seen and 0.85 s have passed without a counted
        // rise; the exit sigh plays once per exposure.
        bool insideRecognizedCloud = gasCloudNearby || gasContact;
        if (sporeCloudExposureActive && !insideRecognizedCloud &&
            now - sporeCloudLastStatusIncreaseTime >= 0.85f)
        {
            sporeCloudExposureActive = false;
            sporeCloudContactPhase = false;
            if (shouldPlaySighAfterSporeCloud)
            {
                shouldPlaySighAfterSporeCloud = false;
                PlaySporeCloudExitSigh();
            }
            ScoutMouthAnimationPlugin.Log?.LogInfo("[SporeCloudExpression] Player left the recognized gas area and the final status tick settled; exit sigh played.");
        }
    }

    /// <summary>
    /// Reads a status value by reflection through GetCurrentStatus(STATUSTYPE). An unknown name, a
    /// missing method, a null result or any thrown exception yields 0.
    /// </summary>
    private float ReadAfflictionStatus(params string[] enumNames)
    {
        try
        {
            if (ownerCharacter == null || ownerCharacter.refs.afflictions == null)
                return 0f;
            Type statusType = typeof(CharacterAfflictions.STATUSTYPE);
            object status = null;
            foreach (string enumName in enumNames)
            {
                try
                {
                    status = Enum.Parse(statusType, enumName, true);
                    break;
                }
                catch
                {
                }
            }
            if (status == null)
                return 0f;
            MethodInfo method = AccessTools.Method(ownerCharacter.refs.afflictions.GetType(), "GetCurrentStatus", new Type[] { statusType });
            if (method == null)
                return 0f;
            object value = method.Invoke(ownerCharacter.refs.afflictions, new object[] { status });
            return value != null ? Convert.ToSingle(value) : 0f;
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Plays the existing two-frame sigh only on the owner and, if it started, tells the other
    /// peers to play it too.
    /// </summary>
    private void PlaySporeCloudExitSigh()
    {
        if (!IsLocalOwner || ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;
        if (StartSighLocal(ownerCharacter))
        {
            BroadcastMouthAnimationState(AnimationState.Sighing);
            ScoutMouthAnimationPlugin.Log?.LogInfo("[SporeCloudExpression] Existing SighMouth animation played after leaving the cloud.");
        }
    }

    /// <summary>
    /// Owner-only; a call with the value already held changes nothing and sends nothing, so only
    /// real changes reach the other peers.
    /// </summary>
    internal void SetReadMouthHeld(bool held)
    {
        if (ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        if (!IsLocalOwner || ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;
        if (readMouthHeld == held)
            return;

        ApplyReadMouthHeldState(held);
        if (PhotonNetwork.InRoom && characterView != null)
        {
            characterView.RPC("RPC_ReceiveReadMouthHeld", RpcTarget.Others, held);
        }
        ScoutMouthAnimationPlugin.Log?.LogInfo("[ReadMouthExpression] Local read-item expression " + (held ? "started" : "stopped") + ".");
    }

    /// <summary>
    /// Both starting and stopping restart the cycle at frame 0, with the first step 0.16 s away.
    /// </summary>
    private void ApplyReadMouthHeldState(bool held)
    {
        readMouthHeld = held;
        readMouthFrameIndex = 0;
        readMouthNextFrameTime = Time.unscaledTime + ReadMouthFrameInterval;
    }

    [PunRPC]
    public void RPC_ReceiveReadMouthHeld(bool held)
    {
        if (IsLocalOwner)
            return;
        ApplyReadMouthHeldState(held);
        ScoutMouthAnimationPlugin.Log?.LogInfo("[ReadMouthExpression] Remote read-item expression " + (held ? "started" : "stopped") + ".");
    }

    /// <summary>
    /// Sets or clears the ignition-hold face on any copy. A release clears only an active hold, so
    /// it never cuts a timed celebration short. A hold needs exactly three eye and five mouth
    /// textures, and indices outside those arrays are rejected with a warning.
    /// </summary>
    internal void SetCampfireHoldFaceState(bool held, int eyesIndex, int mouthIndex)
    {
        if (ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;

        if (!held)
        {
            if (!campfireHoldActive)
                return;
            ClearCampfireFaceState();
            ScoutMouthAnimationPlugin.Log?.LogInfo("[CampfireExpression] Ignition hold cancelled; original face restored for '" + ownerCharacter.name + "'.");
            return;
        }

        if (MouthAnimationAssets.CampfireOnEyes.Length != 3 || MouthAnimationAssets.CampfireOnMouth.Length != 5)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[CampfireExpression] Holding expression requires CampfireOnEyes_0.._2 and CampfireOnMouth_0.._4.");
            return;
        }
        if (eyesIndex < 0 || eyesIndex >= MouthAnimationAssets.CampfireOnEyes.Length ||
            mouthIndex < 0 || mouthIndex >= MouthAnimationAssets.CampfireOnMouth.Length)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[CampfireExpression] Received invalid hold texture indices: eyes=" + eyesIndex + ", mouth=" + mouthIndex + ".");
            return;
        }

        // The 0 end time has no effect while campfireHoldActive is true; the hold lasts until
        // released or replaced.
        campfireFaceActive = true;
        campfireHoldActive = true;
        campfireFaceEyesTexture = MouthAnimationAssets.CampfireOnEyes[eyesIndex];
        activeCampfireMouthTexture = MouthAnimationAssets.CampfireOnMouth[mouthIndex];
        campfireFaceEndTime = 0f;
        ApplyEffectiveFaceEyes();
        ScoutMouthAnimationPlugin.Log?.LogInfo("[CampfireExpression] Hold face selected: CampfireOnEyes_" + eyesIndex + " + CampfireOnMouth_" + mouthIndex + " for '" + ownerCharacter.name + "'.");
    }

    /// <summary>
    /// Igniter celebration: keeps the chosen campfire eyes and shows a great-mouth texture for 10
    /// s, ending any hold.
    /// </summary>
    internal void ApplyCampfireIgnitedFace(int eyesIndex, int greatMouthIndex)
    {
        if (ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled ||
            MouthAnimationAssets.CampfireOnEyes.Length != 3 ||
            MouthAnimationAssets.CampfireGreatMouth.Length != 4 ||
            eyesIndex < 0 || eyesIndex >= MouthAnimationAssets.CampfireOnEyes.Length ||
            greatMouthIndex < 0 || greatMouthIndex >= MouthAnimationAssets.CampfireGreatMouth.Length)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[CampfireExpression] Could not apply the igniter celebration face; required textures or indices are invalid.");
            return;
        }

        campfireFaceActive = true;
        campfireHoldActive = false;
        campfireFaceEyesTexture = MouthAnimationAssets.CampfireOnEyes[eyesIndex];
        activeCampfireMouthTexture = MouthAnimationAssets.CampfireGreatMouth[greatMouthIndex];
        campfireFaceEndTime = Time.unscaledTime + CampfireGreatExpressionDuration;
        ApplyEffectiveFaceEyes();
        ScoutMouthAnimationPlugin.Log?.LogInfo("[CampfireExpression] Igniter celebration: retained CampfireOnEyes_" + eyesIndex + ", selected CampfireGreatMouth_" + greatMouthIndex + " for 10s.");
    }

    /// <summary>
    /// Bystander celebration for 10 s; the null eye texture lets the lower eye layers show.
    /// </summary>
    internal void ApplyCampfireBystanderFace(int greatMouthIndex)
    {
        if (ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled || MouthAnimationAssets.CampfireGreatMouth.Length != 4 ||
            greatMouthIndex < 0 || greatMouthIndex >= MouthAnimationAssets.CampfireGreatMouth.Length)
        {
            return;
        }
        // Nearby scouts get only CampfireGreatMouth; their eyes stay unchanged.
        campfireFaceActive = true;
        campfireHoldActive = false;
        campfireFaceEyesTexture = null;
        activeCampfireMouthTexture = MouthAnimationAssets.CampfireGreatMouth[greatMouthIndex];
        campfireFaceEndTime = Time.unscaledTime + CampfireGreatExpressionDuration;
        ApplyEffectiveFaceEyes();
        ScoutMouthAnimationPlugin.Log?.LogInfo("[CampfireExpression] Nearby scout received mouth-only CampfireGreatMouth_" + greatMouthIndex + " for 10s.");
    }

    private void ClearCampfireFaceState()
    {
        campfireFaceActive = false;
        campfireHoldActive = false;
        campfireFaceEyesTexture = null;
        activeCampfireMouthTexture = null;
        campfireFaceEndTime = 0f;
        ApplyEffectiveFaceEyes();
    }

    /// <summary>
    /// The owner applies the state and sends the same int to the other peers, which pass it through
    /// the same clamp.
    /// </summary>
    internal void SetAimingWeaponFaceState(int state)
    {
        if (ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        if (!IsLocalOwner || ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;

        ApplyAimingWeaponFaceState(state);
        if (PhotonNetwork.InRoom && characterView != null)
        {
            characterView.RPC("RPC_ReceiveAimingWeaponFaceState", RpcTarget.Others, state);
        }
    }

    private void ApplyAimingWeaponFaceState(int state)
    {
        // Clamped to 0..5, the enum's range, so a value of 7 becomes BlowpipeFired. Any state
        // other than the two fired ones clears both timers.
        aimingWeaponFaceState = (AimingWeaponFaceState)Mathf.Clamp(state, 0, 5);
        float now = Time.unscaledTime;
        if (aimingWeaponFaceState == AimingWeaponFaceState.FiredMouth1)
        {
            aimingShotMouthPhaseEndTime = now + 0.35f;
            aimingShotMouthEndTime = now + 3f;
        }
        else if (aimingWeaponFaceState == AimingWeaponFaceState.BlowpipeFired)
        {
            aimingShotMouthPhaseEndTime = 0f;
            aimingShotMouthEndTime = now + 0.25f;
        }
        else
        {
            aimingShotMouthPhaseEndTime = 0f;
            aimingShotMouthEndTime = 0f;
        }
        ApplyEffectiveFaceEyes();
    }

    [PunRPC]
    public void RPC_ReceiveAimingWeaponFaceState(int state)
    {
        if (IsLocalOwner)
            return;
        ApplyAimingWeaponFaceState(state);
        ScoutMouthAnimationPlugin.Log?.LogInfo("[AimingExpression] Remote launcher face state received: " + state + ".");
    }

    /// <summary>
    /// Tracks vine and rope climbing for the face states: a grab edge fires the grab expression, a
    /// release edge opens a 1.35 s window, and inside that window a fall is confirmed once the
    /// character has been airborne over 0.05 s at a vertical velocity of -0.55 or lower. Example:
    /// release at t = 5 with -0.8 at t = 5.3 confirms; gliding at -0.3 until t = 6.4 does not, and
    /// the window lapses.
    /// </summary>
    private void UpdateVineRopeState(CharacterData data)
    {
        bool isVineRopeClimbing = data.isVineClimbing || data.isRopeClimbing;
        float now = Time.unscaledTime;

        if (isVineRopeClimbing && !wasVineRopeClimbing)
        {
            NotifyVineRopeGrab();
            fallingFromVineRope = false;
            vineRopeDetachPendingUntil = -1f;
        }

        if (wasVineRopeClimbing && !isVineRopeClimbing)
            vineRopeDetachPendingUntil = now + VineRopeFallDetectionWindow;

        // No active climb and the player is no longer grounded after a vine/rope/chain.
        // Checking sinceGrounded and downward velocity separates a real fall from
        // a normal jump after a completed vine/rope climb.
        bool airborneAfterLeavingClimb = !isVineRopeClimbing && !data.isGrounded;
        // Being on a vine or rope, on the ground, or in a regular climb cancels both the pending
        // window and a confirmed fall.
        if (airborneAfterLeavingClimb && !data.isClimbing)
        {
            bool validFallConfirmed =
                vineRopeDetachPendingUntil >= now &&
                data.sinceGrounded > 0.05f &&
                data.avarageVelocity.y <= VineRopeFallVelocityThreshold;

            // Once confirmed, fallingFromVineRope stays set for the rest of the airtime.
            if (validFallConfirmed)
            {
                fallingFromVineRope = true;
                vineRopeDetachPendingUntil = -1f;
                vineRopeSlideCandidateSince = -1f;
                vineRopeInertiaSliding = false;
                ScoutMouthAnimationPlugin.Log?.LogInfo("[VineRopeExpression] Fall confirmed after leaving a vine/rope/chain. FallingMouth_0 activated.");
            }
            else if (vineRopeDetachPendingUntil > 0f && now > vineRopeDetachPendingUntil)
            {
                vineRopeDetachPendingUntil = -1f;
            }
        }
        else
        {
            fallingFromVineRope = false;
            vineRopeDetachPendingUntil = -1f;
        }

        // Downward inertia while holding a vine/rope without climbing input.
        vineRopeInertiaSliding = DetectVineRopeInertiaSlide(data, isVineRopeClimbing, now);

        // Stored last, so next frame's edge tests compare against this frame.
        wasVineRopeClimbing = isVineRopeClimbing;
    }

    /// <summary>
    /// A slide needs a vertical velocity at or below -0.85 with no real vertical input (absolute
    /// value at most 0.15) or with climbing stamina already out, held continuously for 0.12 s.
    /// Example: first qualifying at t = 2.00 gives true from t = 2.12, and one frame without it
    /// restarts the wait.
    /// </summary>
    private bool DetectVineRopeInertiaSlide(CharacterData data, bool isVineRopeClimbing, float now)
    {
        if (!isVineRopeClimbing || ownerCharacter == null)
        {
            vineRopeSlideCandidateSince = -1f;
            return false;
        }

        float verticalVelocity = data.avarageVelocity.y;
        bool noVerticalMovementInput = ownerCharacter.input == null || Mathf.Abs(ownerCharacter.input.movementInput.y) <= 0.15f;
        bool staminaAlreadyDepleted = data.outOfStaminaClimbingFor > 0.02f;
        bool downwardInertiaCandidate = verticalVelocity <= VineRopeSlideSpeedThreshold &&
                                        (noVerticalMovementInput || staminaAlreadyDepleted);

        if (!downwardInertiaCandidate)
        {
            vineRopeSlideCandidateSince = -1f;
            return false;
        }

        if (vineRopeSlideCandidateSince < 0f)
            vineRopeSlideCandidateSince = now;

        return (now - vineRopeSlideCandidateSince) >= VineRopeSlideStableDuration;
    }

    /// <summary>
    /// Owner-only. While stamina is at or below the sweat threshold, a sigh is tried at each
    /// scheduled check with a 65% roll, and only when no other expression, face state, animation or
    /// speech is busy. Example: stamina drops at t = 10, and checks run at t = 12, 27 and 42 while
    /// it stays low; rising above the threshold resets the schedule.
    /// </summary>
    private void UpdateExhaustionSigh()
    {
        if (ownerCharacter == null || ownerCharacter.data == null || !ownerCharacter.IsPlayerControlled || ownerCharacter.infiniteStam || ownerCharacter.data.dead || ownerCharacter.data.fullyPassedOut)
        {
            ResetExhaustionSighTimer();
            return;
        }

        if (MouthAnimationAssets.SighFrames.Length != 2)
        {
            ResetExhaustionSighTimer();
            return;
        }

        float currentStamina = ownerCharacter.data.currentStamina;

        // The first check comes two seconds after stamina drops to 0.45 or below;
        // every later check follows fifteen seconds after the previous one.
        if (currentStamina > ScoutMouthAnimationPlugin.SweatStartStamina)
        {
            ResetExhaustionSighTimer();
            return;
        }

        float now = Time.unscaledTime;
        // The first low-stamina frame records the start and schedules the first check 2 s later.
        if (sweatPhaseStartedAt < 0f)
        {
            sweatPhaseStartedAt = now;
            nextSighCheckTime = now + SighStableDuration;
            ScoutMouthAnimationPlugin.Log?.LogInfo("Exhaustion sigh: sweat phase started at stamina=" + currentStamina.ToString("0.000") + "; first check in " + SighStableDuration.ToString("0.0") + " seconds.");
        }

        if (now < nextSighCheckTime)
            return;

        // The next check is scheduled before the roll, so failed rolls and blocked attempts still
        // wait the full interval.
        nextSighCheckTime = now + SighCheckInterval;
        bool passedChanceCheck = UnityEngine.Random.value <= SighChancePerCheck;
        if (!passedChanceCheck)
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("Exhaustion sigh check: skipped (" + (SighChancePerCheck * 100f).ToString("0") + "% chance roll failed); sweat active, stamina=" + currentStamina.ToString("0.000") + "; next check in " + SighCheckInterval.ToString("0.0") + " seconds.");
            return;
        }

        if (!CanStartExhaustionSigh())
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("Exhaustion sigh check: " + (SighChancePerCheck * 100f).ToString("0") + "% chance roll succeeded, but a higher-priority action is active; this check is skipped. Next check in " + SighCheckInterval.ToString("0.0") + " seconds.");
        }
        else
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("Exhaustion sigh check: success, sweat active, stamina=" + currentStamina.ToString("0.000") + "; next check in " + SighCheckInterval.ToString("0.0") + " seconds.");
            if (StartSighLocal(ownerCharacter))
            {
                BroadcastMouthAnimationState(AnimationState.Sighing);
                ScoutMouthAnimationPlugin.Log?.LogInfo("Exhaustion sigh started during the sweat phase.");
            }
        }
    }

    private void ResetExhaustionSighTimer()
    {
        sweatPhaseStartedAt = -1f;
        nextSighCheckTime = 0f;
    }

    /// <summary>
    /// Blocks on any running coroutine animation, a lunge, any face state, missing mouth
    /// references, or speech.
    /// </summary>
    private bool CanStartExhaustionSigh()
    {
        if (ownerCharacter == null || animationState != AnimationState.None || climbingLungeActive || ActiveFaceState != FaceState.None)
            return false;
        if (!EnsureMouthReferences())
            return false;
        return animatedMouth == null || !animatedMouth.isSpeaking;
    }

    /// <summary>
    /// Owner-only; booster and boostee share lastBoostExpressionAt, so either one blocks both for 1
    /// s. The cooldown is stamped only when the expression actually started.
    /// </summary>
    internal void NotifyPalBooster()
    {
        if (!IsLocalOwner)
            return;

        float now = Time.unscaledTime;
        if (now - lastBoostExpressionAt < BoostExpressionCooldown)
            return;

        if (!StartBoosterExpressionLocal())
            return;

        lastBoostExpressionAt = now;

        if (characterView != null && PhotonNetwork.InRoom)
        {
            characterView.RPC("RPC_ReceiveBoosterExpression", RpcTarget.Others);
        }

        ScoutMouthAnimationPlugin.Log?.LogInfo("[PalBoostExpression] Booster received CrouchMouth_0 + CrouchEyes_0.");
    }

    internal void NotifyPalBoosted()
    {
        if (!IsLocalOwner)
            return;

        float now = Time.unscaledTime;
        if (now - lastBoostExpressionAt < BoostExpressionCooldown)
            return;

        if (!StartBoostedMouthExpressionLocal())
            return;

        lastBoostExpressionAt = now;

        if (characterView != null && PhotonNetwork.InRoom)
        {
            characterView.RPC("RPC_ReceiveBoostedMouthExpression", RpcTarget.Others);
        }

        ScoutMouthAnimationPlugin.Log?.LogInfo("[PalBoostExpression] Boostee received CrouchMouth_1 only; eyes unchanged.");
    }

    internal void NotifyBonkHit()
    {
        NotifyHitFromCollision("Bonkable");
    }

    /// <summary>
    /// Plays the hit face for a blowgun dart impact on this character.
    /// </summary>
    internal void NotifyDartHit()
    {
        if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled ||
            (ownerCharacter.data != null && ownerCharacter.data.dead))
            return;

        // Shares the hit event cooldown with collision hits and sends no RPC of its own.
        float now = Time.unscaledTime;
        if (now - lastHitExpressionEventAt < HitExpressionRetriggerCooldown)
            return;

        lastHitExpressionEventAt = now;
        bool started = StartHitExpressionLocal();
        ScoutMouthAnimationPlugin.Log?.LogInfo("[HitExpression] Replicated Blowgun dart impact for '" + ownerCharacter.name + "'. Started=" + started + ".");
    }

    internal void NotifyBreakableHit()
    {
        NotifyHitFromCollision("Breakable / KnockOutPlayerOnImpact");
    }

    /// <summary>
    /// Starts the hit face for a collision on any copy at most once per 0.25 s and, if it started
    /// and a view is found, sends it to the other peers. The view comes from this component, then
    /// Character.refs.view, then ScoutPhotonRelay.
    /// </summary>
    private void NotifyHitFromCollision(string source)
    {
        if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;

        if (ownerCharacter.data != null && ownerCharacter.data.dead)
            return;

        float now = Time.unscaledTime;
        if (now - lastHitExpressionEventAt < HitExpressionRetriggerCooldown)
            return;

        lastHitExpressionEventAt = now;

        if (characterView == null && ownerCharacter.refs != null)
            characterView = ownerCharacter.refs.view;
        if (characterView == null)
            characterView = ScoutPhotonRelay.ResolveViewForCharacter(ownerCharacter);

        ScoutMouthAnimationPlugin.Log?.LogInfo("[HitExpression] " + source + " collision detected for character '" + ownerCharacter.name + "'. Starting hit face.");

        bool startedLocally = StartHitExpressionLocal();
        if (!startedLocally)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[HitExpression] " + source + " was detected, but the paired hit expression could not start. Check HitMouth_0/HitEyes_0 in the bundle and the eye-renderer diagnostics above.");
        }
        else if (PhotonNetwork.InRoom && characterView != null)
        {
            // Others receive the same visual expression through this Character's PhotonView.
            characterView.RPC("RPC_ReceiveHitExpression", RpcTarget.Others);
        }
    }

    /// <summary>
    /// No owner check here; StartHitExpressionLocal's 0.15 s guard drops a repeat that lands right
    /// after a local start.
    /// </summary>
    [PunRPC]
    public void RPC_ReceiveHitExpression()
    {
        if (StartHitExpressionLocal())
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("Bonk hit expression started on this client.");
        }
    }

    /// <summary>
    /// Owner-only, with at most one broadcast per 0.2 s. The message goes through ScoutPhotonRelay
    /// even when the local face failed, but it is skipped outside a room or without a positive view
    /// ID.
    /// </summary>
    internal void BroadcastZombieBiteExpression()
    {
        if (ownerCharacter == null || !IsLocalOwner || (ownerCharacter.data != null && ownerCharacter.data.dead))
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[ZombieBiteExpression] Bite notification ignored: character is not the local living player owner.");
            return;
        }

        float now = Time.unscaledTime;
        if (now - lastZombieBiteBroadcastAt < 0.2f)
            return;

        lastZombieBiteBroadcastAt = now;
        bool startedLocally = StartZombieBiteExpressionLocal();
        if (!startedLocally)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[ZombieBiteExpression] Actual bite was detected, but the local face could not start. The PUN RPC will still be sent so other clients can attempt to render it.");
        }

        if (characterView == null && ownerCharacter.refs != null)
            characterView = ownerCharacter.refs.view;
        if (characterView == null)
            characterView = ScoutPhotonRelay.ResolveViewForCharacter(ownerCharacter);

        if (!PhotonNetwork.InRoom)
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("[ZombieBiteExpression] Bite handled locally (offline / not in a Photon room). LocalFaceStarted=" + startedLocally + ".");
            return;
        }
        if (characterView == null || characterView.ViewID <= 0)
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[ZombieBiteExpression] Local face started, but the bitten Character has no valid PhotonView. Remote players cannot receive the expression.");
            return;
        }

        bool sent = ScoutPhotonRelay.SendZombieBiteExpression(characterView);
        if (sent)
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("[ZombieBiteExpression] Reliable PUN RPC sent to other peers. LocalFaceStarted=" + startedLocally + ", VictimViewID=" + characterView.ViewID + ".");
        }
        else
        {
            ScoutMouthAnimationPlugin.Log?.LogError("[ZombieBiteExpression] Could not send PUN RPC for victim ViewID=" + characterView.ViewID + ".");
        }
    }

    /// <summary>
    /// Starts the bite face on a remote copy of the bitten player.
    /// </summary>
    internal void StartZombieBiteExpressionFromNetwork()
    {
        if (ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        if (ownerCharacter == null || IsLocalOwner)
            return;

        if (StartZombieBiteExpressionLocal())
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("[ZombieBiteExpression] Remote player's face started from reliable PUN RPC. Victim='" + ownerCharacter.name + "'.");
        }
        else
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[ZombieBiteExpression] Remote PUN RPC arrived, but the expression could not start for '" + ownerCharacter.name + "'. Check eye-card and mouth references.");
        }
    }

    /// <summary>
    /// Two phases over 1.05 s: mouth 0 with the bite eyes for 0.22 s, then LateUpdate swaps to
    /// mouth 1 and restores the eyes for the rest. It overrides most expressions but is not a
    /// damage expression, so a running hit or fall-injury face blocks it. Starts less than 0.2 s
    /// apart are refused.
    /// </summary>
    private bool StartZombieBiteExpressionLocal()
    {
        Texture2D phaseZeroMouth = MouthAnimationAssets.ZombieBiteMouthPhase0Texture;
        Texture2D phaseOneMouth = MouthAnimationAssets.ZombieBiteMouthPhase1Texture;
        Texture2D eyes = MouthAnimationAssets.ZombieBiteEyesTexture;
        if (ownerCharacter == null || phaseZeroMouth == null || phaseOneMouth == null || eyes == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[ZombieBiteExpression] Missing ZomBiteMouth_0, ZomBiteMouth_1 or ZomBiteEyes_0.");
            return false;
        }

        float now = Time.unscaledTime;
        if (now - lastZombieBiteExpressionStartedAt < 0.2f)
            return false;

        // Overriding but not a damage face, so the damage gate inside StartPairedExpressionLocal
        // still applies.
        if (!StartPairedExpressionLocal(phaseZeroMouth, eyes, ZombieBiteTotalDuration, true, "Zombie bite", false))
            return false;

        pairedExpressionHasPriority = true;
        zombieBitePhase2MouthTexture = phaseOneMouth;
        zombieBitePhase2At = now + ZombieBiteEyesPhaseDuration;
        boostExpressionEndTime = now + ZombieBiteTotalDuration;
        lastZombieBiteExpressionStartedAt = now;
        return true;
    }

    /// <summary>
    /// Owner-only. Severity comes from the injury amount: 0.8 gives 2 (strong mouth, eyes 1), 0.5
    /// gives 1 (medium mouth, eyes 0), and 0.1 gives 0. A damage face still running blocks a new
    /// one, injuries less than 1.25 s apart are ignored, and the cooldown starts only on success.
    /// </summary>
    internal void NotifyFallInjury(float actualInjuryAmount)
    {
        if (!IsLocalOwner || ownerCharacter == null || !ownerCharacter.IsPlayerControlled || actualInjuryAmount < MinimumInjuryExpressionThreshold)
            return;

        float now = Time.unscaledTime;
        if (damageExpressionPriorityActive && boostExpressionActive && now < damageExpressionEndTime)
            return;
        if (now - lastFallInjuryExpressionAt < FallInjuryRetriggerCooldown)
            return;
        int severity = actualInjuryAmount >= StrongFallInjuryThreshold ? 2 : (actualInjuryAmount >= MediumFallInjuryThreshold ? 1 : 0);
        if (!StartFallInjuryExpressionLocal(severity))
            return;

        lastFallInjuryExpressionAt = now;
        if (characterView == null)
            characterView = ownerCharacter.GetComponent<PhotonView>();
        if (PhotonNetwork.InRoom && characterView != null)
        {
            characterView.RPC("RPC_ReceiveFallInjuryExpression", RpcTarget.Others, severity);
        }
        ScoutMouthAnimationPlugin.Log?.LogInfo("[FallInjuryExpression] Fall injury=" + (actualInjuryAmount * 100f).ToString("0.0") + "%, selected severity=" + GetFallInjurySeverityName(severity) + ". Mouth=InjuriMouth_" + severity + ", eyes=InjuriEyes_" + (severity == 2 ? 1 : 0) + ".");
    }

    private static string GetFallInjurySeverityName(int severity)
    {
        if (severity == 2) return "strong";
        if (severity == 1) return "medium";
        return "weak";
    }

    private bool StartFallInjuryExpressionLocal(int severity)
    {
        // Needs exactly three mouth and two eye textures; only the strong case uses the second eye
        // texture.
        if (severity < 0 || severity > 2 || MouthAnimationAssets.InjuryMouthTextures.Length != 3 || MouthAnimationAssets.InjuryEyesTextures.Length != 2)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[FallInjuryExpression] The five Injuri textures are not all loaded in the AssetBundle.");
            return false;
        }
        Texture2D mouth = MouthAnimationAssets.InjuryMouthTextures[severity];
        Texture2D eyes = MouthAnimationAssets.InjuryEyesTextures[severity == 2 ? 1 : 0];
        bool started = StartPairedExpressionLocal(mouth, eyes, FallInjuryExpressionDuration, true, "Fall injury " + GetFallInjurySeverityName(severity), true);
        if (started)
            pairedExpressionHasPriority = true;
        return started;
    }

    [PunRPC]
    public void RPC_ReceiveFallInjuryExpression(int severity)
    {
        if (IsLocalOwner)
            return;
        if (StartFallInjuryExpressionLocal(severity))
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("[FallInjuryExpression] Remote fall injury expression received: " + GetFallInjurySeverityName(severity) + ".");
        }
    }

    /// <summary>
    /// Any copy may start the wind-up, at most once per 0.3 s; a wind-up within 0.25 s of an impact
    /// still showing is ignored, so the impact eyes are not replaced.
    /// </summary>
    internal void NotifyKickWindup()
    {
        if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;

        float now = Time.unscaledTime;
        if (now - lastKickExpressionEventAt < KickExpressionRetriggerCooldown)
            return;
        if (kickExpressionActive && kickImpactPhaseActive && now - lastKickImpactEventAt < 0.25f)
            return;

        lastKickExpressionEventAt = now;
        StartKickExpressionWindupLocal();
    }

    /// <summary>
    /// The impact eyes are required up front, so a wind-up never starts without them.
    /// </summary>
    private bool StartKickExpressionWindupLocal()
    {
        if (MouthAnimationAssets.KickMouthTexture == null || MouthAnimationAssets.KickEyesTexture == null || MouthAnimationAssets.KickImpactEyesTexture == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[KickExpression] Kick detected, but KickMouth_0, KickEyes_0 or KickEyes_1 is missing from AssetBundle.");
            return false;
        }

        bool started = StartPairedExpressionLocal(MouthAnimationAssets.KickMouthTexture, MouthAnimationAssets.KickEyesTexture, KickExpressionDuration, true, "Kick wind-up", false);
        if (started)
        {
            pairedExpressionHasPriority = true;
            kickExpressionActive = true;
            kickImpactPhaseActive = false;
            ScoutMouthAnimationPlugin.Log?.LogInfo("[KickExpression] Wind-up phase started: KickEyes_0 + KickMouth_0. The paired eye layer will be reapplied while the kick expression is active.");
        }
        else
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[KickExpression] Wind-up was detected, but the paired expression could not start. Check mouth/eye references and the eye-card diagnostics.");
        }
        return started;
    }

    /// <summary>
    /// Switches the running kick to the impact eyes, first restarting the wind-up if it has ended,
    /// and keeps the face for at least 0.35 s more. Example: a wind-up at t = 0 would end at 1.0,
    /// and an impact at t = 0.9 moves the end to 1.25.
    /// </summary>
    internal void NotifyKickImpact()
    {
        if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;

        float now = Time.unscaledTime;
        if (now - lastKickImpactEventAt < KickImpactRetriggerCooldown)
            return;

        lastKickImpactEventAt = now;
        if (!kickExpressionActive || !boostExpressionActive)
        {
            // If an older wind-up already expired, restart the paired face before showing KickEyes_1.
            if (!StartKickExpressionWindupLocal())
                return;
        }

        if (MouthAnimationAssets.KickImpactEyesTexture == null || !SetActiveExpressionEyes(MouthAnimationAssets.KickImpactEyesTexture))
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[KickExpression] RPCA_KickImpact was detected, but KickEyes_1 could not be applied. KickEyes_0 remains active until the expression ends.");
            return;
        }

        kickImpactPhaseActive = true;
        boostExpressionEndTime = Mathf.Max(boostExpressionEndTime, now + KickImpactEyesMinimumDuration);
        ScoutMouthAnimationPlugin.Log?.LogInfo("[KickExpression] Impact phase started: KickEyes_1 applied for the remaining kick reaction; KickMouth_0 remains unchanged.");
    }

    [PunRPC]
    public void RPC_ReceiveBoosterExpression()
    {
        if (IsLocalOwner)
            return;

        if (StartBoosterExpressionLocal())
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("[PalBoostExpression] Remote booster expression received.");
        }
        else
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[PalBoostExpression] Remote booster expression could not start. Check CrouchMouth_0, CrouchEyes_0, eye renderers and animation priority.");
        }
    }

    [PunRPC]
    public void RPC_ReceiveBoostedMouthExpression()
    {
        if (IsLocalOwner)
            return;

        if (StartBoostedMouthExpressionLocal())
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("[PalBoostExpression] Remote boostee mouth-only expression received.");
        }
        else
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[PalBoostExpression] Remote boostee mouth-only expression could not start. Check CrouchMouth_1 and mouth references.");
        }
    }

    /// <summary>
    /// The booster face does not override: a priority expression, animation, lunge, face state or
    /// speech prevents it.
    /// </summary>
    private bool StartBoosterExpressionLocal()
    {
        if (MouthAnimationAssets.CrouchMouthTexture == null || MouthAnimationAssets.CrouchEyesTexture == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("Booster expression textures are missing. Expected CrouchMouth_0 and CrouchEyes_0.");
            return false;
        }

        return StartPairedExpressionLocal(MouthAnimationAssets.CrouchMouthTexture, MouthAnimationAssets.CrouchEyesTexture, BoostExpressionDuration, false, "Pal Jump booster", false);
    }

    /// <summary>
    /// Owner-only; fired from the grab edge in UpdateVineRopeState and sent to the peers when it
    /// started.
    /// </summary>
    internal void NotifyVineRopeGrab()
    {
        if (!IsLocalOwner || ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;

        if (!StartVineRopeGrabExpressionLocal())
            return;

        if (characterView != null && PhotonNetwork.InRoom)
            characterView.RPC("RPC_ReceiveVineRopeGrabExpression", RpcTarget.Others);
        ScoutMouthAnimationPlugin.Log?.LogInfo("[VineRopeExpression] Grab detected. VineRopeMouth_0 started for " + VineRopeGrabExpressionDuration.ToString("0.00") + " seconds.");
    }

    /// <summary>
    /// Mouth-only, with no damage gate of its own; damage faces set pairedExpressionHasPriority, so
    /// the same test keeps this from replacing them.
    /// </summary>
    private bool StartVineRopeGrabExpressionLocal()
    {
        Texture2D mouthTexture = MouthAnimationAssets.VineRopeMouthTexture;
        if (ownerCharacter == null || mouthTexture == null)
            return false;
        if (pairedExpressionHasPriority || animationState != AnimationState.None || climbingLungeActive)
            return false;
        if (!EnsureMouthReferences())
            return false;

        // Ends the current boost face first, so the mouth snapshot taken next reflects that
        // restore.
        EndBoostExpression(true);
        CaptureOriginalBoostMouthState();
        activeBoostMouthTexture = mouthTexture;
        boostExpressionActive = true;
        pairedExpressionHasPriority = true;
        boostExpressionEndTime = Time.unscaledTime + VineRopeGrabExpressionDuration;
        return true;
    }

    [PunRPC]
    public void RPC_ReceiveVineRopeGrabExpression()
    {
        if (IsLocalOwner)
            return;
        if (StartVineRopeGrabExpressionLocal())
            ScoutMouthAnimationPlugin.Log?.LogInfo("[VineRopeExpression] Remote VineRopeMouth_0 received.");
    }

    /// <summary>
    /// Owner-only; sends only on a change, so repeated held or released reports send nothing.
    /// </summary>
    internal void SetBugleMouthHeld(bool held)
    {
        if (ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        if (!IsLocalOwner || ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;

        if (held)
        {
            if (bugleMouthHeld && bugleMouthReleaseAt < 0f)
                return;

            bugleMouthHeld = true;
            bugleMouthReleaseAt = -1f;
            SendBugleMouthNetworkState(true);
            ScoutMouthAnimationPlugin.Log?.LogInfo("[BugleExpression] Bugle mouth state changed to held.");
        }
        else
        {
            if (!bugleMouthHeld)
                return;

            bugleMouthHeld = false;
            bugleMouthReleaseAt = -1f;
            SendBugleMouthNetworkState(false);
            ScoutMouthAnimationPlugin.Log?.LogInfo("[BugleExpression] Bugle button released; restoring normal mouth immediately.");
        }
    }

    private void SendBugleMouthNetworkState(bool held)
    {
        if (characterView == null && ownerCharacter != null)
            characterView = ownerCharacter.GetComponent<PhotonView>();
        if (PhotonNetwork.InRoom && characterView != null)
        {
            characterView.RPC("RPC_ReceiveBugleMouthHeld", RpcTarget.Others, held);
        }
    }

    [PunRPC]
    public void RPC_ReceiveBugleMouthHeld(bool held)
    {
        if (IsLocalOwner)
            return;
        bugleMouthHeld = held;
        bugleMouthReleaseAt = -1f;
        ScoutMouthAnimationPlugin.Log?.LogInfo("[BugleExpression] Remote bugle mouth state: " + (held ? "held" : "released") + ".");
    }

    /// <summary>
    /// Shows the reaching mouth for one second.
    /// </summary>
    internal void NotifyReachStarted()
    {
        if (ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;

        // Sets only an end time and sends no RPC; a new reach while one shows restarts the full
        // second. LateUpdate shows it only when nothing above it in the mouth order is active.
        outahandMouthEndTime = Time.unscaledTime + OutahandMouthDuration;
        ScoutMouthAnimationPlugin.Log?.LogInfo("[ReachExpression] OutahandMouth_0 started for " + OutahandMouthDuration.ToString("0.00") + " seconds for '" + ownerCharacter.name + "'.");
    }

    /// <summary>
    /// Owner-only helper side; the helper's mouth is sent to the other peers when it started.
    /// </summary>
    internal void NotifyHelpHandHelper()
    {
        if (!IsLocalOwner || ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;
        if (!StartHelpHandExpressionLocal(false))
            return;

        if (characterView != null && PhotonNetwork.InRoom)
        {
            characterView.RPC("RPC_ReceiveHelpHandHelperExpression", RpcTarget.Others);
        }
    }

    /// <summary>
    /// Runs without an owner check, on the copy that represents the pulled player on this client.
    /// </summary>
    internal void NotifyHelpHandPulledByLocalHelper()
    {
        if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled)
            return;
        if (!StartHelpHandExpressionLocal(true))
            return;

        // The pulled player is remote; relay through this Character's PhotonView.
        if (characterView != null && PhotonNetwork.InRoom)
        {
            characterView.RPC("RPC_ReceiveHelpHandPulledExpression", RpcTarget.Others);
        }
    }

    /// <summary>
    /// Mouth-only help-hand face for 0.95 s. The pulled player shows HelpHand_0 and then, after
    /// 0.18 s, HelpHand_1; the helper shows HelpHand_2 throughout. It is refused during speech and
    /// within 0.65 s of the previous one, which also drops a repeat arriving soon after a local
    /// start.
    /// </summary>
    private bool StartHelpHandExpressionLocal(bool isPulledPlayer)
    {
        Texture2D[] textures = MouthAnimationAssets.HelpHandMouthTextures;
        if (ownerCharacter == null || textures == null || textures.Length != 3)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("[HelpHandExpression] HelpHand texture array is not initialized.");
            return false;
        }

        bool textureSetAvailable = isPulledPlayer
            ? textures[0] != null && textures[1] != null
            : textures[2] != null;
        if (!textureSetAvailable)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(isPulledPlayer
                ? "[HelpHandExpression] Pulled-player reaction needs HelpHand_0 and HelpHand_1."
                : "[HelpHandExpression] Helper reaction needs HelpHand_2.");
            return false;
        }

        if (!EnsureMouthReferences())
            return false;
        if (animatedMouth != null && animatedMouth.isSpeaking)
            return false;

        float now = Time.unscaledTime;
        if (now - lastHelpHandExpressionAt < HelpHandRetriggerCooldown)
            return false;

        EndBoostExpression(true);
        CaptureOriginalBoostMouthState();
        if (isPulledPlayer)
        {
            activeBoostMouthTexture = textures[0];
            helpHandPhase2Texture = textures[1];
            helpHandPhase2At = now + HelpHandPulledPhase0Duration;
        }
        else
        {
            activeBoostMouthTexture = textures[2];
            helpHandPhase2Texture = null;
            helpHandPhase2At = 0f;
        }
        boostExpressionActive = true;
        pairedExpressionHasPriority = true;
        boostExpressionEndTime = now + HelpHandExpressionDuration;
        lastHelpHandExpressionAt = now;
        ScoutMouthAnimationPlugin.Log?.LogInfo(isPulledPlayer
            ? "[HelpHandExpression] Pulled player: HelpHand_0 -> HelpHand_1 (mouth only)."
            : "[HelpHandExpression] Helper: HelpHand_2 (mouth only).");
        return true;
    }

    [PunRPC]
    public void RPC_ReceiveHelpHandHelperExpression()
    {
        if (StartHelpHandExpressionLocal(false))
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("[HelpHandExpression] Remote helper mouth received.");
        }
    }

    [PunRPC]
    public void RPC_ReceiveHelpHandPulledExpression()
    {
        if (StartHelpHandExpressionLocal(true))
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("[HelpHandExpression] Remote pulled-player mouth received.");
        }
    }

    private bool StartBoostedMouthExpressionLocal()
    {
        if (MouthAnimationAssets.CrouchBoosteeMouthTexture == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("Boostee expression texture is missing. Expected CrouchMouth_1.");
            return false;
        }

        // Boostee uses only CrouchMouth_1. Eye textures, eye renderers and animation state are untouched.
        return StartMouthOnlyExpressionLocal(MouthAnimationAssets.CrouchBoosteeMouthTexture, BoostExpressionDuration, "Pal Jump boostee (CrouchMouth_1 only)");
    }

    private void CaptureOriginalBoostMouthState()
    {
        if (mouthMaterial == null)
            return;

        // If a previous expression's restore is still waiting for speech to end,
        // that deferred snapshot holds the original mouth values; keep it instead
        // of capturing the current expression texture.
        if (pendingExpressionMouthRestore)
        {
            originalBoostTalkSprite = pendingOriginalTalkSprite;
            originalBoostUseTalkSprites = pendingOriginalUseTalkSprites;
            pendingExpressionMouthRestore = false;
            pendingOriginalTalkSprite = null;
            pendingOriginalUseTalkSprites = 0f;
        }
        else
        {
            originalBoostTalkSprite = mouthMaterial.GetTexture(TalkSprite);
            originalBoostUseTalkSprites = mouthMaterial.GetFloat(UseTalkSprites);
        }
        hasOriginalBoostMouthState = true;
    }

    /// <summary>
    /// Mouth-only start that never overrides: a damage face, a priority expression, an animation, a
    /// lunge, a face state or speech all refuse it. Durations below 0.05 s are raised to 0.05 s.
    /// </summary>
    private bool StartMouthOnlyExpressionLocal(Texture2D mouthTexture, float duration, string expressionName)
    {
        if (ownerCharacter == null || mouthTexture == null || damageExpressionPriorityActive)
            return false;
        if (pairedExpressionHasPriority || animationState != AnimationState.None || climbingLungeActive || ActiveFaceState != FaceState.None)
            return false;
        if (!EnsureMouthReferences())
            return false;
        if (animatedMouth != null && animatedMouth.isSpeaking)
            return false;

        EndBoostExpression(true);
        CaptureOriginalBoostMouthState();
        activeBoostMouthTexture = mouthTexture;
        boostExpressionActive = true;
        boostExpressionEndTime = Time.unscaledTime + Mathf.Max(0.05f, duration);
        ScoutMouthAnimationPlugin.Log?.LogInfo(expressionName + " mouth-only expression started for " + duration.ToString("0.00") + " seconds. Eye textures were not changed.");
        return true;
    }

    /// <summary>
    /// Hit faces are damage expressions, so they override and stop any running mouth animation.
    /// </summary>
    private bool StartHitExpressionLocal()
    {
        float now = Time.unscaledTime;
        if (now - lastHitExpressionStartedAt < HitExpressionDuplicateRpcGuard)
            return false;

        if (MouthAnimationAssets.HitMouthTexture == null || MouthAnimationAssets.HitEyesTexture == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("Bonk hit expression textures are missing. Expected bundle assets HitMouth_0 and HitEyes_0.");
            return false;
        }

        bool started = StartPairedExpressionLocal(MouthAnimationAssets.HitMouthTexture, MouthAnimationAssets.HitEyesTexture, HitExpressionDuration, true, "Bonk hit", true);
        if (started)
        {
            pairedExpressionHasPriority = true;
            lastHitExpressionStartedAt = now;
        }
        return started;
    }

    /// <summary>
    /// Starts slip eyes on any copy, or pushes the end 1.25 s past the latest notice if they
    /// already show. New starts are spaced by the 0.1 s and 0.35 s guards, and an exception rolls
    /// the slip eyes back.
    /// </summary>
    internal void NotifySlip(string source)
    {
        try
        {
            if (ownerCharacter == null)
                ownerCharacter = GetComponent<Character>();
            if (ownerCharacter == null || !ownerCharacter.IsPlayerControlled ||
                ownerCharacter.data == null || ownerCharacter.data.dead || ownerCharacter.data.fullyPassedOut ||
                MouthAnimationAssets.SlipEyesTexture == null)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (slipEyesActive)
            {
                slipEyesEndTime = now + SlipEyesDuration;
                return;
            }
            if (now - lastSlipEyesStartedAt < 0.1f || now < nextSlipEyesAttemptTime)
                return;

            nextSlipEyesAttemptTime = now + 0.35f;
            slipEyesActive = true;
            slipEyesEndTime = now + SlipEyesDuration;
            lastSlipEyesStartedAt = now;
            ApplyEffectiveFaceEyes();
            ScoutMouthAnimationPlugin.Log?.LogInfo("[SlipExpression] SlipEyes_0 activated for '" + ownerCharacter.name + "'. Source=" + source + ", duration=" + SlipEyesDuration.ToString("0.00") + "s.");
        }
        catch (Exception ex)
        {
            RestoreSlipEyes();
            ScoutMouthAnimationPlugin.Log?.LogError("[SlipExpression] NotifySlip failed: " + ex);
        }
    }

    /// <summary>
    /// Also clears the attempt timer, so a new slip right after the eyes end may start again,
    /// subject only to the 0.1 s guard.
    /// </summary>
    private void RestoreSlipEyes()
    {
        if (!slipEyesActive)
            return;
        slipEyesActive = false;
        slipEyesEndTime = 0f;
        nextSlipEyesAttemptTime = 0f;
        if (ownerCharacter != null)
            ApplyEffectiveFaceEyes();
    }

    /// <summary>
    /// Core start for mouth-plus-eyes faces. Non-damage calls are refused while a damage face runs,
    /// and non-overriding calls also yield to priority expressions, animations, lunges, face states
    /// and speech. On success both eye slots get the texture through property blocks whose
    /// originals go to boostEyeSnapshots, the mouth originals are captured, and the end time is set
    /// from duration (at least 0.05 s).
    /// </summary>
    private bool StartPairedExpressionLocal(Texture2D mouthTexture, Texture2D eyesTexture, float duration, bool overrideCurrentExpression, string expressionName, bool isDamageExpression = false)
    {
        if (ownerCharacter == null)
            return false;
        if (damageExpressionPriorityActive && !isDamageExpression)
            return false;
        if (!overrideCurrentExpression && (pairedExpressionHasPriority || animationState != AnimationState.None || climbingLungeActive || ActiveFaceState != FaceState.None))
            return false;

        if (!EnsureMouthReferences())
            return false;
        if (!overrideCurrentExpression && animatedMouth != null && animatedMouth.isSpeaking)
            return false;

        // Slip eyes and any previous boost face are cleared first, so the new snapshots are not
        // taken over the slip eyes or the previous boost face's eyes.
        RestoreSlipEyes();
        // A damage face ends any bite, chew, drink or sigh sequence at once.
        if (isDamageExpression)
        {
            StopCurrentRoutine();
            animationState = AnimationState.None;
            currentFrame = null;
        }
        // force is true for damage faces, so one damage face can replace another that is still
        // running.
        EndBoostExpression(true, isDamageExpression);

        List<Renderer> eyeRenderers = FindEyeRenderers(ownerCharacter);
        if (eyeRenderers.Count != 2)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(expressionName + " expression requires exactly two eye renderers; found " + eyeRenderers.Count + ".");
            return false;
        }

        boostEyeSnapshots.Clear();
        int appliedMaterialSlots = 0;
        foreach (Renderer renderer in eyeRenderers)
        {
            Material[] materials = renderer.sharedMaterials;
            for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                Material material = materials[materialIndex];
                if (material == null || !material.HasProperty(MainTex) || !material.HasProperty(EyePosition))
                    continue;

                // Two blocks are read: one is kept untouched as the original, the other is changed
                // and written back.
                MaterialPropertyBlock original = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(original, materialIndex);

                MaterialPropertyBlock expressionBlock = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(expressionBlock, materialIndex);
                expressionBlock.SetTexture(MainTex, eyesTexture);
                renderer.SetPropertyBlock(expressionBlock, materialIndex);

                boostEyeSnapshots.Add(new EyePropertyBlockSnapshot
                {
                    Renderer = renderer,
                    MaterialIndex = materialIndex,
                    OriginalBlock = original
                });
                appliedMaterialSlots++;
            }
        }

        // With any other count, the slots already changed are restored and nothing is kept.
        if (appliedMaterialSlots != 2)
        {
            RestoreBoostEyes();
            ScoutMouthAnimationPlugin.Log?.LogWarning(expressionName + " expression expected two eye material slots with _MainTex and _EyePosition; found " + appliedMaterialSlots + ".");
            return false;
        }

        // Captured only after the eyes succeed, so a failed eye setup leaves the mouth snapshot
        // untouched.
        CaptureOriginalBoostMouthState();
        activeBoostMouthTexture = mouthTexture;
        activeBoostEyesTexture = eyesTexture;
        boostExpressionActive = true;
        boostExpressionEndTime = Time.unscaledTime + Mathf.Max(0.05f, duration);
        if (isDamageExpression)
        {
            damageExpressionPriorityActive = true;
            damageExpressionEndTime = boostExpressionEndTime;
            pairedExpressionHasPriority = true;
        }
        ScoutMouthAnimationPlugin.Log?.LogInfo(expressionName + " paired mouth/eyes expression started for " + duration.ToString("0.00") + " seconds. DamagePriority=" + isDamageExpression + ".");
        return true;
    }

    /// <summary>
    /// Swaps the eye texture of a running boost face through its existing snapshots, so the
    /// originals stay those taken at start. Refused unless both snapshots exist; the texture
    /// already applied returns true at once.
    /// </summary>
    private bool SetActiveExpressionEyes(Texture2D eyesTexture)
    {
        if (eyesTexture == null || !boostExpressionActive || boostEyeSnapshots.Count != 2)
            return false;
        if (activeBoostEyesTexture == eyesTexture)
            return true;

        int appliedMaterialSlots = 0;
        foreach (EyePropertyBlockSnapshot snapshot in boostEyeSnapshots)
        {
            if (snapshot.Renderer == null)
                continue;
            // Cleared first because the scratch block is shared with the face-eyes layer.
            faceEyeExpressionBlock.Clear();
            snapshot.Renderer.GetPropertyBlock(faceEyeExpressionBlock, snapshot.MaterialIndex);
            faceEyeExpressionBlock.SetTexture(MainTex, eyesTexture);
            snapshot.Renderer.SetPropertyBlock(faceEyeExpressionBlock, snapshot.MaterialIndex);
            appliedMaterialSlots++;
        }

        bool applied = appliedMaterialSlots == 2;
        if (applied)
            activeBoostEyesTexture = eyesTexture;
        return applied;
    }

    /// <summary>
    /// Finds the eye renderers: first from refs.customization.refs.EyeRenderers read by reflection,
    /// then, only if that yields none, from all child renderers including inactive ones. Both
    /// routes filter through IsEyeRenderer and skip duplicates; callers check for exactly two.
    /// </summary>
    private static List<Renderer> FindEyeRenderers(Character character)
    {
        List<Renderer> renderers = new List<Renderer>();
        object refs = ReadMember(character, "refs");
        object customization = refs != null ? ReadMember(refs, "customization") : null;
        object customizationRefs = customization != null ? ReadMember(customization, "refs") : null;

        Transform thirdEyeTransform = null;
        object thirdEyeObject = customizationRefs != null ? ReadMember(customizationRefs, "thirdEye") : null;
        Component thirdEyeComponent = thirdEyeObject as Component;
        // thirdEye may be held as a Component, a GameObject or a Transform; each form yields the
        // transform whose renderers are excluded.
        if (thirdEyeComponent != null)
            thirdEyeTransform = thirdEyeComponent.transform;
        else if (thirdEyeObject is GameObject thirdEyeGameObject)
            thirdEyeTransform = thirdEyeGameObject.transform;
        else if (thirdEyeObject is Transform transform)
            thirdEyeTransform = transform;

        object eyeRendererArray = customizationRefs != null ? ReadMember(customizationRefs, "EyeRenderers") : null;
        System.Collections.IEnumerable enumerable = eyeRendererArray as System.Collections.IEnumerable;
        if (enumerable != null)
        {
            foreach (object item in enumerable)
            {
                Renderer renderer = item as Renderer;
                if (renderer != null && IsEyeRenderer(renderer, thirdEyeTransform) && !renderers.Contains(renderer))
                {
                    renderers.Add(renderer);
                }
            }
        }

        if (renderers.Count == 0)
        {
            Renderer[] childRenderers = character.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer childRenderer in childRenderers)
            {
                if (IsEyeRenderer(childRenderer, thirdEyeTransform) && !renderers.Contains(childRenderer))
                    renderers.Add(childRenderer);
            }
        }

        return renderers;
    }

    /// <summary>
    /// An eye renderer has a parent, no 'Third' in its name, is not under the thirdEye object, and
    /// has at least one material with both _MainTex and _EyePosition.
    /// </summary>
    private static bool IsEyeRenderer(Renderer renderer, Transform thirdEyeTransform)
    {
        if (renderer == null || renderer.name.IndexOf("Third", StringComparison.OrdinalIgnoreCase) >= 0 ||
            renderer.transform.parent == null)
        {
            return false;
        }
        if (thirdEyeTransform != null && renderer.transform.IsChildOf(thirdEyeTransform))
            return false;

        Material[] materials = renderer.sharedMaterials;
        foreach (Material material in materials)
        {
            if (material != null && material.HasProperty(MainTex) && material.HasProperty(EyePosition))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Reads an instance field, or failing that a property, public or not; a missing member gives
    /// null, and any exception is logged and also gives null.
    /// </summary>
    private static object ReadMember(object instance, string memberName)
    {
        try
        {
            Type type = instance.GetType();
            FieldInfo field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
                return field.GetValue(instance);

            PropertyInfo property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Indexed properties are skipped because they would need arguments.
            if (property != null && property.GetIndexParameters().Length == 0)
                return property.GetValue(instance, null);
        }
        catch (Exception exception)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("Could not read Character member '" + memberName + "': " + exception.Message);
        }
        return null;
    }

    /// <summary>
    /// Ends the current boost face and restores what it changed. Without force it does nothing
    /// while a damage face is still inside its time. The per-expression flags are cleared even when
    /// no face was active; then boost, face-layer and native eye blocks are restored in that order
    /// and the effective eyes recomputed. The mouth is restored only when no coroutine animation
    /// runs, and during speech the originals move to the pending slot.
    /// </summary>
    private void EndBoostExpression(bool restoreMouth = true, bool force = false)
    {
        if (!force && damageExpressionPriorityActive && boostExpressionActive && Time.unscaledTime < boostExpressionEndTime)
            return;
        damageExpressionPriorityActive = false;
        damageExpressionEndTime = 0f;
        activeBoostEyesTexture = null;
        pairedExpressionHasPriority = false;
        kickExpressionActive = false;
        kickImpactPhaseActive = false;
        helpHandPhase2Texture = null;
        helpHandPhase2At = 0f;
        zombieBitePhase2MouthTexture = null;
        zombieBitePhase2At = 0f;

        // Nothing was captured, so there is nothing to restore.
        if (!boostExpressionActive && boostEyeSnapshots.Count == 0 && !hasOriginalBoostMouthState)
            return;

        // Restoring the face-layer snapshots ends that layer; ApplyEffectiveFaceEyes then captures
        // it again if a layer still wants eyes.
        RestoreBoostEyes();
        RestoreFaceEyeSnapshots();
        RestoreNativeEyeSnapshots();
        ApplyEffectiveFaceEyes();

        // While a coroutine animation runs, its frames own the mouth, and the snapshot is dropped
        // below without being written.
        if (restoreMouth && hasOriginalBoostMouthState && mouthMaterial != null && animationState == AnimationState.None)
        {
            if (animatedMouth != null && animatedMouth.isSpeaking)
            {
                // Defer restoring the original mouth snapshot until speech ends.
                pendingExpressionMouthRestore = true;
                pendingOriginalTalkSprite = originalBoostTalkSprite;
                pendingOriginalUseTalkSprites = originalBoostUseTalkSprites;
                // Talk sprites stay on so speech still shows while the original waits.
                mouthMaterial.SetInt(UseTalkSprites, 1);
            }
            else
            {
                mouthMaterial.SetTexture(TalkSprite, originalBoostTalkSprite);
                mouthMaterial.SetFloat(UseTalkSprites, originalBoostUseTalkSprites);
            }
        }

        boostExpressionActive = false;
        activeBoostMouthTexture = null;
        activeBoostEyesTexture = null;
        hasOriginalBoostMouthState = false;
        originalBoostTalkSprite = null;
    }

    private void RestoreBoostEyes()
    {
        foreach (EyePropertyBlockSnapshot snapshot in boostEyeSnapshots)
        {
            if (snapshot.Renderer != null)
                snapshot.Renderer.SetPropertyBlock(snapshot.OriginalBlock, snapshot.MaterialIndex);
        }
        boostEyeSnapshots.Clear();
    }

    /// <summary>
    /// Owner-side face state from CharacterData, in priority: long fall, fall after leaving a vine
    /// or rope, stamina fall, then the climbing states. A long fall needs no climbing, no ground,
    /// 1.35 s airborne and a vertical velocity at or below -1.25, so a vine fall lasting that long
    /// becomes LongFall.
    /// </summary>
    private FaceState DetectFaceState()
    {
        if (ownerCharacter == null || ownerCharacter.data == null)
            return FaceState.None;

        CharacterData data = ownerCharacter.data;
        if (!ownerCharacter.IsPlayerControlled || ownerCharacter.infiniteStam || data.dead || data.fullyPassedOut)
            return FaceState.None;

        // Empty means stamina under 0.005 and extra stamina under 0.001.
        bool staminaEmpty = data.currentStamina < 0.005f
                        && data.extraStamina < 0.001f;
        bool vineRopeClimbing = data.isVineClimbing || data.isRopeClimbing;
        bool anyClimbing = data.isClimbing || vineRopeClimbing;

        bool airborneAfterLoseGrip =
            !anyClimbing &&
            !data.isGrounded &&
            data.sinceGrounded >= 1.35f &&
            data.avarageVelocity.y <= -1.25f;
        if (airborneAfterLoseGrip)
            return FaceState.LongFall;

        // fallingFromVineRope survives ordinary airtime; it is cleared by grounding,
        // a fresh vine/rope grab, or a real climb.
        if (fallingFromVineRope && !data.isGrounded)
            return FaceState.FallingFromVineRope;

        // A stamina fall needs empty stamina, some time spent out of stamina while climbing, and
        // at least 0.5 s in the air.
        bool validNormalStaminaFall = !anyClimbing && !data.isGrounded && staminaEmpty &&
                                      data.outOfStaminaClimbingFor > 0f && data.sinceGrounded >= 0.5f;
        if (validNormalStaminaFall)
            return FaceState.FallingFromStamina;

        if (!anyClimbing)
            return FaceState.None;

        float totalStamina = ownerCharacter.GetTotalStamina();

        // On vines and ropes a slide comes first, then low total stamina shows the exhausted face;
        // ClimbLowStamina is never returned there.
        if (vineRopeClimbing)
        {
            if (vineRopeInertiaSliding)
                return FaceState.VineRopeInertiaSlide;
            return totalStamina <= ScoutMouthAnimationPlugin.VineRopeLowStaminaThreshold
                ? FaceState.ClimbExhausted
                : FaceState.None;
        }

        // On regular climbs, empty stamina shows the exhausted cycle, and stamina at or under the
        // slide threshold shows the still low-stamina frame.
        if (staminaEmpty)
            return FaceState.ClimbExhausted;
        if (totalStamina <= ScoutMouthAnimationPlugin.ClimbSlideThreshold)
            return FaceState.ClimbLowStamina;

        return FaceState.None;
    }

    /// <summary>
    /// Separate fields keep the owner's detected state apart from the state received over RPC.
    /// </summary>
    private void SetLocalFaceState(FaceState newState)
    {
        if (localFaceState == newState)
            return;

        localFaceState = newState;
        OnFaceStateChanged(newState);
    }

    private void SetRemoteFaceState(FaceState newState)
    {
        if (remoteFaceState == newState)
            return;

        remoteFaceState = newState;
        OnFaceStateChanged(newState);
    }

    /// <summary>
    /// Every change recomputes the eyes, since LongFall may bring falling eyes. Entering
    /// ClimbExhausted restarts its cycle at frame 1 one interval from now; frame 0 is the
    /// low-stamina frame.
    /// </summary>
    private void OnFaceStateChanged(FaceState newState)
    {
        ApplyEffectiveFaceEyes();

        if (newState != FaceState.ClimbExhausted)
            return;

        climbFrameIndex = 1;
        nextClimbFrameTime = Time.unscaledTime + ScoutMouthAnimationPlugin.ClimbSlideFrameInterval;
    }

    /// <summary>
    /// Ignored on the owner and for any value outside 0 through LongFall.
    /// </summary>
    [PunRPC]
    public void RPC_SyncFaceState(int stateValue)
    {
        if (IsLocalOwner || stateValue < 0 || stateValue > (int)FaceState.LongFall)
            return;

        SetRemoteFaceState((FaceState)stateValue);
        ScoutMouthAnimationPlugin.Log?.LogInfo("Remote mouth face state: " + remoteFaceState);
    }

    /// <summary>
    /// Ends any boost face first, on any copy, then on the owner picks one of the two lunge frames
    /// at random and sends the index so peers show the same one.
    /// </summary>
    internal void PlayClimbingLunge(Character character)
    {
        EndBoostExpression();

        if (character == null || !IsLocalOwner)
            return;

        Texture2D[] frames = MouthAnimationAssets.ClimbingLungeFrames;
        if (frames == null || frames.Length != 2)
            return;

        // If the cached references fail, a direct cache from the given character is tried.
        if (!EnsureMouthReferences() && !CacheMouthReferences(character))
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("Cannot play climbing lunge mouth: mouth references missing.");
            return;
        }

        // Range with int arguments excludes the upper bound, so the index is 0 or 1.
        int selectedIndex = UnityEngine.Random.Range(0, frames.Length);
        ActivateClimbingLunge(selectedIndex);

        if (characterView != null && PhotonNetwork.InRoom)
        {
            characterView.RPC("RPC_ReceiveClimbingLungeVariant", RpcTarget.Others, selectedIndex);
        }
    }

    /// <summary>
    /// Used by both the owner and the RPC; an index outside the frame array or a missing frame is
    /// ignored.
    /// </summary>
    private void ActivateClimbingLunge(int selectedIndex)
    {
        Texture2D[] frames = MouthAnimationAssets.ClimbingLungeFrames;
        if (selectedIndex < 0 || selectedIndex >= frames.Length)
            return;

        Texture2D frame = frames[selectedIndex];
        if (frame == null)
            return;

        activeClimbingLungeFrame = frame;
        climbingLungeActive = true;
        climbingLungeEndTime = Time.unscaledTime + ScoutMouthAnimationPlugin.ClimbingLungeDuration;
        ScoutMouthAnimationPlugin.Log?.LogInfo("Climbing Lunge expression selected: MouthClimbingLunge_" + selectedIndex);
    }

    [PunRPC]
    public void RPC_ReceiveClimbingLungeVariant(int selectedIndex)
    {
        if (!IsLocalOwner)
            ActivateClimbingLunge(selectedIndex);
    }

    /// <summary>
    /// Owner entry: start locally, then tell the peers; nothing is sent if the local start fails.
    /// </summary>
    internal bool BeginBite(Character character)
    {
        if (character == null || !IsLocalOwner)
            return false;
        if (!StartBiteLocal(character))
            return false;

        BroadcastMouthAnimationState(AnimationState.Biting);
        return true;
    }

    private bool StartBiteLocal(Character character)
    {
        // A remote state arrives without StartBite's check; an empty sequence would never yield.
        if (!MouthAnimationAssets.IsReady)
            return false;
        // Ends any boost face that is not a live damage face, so its mouth snapshot is restored
        // before the bite frames take over.
        EndBoostExpression();
        StopCurrentRoutine();
        if (!CacheMouthReferences(character))
            return false;

        animationState = AnimationState.Biting;
        currentFrame = null;
        animationCoroutine = StartCoroutine(PlayBiteSequence());
        ScoutMouthAnimationPlugin.Log?.LogInfo("Bite animation started: " + character.name);
        return true;
    }

    /// <summary>
    /// Loops the eating frames for as long as the state stays Biting, at least 0.04 s per frame; it
    /// ends only when something else changes the state or stops the coroutine.
    /// </summary>
    private IEnumerator PlayBiteSequence()
    {
        float frameInterval = Mathf.Max(0.04f, ScoutMouthAnimationPlugin.FrameInterval);
        while (animationState == AnimationState.Biting)
        {
            for (int i = 0; i < MouthAnimationAssets.EatingFrames.Length; i++)
            {
                if (animationState != AnimationState.Biting)
                    yield break;
                currentFrame = MouthAnimationAssets.EatingFrames[i];
                yield return new WaitForSecondsRealtime(frameInterval);
            }
        }
        animationCoroutine = null;
    }

    internal bool BeginChewing(Character character)
    {
        if (character == null || !IsLocalOwner)
            return false;
        if (!StartChewingLocal(character))
            return false;

        BroadcastMouthAnimationState(AnimationState.Chewing);
        return true;
    }

    /// <summary>
    /// Chewing has no readiness check of its own; with no EatingEndFrames the sequence finishes at
    /// once.
    /// </summary>
    private bool StartChewingLocal(Character character)
    {
        EndBoostExpression();
        StopCurrentRoutine();
        if (!CacheMouthReferences(character))
            return false;

        animationState = AnimationState.Chewing;
        currentFrame = null;
        animationCoroutine = StartCoroutine(PlayChewingSequence());
        ScoutMouthAnimationPlugin.Log?.LogInfo("Chewing animation started: " + character.name);
        return true;
    }

    internal bool BeginDrinking(Character character)
    {
        if (character == null || !IsLocalOwner)
            return false;
        if (!StartDrinkingLocal(character))
            return false;

        BroadcastMouthAnimationState(AnimationState.Drinking);
        return true;
    }

    private bool StartDrinkingLocal(Character character)
    {
        // A remote state arrives without StartDrinking's check; an empty sequence would never
        // yield.
        if (!MouthAnimationAssets.IsDrinkReady)
            return false;
        EndBoostExpression();
        StopCurrentRoutine();
        if (!CacheMouthReferences(character))
            return false;

        animationState = AnimationState.Drinking;
        currentFrame = null;
        animationCoroutine = StartCoroutine(PlayDrinkingSequence());
        ScoutMouthAnimationPlugin.Log?.LogInfo("Drink animation started: " + character.name);
        return true;
    }

    /// <summary>
    /// Same looping pattern as the bite sequence, with its own frame interval and one reused wait
    /// object.
    /// </summary>
    private IEnumerator PlayDrinkingSequence()
    {
        float frameInterval = Mathf.Max(0.04f, ScoutMouthAnimationPlugin.DrinkingFrameInterval);
        WaitForSecondsRealtime wait = new WaitForSecondsRealtime(frameInterval);

        while (animationState == AnimationState.Drinking)
        {
            for (int i = 0; i < MouthAnimationAssets.DrinkingFrames.Length; i++)
            {
                if (animationState != AnimationState.Drinking)
                    yield break;
                currentFrame = MouthAnimationAssets.DrinkingFrames[i];
                yield return wait;
            }
        }

        animationCoroutine = null;
    }

    internal bool BeginDrinkingEnd(Character character)
    {
        if (character == null || !IsLocalOwner)
            return false;
        if (!StartDrinkingEndLocal(character))
            return false;

        BroadcastMouthAnimationState(AnimationState.DrinkingEnd);
        return true;
    }

    /// <summary>
    /// Needs exactly six end frames; frame 0 is set at once so LateUpdate has a frame before the
    /// coroutine first runs.
    /// </summary>
    private bool StartDrinkingEndLocal(Character character)
    {
        EndBoostExpression();
        StopCurrentRoutine();

        if (!CacheMouthReferences(character))
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[DrinkAnimation] DrinkMouthEnd could not start because mouth references are unavailable for '" +
                (character != null ? character.name : "null") + "'.");
            return false;
        }

        if (MouthAnimationAssets.DrinkingEndFrames.Length != 6)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning(
                "[DrinkAnimation] DrinkMouthEnd requires six frames (_0.._5), but " +
                MouthAnimationAssets.DrinkingEndFrames.Length + " were loaded.");
            return false;
        }

        animationState = AnimationState.DrinkingEnd;
        currentFrame = MouthAnimationAssets.DrinkingEndFrames[0];
        animationCoroutine = StartCoroutine(PlayDrinkingEndSequence());
        ScoutMouthAnimationPlugin.Log?.LogInfo(
            "[DrinkAnimation] DrinkMouthEnd started: " + character.name + " (6 frames, one pass).");
        return true;
    }

    /// <summary>
    /// Plays the six frames once and then finishes, which on the owner broadcasts None.
    /// </summary>
    private IEnumerator PlayDrinkingEndSequence()
    {
        float frameInterval = Mathf.Max(0.04f, ScoutMouthAnimationPlugin.FrameInterval);
        WaitForSecondsRealtime wait = new WaitForSecondsRealtime(frameInterval);

        for (int i = 0; i < MouthAnimationAssets.DrinkingEndFrames.Length; i++)
        {
            if (animationState != AnimationState.DrinkingEnd)
                yield break;
            currentFrame = MouthAnimationAssets.DrinkingEndFrames[i];
            yield return wait;
        }

        FinishAnimation();
    }

    /// <summary>
    /// Ends any boost face before its checks, then refuses without two sigh frames, without mouth
    /// references, or while speaking.
    /// </summary>
    private bool StartSighLocal(Character character)
    {
        EndBoostExpression();
        if (MouthAnimationAssets.SighFrames.Length != 2)
            return false;
        if (!EnsureMouthReferences() && !CacheMouthReferences(character))
            return false;
        if (animatedMouth != null && animatedMouth.isSpeaking)
            return false;

        StopCurrentRoutine();
        animationState = AnimationState.Sighing;
        currentFrame = null;
        animationCoroutine = StartCoroutine(PlaySighSequence());
        return true;
    }

    /// <summary>
    /// Frame 0 for 0.18 s, frame 1 for 0.48 s, then frame 0 again for 0.22 s, 0.88 s in all; a
    /// state check after each wait lets another animation cut it off.
    /// </summary>
    private IEnumerator PlaySighSequence()
    {
        Texture2D[] frames = MouthAnimationAssets.SighFrames;
        if (frames == null || frames.Length != 2)
        {
            FinishAnimation();
            yield break;
        }
        currentFrame = frames[0];
        yield return new WaitForSecondsRealtime(0.18f);
        if (animationState != AnimationState.Sighing) yield break;
        currentFrame = frames[1];
        yield return new WaitForSecondsRealtime(0.48f);
        if (animationState != AnimationState.Sighing) yield break;
        // Return to the first frame before finishing.
        currentFrame = frames[0];
        yield return new WaitForSecondsRealtime(0.22f);
        if (animationState == AnimationState.Sighing)
            FinishAnimation();
    }

    /// <summary>
    /// Sends the state's int value; nothing is sent outside a room or without a view.
    /// </summary>
    private void BroadcastMouthAnimationState(AnimationState state)
    {
        if (characterView == null || !PhotonNetwork.InRoom)
            return;
        characterView.RPC("RPC_ReceiveMouthAnimationState", RpcTarget.Others, (int)state);
        ScoutMouthAnimationPlugin.Log?.LogInfo("Broadcast mouth animation state: " + state);
    }

    /// <summary>
    /// Remote copies mirror the owner's animation: None stops the sequence and restores the mouth,
    /// and other values start the matching local sequence.
    /// </summary>
    [PunRPC]
    public void RPC_ReceiveMouthAnimationState(int stateValue)
    {
        if (IsLocalOwner || stateValue < 0 || stateValue > (int)AnimationState.DrinkingEnd)
            return;

        AnimationState remoteState = (AnimationState)stateValue;
        Character character = ownerCharacter != null ? ownerCharacter : GetComponent<Character>();
        if (remoteState == AnimationState.None)
        {
            StopCurrentRoutine();
            animationState = AnimationState.None;
            currentFrame = null;
            RestoreVanillaMouth();
            ScoutMouthAnimationPlugin.Log?.LogInfo("Remote mouth animation stopped.");
            return;
        }

        if (character == null)
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("Received mouth animation RPC, but Character component is missing.");
            return;
        }

        bool started = false;
        // Each case runs the same local start as the owner, including its asset and reference
        // checks.
        switch (remoteState)
        {
        case AnimationState.Biting:
            started = StartBiteLocal(character);
            break;
        case AnimationState.Chewing:
            started = StartChewingLocal(character);
            break;
        case AnimationState.Sighing:
            started = StartSighLocal(character);
            break;
        case AnimationState.Drinking:
            started = StartDrinkingLocal(character);
            break;
        case AnimationState.DrinkingEnd:
            started = StartDrinkingEndLocal(character);
            break;
        }

        if (started)
        {
            ScoutMouthAnimationPlugin.Log?.LogInfo("Remote mouth animation started: " + remoteState);
        }
        else
        {
            ScoutMouthAnimationPlugin.Log?.LogWarning("Could not start remote mouth animation: " + remoteState);
        }
    }

    /// <summary>
    /// Plays the eating-end frames three times in a row and then finishes; n frames at interval i
    /// last 3 times n times i seconds, for example 4 frames at 0.1 s give 1.2 s.
    /// </summary>
    private IEnumerator PlayChewingSequence()
    {
        float frameInterval = Mathf.Max(0.04f, ScoutMouthAnimationPlugin.FrameInterval);
        WaitForSecondsRealtime wait = new WaitForSecondsRealtime(frameInterval);

        for (int repeat = 0; repeat < 3; repeat++)
        {
            for (int i = 0; i < MouthAnimationAssets.EatingEndFrames.Length; i++)
            {
                if (animationState != AnimationState.Chewing)
                    yield break;
                currentFrame = MouthAnimationAssets.EatingEndFrames[i];
                yield return wait;
            }
        }

        FinishAnimation();
    }

    /// <summary>
    /// Cycles frames 1, 2, 3 and back to 1, taking as many steps as intervals have passed, so a
    /// late call still lands on the right index. Example: with a 0.2 s interval and
    /// nextClimbFrameTime 0.5 s behind, it advances three steps and ends 0.1 s ahead.
    /// </summary>
    private Texture2D GetClimbExhaustedFrame()
    {
        Texture2D[] frames = MouthAnimationAssets.ClimbSlideFrames;
        if (frames.Length != 4)
            return null;

        float interval = Mathf.Max(0.05f, ScoutMouthAnimationPlugin.ClimbSlideFrameInterval);
        float now = Time.unscaledTime;
        while (now >= nextClimbFrameTime)
        {
            climbFrameIndex++;
            if (climbFrameIndex > 3)
                climbFrameIndex = 1;
            nextClimbFrameTime += interval;
        }

        return frames[climbFrameIndex];
    }

    /// <summary>
    /// Low stamina and vine/rope slide both use the first slide frame; the three fall states share
    /// one falling frame.
    /// </summary>
    private Texture2D GetFaceStateTexture(FaceState faceState)
    {
        switch (faceState)
        {
        case FaceState.ClimbLowStamina:
            return MouthAnimationAssets.ClimbSlideFrames.Length == 4 ? MouthAnimationAssets.ClimbSlideFrames[0] : null;
        case FaceState.ClimbExhausted:
            return GetClimbExhaustedFrame();
        case FaceState.FallingFromStamina:
        case FaceState.FallingFromVineRope:
        case FaceState.LongFall:
            return MouthAnimationAssets.FallingFrame;
        case FaceState.VineRopeInertiaSlide:
            return MouthAnimationAssets.ClimbSlideFrames.Length == 4 ? MouthAnimationAssets.ClimbSlideFrames[0] : null;
        default:
            return null;
        }
    }

    /// <summary>
    /// Writes the mouth after Update has decided state. It expires a damage face, advances the
    /// help-hand and zombie-bite phases, ends expired boost, slip and campfire faces, reapplies
    /// eyes, and if a damage face is live draws only it. Otherwise speech keeps the talk sprites,
    /// and when silent the first match wins: coroutine frame, action mouth, campfire, Scoutmaster,
    /// priority boost face, lunge or face state, other boost face, bugle or reach mouth, else the
    /// original mouth.
    /// </summary>
    private void LateUpdate()
    {
        // The damage face is ended by force once its end time passes, and any persistent mouth
        // override is undone.
        if (damageExpressionPriorityActive && damageExpressionEndTime > 0f && Time.unscaledTime >= damageExpressionEndTime)
        {
            EndBoostExpression(true, true);
            RestoreBoostEyes();
            RestorePersistentMouthOverride();
        }

        // Resolves the Character and then the mouth references when the mouth was never found.
        if (animatedMouth == null && ownerCharacter == null)
            ownerCharacter = GetComponent<Character>();
        if (animatedMouth == null && ownerCharacter != null)
            EnsureMouthReferences();

        // The pulled-player help hand switches to its second mouth once 0.18 s have passed.
        if (boostExpressionActive && helpHandPhase2Texture != null && Time.unscaledTime >= helpHandPhase2At)
        {
            activeBoostMouthTexture = helpHandPhase2Texture;
            helpHandPhase2Texture = null;
            ScoutMouthAnimationPlugin.Log?.LogInfo("[HelpHandExpression] Pulled player switched from HelpHand_0 to HelpHand_1.");
        }
        // The second bite phase restores the boost eye originals and clears
        // activeBoostEyesTexture, so the eye priority stops returning the bite eyes.
        if (boostExpressionActive && zombieBitePhase2MouthTexture != null && Time.unscaledTime >= zombieBitePhase2At)
        {
            RestoreBoostEyes();
            activeBoostEyesTexture = null;
            activeBoostMouthTexture = zombieBitePhase2MouthTexture;
            zombieBitePhase2MouthTexture = null;
            ScoutMouthAnimationPlugin.Log?.LogInfo("[ZombieBiteExpression] Phase 2: ZomBiteMouth_1 applied; original eyes restored.");
        }
        if (boostExpressionActive && Time.unscaledTime >= boostExpressionEndTime)
            EndBoostExpression();

        // Slip eyes outlast their timer while the character is still sliding.
        if (slipEyesActive && Time.unscaledTime >= slipEyesEndTime && !wasCharacterSliding)
        {
            RestoreSlipEyes();
            ScoutMouthAnimationPlugin.Log?.LogInfo("[SlipExpression] Slip eye expression ended; original eyes restored.");
        }

        // A timed campfire face ends at its end time; a hold is cleared only by a release.
        if (campfireFaceActive && !campfireHoldActive && Time.unscaledTime >= campfireFaceEndTime)
        {
            ClearCampfireFaceState();
            ScoutMouthAnimationPlugin.Log?.LogInfo("[CampfireExpression] Six-second campfire reaction ended; original face restored.");
        }

        // Keep the kick eyes applied every LateUpdate while the kick expression is active.
        if (kickExpressionActive && boostExpressionActive && activeBoostEyesTexture != null)
            SetActiveExpressionEyes(activeBoostEyesTexture);

        // Runs every frame, so eye-layer changes made during Update reach the renderers.
        ReapplyFaceEyes();

        // A damage face owns the mouth: any persistent override is undone, the damage mouth is
        // drawn, and the return skips every source below.
        if (damageExpressionPriorityActive)
        {
            if (boostExpressionActive && Time.unscaledTime < boostExpressionEndTime)
            {
                if (activeBoostEyesTexture != null)
                    SetActiveExpressionEyes(activeBoostEyesTexture);
                RestorePersistentMouthOverride();
                if (activeBoostMouthTexture != null && EnsureMouthReferences())
                    ApplyTexture(activeBoostMouthTexture);
                return;
            }

            damageExpressionPriorityActive = false;
        }

        // During speech nothing here writes the mouth; talk sprites are enabled so speech shows,
        // and pending restores wait.
        if (animatedMouth != null && animatedMouth.isSpeaking)
        {
            if (mouthMaterial != null)
                mouthMaterial.SetInt(UseTalkSprites, 1);
            // Keep the deferred original snapshot until speech finishes.
        }
        else
        {
            // A restore deferred during speech is finished on the first silent frame.
            RestorePendingExpressionMouthStateIfReady();

            // The three coroutine-driven cases each undo a persistent override and draw the
            // current frame.
            if (animationState == AnimationState.Drinking || animationState == AnimationState.DrinkingEnd)
            {
                RestorePersistentMouthOverride();
                if (currentFrame != null && EnsureMouthReferences())
                    ApplyTexture(currentFrame);
            }
            else if (animationState == AnimationState.Biting || animationState == AnimationState.Chewing)
            {
                RestorePersistentMouthOverride();
                if (currentFrame != null && EnsureMouthReferences())
                    ApplyTexture(currentFrame);
            }
            else if (animationState == AnimationState.Sighing)
            {
                RestorePersistentMouthOverride();
                if (currentFrame != null && EnsureMouthReferences())
                    ApplyTexture(currentFrame);
            }
            else if (activeActionMouthTexture != null)
            {
                // Action, campfire and Scoutmaster mouths go through the persistent override, so
                // the original values are captured once and restored when none of them is wanted.
                ApplyPersistentMouthOverride(activeActionMouthTexture);
            }
            else if (activeCampfireMouthTexture != null && campfireFaceActive &&
                     (campfireHoldActive || Time.unscaledTime < campfireFaceEndTime))
            {
                ApplyPersistentMouthOverride(activeCampfireMouthTexture);
            }
            else if (activeScoutmasterMouthTexture != null)
            {
                ApplyPersistentMouthOverride(activeScoutmasterMouthTexture);
            }
            else if (pairedExpressionHasPriority && boostExpressionActive)
            {
                // Without mouth references nothing is drawn this frame.
                if (!EnsureMouthReferences())
                    return;
                ApplyTexture(activeBoostMouthTexture);
            }
            else
            {
                // The lunge outranks the face state; with neither, a non-priority boost face such
                // as the booster or boostee mouth is drawn.
                FaceState renderState = ActiveFaceState;
                bool hasLungeOrState = climbingLungeActive || renderState != FaceState.None;

                if (hasLungeOrState)
                {
                    if (!EnsureMouthReferences())
                        return;

                    if (climbingLungeActive)
                    {
                        ApplyTexture(activeClimbingLungeFrame);
                    }
                    else
                    {
                        Texture2D faceStateTexture = GetFaceStateTexture(renderState);
                        if (faceStateTexture != null)
                            ApplyTexture(faceStateTexture);
                    }
                }
                else if (boostExpressionActive)
                {
                    ApplyTexture(activeBoostMouthTexture);
                }
                else
                {
                    // Bugle outranks reach; when neither applies, any persistent override is
                    // restored.
                    Texture2D persistentOverride = null;
                    if (bugleMouthHeld)
                    {
                        persistentOverride = MouthAnimationAssets.BugleMouthTexture;
                    }
                    else if (Time.unscaledTime < outahandMouthEndTime)
                    {
                        persistentOverride = MouthAnimationAssets.OutahandMouthTexture;
                    }

                    if (persistentOverride != null)
                    {
                        ApplyPersistentMouthOverride(persistentOverride);
                    }
                    else
                    {
                        RestorePersistentMouthOverride();
                        if (animationState != AnimationState.None)
                        {
                            if (!EnsureMouthReferences())
                                return;
                            ApplyTexture(currentFrame);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The original mouth values are captured only on the first override, and switching between
    /// override textures keeps that first snapshot, so the restore returns to the mouth from before
    /// any override.
    /// </summary>
    private void ApplyPersistentMouthOverride(Texture2D texture)
    {
        if (texture == null || !EnsureMouthReferences() || mouthMaterial == null)
            return;
        if (!persistentMouthOverrideApplied)
        {
            persistentOriginalTalkSprite = mouthMaterial.GetTexture(TalkSprite);
            persistentOriginalUseTalkSprites = mouthMaterial.GetFloat(UseTalkSprites);
            persistentMouthOverrideApplied = true;
        }
        ApplyTexture(texture);
    }

    /// <summary>
    /// Writes back the captured originals, or during speech moves them to the pending slot for
    /// RestorePendingExpressionMouthStateIfReady.
    /// </summary>
    private void RestorePersistentMouthOverride()
    {
        if (!persistentMouthOverrideApplied)
            return;
        if (mouthMaterial != null)
        {
            if (animatedMouth != null && animatedMouth.isSpeaking)
            {
                pendingExpressionMouthRestore = true;
                pendingOriginalTalkSprite = persistentOriginalTalkSprite;
                pendingOriginalUseTalkSprites = persistentOriginalUseTalkSprites;
                mouthMaterial.SetInt(UseTalkSprites, 1);
            }
            else
            {
                mouthMaterial.SetTexture(TalkSprite, persistentOriginalTalkSprite);
                mouthMaterial.SetFloat(UseTalkSprites, persistentOriginalUseTalkSprites);
            }
        }
        persistentMouthOverrideApplied = false;
        persistentOriginalTalkSprite = null;
        persistentOriginalUseTalkSprites = 0f;
    }

    /// <summary>
    /// Finishes a deferred restore once speech ends; until then it keeps talk sprites enabled.
    /// </summary>
    private void RestorePendingExpressionMouthStateIfReady()
    {
        if (!pendingExpressionMouthRestore || mouthMaterial == null)
            return;
        if (animatedMouth != null && animatedMouth.isSpeaking)
        {
            mouthMaterial.SetInt(UseTalkSprites, 1);
            return;
        }
        mouthMaterial.SetTexture(TalkSprite, pendingOriginalTalkSprite);
        mouthMaterial.SetFloat(UseTalkSprites, pendingOriginalUseTalkSprites);
        pendingExpressionMouthRestore = false;
        pendingOriginalTalkSprite = null;
        pendingOriginalUseTalkSprites = 0f;
    }

    /// <summary>
    /// Skips writes during speech so the talk sprites stay visible; otherwise it enables talk
    /// sprites and sets the given texture.
    /// </summary>
    private void ApplyTexture(Texture2D texture)
    {
        if (texture == null || mouthMaterial == null)
            return;
        if (animatedMouth != null && animatedMouth.isSpeaking)
            return;

        mouthMaterial.SetInt(UseTalkSprites, 1);
        mouthMaterial.SetTexture(TalkSprite, texture);
    }

    /// <summary>
    /// Owner-only and only while biting; the peers are told to stop as well.
    /// </summary>
    internal void CancelBite()
    {
        if (!IsLocalOwner || animationState != AnimationState.Biting)
            return;

        StopCurrentRoutine();
        animationState = AnimationState.None;
        currentFrame = null;
        RestoreVanillaMouth();
        BroadcastMouthAnimationState(AnimationState.None);
        ScoutMouthAnimationPlugin.Log?.LogInfo("Bite animation cancelled.");
    }

    internal void CancelDrinking()
    {
        if (!IsLocalOwner || animationState != AnimationState.Drinking)
            return;

        StopCurrentRoutine();
        animationState = AnimationState.None;
        currentFrame = null;
        RestoreVanillaMouth();
        BroadcastMouthAnimationState(AnimationState.None);
        ScoutMouthAnimationPlugin.Log?.LogInfo("Drink animation cancelled before consumption.");
    }

    private void StopCurrentRoutine()
    {
        if (animationCoroutine == null)
            return;
        StopCoroutine(animationCoroutine);
        animationCoroutine = null;
    }

    /// <summary>
    /// Clears the state and restores the mouth; only the owner broadcasts None, so a remote copy
    /// stops either on its own sequence end or when that message arrives.
    /// </summary>
    private void FinishAnimation()
    {
        animationState = AnimationState.None;
        currentFrame = null;
        animationCoroutine = null;
        RestoreVanillaMouth();
        if (IsLocalOwner)
            BroadcastMouthAnimationState(AnimationState.None);
        ScoutMouthAnimationPlugin.Log?.LogInfo("Mouth animation finished.");
    }

    /// <summary>
    /// Only switches the talk-sprite flag, on during speech and off otherwise; the talk sprite
    /// texture itself is left as it is.
    /// </summary>
    private void RestoreVanillaMouth()
    {
        if (mouthMaterial == null)
            return;

        int useTalkSprites = animatedMouth != null && animatedMouth.isSpeaking ? 1 : 0;
        mouthMaterial.SetInt(UseTalkSprites, useTalkSprites);
    }

    /// <summary>
    /// Undoes every visible change and clears tracking so a re-enable starts clean; the Scoutmaster
    /// face is left as it is here and reset in OnDestroy.
    /// </summary>
    private void OnDisable()
    {
        RestoreSlipEyes();
        EndBoostExpression();
        RestorePersistentMouthOverride();
        bugleMouthHeld = false;
        bugleMouthReleaseAt = -1f;
        wasCharacterSliding = false;
        ResetExhaustionSighTimer();
        wasVineRopeClimbing = false;
        vineRopeInertiaSliding = false;
        vineRopeSlideCandidateSince = -1f;
        vineRopeDetachPendingUntil = -1f;
        fallingFromVineRope = false;
        climbingLungeActive = false;
        activeClimbingLungeFrame = null;
        StopCurrentRoutine();
        if (animationState != AnimationState.None)
        {
            animationState = AnimationState.None;
            currentFrame = null;
            RestoreVanillaMouth();
        }
    }

    private void OnDestroy()
    {
        // Unlike OnDisable, also clears the Scoutmaster face and its requested eyes.
        ResetScoutmasterExpression();
        RestoreSlipEyes();
        EndBoostExpression();
        RestorePersistentMouthOverride();
        bugleMouthHeld = false;
        bugleMouthReleaseAt = -1f;
        wasCharacterSliding = false;
        ResetExhaustionSighTimer();
        StopCurrentRoutine();
        wasVineRopeClimbing = false;
        vineRopeInertiaSliding = false;
        vineRopeSlideCandidateSince = -1f;
        vineRopeDetachPendingUntil = -1f;
        fallingFromVineRope = false;
        climbingLungeActive = false;
        activeClimbingLungeFrame = null;
        if (animationState != AnimationState.None)
        {
            animationState = AnimationState.None;
            currentFrame = null;
            RestoreVanillaMouth();
        }
    }

    private AnimationState animationState = AnimationState.None;

    private FaceState localFaceState = FaceState.None;
    private FaceState remoteFaceState = FaceState.None;

    /// <summary>
    /// Starts at 1 because frame 0 of the slide frames is the low-stamina frame.
    /// </summary>
    private int climbFrameIndex = 1;

    /// <summary>
    /// -1 means no slide candidate and no pending detach window.
    /// </summary>
    private float vineRopeSlideCandidateSince = -1f;
    private float vineRopeDetachPendingUntil = -1f;

    /// <summary>
    /// Cooldown stamps start at -10 so the first event passes every cooldown: at unscaled time 0.5
    /// the gap is already 10.5 s.
    /// </summary>
    private float lastHelpHandExpressionAt = -10f;
    private float lastBoostExpressionAt = -10f;
    private float lastHitExpressionEventAt = -10f;
    private float lastHitExpressionStartedAt = -10f;
    private float lastFallInjuryExpressionAt = -10f;
    private float lastZombieBiteBroadcastAt = -10f;
    private float lastZombieBiteExpressionStartedAt = -10f;
    private float lastKickExpressionEventAt = -10f;
    private float lastKickImpactEventAt = -10f;
    /// <summary>
    /// Three independent snapshot sets: native (taken once), boost (per boost face) and face (per
    /// face-eyes episode); each restore writes back only its own set.
    /// </summary>
    private readonly List<EyePropertyBlockSnapshot> nativeEyeSnapshots = new List<EyePropertyBlockSnapshot>();
    private readonly List<EyePropertyBlockSnapshot> boostEyeSnapshots = new List<EyePropertyBlockSnapshot>();
    private readonly List<EyePropertyBlockSnapshot> faceEyeSnapshots = new List<EyePropertyBlockSnapshot>();
    /// <summary>
    /// Scratch block used by the face-eyes layer and SetActiveExpressionEyes; it is refilled from
    /// the renderer before each use.
    /// </summary>
    private readonly MaterialPropertyBlock faceEyeExpressionBlock = new MaterialPropertyBlock();
    /// <summary>
    /// -1 while airborne, or before a landing during a knockback.
    /// </summary>
    private float explosiveBombGroundedSince = -1f;
    private int trackedScoutmasterViewId = -1;
    private int scoutmasterWarningScoutmasterId = -1;

    private float lastSlipEyesStartedAt = -10f;

    private float bugleMouthReleaseAt = -1f;

    private float outahandMouthEndTime = -1f;

    private float sweatPhaseStartedAt = -1f;

    /// <summary>
    /// One eye material slot: the renderer, the slot index and its property block as it was before
    /// the change.
    /// </summary>
    private sealed class EyePropertyBlockSnapshot
    {
        internal Renderer Renderer;
        internal int MaterialIndex;
        internal MaterialPropertyBlock OriginalBlock;
    }

    // Multiple Character controllers query the same global Scoutmaster. Cache
    // that lookup for one rendered frame.
    internal static class PrimaryScoutmasterLookupCache
    {
        private static int cachedFrame = -1;
        private static Scoutmaster cachedScoutmaster;
        private static bool cachedFound;
        /// <summary>
        /// Cached per Time.frameCount, and a failed lookup is cached for the frame too, so each
        /// frame calls GetPrimaryScoutmaster at most once.
        /// </summary>
        internal static bool TryGet(out Scoutmaster scoutmaster)
        {
            int frame = Time.frameCount;
            if (cachedFrame != frame)
            {
                cachedFrame = frame;
                Scoutmaster resolved;
                cachedFound = Scoutmaster.GetPrimaryScoutmaster(out resolved);
                cachedScoutmaster = cachedFound ? resolved : null;
            }
            scoutmaster = cachedScoutmaster;
            return cachedFound && scoutmaster != null;
        }
    }

    /// <summary>
    /// Sent as ints by RPC_SyncFaceState, which accepts 0 through LongFall; renumbering changes
    /// what peers receive.
    /// </summary>
    private enum FaceState
    {
        None = 0,
        ClimbLowStamina = 1,
        ClimbExhausted = 2,
        FallingFromStamina = 3,
        VineRopeInertiaSlide = 4,
        FallingFromVineRope = 5,
        LongFall = 6
    }

    /// <summary>
    /// Sent as ints by the mouth animation RPC, which accepts 0 through DrinkingEnd.
    /// </summary>
    private enum AnimationState
    {
        None = 0,
        Biting = 1,
        Chewing = 2,
        Sighing = 3,
        Drinking = 4,
        DrinkingEnd = 5
    }

    /// <summary>
    /// Values 1 to 5 are the target sequence and 6 to 7 the bystander reaction;
    /// IsScoutmasterTargetPhase lists the first group.
    /// </summary>
    private enum ScoutmasterFacePhase
    {
        None = 0,
        TargetSelected = 1,
        TargetRevealMouth3 = 2,
        TargetRevealMouth4 = 3,
        TargetLoop = 4,
        TargetChase = 5,
        BystanderInitial = 6,
        BystanderFine = 7
    }

    /// <summary>
    /// ApplyAimingWeaponFaceState clamps received ints to 0..5, matching these values.
    /// </summary>
    private enum AimingWeaponFaceState
    {
        None = 0,
        HoldingAim = 1,
        FiredMouth1 = 2,
        FiredMouth2 = 3,
        BlowpipeHolding = 4,
        BlowpipeFired = 5
    }
}
