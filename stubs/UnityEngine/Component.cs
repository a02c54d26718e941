// Stand-in for the Unity engine's Component, Behaviour, MonoBehaviour and Transform, written
// for this project from what the plug-in calls; it is not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Anything attached to a GameObject. Lookups go through the owning GameObject.
    /// </summary>
    public class Component : Object
    {
        private GameObject owner;

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        public override string name
        {
            get { return owner != null ? owner.name : base.name; }
            set
            {
                if (owner != null)
                    owner.name = value;
                else
                    base.name = value;
            }
        }

        public string tag
        {
            get { return owner.tag; }
            set { owner.tag = value; }
        }

        internal void Attach(GameObject gameObject)
        {
            owner = gameObject;
        }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public Component GetComponent(Type type) => owner.GetComponent(type);

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);

        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        /// <summary>
        /// A field-by-field copy for Instantiate; the engine state of the copy starts fresh.
        /// </summary>
        internal virtual Component CloneForCopy(GameObject newOwner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.owner = newOwner;
            copy.instanceId = NewInstanceId();
            copy.destroyed = false;
            copy.destroyPending = false;
            newOwner.ComponentList.Add(copy);
            return copy;
        }

        internal virtual void DestroyNow()
        {
            if (destroyed)
                return;
            destroyed = true;
            owner?.ComponentList.Remove(this);
        }
    }

    /// <summary>
    /// A component that can be switched on and off.
    /// </summary>
    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value)
                    return;
                enabledValue = value;
                if (this is MonoBehaviour behaviour)
                    behaviour.RefreshLifecycle();
            }
        }

        public bool isActiveAndEnabled => !destroyed && enabledValue && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// A scripted component: the engine calls its Awake, OnEnable, Start, Update, LateUpdate,
    /// OnDisable and OnDestroy methods, and runs its coroutines.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool onEnabledState;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            Engine.StopCoroutine(routine);
        }

        internal void RefreshLifecycle()
        {
            if (destroyed || gameObject == null)
                return;
            bool active = gameObject.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                Engine.SendMessage(this, "Awake");
                if (destroyed)
                    return;
            }
            bool shouldBeOn = gameObject.activeInHierarchy && enabled;
            if (shouldBeOn && !onEnabledState)
            {
                onEnabledState = true;
                Engine.SendMessage(this, "OnEnable");
            }
            else if (!shouldBeOn && onEnabledState)
            {
                onEnabledState = false;
                Engine.SendMessage(this, "OnDisable");
            }
        }

        internal override Component CloneForCopy(GameObject newOwner)
        {
            MonoBehaviour copy = (MonoBehaviour)base.CloneForCopy(newOwner);
            copy.awoken = false;
            copy.onEnabledState = false;
            copy.started = false;
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            if (onEnabledState)
            {
                onEnabledState = false;
                Engine.SendMessage(this, "OnDisable");
            }
            if (awoken)
                Engine.SendMessage(this, "OnDestroy");
            Engine.StopCoroutines(this);
            base.DestroyNow();
        }
    }

    /// <summary>
    /// Position and parenting. World positions add the local offsets of the parents; rotation and
    /// scale are stored but do not enter the composition.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Unlike Unity, where these are properties, they are public fields here, so code can
        /// change one coordinate in place (localPosition.x = 1), which Unity does not compile.
        /// </summary>
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get { return ReferenceEquals(parentTransform, null) ? localPosition : parentTransform.position + localPosition; }
            set { localPosition = ReferenceEquals(parentTransform, null) ? value : value - parentTransform.position; }
        }

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value); }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            SetParentWithoutEvents(newParent);
            if (worldPositionStays)
                position = world;
            // With worldPositionStays, Unity also adjusts the local rotation and scale to keep the
            // world pose; this stub keeps only the world position, and rotation and scale keep
            // their local values.
            gameObject.ActivateHierarchy();
        }

        internal void SetParentWithoutEvents(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// For a transform with no parent this stub does nothing, unlike Unity, which moves a root
        /// object to the end of the scene's root order.
        /// </summary>
        public void SetAsLastSibling()
        {
            if (ReferenceEquals(parentTransform, null))
                return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        /// <summary>
        /// Finds a descendant by a path of child names separated by '/'.
        /// </summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// True for the transform itself and for any of its descendants.
        /// </summary>
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform current = this; !ReferenceEquals(current, null); current = current.parentTransform)
            {
                if (ReferenceEquals(current, ancestor))
                    return true;
            }
            return false;
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }

        internal virtual void CopyLocalsFrom(Transform source)
        {
            localPosition = source.localPosition;
            localRotation = source.localRotation;
            localScale = source.localScale;
        }
    }

    /// <summary>
    /// The UI transform: adds the anchored position that HUD layouts move.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;

        internal override void CopyLocalsFrom(Transform source)
        {
            base.CopyLocalsFrom(source);
            if (source is RectTransform rect)
                anchoredPosition = rect.anchoredPosition;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    /// <summary>
    /// Orders this script's Update and LateUpdate relative to others; lower runs first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
