// Stand-in for the Unity engine's GameObject, written for this project from what the plug-in
// calls; it is not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// A named node of the scene that owns a Transform and components. AddComponent runs Awake
    /// then OnEnable at once on an active object; an inactive one gets them when it is activated.
    /// </summary>
    public sealed class GameObject : Object
    {
        private bool activeSelfValue = true;
        internal readonly List<Component> ComponentList = new List<Component>();

        public int layer;
        public string tag = "Untagged";

        public GameObject(string name) : this(name, typeof(Transform), true)
        {
        }

        /// <summary>
        /// A RectTransform among the types replaces the Transform, as for UI objects in Unity.
        /// </summary>
        public GameObject(string name, params Type[] components)
            : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform), true)
        {
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform))
                    AddComponent(type);
            }
        }

        internal GameObject(string name, Type transformType, bool register)
        {
            this.name = name;
            Transform created = (Transform)Activator.CreateInstance(transformType, true);
            created.Attach(this);
            ComponentList.Add(created);
            transform = created;
            if (register)
                Engine.Register(this);
        }

        public Transform transform { get; }

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfValue)
                    return false;
                Transform parent = transform.parent;
                return ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy;
            }
        }

        public Scene scene => new Scene(!destroyed && !destroyPending);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
                return;
            activeSelfValue = value;
            ActivateHierarchy();
        }

        internal void SetActiveWithoutEvents(bool value)
        {
            activeSelfValue = value;
        }

        /// <summary>
        /// Brings every behaviour under this object in line with its active state: Awake on first
        /// activation, then OnEnable or OnDisable where the state changed.
        /// </summary>
        internal void ActivateHierarchy()
        {
            foreach (Component component in ComponentList.ToArray())
            {
                if (component is MonoBehaviour behaviour)
                    behaviour.RefreshLifecycle();
            }
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.ActivateHierarchy();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("Cannot add component of type " + componentType.FullName);
            // RequireComponent attributes are not honoured here, so the components a script
            // requires are never added, unlike Unity, which adds them along with the script.
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            ComponentList.Add(component);
            if (component is MonoBehaviour behaviour)
                behaviour.RefreshLifecycle();
            return component;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in ComponentList)
            {
                if (type.IsInstanceOfType(component) && !component.destroyed)
                    return component;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            foreach (Component component in ComponentList)
            {
                if (component is T typed && !component.destroyed)
                    result.Add(typed);
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(type, includeInactive, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, found, false);
            T[] result = new T[found.Count];
            for (int i = 0; i < found.Count; i++)
                result[i] = (T)(object)found[i];
            return result;
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(type, includeInactive, found, false);
            return found.ToArray();
        }

        private bool CollectInChildren(Type type, bool includeInactive, List<Component> found, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy)
                return false;
            foreach (Component component in ComponentList)
            {
                if (!type.IsInstanceOfType(component) || component.destroyed)
                    continue;
                found.Add(component);
                if (firstOnly)
                    return true;
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                if (transform.GetChild(i).gameObject.CollectInChildren(type, includeInactive, found, firstOnly) && firstOnly)
                    return true;
            }
            return false;
        }

        public T GetComponentInParent<T>()
        {
            // Inactive parents and the object itself are searched whatever their active state,
            // unlike Unity, whose GetComponentInParent by default returns only components on
            // active GameObjects.
            for (Transform current = transform; !ReferenceEquals(current, null); current = current.parent)
            {
                Component component = current.gameObject.GetComponent(typeof(T));
                if (component != null)
                    return (T)(object)component;
            }
            return default(T);
        }

        internal void DestroyNow()
        {
            if (destroyed)
                return;
            for (int i = transform.childCount - 1; i >= 0; i--)
                transform.GetChild(i).gameObject.DestroyNow();
            foreach (Component component in ComponentList.ToArray())
            {
                if (!(component is Transform))
                    component.DestroyNow();
            }
            transform.SetParentWithoutEvents(null);
            transform.destroyed = true;
            destroyed = true;
            Engine.Unregister(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Stand-in for Unity's Scene handle: valid for objects that live in the loaded scene.
    /// </summary>
    public struct Scene
    {
        private readonly bool valid;

        internal Scene(bool valid)
        {
            this.valid = valid;
        }

        public bool IsValid()
        {
            return valid;
        }
    }
}
