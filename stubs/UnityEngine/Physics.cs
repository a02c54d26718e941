// Stand-in for the Unity engine's physics (colliders, rigidbodies, contacts and queries), written
// for this project; it is not Unity's code. Shapes are axis-aligned boxes, bodies move at their
// velocity without gravity, and a first contact raises OnCollisionEnter or OnTriggerEnter.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Vector3 ClosestPoint(Vector3 position)
        {
            return bounds.ClosestPoint(position);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    /// <summary>
    /// What one side of a contact is told about the other.
    /// </summary>
    public class Collision
    {
        public Collision(Collider collider, Vector3 relativeVelocity)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
        }

        public Collider collider { get; }

        public GameObject gameObject => collider.gameObject;

        public Vector3 relativeVelocity { get; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }

        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> Contacts = new HashSet<(Collider, Collider)>();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in LiveColliders())
            {
                if (count >= results.Length)
                    break;
                if (!InMask(collider, layerMask) || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    continue;
                if ((collider.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                    results[count++] = collider;
            }
            return count;
        }

        /// <summary>
        /// The nearest collider crossed by the segment, found with the slab test on its box.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            Vector3 direction = end - start;
            float best = float.MaxValue;
            foreach (Collider collider in LiveColliders())
            {
                if (!InMask(collider, layerMask) || (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    continue;
                if (SegmentEntry(start, direction, collider.bounds, out float entry) && entry < best)
                {
                    best = entry;
                    hitInfo = new RaycastHit { collider = collider };
                }
            }
            return hitInfo.collider != null;
        }

        private static bool SegmentEntry(Vector3 start, Vector3 direction, Bounds box, out float entry)
        {
            // Because near starts at 0, a segment that begins inside a box counts as hitting it at
            // entry 0, unlike Unity, whose line and ray casts do not detect colliders that contain
            // the start point.
            float near = 0f;
            float far = 1f;
            float[] origin = { start.x, start.y, start.z };
            float[] step = { direction.x, direction.y, direction.z };
            float[] low = { box.min.x, box.min.y, box.min.z };
            float[] high = { box.max.x, box.max.y, box.max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(step[axis]) < 1e-8f)
                {
                    if (origin[axis] < low[axis] || origin[axis] > high[axis])
                    {
                        entry = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (low[axis] - origin[axis]) / step[axis];
                float t2 = (high[axis] - origin[axis]) / step[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            entry = near;
            return near <= far;
        }

        private static bool InMask(Collider collider, int layerMask)
        {
            return (layerMask & (1 << collider.gameObject.layer)) != 0;
        }

        private static List<Collider> LiveColliders()
        {
            List<Collider> result = new List<Collider>();
            foreach (Object found in Engine.FindComponents(typeof(Collider), false))
            {
                Collider collider = (Collider)found;
                if (collider.enabled)
                    result.Add(collider);
            }
            return result;
        }

        /// <summary>
        /// Moves the bodies, then tells both sides of every contact that began this step.
        /// </summary>
        internal static void Step(float deltaTime)
        {
            foreach (Object found in Engine.FindComponents(typeof(Rigidbody), false))
            {
                Rigidbody body = (Rigidbody)found;
                body.transform.position += body.velocity * deltaTime;
            }

            List<Collider> colliders = LiveColliders();
            HashSet<(Collider, Collider)> current = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i];
                    Collider b = colliders[j];
                    Rigidbody bodyA = a.attachedRigidbody;
                    Rigidbody bodyB = b.attachedRigidbody;
                    if ((bodyA == null && bodyB == null) || (bodyA != null && bodyA == bodyB) || !a.bounds.Intersects(b.bounds))
                        continue;
                    current.Add((a, b));
                    // Only the start of a contact is reported. A contact that continues sends no
                    // Stay message, and one that ends sends no OnCollisionExit or OnTriggerExit,
                    // unlike Unity, which sends both.
                    if (!Contacts.Contains((a, b)))
                        BeginContact(a, b, bodyA, bodyB);
                }
            }
            Contacts.Clear();
            Contacts.UnionWith(current);
        }

        private static void BeginContact(Collider a, Collider b, Rigidbody bodyA, Rigidbody bodyB)
        {
            Vector3 velocityA = bodyA != null ? bodyA.velocity : Vector3.zero;
            Vector3 velocityB = bodyB != null ? bodyB.velocity : Vector3.zero;
            if (a.isTrigger || b.isTrigger)
            {
                Notify(a, bodyA, "OnTriggerEnter", b);
                Notify(b, bodyB, "OnTriggerEnter", a);
                return;
            }
            Notify(a, bodyA, "OnCollisionEnter", new Collision(b, velocityA - velocityB));
            Notify(b, bodyB, "OnCollisionEnter", new Collision(a, velocityB - velocityA));
            // The stand-in's contacts are fully inelastic: a body that hits something stops.
            if (bodyA != null)
                bodyA.velocity = Vector3.zero;
            if (bodyB != null)
                bodyB.velocity = Vector3.zero;
        }

        private static void Notify(Collider collider, Rigidbody body, string message, object argument)
        {
            List<GameObject> receivers = new List<GameObject> { collider.gameObject };
            if (body != null && body.gameObject != collider.gameObject)
                receivers.Add(body.gameObject);
            foreach (GameObject receiver in receivers)
            {
                foreach (MonoBehaviour behaviour in receiver.GetComponents<MonoBehaviour>())
                {
                    // Disabled scripts are skipped here, unlike Unity, which also sends collision
                    // and trigger messages to disabled MonoBehaviours.
                    if (behaviour.isActiveAndEnabled)
                        Engine.SendMessage(behaviour, message, argument);
                }
            }
        }
    }
}
