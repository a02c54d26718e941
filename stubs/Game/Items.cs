// Stand-in for the game's item classes, written for this project from what the plug-in reads and
// patches; it is not the game's code. Patched methods are kept out of inlining so that Harmony's
// patches always run.
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ItemState
{
    Ground,
    Held,
    InBackpack
}

public class ItemUIData
{
    public string itemName;
}

/// <summary>
/// An item that a scout holds and uses. A use is held from its start until it is cancelled,
/// finished or the item is consumed; consuming uses the item up.
/// </summary>
public class Item : MonoBehaviour
{
    public ItemUIData UIData = new ItemUIData();
    public Character holderCharacter;
    public ItemState itemState;
    public bool canUseOnFriend;
    public bool isUsingPrimary;
    public bool isUsingSecondary;

    public Rigidbody rig => GetComponent<Rigidbody>();

    public string GetName()
    {
        return string.IsNullOrEmpty(UIData.itemName) ? name : UIData.itemName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUsePrimary()
    {
        isUsingPrimary = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueUsePrimary()
    {
        isUsingPrimary = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelUsePrimary()
    {
        isUsingPrimary = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCastPrimary()
    {
        isUsingPrimary = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUseSecondary()
    {
        isUsingSecondary = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelUseSecondary()
    {
        isUsingSecondary = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCastSecondary()
    {
        isUsingSecondary = false;
    }

    /// <summary>
    /// The scout with view consumerID eats or drinks the whole item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Consume(int consumerID)
    {
        isUsingPrimary = false;
        isUsingSecondary = false;
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeDelayed()
    {
    }
}

/// <summary>
/// An action on an item; it knows its item and, once it has run, the character that used it.
/// </summary>
public abstract class ItemActionBase : MonoBehaviour
{
    protected Item item;
    protected Character character;

    private void Awake()
    {
        item = GetComponentInParent<Item>();
    }
}

public class Action_Consume : ItemActionBase
{
}

public class Action_RestoreHunger : ItemActionBase
{
}

/// <summary>
/// Takes one portion or dose of a multi-use item.
/// </summary>
public class Action_ReduceUses : ItemActionBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReduceUsesRPC()
    {
        character = item != null ? item.holderCharacter : null;
    }
}

public class Action_RaycastDart : ItemActionBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireDart()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DartImpact(int characterID, Vector3 origin, Vector3 endpoint)
    {
    }
}

/// <summary>
/// The item's own callbacks for a held bugle toot.
/// </summary>
public class BugleEventProc : ItemActionBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPrimaryStarted()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPrimaryFinished()
    {
    }
}

public class ItemUseFeedback : MonoBehaviour
{
    public string useAnimation;
}

/// <summary>
/// The bugle's sound, started and ended for every client.
/// </summary>
public class BugleSFX : MonoBehaviour
{
    public Item item;
    public bool hold;

    private void Awake()
    {
        item = GetComponent<Item>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StartToot(int clip, float pitch)
    {
        hold = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_EndToot()
    {
        hold = false;
    }
}

public static class GlobalEvents
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerBugleTooted(Item item)
    {
    }
}

/// <summary>
/// An item that bonks whatever it hits.
/// </summary>
public class Bonkable : MonoBehaviour
{
    public float minBonkVelocity = 3f;

    private void OnCollisionEnter(Collision collision)
    {
        Bonk(collision);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Bonk(Collision coll)
    {
    }
}

/// <summary>
/// An item that breaks when it hits something faster than its limit.
/// </summary>
public class Breakable : MonoBehaviour
{
    public bool breakOnCollision = true;
    public float minBreakVelocity = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        if (breakOnCollision && collision.relativeVelocity.magnitude > minBreakVelocity)
            Destroy(gameObject);
    }
}

public class KnockOutPlayerOnImpact : MonoBehaviour
{
    public float knockoutVelocity = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
    }
}
