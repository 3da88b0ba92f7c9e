// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed, dying;

        string ownName = "";

        /// <summary>A component has its GameObject's name.</summary>
        public string name
        {
            get => this is Component c && c.gameObject is GameObject g ? g.name : ownName;
            set { if (this is Component c && c.gameObject is GameObject g) g.name = value; else ownName = value; }
        }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        // As in Unity, an object hashes by its instance id, so sets and maps of objects keep one order every run.
        public override int GetHashCode() => id;

        public override string ToString() => name;

        static bool Dead(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            EngineHost.Defer(obj, t);
        }

        /// <summary>Keeps the object's hierarchy through scene loads (EngineHost.Clear).</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.kept = true;
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            EngineHost.DestroyNow(obj);
        }

        /// <summary>Clones a GameObject with its components and children, or the GameObject of a component.</summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            // Unity can instantiate any Object, such as a ScriptableObject or a Material. This
            // stub throws for anything that is neither a GameObject nor a Component.
            if (src == null) throw new ArgumentException("Instantiate needs a GameObject or a Component");
            return (T)GameObject.Clone(src, parent, original);
        }

        /// <summary>The live objects of type T (components not destroyed); inactive objects only when includeInactive.</summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineHost.objects)
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components)
                    if (!c.destroyed && c is T x) found.Add(x);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.Attach(this);
            components.Add(t);
            EngineHost.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject.active) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            if (was) EngineHost.Deactivating(this);
            active = value;
            if (value && !was) EngineHost.Activated(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            EngineHost.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false) is { Length: > 0 } a ? a[0] : default;

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            GameObject go = t.gameObject;
            if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (var c in go.components)
                if (!c.destroyed && c is T x) found.Add(x);
            foreach (var child in t.children) Collect(child, includeInactive, found);
        }

        // Instantiate: copies every component field by field (the engine's own bookkeeping in MonoBehaviour and
        // Transform excepted); references into the copied hierarchy are redirected to their copies, lists and arrays
        // get their own copies. Returns the copy of original (the GameObject or the component).
        internal static Object Clone(GameObject src, Transform parent, Object original)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var made = new List<(Component from, Component to)>();
            GameObject copy = CloneTree(src, map, made);
            copy.name = src.name + "(Clone)";
            // The copy takes src's local position, rotation and scale. With no parent, a copy of a
            // child object therefore lands at src's local values as world values, whereas Unity's
            // Instantiate(original) places the copy at the original's world position.
            if (parent != null) copy.transform.SetParent(parent, false);
            // Unity's Instantiate copies only serialized fields and leaves the rest at their
            // defaults. Here private, non-serialized and readonly fields are copied too.
            // Collections other than arrays and List, a Dictionary for example, stay shared by
            // reference with the original's component.
            foreach (var (from, to) in made)
                for (Type t = from.GetType(); t != typeof(Component) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(to, Redirect(f.GetValue(from), map));
            foreach (var (from, to) in made)
                if (from is Behaviour b) ((Behaviour)to).on = b.on;
            foreach (var (_, to) in made)
                if (!(to is Transform)) EngineHost.Added(to);
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> made)
        {
            // A copy is a scene object: it does not take the asset flags that keep a prefab through scene loads.
            var go = new GameObject(src.name) { layer = src.layer };
            go.active = src.active;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.CopyLocal(src.transform);
            made.Add((src.transform, go.transform));
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.Attach(go);
                go.components.Add(n);
                map[c] = n;
                made.Add((c, n));
            }
            foreach (var child in src.transform.children.ToArray())
                CloneTree(child.gameObject, map, made).transform.SetParent(go.transform, false);
            return go;
        }

        static object Redirect(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out var m)) return m;
            if (v is Array arr && !(v is string))
            {
                var a = (Array)arr.Clone();
                for (int i = 0; i < a.Length; i++) a.SetValue(Redirect(a.GetValue(i), map), i);
                return a;
            }
            Type t = v.GetType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) l.Add(Redirect(e, map));
                return l;
            }
            return v;
        }
    }

    public class Component : Object
    {
        GameObject owner;

        internal void Attach(GameObject go)
        {
            owner = go;
        }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour mb) EngineHost.EnabledChanged(mb, value);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal int order;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
