// Stand-in for the Unity engine's player loop, Time and coroutines, written for this project;
// it is not Unity's code. Engine is this stand-in's own entry point for the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Runs frames the way Unity orders them: Start for new scripts, physics, every Update, the
    /// coroutines, every LateUpdate (by DefaultExecutionOrder), pending destroys, then each enabled
    /// camera renders.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> SceneObjects = new List<GameObject>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<Object> PendingDestroys = new List<Object>();

        internal static void Register(GameObject gameObject)
        {
            SceneObjects.Add(gameObject);
            for (int i = 0; i < gameObject.transform.childCount; i++)
                Register(gameObject.transform.GetChild(i).gameObject);
        }

        internal static void Unregister(GameObject gameObject)
        {
            SceneObjects.Remove(gameObject);
        }

        /// <summary>
        /// Every GameObject of the scene, in creation order.
        /// </summary>
        public static IReadOnlyList<GameObject> AllGameObjects => SceneObjects.ToArray();

        internal static List<Object> FindComponents(Type type, bool includeInactive)
        {
            List<Object> result = new List<Object>();
            foreach (GameObject gameObject in SceneObjects.ToArray())
            {
                if (gameObject.destroyed || (!includeInactive && !gameObject.activeInHierarchy))
                    continue;
                if (type.IsInstanceOfType(gameObject))
                    result.Add(gameObject);
                foreach (Component component in gameObject.ComponentList)
                {
                    if (type.IsInstanceOfType(component) && !component.destroyed)
                        result.Add(component);
                }
            }
            return result;
        }

        /// <summary>
        /// Advances the clocks by deltaTime and runs one frame.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);

            List<MonoBehaviour> behaviours = ActiveBehaviours();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.started || !behaviour.isActiveAndEnabled)
                    continue;
                behaviour.started = true;
                // A Start that returns IEnumerator is invoked, but the enumerator it returns is
                // dropped, so its body never runs in this stub. Unity instead runs such a Start as
                // a coroutine.
                SendMessage(behaviour, "Start");
            }

            // Physics steps once per frame with the frame's own delta, and no FixedUpdate message
            // is ever sent, unlike Unity, which steps physics on a fixed timestep and calls
            // FixedUpdate before each step.
            Physics.Step(deltaTime);

            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.started && behaviour.isActiveAndEnabled)
                    SendMessage(behaviour, "Update");
            }

            ResumeCoroutines();

            foreach (MonoBehaviour behaviour in ActiveBehaviours())
            {
                if (behaviour.started && behaviour.isActiveAndEnabled)
                    SendMessage(behaviour, "LateUpdate");
            }

            Object.DestroyPending();
            Camera.RenderAll();
        }

        /// <summary>
        /// The scripts of active objects by execution order; OrderBy keeps creation order among
        /// scripts of the same order.
        /// </summary>
        private static List<MonoBehaviour> ActiveBehaviours()
        {
            return FindComponents(typeof(MonoBehaviour), false).Cast<MonoBehaviour>().OrderBy(behaviour => ExecutionOrder(behaviour.GetType())).ToList();
        }

        private static int ExecutionOrder(Type type)
        {
            DefaultExecutionOrder attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder));
            return attribute != null ? attribute.order : 0;
        }

        /// <summary>
        /// Calls a message method (public or not, declared on the type or a base) if the script has
        /// one. An exception is printed and swallowed, as Unity logs it and goes on.
        /// </summary>
        internal static void SendMessage(MonoBehaviour behaviour, string message, params object[] arguments)
        {
            MethodInfo method = FindMessage(behaviour.GetType(), message, arguments.Length);
            if (method == null)
                return;
            try
            {
                method.Invoke(behaviour, arguments);
            }
            catch (TargetInvocationException exception)
            {
                Console.WriteLine("[Error  :     Unity] " + behaviour.GetType().Name + "." + message + ": " + exception.InnerException);
            }
        }

        private static MethodInfo FindMessage(Type type, string message, int parameterCount)
        {
            if (MessageCache.TryGetValue((type, message), out MethodInfo cached))
                return cached;
            MethodInfo found = null;
            for (Type current = type; current != null && found == null; current = current.BaseType)
            {
                foreach (MethodInfo method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name == message && method.GetParameters().Length == parameterCount)
                    {
                        found = method;
                        break;
                    }
                }
            }
            MessageCache[(type, message)] = found;
            return found;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine == null)
                return;
            coroutine.Finished = true;
            Coroutines.Remove(coroutine);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (coroutine.Owner == owner)
                    StopCoroutine(coroutine);
            }
        }

        private static void ResumeCoroutines()
        {
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (coroutine.Finished)
                    continue;
                if (coroutine.Owner.destroyed || !coroutine.Owner.gameObject.activeInHierarchy)
                {
                    StopCoroutine(coroutine);
                    continue;
                }
                if (coroutine.IsReady())
                    Step(coroutine);
            }
        }

        /// <summary>
        /// Runs the routine up to its next yield and records what it waits for.
        /// </summary>
        private static void Step(Coroutine coroutine)
        {
            while (!coroutine.Finished)
            {
                IEnumerator top = coroutine.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Console.WriteLine("[Error  :     Unity] Coroutine of " + coroutine.Owner.GetType().Name + ": " + exception);
                    StopCoroutine(coroutine);
                    return;
                }
                if (!moved)
                {
                    coroutine.Stack.Pop();
                    if (coroutine.Stack.Count == 0)
                    {
                        StopCoroutine(coroutine);
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    coroutine.Stack.Push(nested);
                    continue;
                }
                coroutine.Wait(yielded);
                return;
            }
        }
    }

    /// <summary>
    /// The frame clocks. Scaled and unscaled time advance together, since nothing here changes
    /// the time scale.
    /// </summary>
    public static class Time
    {
        private static double elapsed;

        public static float time => (float)elapsed;

        public static float unscaledTime => (float)elapsed;

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime => deltaTime;

        public static int frameCount { get; private set; }

        internal static void Advance(float delta)
        {
            frameCount++;
            deltaTime = delta;
            elapsed += delta;
        }
    }

    /// <summary>
    /// A running coroutine and what it currently waits for.
    /// </summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Finished;
        private int yieldedOnFrame;
        private double resumeAt = double.NegativeInfinity;
        private Coroutine awaited;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }

        internal void Wait(object instruction)
        {
            yieldedOnFrame = Time.frameCount;
            awaited = instruction as Coroutine;
            resumeAt = double.NegativeInfinity;
            if (instruction is WaitForSeconds seconds)
                resumeAt = Time.time + seconds.Seconds;
            else if (instruction is WaitForSecondsRealtime realtime)
                resumeAt = Time.unscaledTime + realtime.waitTime;
        }

        internal bool IsReady()
        {
            if (Time.frameCount <= yieldedOnFrame)
                return false;
            if (awaited != null)
                return awaited.Finished;
            // A small tolerance keeps float rounding from pushing a wait one frame late.
            return Time.unscaledTime + 1e-4 >= resumeAt;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }
    }
}
