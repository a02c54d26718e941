/*
 * Loads face textures and one overlay material from a Unity AssetBundle file into static fields,
 * grouped by expression. Load resets the fields, opens the bundle and indexes its Texture2D assets
 * by name without regard to case. It then fills each group either from fixed names or through
 * LoadNumberedFrames for sequences with numbered suffixes. Only the eating bite and chewing
 * sequences are required: a gap there makes Load return false, while any other incomplete group is
 * logged and then emptied, cleared or left partly filled, according to that group's own rule.
 * IsReady and IsDrinkReady repeat the size tests Load applies, and the bundle is unloaded in a
 * finally block with Unload(false), which keeps the loaded assets usable through these fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

/// <summary>
/// Loads the replacement mouth and eye textures from the AssetBundle.
/// </summary>
internal static class MouthAnimationAssets
{
    /// <summary>
    /// Bite sequence EatMouth_0..EatMouth_8 in order. Arrays start as Array.Empty so length checks
    /// work before Load runs, with no null test.
    /// </summary>
    internal static Texture2D[] EatingFrames = Array.Empty<Texture2D>();
    /// <summary>
    /// Chewing sequence EatMouthEnd_0..EatMouthEnd_6; IsReady needs exactly seven entries here.
    /// </summary>
    internal static Texture2D[] EatingEndFrames = Array.Empty<Texture2D>();
    /// <summary>
    /// Hold frames of any count from 0 upward; emptied together with DrinkingEndFrames unless that
    /// array has exactly six frames.
    /// </summary>
    internal static Texture2D[] DrinkingFrames = Array.Empty<Texture2D>();
    internal static Texture2D[] DrinkingEndFrames = Array.Empty<Texture2D>();
    /// <summary>
    /// Exactly two frames, SighMouth_0 and SighMouth_1, or empty.
    /// </summary>
    internal static Texture2D[] SighFrames = Array.Empty<Texture2D>();
    /// <summary>
    /// Booster mouth, cleared together with CrouchEyesTexture so the two are both null or both set
    /// after Load.
    /// </summary>
    internal static Texture2D CrouchMouthTexture;
    /// <summary>
    /// Boostee mouth from CrouchMouth_1, kept or missing independently of the booster pair.
    /// </summary>
    internal static Texture2D CrouchBoosteeMouthTexture;
    internal static Texture2D CrouchEyesTexture;

    /// <summary>
    /// The three zombie-bite textures are not cleared as a group, so any one of them can be null
    /// while the others are set.
    /// </summary>
    internal static Texture2D ZombieBiteMouthPhase0Texture;
    internal static Texture2D ZombieBiteMouthPhase1Texture;
    internal static Texture2D ZombieBiteEyesTexture;

    /// <summary>
    /// Hit and kick textures are cleared as groups: a missing member nulls the whole pair or
    /// triple.
    /// </summary>
    internal static Texture2D HitMouthTexture;
    internal static Texture2D HitEyesTexture;
    internal static Texture2D KickMouthTexture;
    internal static Texture2D KickEyesTexture;
    internal static Texture2D KickImpactEyesTexture;

    /// <summary>
    /// Single optional textures such as this one are null when their name is absent from the
    /// bundle.
    /// </summary>
    internal static Texture2D VineRopeMouthTexture;

    /// <summary>
    /// Falling mouth and falling eyes load independently of each other.
    /// </summary>
    internal static Texture2D FallingFrame;
    internal static Texture2D FallingEyes0Texture;
    internal static Texture2D BugleMouthTexture;
    internal static Texture2D SlipEyesTexture;

    internal static Texture2D OutahandMouthTexture;

    /// <summary>
    /// Each aiming texture is kept if found, even when the rest of its group is missing.
    /// </summary>
    internal static Texture2D AimingMouth0Texture;
    internal static Texture2D AimingMouth1Texture;
    internal static Texture2D AimingMouth2Texture;
    internal static Texture2D AimingMouth3Texture;
    internal static Texture2D AimingMouth4Texture;
    internal static Texture2D AimingEyes0Texture;

    /// <summary>
    /// Either exactly eight read frames or empty.
    /// </summary>
    internal static Texture2D[] ReadMouthFrames = Array.Empty<Texture2D>();
    /// <summary>
    /// Campfire sequences must have exactly 3 eye frames, 5 hold mouths and 4 celebration mouths;
    /// each is emptied on its own if its count differs.
    /// </summary>
    internal static Texture2D[] CampfireOnEyes = Array.Empty<Texture2D>();
    internal static Texture2D[] CampfireOnMouth = Array.Empty<Texture2D>();
    internal static Texture2D[] CampfireGreatMouth = Array.Empty<Texture2D>();

    /// <summary>
    /// Explosive spore bomb and spore/poison bomb textures are never cleared as groups; each field
    /// is present or null on its own.
    /// </summary>
    internal static Texture2D SporeBombExploMouth0Texture;
    internal static Texture2D SporeBombExploMouth1Texture;
    internal static Texture2D SporeBombExploMouth2Texture;
    internal static Texture2D SporeBombExploEyes0Texture;
    internal static Texture2D SporeBombExploEyes1Texture;

    internal static Texture2D SporeExploEyes0Texture;
    internal static Texture2D SporeExploMouth0Texture;
    internal static Texture2D SporeExploMouth1Texture;
    internal static Texture2D SporeExploMouth2Texture;

    internal static Texture2D ScoutmasterMouth0Texture;
    /// <summary>
    /// Either the three loop frames in name order or empty; the other Scoutmaster fields are kept
    /// individually.
    /// </summary>
    internal static Texture2D[] ScoutmasterLoopFrames = Array.Empty<Texture2D>();
    internal static Texture2D ScoutmasterMouth2Texture;
    internal static Texture2D ScoutmasterMouth3Texture;
    internal static Texture2D ScoutmasterMouth4Texture;
    internal static Texture2D FineScoutmasterMouth0Texture;
    internal static Texture2D ScoutmasterEyes0Texture;
    internal static Texture2D ScoutmasterEyes1Texture;

    /// <summary>
    /// Four slots whose first entry may be null; emptied only when one of slots 1 to 3 is missing.
    /// </summary>
    internal static Texture2D[] ClimbSlideFrames = Array.Empty<Texture2D>();
    internal static Texture2D[] ClimbingLungeFrames = Array.Empty<Texture2D>();

    /// <summary>
    /// Three injury mouths and two injury eyes, or both arrays empty.
    /// </summary>
    internal static Texture2D[] InjuryMouthTextures = Array.Empty<Texture2D>();
    internal static Texture2D[] InjuryEyesTextures = Array.Empty<Texture2D>();

    /// <summary>
    /// Three slots that stay allocated even when some entries are null.
    /// </summary>
    internal static Texture2D[] HelpHandMouthTextures = Array.Empty<Texture2D>();

    /// <summary>
    /// First bundle material named M_ExpressiveScouts_SweatOverlay ignoring case, or null.
    /// </summary>
    internal static Material SweatOverlayMaterial;

    internal static bool IsReady
    {
        // True only when both eating sequences have the exact sizes Load builds, 9 and 7. Before
        // Load both arrays are empty, so this is false.
        get { return EatingFrames.Length == 9 && EatingEndFrames.Length == 7; }
    }

    internal static bool IsDrinkReady
    {
        get
        {
            // Same test Load applies after loading the drink sequences: at least one hold frame
            // and exactly six end frames. Load empties both arrays when the test fails, so a
            // failed drink load also reads as false here.
            if (DrinkingFrames.Length == 0 || DrinkingEndFrames.Length != 6) return false;
            return true;
        }
    }

    /// <summary>
    /// Returns the textures named prefix plus a non-negative integer, ordered by that integer. It
    /// returns an empty array when there are none or when the numbers do not form a gap-free run
    /// from 0. Two names that parse to the same number, such as prefix01 and prefix1, share one
    /// index, and the one enumerated later replaces the other.
    /// </summary>
    private static Texture2D[] LoadNumberedFrames(
        Dictionary<string, Texture2D> textureMap,
        string prefix,
        string description,
        ManualLogSource logger)
    {
        // Keyed by parsed index, so the ordered copy below can be filled by position.
        SortedDictionary<int, Texture2D> frames = new SortedDictionary<int, Texture2D>();

        foreach (KeyValuePair<string, Texture2D> kvp in textureMap)
        {
            // Matching ignores case, in line with the case-insensitive texture map Load passes in.
            if (!kvp.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            string suffix = kvp.Key.Substring(prefix.Length);
            int index;

            // A remainder that is not an integer, or is negative, skips only that texture, not the
            // whole sequence.
            if (!int.TryParse(suffix, out index) || index < 0) continue;

            frames[index] = kvp.Value;
        }

        // Nothing matched the prefix: the caller gets an empty array and decides whether the group
        // is disabled.
        if (frames.Count == 0)
        {
            logger.LogWarning("No " + description + " frames found with prefix '" + prefix + "'.");
            return Array.Empty<Texture2D>();
        }

        // The size is the number of distinct indices, so the run is complete only if those indices
        // are exactly 0..Count-1. For example, indices 0, 1 and 3 give Count 3; at i = 2 there is
        // no entry, so a warning is logged and an empty array is returned.
        Texture2D[] ordered = new Texture2D[frames.Count];

        for (int i = 0; i < ordered.Length; i++)
        {
            Texture2D frame;

            // Besides a gap, a stored texture that Unity compares equal to null also counts as
            // missing.
            if (!frames.TryGetValue(i, out frame) || frame == null)
            {
                logger.LogWarning(
                    "The " + description +
                    " sequence has a missing frame index " + i +
                    ". Expected contiguous names starting at " + prefix + "0.");
                return Array.Empty<Texture2D>();
            }

            ordered[i] = frame;
        }

        logger.LogInfo(
            "Loaded " + description + " sequence: " +
            prefix + "0.." + (ordered.Length - 1) +
            " (" + ordered.Length + " frames).");

        return ordered;
    }

    /// <summary>
    /// Returns IsReady, so true means only that both eating sequences loaded; every other group is
    /// optional and is judged by its own fields. Each call starts from reset fields, so textures
    /// from an earlier call do not carry over.
    /// </summary>
    internal static bool Load(string path, ManualLogSource logger)
    {
        // Reset before any check, so each early return below leaves the optional groups empty or
        // null rather than holding textures from a previous call.
        EatingFrames = Array.Empty<Texture2D>();
        EatingEndFrames = Array.Empty<Texture2D>();
        DrinkingFrames = Array.Empty<Texture2D>();
        DrinkingEndFrames = Array.Empty<Texture2D>();
        SighFrames = Array.Empty<Texture2D>();
        CrouchMouthTexture = null;
        CrouchBoosteeMouthTexture = null;
        CrouchEyesTexture = null;
        ZombieBiteMouthPhase0Texture = null;
        ZombieBiteMouthPhase1Texture = null;
        ZombieBiteEyesTexture = null;
        HitMouthTexture = null;
        HitEyesTexture = null;
        KickMouthTexture = null;
        KickEyesTexture = null;
        KickImpactEyesTexture = null;
        InjuryMouthTextures = Array.Empty<Texture2D>();
        InjuryEyesTextures = Array.Empty<Texture2D>();
        ClimbSlideFrames = Array.Empty<Texture2D>();
        VineRopeMouthTexture = null;
        HelpHandMouthTextures = Array.Empty<Texture2D>();
        BugleMouthTexture = null;
        SlipEyesTexture = null;
        OutahandMouthTexture = null;
        ReadMouthFrames = Array.Empty<Texture2D>();
        CampfireOnEyes = Array.Empty<Texture2D>();
        CampfireOnMouth = Array.Empty<Texture2D>();
        CampfireGreatMouth = Array.Empty<Texture2D>();
        AimingMouth0Texture = null;
        AimingMouth1Texture = null;
        AimingMouth2Texture = null;
        AimingMouth3Texture = null;
        AimingMouth4Texture = null;
        AimingEyes0Texture = null;
        SporeBombExploMouth0Texture = null;
        SporeBombExploMouth1Texture = null;
        SporeBombExploMouth2Texture = null;
        SporeBombExploEyes0Texture = null;
        SporeBombExploEyes1Texture = null;
        SporeExploEyes0Texture = null;
        SporeExploMouth0Texture = null;
        SporeExploMouth1Texture = null;
        SporeExploMouth2Texture = null;
        ScoutmasterMouth0Texture = null;
        ScoutmasterMouth2Texture = null;
        ScoutmasterMouth3Texture = null;
        ScoutmasterMouth4Texture = null;
        FineScoutmasterMouth0Texture = null;
        ScoutmasterLoopFrames = Array.Empty<Texture2D>();
        ScoutmasterEyes0Texture = null;
        ScoutmasterEyes1Texture = null;
        ClimbingLungeFrames = Array.Empty<Texture2D>();
        FallingFrame = null;
        FallingEyes0Texture = null;
        SweatOverlayMaterial = null;

        // Returning here happens before a bundle exists, so the finally block that unloads it is
        // not involved.
        if (!File.Exists(path))
        {
            logger.LogError("AssetBundle not found: " + path);
            return false;
        }

        // Unity's LoadFromFile gives null when the file cannot be opened as a bundle; this exit is
        // also outside the try, with nothing to unload.
        AssetBundle bundle = AssetBundle.LoadFromFile(path);

        if (bundle == null)
        {
            logger.LogError("Failed to load AssetBundle!");
            return false;
        }

        // Everything that uses the bundle runs inside this try, so the finally block unloads it on
        // every exit, including the early returns for missing eating frames.
        try
        {
            // Lookups ignore case, so EatMouth_0 also finds eatmouth_0. If two textures have names
            // that differ only in case, or the same name, the one enumerated last is kept.
            Dictionary<string, Texture2D> textures =
                new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
            Texture2D[] allTextures = bundle.LoadAllAssets<Texture2D>();

            foreach (Texture2D texture in allTextures)
            {
                // Null assets are skipped, so a key that is present never maps to a stored null
                // from this loop.
                if (texture == null) continue;

                textures[texture.name] = texture;
                logger.LogInfo("Loaded texture: " + texture.name);
            }

            // Required group: each of EatMouth_0..EatMouth_8 must exist, and the first gap ends
            // Load with false.
            EatingFrames = new Texture2D[9];

            for (int i = 0; i < EatingFrames.Length; i++)
            {
                string key = "EatMouth_" + i;

                // TryGetValue writes straight into the slot. On a miss that slot becomes null and
                // the array stays nine long, but IsReady is still false because EatingEndFrames is
                // empty from the reset.
                if (!textures.TryGetValue(key, out EatingFrames[i]))
                {
                    logger.LogError("Missing bite texture: " + key);
                    return false;
                }
            }

            // Also required; on a gap this array is emptied before returning, so IsReady reports
            // false.
            EatingEndFrames = new Texture2D[7];

            for (int i = 0; i < EatingEndFrames.Length; i++)
            {
                string key = "EatMouthEnd_" + i;

                if (!textures.TryGetValue(key, out EatingEndFrames[i]))
                {
                    logger.LogError("Missing chewing texture: " + key);
                    EatingEndFrames = Array.Empty<Texture2D>();
                    return false;
                }
            }

            // Drink sequences go through LoadNumberedFrames, so the hold run can be any length as
            // long as its numbering starts at 0 with no gaps.
            DrinkingFrames = LoadNumberedFrames(
                textures,
                "DrinkMouth_",
                "drink",
                logger);

            DrinkingEndFrames = LoadNumberedFrames(
                textures,
                "DrinkMouthEnd_",
                "drink-end",
                logger);

            // Drinking is optional but all-or-nothing. For example, hold frames 0..3 with end
            // frames 0..4 give hold=4 and end=5, which fails the exact-six rule, so both arrays
            // are cleared.
            if (DrinkingFrames.Length > 0 && DrinkingEndFrames.Length == 6)
            {
                logger.LogInfo(
                    "Loaded drink animation: " +
                    DrinkingFrames.Length + " hold frames + 6 consumed/end frames " +
                    "(DrinkMouthEnd_0..5).");
            }
            else
            {
                logger.LogWarning(
                    "Drink animation disabled: expected DrinkMouth_0..N and exactly " +
                    "DrinkMouthEnd_0..5. Found hold=" + DrinkingFrames.Length +
                    ", end=" + DrinkingEndFrames.Length + ".");

                DrinkingFrames = Array.Empty<Texture2D>();
                DrinkingEndFrames = Array.Empty<Texture2D>();
            }

            // Both sigh frames are needed. The loop still checks every key, so each missing one is
            // logged before the group is cleared.
            SighFrames = new Texture2D[2];
            bool sighReady = true;

            for (int i = 0; i < SighFrames.Length; i++)
            {
                string key = "SighMouth_" + i;

                if (!textures.TryGetValue(key, out SighFrames[i]))
                {
                    logger.LogWarning("Missing sigh texture: " + key);
                    sighReady = false;
                }
                else
                {
                    logger.LogInfo("Loaded exhaustion sigh frame: " + key);
                }
            }

            if (!sighReady)
            {
                SighFrames = Array.Empty<Texture2D>();
                logger.LogWarning(
                    "Exhaustion sigh animation disabled. Add SighMouth_0 and " +
                    "SighMouth_1 to the AssetBundle.");
            }

            // CrouchMouth_1 is looked up here but judged on its own below, so it can stay loaded
            // even when the booster pair is cleared.
            textures.TryGetValue("CrouchMouth_0", out CrouchMouthTexture);
            textures.TryGetValue("CrouchMouth_1", out CrouchBoosteeMouthTexture);
            textures.TryGetValue("CrouchEyes_0", out CrouchEyesTexture);
            // Booster mouth and eyes form a pair: if either is missing, both are nulled. The
            // boostee mouth is not touched here.
            if (CrouchMouthTexture == null || CrouchEyesTexture == null)
            {
                CrouchMouthTexture = null;
                CrouchEyesTexture = null;
                logger.LogWarning(
                    "Pal Jump booster expression disabled. Add CrouchMouth_0 and " +
                    "CrouchEyes_0 to the AssetBundle.");
            }
            else
            {
                logger.LogInfo("Loaded Pal Jump booster textures: CrouchMouth_0 + CrouchEyes_0");
            }

            if (CrouchBoosteeMouthTexture == null)
            {
                logger.LogWarning(
                    "Pal Jump boostee mouth expression disabled. Add CrouchMouth_1 to the " +
                    "AssetBundle.");
            }
            else
            {
                logger.LogInfo("Loaded Pal Jump boostee mouth texture: CrouchMouth_1");
            }

            // A partial zombie-bite set is only logged, not cleared. The textures that were found
            // stay assigned, so each one must be null-checked on its own.
            textures.TryGetValue("ZomBiteMouth_0", out ZombieBiteMouthPhase0Texture);
            textures.TryGetValue("ZomBiteMouth_1", out ZombieBiteMouthPhase1Texture);
            textures.TryGetValue("ZomBiteEyes_0", out ZombieBiteEyesTexture);
            if (ZombieBiteMouthPhase0Texture == null ||
                ZombieBiteMouthPhase1Texture == null ||
                ZombieBiteEyesTexture == null)
            {
                logger.LogWarning(
                    "Zombie bite expression disabled. Add ZomBiteMouth_0, ZomBiteMouth_1 and " +
                    "ZomBiteEyes_0 to the AssetBundle.");
            }
            else
            {
                logger.LogInfo(
                    "Loaded zombie bite face: phase 0 ZomBiteMouth_0 + ZomBiteEyes_0; " +
                    "phase 1 ZomBiteMouth_1 + original eyes.");
            }

            // Hit mouth and eyes are kept only as a pair.
            textures.TryGetValue("HitMouth_0", out HitMouthTexture);
            textures.TryGetValue("HitEyes_0", out HitEyesTexture);
            if (HitMouthTexture == null || HitEyesTexture == null)
            {
                HitMouthTexture = null;
                HitEyesTexture = null;
                logger.LogWarning("Bonk hit expression disabled. Add HitMouth_0 and HitEyes_0 to the AssetBundle.");
            }
            else
            {
                logger.LogInfo("Loaded bonk hit expression textures: HitMouth_0 + HitEyes_0");
            }

            // All three kick textures are needed; if any is missing, the whole set is nulled.
            textures.TryGetValue("KickMouth_0", out KickMouthTexture);
            textures.TryGetValue("KickEyes_0", out KickEyesTexture);
            textures.TryGetValue("KickEyes_1", out KickImpactEyesTexture);
            if (KickMouthTexture == null || KickEyesTexture == null || KickImpactEyesTexture == null)
            {
                KickMouthTexture = null;
                KickEyesTexture = null;
                KickImpactEyesTexture = null;
                logger.LogWarning(
                    "Two-phase kick expression disabled. Add KickMouth_0, KickEyes_0 and " +
                    "KickEyes_1 to the AssetBundle.");
            }
            else
            {
                logger.LogInfo(
                    "Loaded two-phase kick expression textures: KickMouth_0 + KickEyes_0 (wind-up) + " +
                    "KickEyes_1 (impact).");
            }

            // Three mouths and two eyes, all required. A gap in either loop clears both arrays, so
            // their lengths are either 3 and 2 or 0 and 0.
            InjuryMouthTextures = new Texture2D[3];
            InjuryEyesTextures = new Texture2D[2];
            bool injuryReady = true;

            for (int i = 0; i < InjuryMouthTextures.Length; i++)
            {
                string key = "InjuriMouth_" + i;

                if (!textures.TryGetValue(key, out InjuryMouthTextures[i]))
                {
                    logger.LogWarning("Missing fall injury mouth texture: " + key);
                    injuryReady = false;
                }
                else
                {
                    logger.LogInfo("Loaded fall injury mouth texture: " + key);
                }
            }

            for (int i = 0; i < InjuryEyesTextures.Length; i++)
            {
                string key = "InjuriEyes_" + i;

                if (!textures.TryGetValue(key, out InjuryEyesTextures[i]))
                {
                    logger.LogWarning("Missing fall injury eyes texture: " + key);
                    injuryReady = false;
                }
                else
                {
                    logger.LogInfo("Loaded fall injury eyes texture: " + key);
                }
            }

            if (!injuryReady)
            {
                InjuryMouthTextures = Array.Empty<Texture2D>();
                InjuryEyesTextures = Array.Empty<Texture2D>();
                logger.LogWarning(
                    "Fall injury expressions disabled. Add InjuriMouth_0, InjuriMouth_1, InjuriMouth_2, " +
                    "InjuriEyes_0 and InjuriEyes_1 to the AssetBundle.");
            }
            else
            {
                logger.LogInfo(
                    "Loaded fall injury face textures: weak=InjuriMouth_0 + InjuriEyes_0, " +
                    "medium=InjuriMouth_1 + InjuriEyes_0, strong=InjuriMouth_2 + InjuriEyes_1.");
            }

            // Four slots where index 0 is optional: a missing 0 does not set climbReady to false,
            // and only a missing 1, 2 or 3 does.
            ClimbSlideFrames = new Texture2D[4];
            bool climbReady = true;

            for (int i = 0; i < ClimbSlideFrames.Length; i++)
            {
                string key = "Mouth_ClimbSlide_" + i;

                if (!textures.TryGetValue(key, out ClimbSlideFrames[i]))
                {
                    logger.LogWarning("Missing climbing texture: " + key);
                    if (i != 0) climbReady = false;
                }
                else
                {
                    logger.LogInfo("Loaded climbing expression: " + key);
                }
            }

            // Any missing frame among 1..3 drops the whole group, including a slot 0 that was
            // found.
            if (!climbReady)
            {
                ClimbSlideFrames = Array.Empty<Texture2D>();
                logger.LogWarning(
                    "Exhausted climbing expressions disabled. Mouth_ClimbSlide_1, _2 and " +
                    "_3 are required.");
            }
            else if (ClimbSlideFrames[0] == null)
            {
                logger.LogWarning(
                    "Mouth_ClimbSlide_0 is missing. The 3-frame vine/rope/chain exhaustion loop remains " +
                    "enabled, but the separate low-stamina wall-climb face will be skipped.");
            }

            // Assigned only when found; otherwise the field keeps the null from the reset.
            if (textures.TryGetValue("VineRopeMouth_0", out Texture2D vineRopeMouth))
            {
                VineRopeMouthTexture = vineRopeMouth;
                logger.LogInfo(
                    "Loaded vine/rope/chain grab expression: VineRopeMouth_0");
            }
            else
            {
                logger.LogWarning(
                    "VineRopeMouth_0 not found. The short vine/rope/chain grab " +
                    "expression will be disabled.");
            }

            // The falling mouth and falling eyes are looked up separately, so the eyes can be
            // absent while the mouth is present.
            if (textures.TryGetValue("FallingMouth_0", out Texture2D fallingMouth))
            {
                FallingFrame = fallingMouth;
                logger.LogInfo("Loaded falling expression: FallingMouth_0");
            }
            else
            {
                logger.LogWarning("FallingMouth_0 not found.");
            }

            if (textures.TryGetValue("FallingEyes_0", out Texture2D fallingEyes))
            {
                FallingEyes0Texture = fallingEyes;
                logger.LogInfo("Loaded falling eyes expression: FallingEyes_0");
            }
            else
            {
                logger.LogWarning("FallingEyes_0 not found. Long-fall expression will use FallingMouth_0 with normal eyes.");
            }

            // Unlike other groups, missing Helping Hand slots do not clear the array. It stays
            // three long with nulls in the missing slots, so each slot must be null-checked rather
            // than testing the length.
            HelpHandMouthTextures = new Texture2D[3];
            bool helpHandReady = true;

            for (int i = 0; i < HelpHandMouthTextures.Length; i++)
            {
                string key = "HelpHand_" + i;

                if (!textures.TryGetValue(key, out HelpHandMouthTextures[i]))
                {
                    logger.LogWarning("Missing Helping Hand mouth texture: " + key);
                    helpHandReady = false;
                }
                else
                {
                    logger.LogInfo("Loaded Helping Hand mouth texture: " + key);
                }
            }

            if (!helpHandReady)
            {
                logger.LogWarning(
                    "Some Helping Hand textures are missing. The pulled-player reaction " +
                    "needs HelpHand_0 + HelpHand_1; the helper reaction needs HelpHand_2. " +
                    "Available role reactions will remain enabled.");
            }

            if (textures.TryGetValue("BugleMouth_0", out Texture2D bugleMouth))
            {
                BugleMouthTexture = bugleMouth;
                logger.LogInfo("Loaded bugle mouth texture: BugleMouth_0");
            }
            else
            {
                logger.LogWarning("BugleMouth_0 not found. Bugle mouth expression will be disabled.");
            }

            if (textures.TryGetValue("SlipEyes_0", out Texture2D slipEyes))
            {
                SlipEyesTexture = slipEyes;
                logger.LogInfo("Loaded slip eyes texture: SlipEyes_0");
            }
            else
            {
                logger.LogWarning(
                    "SlipEyes_0 not found. Slip eye expression will remain disabled until this texture " +
                    "is added to the AssetBundle.");
            }

            if (textures.TryGetValue("OutahandMouth_0", out Texture2D outahandMouth))
            {
                OutahandMouthTexture = outahandMouth;
                logger.LogInfo("Loaded outstretched-hand mouth texture: OutahandMouth_0");
            }
            else
            {
                logger.LogWarning(
                    "OutahandMouth_0 not found. The reaching mouth expression will be disabled.");
            }

            // Scoutmaster singles are assigned one by one and are never cleared when others are
            // missing.
            textures.TryGetValue("ScoutmasterMouth_0", out ScoutmasterMouth0Texture);
            textures.TryGetValue("ScoutmasterMouth_2", out ScoutmasterMouth2Texture);
            textures.TryGetValue("ScoutmasterMouth_3", out ScoutmasterMouth3Texture);
            textures.TryGetValue("ScoutmasterMouth_4", out ScoutmasterMouth4Texture);
            textures.TryGetValue("FineScoutmasterMouth_0", out FineScoutmasterMouth0Texture);
            textures.TryGetValue("ScoutmasterEyes_0", out ScoutmasterEyes0Texture);
            textures.TryGetValue("ScoutmasterEyes_1", out ScoutmasterEyes1Texture);

            // The dotted suffixes 1.1 and 1.2 are not integers, so int.TryParse in
            // LoadNumberedFrames would reject them. The names are therefore listed here, and the
            // array order follows this list.
            ScoutmasterLoopFrames = new Texture2D[3];
            string[] loopNames =
            {
                "ScoutmasterMouth_1",
                "ScoutmasterMouth_1.1",
                "ScoutmasterMouth_1.2"
            };
            bool loopReady = true;

            for (int i = 0; i < loopNames.Length; i++)
            {
                if (!textures.TryGetValue(loopNames[i], out ScoutmasterLoopFrames[i]))
                {
                    logger.LogWarning("Missing Scoutmaster loop texture: " + loopNames[i]);
                    loopReady = false;
                }
                else
                {
                    logger.LogInfo("Loaded Scoutmaster loop texture: " + loopNames[i]);
                }
            }

            // The loop is all-or-nothing: any missing name empties the array.
            if (!loopReady)
                ScoutmasterLoopFrames = Array.Empty<Texture2D>();

            // This pass only logs which reaction textures exist; it changes no field.
            string[] scoutmasterReactionNames =
            {
                "ScoutmasterMouth_0", "ScoutmasterMouth_2", "ScoutmasterMouth_3",
                "ScoutmasterMouth_4", "FineScoutmasterMouth_0", "ScoutmasterEyes_0",
                "ScoutmasterEyes_1"
            };
            foreach (string name in scoutmasterReactionNames)
            {
                if (!textures.ContainsKey(name))
                    logger.LogWarning("Missing Scoutmaster reaction texture: " + name);
                else
                    logger.LogInfo("Loaded Scoutmaster reaction texture: " + name);
            }

            // The result only feeds the log line below; no Scoutmaster field is cleared when it is
            // false.
            bool scoutmasterReady = ScoutmasterMouth0Texture != null &&
                ScoutmasterMouth2Texture != null &&
                ScoutmasterMouth3Texture != null &&
                ScoutmasterMouth4Texture != null && FineScoutmasterMouth0Texture != null &&
                ScoutmasterLoopFrames.Length == 3 &&
                ScoutmasterEyes0Texture != null &&
                ScoutmasterEyes1Texture != null;
            logger.LogInfo("Scoutmaster facial reactions: " + (scoutmasterReady
                ? "enabled"
                : "partially disabled; check missing texture warnings"));

            // The six aiming textures are kept whether or not their group is complete; the
            // warnings below name each group that lacks a texture.
            textures.TryGetValue("AimingMouth_0", out AimingMouth0Texture);
            textures.TryGetValue("AimingMouth_1", out AimingMouth1Texture);
            textures.TryGetValue("AimingMouth_2", out AimingMouth2Texture);
            textures.TryGetValue("AimingMouth_3", out AimingMouth3Texture);
            textures.TryGetValue("AimingMouth_4", out AimingMouth4Texture);
            textures.TryGetValue("AimingEyes_0", out AimingEyes0Texture);
            logger.LogInfo("Aiming face textures: launcher _0 + eyes=" +
                (AimingMouth0Texture != null && AimingEyes0Texture != null) +
                ", launcher _1/_2=" + (AimingMouth1Texture != null && AimingMouth2Texture != null) +
                ", blowpipe _3/_4=" + (AimingMouth3Texture != null && AimingMouth4Texture != null) + ".");
            if (AimingMouth0Texture == null || AimingEyes0Texture == null)
                logger.LogWarning("Launcher aiming requires AimingMouth_0 and AimingEyes_0.");
            if (AimingMouth1Texture == null || AimingMouth2Texture == null)
                logger.LogWarning("Launcher post-shot sequence requires AimingMouth_1 and AimingMouth_2.");
            if (AimingMouth3Texture == null || AimingMouth4Texture == null)
                logger.LogWarning("Blowpipe sequence requires AimingMouth_3 and AimingMouth_4.");

            // Exactly eight contiguous frames are accepted. A longer run such as
            // ReadMouth_0..ReadMouth_9 gives length 10 and is discarded like a short one.
            ReadMouthFrames = LoadNumberedFrames(textures, "ReadMouth_", "read/held-item mouth", logger);
            if (ReadMouthFrames.Length != 8)
            {
                logger.LogWarning("Read/held-item mouth animation disabled: expected exactly ReadMouth_0..ReadMouth_7, found " +
                    ReadMouthFrames.Length + " contiguous frames.");
                ReadMouthFrames = Array.Empty<Texture2D>();
            }
            else
            {
                logger.LogInfo("Read/held-item mouth animation enabled with 8 frames.");
            }

            // Each campfire sequence is checked against its own exact count and cleared
            // independently, so the eyes can load while a mouth set is dropped.
            CampfireOnEyes = LoadNumberedFrames(textures, "CampfireOnEyes_", "campfire-on eyes", logger);
            CampfireOnMouth = LoadNumberedFrames(textures, "CampfireOnMouth_", "campfire-on mouth", logger);
            CampfireGreatMouth = LoadNumberedFrames(textures, "CampfireGreatMouth_", "campfire-great mouth", logger);

            if (CampfireOnEyes.Length != 3)
            {
                logger.LogWarning("Campfire holding eyes require CampfireOnEyes_0.._2; found " + CampfireOnEyes.Length + ".");
                CampfireOnEyes = Array.Empty<Texture2D>();
            }

            if (CampfireOnMouth.Length != 5)
            {
                logger.LogWarning("Campfire holding mouths require CampfireOnMouth_0.._4; found " + CampfireOnMouth.Length + ".");
                CampfireOnMouth = Array.Empty<Texture2D>();
            }

            if (CampfireGreatMouth.Length != 4)
            {
                logger.LogWarning("Campfire celebration mouths require CampfireGreatMouth_0.._3; found " + CampfireGreatMouth.Length + ".");
                CampfireGreatMouth = Array.Empty<Texture2D>();
            }

            logger.LogInfo("Campfire expression assets: hold eyes=" + CampfireOnEyes.Length +
                ", hold mouths=" + CampfireOnMouth.Length +
                ", great mouths=" + CampfireGreatMouth.Length + ".");

            // No clearing follows these lookups; the log reports the near mouth, the impact/air
            // mouth pair and the eye pair separately.
            textures.TryGetValue("SporeBombExploMouth_0", out SporeBombExploMouth0Texture);
            textures.TryGetValue("SporeBombExploMouth_1", out SporeBombExploMouth1Texture);
            textures.TryGetValue("SporeBombExploMouth_2", out SporeBombExploMouth2Texture);
            textures.TryGetValue("SporeBombExploEyes_0", out SporeBombExploEyes0Texture);
            textures.TryGetValue("SporeBombExploEyes_1", out SporeBombExploEyes1Texture);
            logger.LogInfo("Explosive spore bomb textures: near=" + (SporeBombExploMouth0Texture != null) +
                ", impact/air=" + (SporeBombExploMouth1Texture != null && SporeBombExploMouth2Texture != null) +
                ", eyes _0/_1=" + (SporeBombExploEyes0Texture != null && SporeBombExploEyes1Texture != null) + ".");
            if (SporeBombExploEyes1Texture == null)
                logger.LogWarning("SporeBombExploEyes_1 not found; alternate eye phase will use normal eyes.");

            // Loaded the same way, field by field with no clearing.
            textures.TryGetValue("SporeExploMouth_0", out SporeExploMouth0Texture);
            textures.TryGetValue("SporeExploMouth_1", out SporeExploMouth1Texture);
            textures.TryGetValue("SporeExploMouth_2", out SporeExploMouth2Texture);
            textures.TryGetValue("SporeExploEyes_0", out SporeExploEyes0Texture);

            logger.LogInfo("Spore/poison bomb textures: near=" + (SporeExploMouth0Texture != null) +
                ", contact=" + (SporeExploMouth1Texture != null) +
                ", inside-cloud=" + (SporeExploMouth2Texture != null) +
                ", eyes=" + (SporeExploEyes0Texture != null) + ".");
            if (SporeExploEyes0Texture == null)
                logger.LogWarning("SporeExploEyes_0 not found; gas-cloud exposure will change the mouth but leave the original eyes.");

            // Both lunge frames are required; a missing one empties the array.
            ClimbingLungeFrames = new Texture2D[2];
            bool climbingLungeReady = true;

            for (int i = 0; i < ClimbingLungeFrames.Length; i++)
            {
                string key = "MouthClimbingLunge_" + i;

                if (!textures.TryGetValue(key, out ClimbingLungeFrames[i]))
                {
                    logger.LogWarning("Missing climbing lunge texture: " + key);
                    climbingLungeReady = false;
                }
                else
                {
                    logger.LogInfo("Loaded climbing lunge expression: " + key);
                }
            }

            if (!climbingLungeReady)
            {
                ClimbingLungeFrames = Array.Empty<Texture2D>();
                logger.LogWarning("Climbing Lunge expressions disabled.");
            }

            // The first material whose name matches ignoring case is kept; the break stops at it
            // even if others share the name.
            Material[] materials = bundle.LoadAllAssets<Material>();

            foreach (Material material in materials)
            {
                if (material == null) continue;

                if (string.Equals(
                        material.name,
                        "M_ExpressiveScouts_SweatOverlay",
                        StringComparison.OrdinalIgnoreCase))
                {
                    SweatOverlayMaterial = material;
                    logger.LogInfo("Loaded sweat overlay material: " + material.name);
                    break;
                }
            }

            if (SweatOverlayMaterial == null)
            {
                logger.LogWarning(
                    "M_ExpressiveScouts_SweatOverlay material not found. Sweat overlay will be disabled.");
            }

            // Array groups are logged by length and single textures by presence. A group flag is
            // true only when every texture it lists is non-null.
            logger.LogInfo(
                "AssetBundle loading completed. Bite: " + EatingFrames.Length +
                ", Chewing: " + EatingEndFrames.Length +
                ", Drink: " + DrinkingFrames.Length +
                ", Drink end: " + DrinkingEndFrames.Length +
                ", Sigh: " + SighFrames.Length +
                ", Pal Jump boost expression: " +
                (CrouchMouthTexture != null && CrouchEyesTexture != null) +
                ", Bonk hit expression: " + (HitMouthTexture != null && HitEyesTexture != null) +
                ", Kick expression: " + (KickMouthTexture != null && KickEyesTexture != null && KickImpactEyesTexture != null) +
                ", Fall injury expressions: " +
                (InjuryMouthTextures.Length == 3 && InjuryEyesTextures.Length == 2) +
                ", Climbing: " + ClimbSlideFrames.Length +
                ", Vine/Rope grab mouth: " + (VineRopeMouthTexture != null) +
                ", Lunge: " + ClimbingLungeFrames.Length +
                ", Falling: " + (FallingFrame != null) +
                ", Falling eyes: " + (FallingEyes0Texture != null) +
                ", HelpHand mouths: " + HelpHandMouthTextures.Length +
                ", Bugle mouth: " + (BugleMouthTexture != null) +
                ", Slip eyes: " + (SlipEyesTexture != null) +
                ", Outahand mouth: " + (OutahandMouthTexture != null) +
                ", Aiming: " + (AimingMouth0Texture != null && AimingMouth1Texture != null && AimingMouth2Texture != null && AimingMouth3Texture != null && AimingMouth4Texture != null && AimingEyes0Texture != null) +
                ", Read/held-item mouths: " + ReadMouthFrames.Length +
                ", Explosive spore bomb: " + (SporeBombExploMouth0Texture != null && SporeBombExploMouth1Texture != null && SporeBombExploMouth2Texture != null && SporeBombExploEyes0Texture != null && SporeBombExploEyes1Texture != null) +
                ", Spore/poison bomb: " + (SporeExploMouth0Texture != null && SporeExploMouth1Texture != null && SporeExploMouth2Texture != null && SporeExploEyes0Texture != null) +
                ", Sweat material: " + (SweatOverlayMaterial != null));

            // Only the eating sequences decide the result; optional groups that failed have
            // already been emptied, nulled or left partly filled above.
            return IsReady;
        }
        catch (Exception exception)
        {
            // An exception partway through may leave some groups filled. The resets below null or
            // empty them again, and Load returns false.
            logger.LogError("AssetBundle loading error: " + exception);

            EatingFrames = Array.Empty<Texture2D>();
            EatingEndFrames = Array.Empty<Texture2D>();
            DrinkingFrames = Array.Empty<Texture2D>();
            DrinkingEndFrames = Array.Empty<Texture2D>();
            SighFrames = Array.Empty<Texture2D>();
            CrouchMouthTexture = null;
            CrouchBoosteeMouthTexture = null;
            CrouchEyesTexture = null;
            ZombieBiteMouthPhase0Texture = null;
            ZombieBiteMouthPhase1Texture = null;
            ZombieBiteEyesTexture = null;
            HitMouthTexture = null;
            HitEyesTexture = null;
            KickMouthTexture = null;
            KickEyesTexture = null;
            KickImpactEyesTexture = null;
            InjuryMouthTextures = Array.Empty<Texture2D>();
            InjuryEyesTextures = Array.Empty<Texture2D>();
            ClimbSlideFrames = Array.Empty<Texture2D>();
            VineRopeMouthTexture = null;
            HelpHandMouthTextures = Array.Empty<Texture2D>();
            BugleMouthTexture = null;
            CampfireOnEyes = Array.Empty<Texture2D>();
            CampfireOnMouth = Array.Empty<Texture2D>();
            CampfireGreatMouth = Array.Empty<Texture2D>();
            ClimbingLungeFrames = Array.Empty<Texture2D>();
            FallingFrame = null;
            FallingEyes0Texture = null;
            SweatOverlayMaterial = null;
            SlipEyesTexture = null;
            OutahandMouthTexture = null;
            ReadMouthFrames = Array.Empty<Texture2D>();
            AimingMouth0Texture = null;
            AimingMouth1Texture = null;
            AimingMouth2Texture = null;
            AimingMouth3Texture = null;
            AimingMouth4Texture = null;
            AimingEyes0Texture = null;
            SporeBombExploMouth0Texture = null;
            SporeBombExploMouth1Texture = null;
            SporeBombExploMouth2Texture = null;
            SporeBombExploEyes0Texture = null;
            SporeBombExploEyes1Texture = null;
            SporeExploEyes0Texture = null;
            SporeExploMouth0Texture = null;
            SporeExploMouth1Texture = null;
            SporeExploMouth2Texture = null;
            ScoutmasterMouth0Texture = null;
            ScoutmasterMouth2Texture = null;
            ScoutmasterMouth3Texture = null;
            ScoutmasterMouth4Texture = null;
            FineScoutmasterMouth0Texture = null;
            ScoutmasterLoopFrames = Array.Empty<Texture2D>();
            ScoutmasterEyes0Texture = null;
            ScoutmasterEyes1Texture = null;
            return false;
        }
        finally
        {
            // Unload(false) releases the bundle but keeps the textures and material already loaded
            // from it, so the references stored in the fields stay usable after Load returns. It
            // runs on every exit from the try, including the early returns and the catch.
            bundle.Unload(false);
        }
    }
}
