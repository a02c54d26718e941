// Stand-in for the game's world classes (the Scoutmaster, zombies, campfires, hazards, helpers and
// localization), written for this project from what the plug-in reads and patches; it is not the
// game's code. Patched methods are kept out of inlining so that Harmony's patches always run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The creature that hunts one scout at a time. Its own Character is a bot.
/// </summary>
public class Scoutmaster : MonoBehaviour
{
    private static readonly List<Scoutmaster> AllScoutmasters = new List<Scoutmaster>();

    public Character currentTarget;

    public static bool GetPrimaryScoutmaster(out Scoutmaster scoutmaster)
    {
        scoutmaster = AllScoutmasters.Count > 0 ? AllScoutmasters[0] : null;
        return scoutmaster != null;
    }

    private void Awake()
    {
        AllScoutmasters.Add(this);
        Character character = GetComponent<Character>();
        if (character != null)
            character.isBot = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    private void OnDestroy()
    {
        AllScoutmasters.Remove(this);
    }
}

public class MushroomZombie : MonoBehaviour
{
    public float biteInjury = 0.25f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBitCharacter(Character c)
    {
        c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, biteInjury);
    }
}

/// <summary>
/// The zombie's mouth. It bites the local scout it touches, at most once every 5 s.
/// </summary>
public class MushroomZombieBiteCollider : MonoBehaviour
{
    public float lastBitLocalCharacter = -10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        if (Time.time - lastBitLocalCharacter < 5f)
            return;
        if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out Character victim) || !victim.IsLocal)
            return;
        lastBitLocalCharacter = Time.time;
        MushroomZombie zombie = GetComponentInParent<MushroomZombie>();
        if (zombie != null)
            zombie.OnBitCharacter(victim);
    }
}

/// <summary>
/// A fire that a scout lights by holding interact on it until the cast completes.
/// </summary>
public class Campfire : MonoBehaviour
{
    public bool Lit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastStarted(Character interactor)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelCast(Character interactor)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        Light_Rpc();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc()
    {
        Lit = true;
    }
}

public class CharacterInteractible : MonoBehaviour
{
}

/// <summary>
/// Goes off once, on the first thing that enters it.
/// </summary>
public class TriggerEvent : MonoBehaviour
{
    public bool hasActivated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        hasActivated = true;
    }
}

public class EventOnItemCollision : MonoBehaviour
{
}

public class BananaPeel : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_TriggerBanana(int viewID)
    {
    }
}

public class SlipperyJellyfish : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Trigger(int targetID)
    {
    }
}

public static class HelperFunctions
{
    /// <summary>
    /// The layers of the level's terrain and map geometry.
    /// </summary>
    private const int TerrainMapMask = (1 << 6) | (1 << 7);

    public enum LayerType
    {
        TerrainMap
    }

    /// <summary>
    /// The first hit on the line between the points, or an empty hit when nothing is in the way.
    /// </summary>
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f, QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore)
    {
        Physics.Linecast(from, to, out RaycastHit hit, TerrainMapMask, triggerInteraction);
        return hit;
    }
}

public class LocalizedText : MonoBehaviour
{
    /// <summary>
    /// The index of the language the game shows, 0 being English.
    /// </summary>
    public static int CURRENT_LANGUAGE;
}
