// Stand-in for the game's character classes, written for this project from what the plug-in reads
// and patches; it is not the game's code. Patched methods are kept out of inlining so that
// Harmony's patches always run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// A scout or another creature. It is player-controlled unless it is a bot, and local when its
/// PhotonView belongs to this client. Its timers since grounding, jumping and standing on a player
/// run each frame.
/// </summary>
public class Character : MonoBehaviour
{
    public static List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;

    public CharacterData data = new CharacterData();
    public CharacterInput input = new CharacterInput();
    public CharacterRefs refs = new CharacterRefs();
    public bool isBot;
    public bool infiniteStam;

    public bool IsLocal => refs.view != null && refs.view.IsMine;

    public bool IsPlayerControlled => !isBot;

    public Vector3 Center => transform.position + Vector3.up;

    public Vector3 Head
    {
        get
        {
            Transform head = transform.Find("Scout/Armature/Hip/Mid/AimJoint/Torso/Head");
            return head != null ? head.position : Center;
        }
    }

    private void Awake()
    {
        AllCharacters.Add(this);
        refs.view = GetComponent<PhotonView>();
        refs.afflictions = GetComponent<CharacterAfflictions>();
        refs.customization = GetComponent<CharacterCustomization>();
    }

    private void Update()
    {
        data.sinceGrounded = data.isGrounded ? 0f : data.sinceGrounded + Time.deltaTime;
        data.sinceJump += Time.deltaTime;
        data.sinceStandOnPlayer += Time.deltaTime;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this)
            localCharacter = null;
    }

    public float GetTotalStamina()
    {
        return data.currentStamina + data.extraStamina;
    }

    public bool IsSliding()
    {
        return data.isSliding;
    }

    /// <summary>
    /// This character eats or drinks an item that another scout holds out to it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FeedItem(Item item)
    {
        item.Consume(refs.view != null ? refs.view.ViewID : 0);
    }
}

/// <summary>
/// The state that the game updates from movement, stamina and items.
/// </summary>
public class CharacterData
{
    public bool dead;
    public bool fullyPassedOut;
    public bool isGrounded = true;
    public float sinceGrounded;
    public Vector3 avarageVelocity;
    public float currentStamina = 1f;
    public float extraStamina;
    public float outOfStaminaClimbingFor;
    public bool isClimbing;
    public bool isVineClimbing;
    public bool isRopeClimbing;
    public bool isReaching;
    public bool isSliding;
    public Vector3 lookDirection = Vector3.forward;
    public Item currentItem;
    public float sinceStandOnPlayer = 10f;
    public float sinceJump = 10f;
}

public class CharacterInput
{
    public bool sprintIsPressed;
    public bool usePrimaryIsPressed;
    public Vector2 movementInput;
}

public class CharacterRefs
{
    public PhotonView view;
    public CharacterAfflictions afflictions;
    public CharacterCustomization customization;
}

public class CharacterCustomization : MonoBehaviour
{
    public CustomizationRefs refs = new CustomizationRefs();
}

public class CustomizationRefs
{
    public Renderer[] EyeRenderers = new Renderer[0];
}

/// <summary>
/// The mouth renderer. Each frame the game turns its talk sprites on while the scout speaks and
/// off otherwise, which is the native mouth.
/// </summary>
public class AnimatedMouth : MonoBehaviour
{
    private static readonly int UseTalkSprites = Shader.PropertyToID("_UseTalkSprites");

    public Renderer mouthRenderer;
    public bool isSpeaking;

    private void Update()
    {
        mouthRenderer.material.SetFloat(UseTalkSprites, isSpeaking ? 1f : 0f);
    }
}

/// <summary>
/// Status bars from 0 to 1.
/// </summary>
public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Injury,
        Poison,
        Spores
    }

    private readonly float[] currentStatuses = new float[3];

    public float GetCurrentStatus(STATUSTYPE statusType)
    {
        return currentStatuses[(int)statusType];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStatus(STATUSTYPE statusType, float amount)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp01(currentStatuses[(int)statusType] + amount);
    }
}

public class CharacterMovement : MonoBehaviour
{
    /// <summary>
    /// A fall up to this many metres does no harm; each further 20 m adds a full bar of Injury.
    /// </summary>
    private const float SafeFallDistance = 5f;

    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckFallDamage(float fallDistance)
    {
        float injury = Mathf.Clamp01((fallDistance - SafeFallDistance) / 20f);
        if (injury > 0f)
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, injury);
    }

    /// <summary>
    /// c is the scout whose jump boosts this movement's character; its jump timer restarts.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForPalJump(Character c)
    {
        c.data.sinceJump = 0f;
    }
}

public class CharacterClimbing : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ClimbJump()
    {
    }
}

public class CharacterGrabbing : MonoBehaviour
{
    private Character character;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    /// <summary>
    /// A living scout that is climbing can be pulled up by another.
    /// </summary>
    public static bool TargetCanBeHelped(Character target, Character helper)
    {
        return target != helper && target.data != null && !target.data.dead && target.data.isClimbing;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reach()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_StartReaching()
    {
        character.data.isReaching = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_StopReaching()
    {
        character.data.isReaching = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KickCast()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Kick()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_KickImpact()
    {
    }
}

public static class CharacterRagdoll
{
    /// <summary>
    /// The character that owns a body collider.
    /// </summary>
    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = collider != null ? collider.GetComponentInParent<Character>() : null;
        return character != null;
    }
}
