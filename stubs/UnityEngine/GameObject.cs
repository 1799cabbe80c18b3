// Stand-in for the Unity engine's GameObject, Component, Behaviour and MonoBehaviour, with the
// lifecycle (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) and the frame
// loop that the host side steps.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        [SerializeField] private bool active = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Engine.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.Wake(this);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour m) m.Refresh(activeInHierarchy);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
            {
                if (c is T t && !c.destroyed) return t;
            }

            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            Collect(found, false, true);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, true, includeInactive);
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }

            return default;
        }

        private void Collect<T>(List<T> found, bool children, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components)
            {
                if (c is T t && !c.destroyed) found.Add(t);
            }

            if (!children) return;
            foreach (var child in transform.children)
            {
                child.gameObject.Collect(found, true, includeInactive);
            }
        }

        internal void Remove(Component c)
        {
            if (c is MonoBehaviour m) m.Refresh(false, true);
            components.Remove(c);
            c.destroyed = true;
        }

        internal void Destroy()
        {
            foreach (var child in transform.children.ToArray())
            {
                child.gameObject.Destroy();
            }

            for (int i = components.Count - 1; i > 0; i--)
            {
                Remove(components[i]);
            }

            transform.Link(null);
            transform.destroyed = true;
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public override string name
        {
            get { return go.name; }
            set { go.name = value; }
        }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool enabledSelf = true;

        public bool enabled
        {
            get { return enabledSelf; }
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (this is MonoBehaviour m) m.Refresh(gameObject.activeInHierarchy);
            }
        }

        public bool isActiveAndEnabled => enabledSelf && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal bool running;

        /// <summary>
        /// Brings the behaviour in line with its object: Awake the first time it is active in the
        /// hierarchy, then OnEnable or OnDisable when that changes; OnDestroy when it goes.
        /// </summary>
        internal void Refresh(bool active, bool destroying = false)
        {
            if (active && !awoken && !destroying)
            {
                awoken = true;
                Engine.live.Add(this);
                Call("Awake");
                if (destroyed) return;
            }

            bool on = active && enabled && !destroying;
            if (on != running)
            {
                running = on;
                Call(on ? "OnEnable" : "OnDisable");
            }

            if (destroying && awoken) Call("OnDestroy");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                }

                messages[key] = method;
            }

            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // An exception from a message stops the whole Step here and reaches the host
                // side's caller. Unity logs such an exception and goes on calling the other
                // behaviours of the frame.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    /// <summary>
    /// The host side's handle on the engine: it steps frames and clears the scene.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();

        internal static void Wake(GameObject go)
        {
            bool active = go.activeInHierarchy;
            foreach (var c in go.components.ToArray())
            {
                if (c is MonoBehaviour m && !m.destroyed) m.Refresh(active);
            }

            foreach (var child in go.transform.children.ToArray())
            {
                Wake(child.gameObject);
            }
        }

        internal static void Schedule(Object obj, float at)
        {
            doomed.Add(new KeyValuePair<Object, float>(obj, at));
        }

        /// <summary>
        /// One frame: game time moves on by deltaTime, then Start, Update and LateUpdate run for
        /// every active, enabled behaviour, then the objects whose Destroy time has come go.
        /// </summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            live.RemoveAll(m => m.destroyed);
            var frame = live.ToArray();
            foreach (var m in frame)
            {
                if (m.running && !m.started)
                {
                    m.started = true;
                    m.Call("Start");
                }
            }

            foreach (var m in frame)
            {
                if (m.running && m.started) m.Call("Update");
            }

            foreach (var m in frame)
            {
                if (m.running && m.started) m.Call("LateUpdate");
            }

            foreach (var due in doomed.FindAll(d => d.Value <= Time.time))
            {
                doomed.Remove(due);
                Object.DestroyImmediate(due.Key);
            }
        }

        /// <summary>
        /// Steps frames for the given seconds of game time.
        /// </summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += deltaTime) Step(deltaTime);
        }

        /// <summary>
        /// What a scene load does: every root object not kept by DontDestroyOnLoad is destroyed.
        /// </summary>
        public static void ClearScene()
        {
            objects.RemoveAll(o => o.destroyed);
            foreach (var go in objects.ToArray())
            {
                if (!go.destroyed && go.transform.parent == null && !go.keepOnLoad) go.Destroy();
            }

            objects.RemoveAll(o => o.destroyed);
            doomed.Clear();
        }
    }
}
