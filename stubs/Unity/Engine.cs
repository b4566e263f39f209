// Stand-in for Unity's Time and player loop (Engine: no such class in Unity): the host runs frames
// here. A frame advances Time, calls Start before a behaviour's first Update, then Update, the
// coroutines and LateUpdate on every active behaviour, and destroys what Destroy queued.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Engine
    {
        private static readonly List<Component> s_components = new List<Component>();
        private static readonly HashSet<Component> s_awoken = new HashSet<Component>();
        private static readonly HashSet<Component> s_started = new HashSet<Component>();
        private static readonly List<Object> s_destroyQueue = new List<Object>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Receives every exception that a behaviour's message or coroutine throws.</summary>
        public static Action<Exception> ExceptionLogger = e => System.Console.Error.WriteLine(e);

        /// <summary>
        /// This loop never sends OnEnable, OnDisable or FixedUpdate, all of which Unity sends;
        /// Awake comes only from Wake or Instantiate, and Start waits for the first frame in which
        /// the behaviour is running.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            List<Component> live = Live();
            foreach (Component component in live)
            {
                if (IsRunning(component) && s_started.Add(component))
                {
                    SendMessage(component, "Start");
                }
            }
            foreach (Component component in live)
            {
                if (IsRunning(component) && s_started.Contains(component))
                {
                    SendMessage(component, "Update");
                }
            }
            foreach (Coroutine coroutine in s_coroutines.ToArray())
            {
                Step(coroutine);
            }
            s_coroutines.RemoveAll(c => c.Done);
            foreach (Component component in live)
            {
                if (IsRunning(component) && s_started.Contains(component))
                {
                    SendMessage(component, "LateUpdate");
                }
            }
            foreach (Object queued in s_destroyQueue.ToArray())
            {
                DestroyNow(queued);
            }
            s_destroyQueue.Clear();
        }

        /// <summary>Destroys every object of the scene but those kept by DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            var roots = new HashSet<GameObject>();
            foreach (Component component in s_components)
            {
                roots.Add(component.transform.root.gameObject);
            }
            foreach (GameObject root in roots)
            {
                if (!root.KeepOnLoad)
                {
                    DestroyNow(root);
                }
            }
        }

        internal static IEnumerable<Component> Components() => s_components;

        internal static void Register(Component component)
        {
            s_components.Add(component);
        }

        internal static void Awaken(Component component)
        {
            if (s_awoken.Add(component))
            {
                SendMessage(component, "Awake");
            }
        }

        /// <summary>Wakes every component in the tree that is active in the hierarchy.</summary>
        internal static void Wake(GameObject root)
        {
            var pending = new List<Component>();
            Collect(root, pending);
            foreach (Component component in pending)
            {
                if (!component.Destroyed && component.gameObject.activeInHierarchy)
                {
                    Awaken(component);
                }
            }
        }

        internal static void DestroyLater(Object obj)
        {
            if (!s_destroyQueue.Contains(obj))
            {
                s_destroyQueue.Add(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.Destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component component in go.Components.ToArray())
                {
                    Forget(component);
                }
                go.transform.parent?.Children.Remove(go.transform);
                go.Destroyed = true;
            }
            else if (obj is Component component)
            {
                Forget(component);
                component.gameObject.Components.Remove(component);
            }
            else
            {
                obj.Destroyed = true;
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            // On a destroyed behaviour, or one whose GameObject is inactive, the coroutine simply
            // ends here, whereas Unity refuses to start it and logs an error.
            Step(coroutine);
            if (!coroutine.Done)
            {
                s_coroutines.Add(coroutine);
            }
            return coroutine;
        }

        /// <summary>Calls the named parameterless method, public or not, as Unity sends messages.</summary>
        internal static void SendMessage(object target, string message)
        {
            Type type = target.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[(type, message)] = method;
            }
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionLogger(e.InnerException);
            }
        }

        private static void Forget(Component component)
        {
            if (s_awoken.Remove(component))
            {
                SendMessage(component, "OnDestroy");
            }
            s_started.Remove(component);
            s_components.Remove(component);
            component.Destroyed = true;
        }

        private static List<Component> Live()
        {
            var live = new List<Component>();
            foreach (Component component in s_components)
            {
                if (component is MonoBehaviour && s_awoken.Contains(component))
                {
                    live.Add(component);
                }
            }
            return live;
        }

        private static bool IsRunning(Component component)
        {
            return !component.Destroyed && ((Behaviour)component).isActiveAndEnabled;
        }

        private static void Collect(GameObject go, List<Component> into)
        {
            into.AddRange(go.Components);
            foreach (Transform child in go.transform.Children)
            {
                Collect(child.gameObject, into);
            }
        }

        /// <summary>A coroutine stops with its behaviour; a wait resumes once Time.time has reached it.</summary>
        private static void Step(Coroutine coroutine)
        {
            if (coroutine.Owner.Destroyed || !coroutine.Owner.gameObject.activeInHierarchy)
            {
                coroutine.Done = true;
                return;
            }
            if (coroutine.Waiting != null && Time.time < coroutine.Waiting.Until)
            {
                return;
            }
            coroutine.Waiting = null;
            try
            {
                if (!coroutine.Routine.MoveNext())
                {
                    coroutine.Done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                coroutine.Done = true;
                ExceptionLogger(e);
                return;
            }
            // Only WaitForSeconds makes the coroutine wait; any other yielded value, including a
            // Coroutine or an IEnumerator, resumes it on the next frame, where Unity would wait
            // for a yielded Coroutine to finish.
            if (coroutine.Routine.Current is WaitForSeconds wait)
            {
                wait.Until = Time.time + wait.Seconds;
                coroutine.Waiting = wait;
            }
        }
    }
}
