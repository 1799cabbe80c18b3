// Stand-in for the Unity engine's Object, ScriptableObject and Resources: Unity's null rules,
// names, flags, Instantiate with reference remapping, Destroy and DestroyImmediate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        /// <summary>
        /// Set once the object is destroyed; from then on it compares equal to null.
        /// </summary>
        internal bool destroyed;
        internal bool keepOnLoad;

        [SerializeField] private string objectName = "";
        [SerializeField] private HideFlags flags;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public HideFlags hideFlags
        {
            get { return flags; }
            set { flags = value; }
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }

        /// <summary>
        /// The components of type T on every active object of the scene.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.objects.ToArray())
            {
                if (go.transform.parent == null) found.AddRange(go.GetComponentsInChildren<T>());
            }

            return found.ToArray();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // The flag goes on the root of whatever hierarchy holds the target, so a child is kept
            // along with its whole tree; Unity honours only a root GameObject, or a component on
            // one, and otherwise logs a warning and keeps nothing.
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        /// <summary>
        /// Destroys the object at the end of the frame in which t seconds of game time have passed.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsNull(obj)) Engine.Schedule(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            // Passing a Transform throws InvalidOperationException in this stub, whereas Unity
            // only logs an error and leaves the Transform in place.
            if (obj is GameObject go) go.Destroy();
            else if (obj is Transform t) throw new InvalidOperationException("A Transform can't be destroyed: " + t.name);
            else if (obj is Component c) c.gameObject.Remove(c);
            else obj.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return Clone(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Clone(original, null, false, position, rotation);
        }

        /// <summary>
        /// Clones the whole hierarchy. Every component exists, with its public and [SerializeField]
        /// fields copied, before any Awake runs; references into the original point at the clone.
        /// </summary>
        private static T Clone<T>(T original, Transform parent, bool stays, Vector3? position, Quaternion? rotation) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            // Instantiating a ScriptableObject, or any other Object that is neither a GameObject
            // nor a Component, throws in this stub, though Unity can instantiate any Object; a
            // null or destroyed original throws in both.
            if (IsNull(source)) throw new ArgumentException("Only a live GameObject or Component can be instantiated.");
            var map = new Dictionary<Object, Object>(SameObject.Instance);
            var root = CloneTree(source, map);
            foreach (var pair in map)
            {
                CopyFields(pair.Key, pair.Value, map);
            }

            root.name = source.name + "(Clone)";
            if (position.HasValue)
            {
                root.transform.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else if (parent == null)
            {
                root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            }
            else if (stays)
            {
                root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                root.transform.SetParent(parent, true);
            }
            else
            {
                root.transform.SetParent(parent, false);
            }

            Engine.Wake(root);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name);
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.Attach(copy);
                map[c] = copy;
            }

            foreach (var child in source.transform.children)
            {
                CloneTree(child.gameObject, map).transform.Link(clone.transform);
            }

            return clone;
        }

        private static readonly Dictionary<Type, FieldInfo[]> serialized = new Dictionary<Type, FieldInfo[]>();

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            var type = from.GetType();
            if (!serialized.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsNotSerialized && !f.IsInitOnly)
                            list.Add(f);
                    }
                }

                serialized[type] = fields = list.ToArray();
            }

            foreach (var f in fields)
            {
                f.SetValue(to, CopyValue(f.GetValue(from), map));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var clone) ? clone : o;
                case UnityEventBase e:
                    // Every UnityEvent field of the clone gets a fresh event with no listeners,
                    // while Unity copies the persistent listeners set in the Inspector and drops
                    // only those added from code.
                    return Activator.CreateInstance(e.GetType());
                case Array a:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                    return array;
                case IList l when value.GetType().IsGenericType:
                    var list = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in l) list.Add(CopyValue(item, map));
                    return list;
                default:
                    // Any other reference, such as an instance of a [Serializable] class or a
                    // Dictionary, ends up shared by original and clone; Unity deep-copies
                    // serializable class instances and leaves fields it cannot serialize as the
                    // new component's constructor set them.
                    return value;
            }
        }

        /// <summary>
        /// Compares by reference, so destroyed objects stay distinct keys.
        /// </summary>
        private sealed class SameObject : IEqualityComparer<Object>
        {
            public static readonly SameObject Instance = new SameObject();
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // Only the constructor runs in this stub; Unity's CreateInstance also calls the new
            // object's Awake and OnEnable.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    /// <summary>
    /// The assets that the game ships under Resources/, put there by the game stand-in.
    /// </summary>
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            return assets.TryGetValue(path, out var asset) ? asset as T : null;
        }
    }
}
