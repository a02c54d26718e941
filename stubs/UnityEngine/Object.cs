// Stand-in for the Unity engine's UnityEngine.Object, written for this project from what the
// plug-in calls; it is not Unity's code.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null, as in Unity, while
    /// the C# reference itself stays non-null.
    /// </summary>
    public class Object
    {
        private static int nextInstanceId = 1;
        private string objectName = string.Empty;
        internal int instanceId = nextInstanceId++;
        internal bool destroyed;
        internal bool destroyPending;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? string.Empty; }
        }

        public int GetInstanceID()
        {
            return instanceId;
        }

        internal static int NewInstanceId()
        {
            return nextInstanceId++;
        }

        private static bool IsNull(Object value)
        {
            return ReferenceEquals(value, null) || value.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object value)
        {
            return !IsNull(value);
        }

        public override bool Equals(object other)
        {
            return other is Object unityObject ? this == unityObject : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        /// <summary>
        /// As in Unity, the object is destroyed after the current frame's updates, so code running
        /// later in the same frame still sees it alive. Outside a frame it goes at the next one.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.destroyPending)
                return;
            obj.destroyPending = true;
            Engine.PendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
                return;
            if (obj is GameObject gameObject)
                gameObject.DestroyNow();
            else if (obj is Component component)
                component.DestroyNow();
            else
                obj.destroyed = true;
        }

        internal static void DestroyPending()
        {
            while (Engine.PendingDestroys.Count > 0)
            {
                Object[] batch = Engine.PendingDestroys.ToArray();
                Engine.PendingDestroys.Clear();
                foreach (Object obj in batch)
                    DestroyImmediate(obj);
            }
        }

        /// <summary>
        /// Deep-copies a GameObject hierarchy (or the hierarchy of a component's GameObject).
        /// References that point inside the copied hierarchy are remapped to the copies.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (IsNull(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
                throw new NotSupportedException("Only GameObjects and components can be instantiated.");

            GameObject copy = GameObjectCloner.Clone(source, parent, instantiateInWorldSpace);
            if (original is GameObject)
                return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> result = new List<T>();
            foreach (Object found in FindObjectsByType(typeof(T), sortMode))
                result.Add((T)found);
            return result.ToArray();
        }

        /// <summary>
        /// Components of the type on active GameObjects of the scene, in creation order.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            return Engine.FindComponents(type, false).ToArray();
        }
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    /// <summary>
    /// Stand-in for UnityEngine.Resources: only the scene-wide search the plug-in uses.
    /// </summary>
    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Engine.FindComponents(type, true).ToArray();
        }
    }

    /// <summary>
    /// Copies a GameObject hierarchy the way Instantiate does in Unity.
    /// </summary>
    internal static class GameObjectCloner
    {
        internal static GameObject Clone(GameObject source, Transform parent, bool worldSpace)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<Component> copiedComponents = new List<Component>();
            GameObject root = CopyObject(source, map, copiedComponents);
            root.name = source.name + "(Clone)";

            foreach (Component component in copiedComponents)
                RemapFields(component, map);

            if (parent != null)
                root.transform.SetParentWithoutEvents(parent);
            // A copy without a parent, or one placed in world space, keeps the source's world position.
            if (parent == null || worldSpace)
                root.transform.position = source.transform.position;
            Engine.Register(root);
            root.ActivateHierarchy();
            return root;
        }

        private static GameObject CopyObject(GameObject source, Dictionary<Object, Object> map, List<Component> copiedComponents)
        {
            Transform sourceTransform = source.transform;
            GameObject copy = new GameObject(source.name, sourceTransform.GetType(), false);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.SetActiveWithoutEvents(source.activeSelf);
            map[source] = copy;
            map[sourceTransform] = copy.transform;
            copy.transform.CopyLocalsFrom(sourceTransform);

            foreach (Component component in source.ComponentList)
            {
                if (component is Transform)
                    continue;
                Component clone = component.CloneForCopy(copy);
                map[component] = clone;
                copiedComponents.Add(clone);
            }

            for (int i = 0; i < sourceTransform.childCount; i++)
            {
                GameObject child = CopyObject(sourceTransform.GetChild(i).gameObject, map, copiedComponents);
                child.transform.SetParentWithoutEvents(copy.transform);
            }
            return copy;
        }

        private static void RemapFields(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(component);
                    if (value is Object reference && map.TryGetValue(reference, out Object mapped))
                    {
                        field.SetValue(component, mapped);
                    }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(field.FieldType.GetElementType()))
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                        {
                            if (copy.GetValue(i) is Object element && map.TryGetValue(element, out Object mappedElement))
                                copy.SetValue(mappedElement, i);
                        }
                        field.SetValue(component, copy);
                    }
                }
            }
        }
    }
}
