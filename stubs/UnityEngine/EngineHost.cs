// Stand-in for the Unity engine: the player loop (messages, frames, deferred destruction) and Time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Time.time and Time.deltaTime here always match the unscaled values, since both advance
        /// by the raw dt. In Unity they are scaled by Time.timeScale.
        /// </summary>
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// What the engine does between frames. The host program calls Frame once per rendered frame: Start for new
    /// behaviours, Update, LateUpdate (ordered by DefaultExecutionOrder), then the destructions that came due.
    /// </summary>
    public static class EngineHost
    {
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<(Object obj, float at)> pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static int created;

        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.frameCount++;
            var now = live.Where(Runs).OrderBy(m => m.order).ToList();
            foreach (var m in now)
                if (!m.started && Runs(m)) { m.started = true; Send(m, "Start"); }
            // Only Start, Update and LateUpdate are sent each frame. FixedUpdate, coroutines and
            // Unity's other per-frame messages are never run by this stub.
            foreach (var m in now) if (m.started && Runs(m)) Send(m, "Update");
            foreach (var m in now) if (m.started && Runs(m)) Send(m, "LateUpdate");
            FlushDestroyed();
        }

        /// <summary>Destroys now what Destroy asked for and has come due.</summary>
        public static void FlushDestroyed()
        {
            // OnDestroy may ask for more destruction; that is done in the same flush.
            for (var due = Due(); due.Count > 0; due = Due())
                foreach (var (obj, _) in due) if (!obj.destroyed) DestroyNow(obj);
        }

        static List<(Object obj, float at)> Due()
        {
            var due = pending.Where(p => p.at <= Time.time).ToList();
            pending.RemoveAll(p => p.at <= Time.time);
            return due;
        }

        /// <summary>
        /// Forgets every scene object (no messages): a new scene. Assets survive, as in Unity: hierarchies whose root
        /// GameObject carries hideFlags (prefabs, templates) or was kept with DontDestroyOnLoad are kept.
        /// </summary>
        public static void Clear()
        {
            foreach (var go in objects.ToList())
            {
                Transform root = go.transform;
                while (root.parent != null) root = root.parent;
                if (root.gameObject.hideFlags != HideFlags.None || root.gameObject.kept) continue;
                // Unlike Unity, which sends OnDisable and OnDestroy to the objects a scene unload
                // removes, these objects are only marked destroyed, with no messages sent.
                foreach (var c in go.components) c.destroyed = true;
                go.destroyed = true;
            }
            live.RemoveAll(m => m.destroyed);
            objects.RemoveAll(g => g.destroyed);
            pending.RemoveAll(p => p.obj.destroyed);
        }

        static bool Runs(MonoBehaviour m) => !m.destroyed && m.enabled && m.gameObject.activeInHierarchy;

        internal static void Defer(Object obj, float t) => pending.Add((obj, Time.time + Math.Max(0f, t)));

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour m)) return;
            var attr = m.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            m.order = attr?.order ?? 0;
            created++;
            live.Add(m);
            if (m.gameObject.activeInHierarchy) Wake(m);
        }

        internal static void Activated(GameObject go)
        {
            foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(false))
                if (!m.awoken) Wake(m);
                else if (m.enabled) Send(m, "OnEnable");
        }

        /// <summary>Before an active object goes inactive: OnDisable for its running behaviours.</summary>
        internal static void Deactivating(GameObject go)
        {
            foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(false))
                if (m.awoken && m.enabled) Send(m, "OnDisable");
        }

        internal static void EnabledChanged(MonoBehaviour m, bool on)
        {
            if (!m.awoken || !m.gameObject.activeInHierarchy) return;
            Send(m, on ? "OnEnable" : "OnDisable");
        }

        static void Wake(MonoBehaviour m)
        {
            m.awoken = true;
            Send(m, "Awake");
            if (!m.destroyed && m.enabled) Send(m, "OnEnable");
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed || obj.dying) return;
            obj.dying = true;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) DestroyNow(c);
                go.transform.SetParent(null, false);
                obj.destroyed = true;
                objects.Remove(go);
                return;
            }
            if (obj is Component c2 && !(c2 is Transform))
            {
                if (c2 is MonoBehaviour m && m.awoken)
                {
                    if (m.enabled && m.gameObject.activeInHierarchy) Send(m, "OnDisable");
                    Send(m, "OnDestroy");
                }
                obj.destroyed = true;
                c2.gameObject?.components.Remove(c2);
                if (c2 is MonoBehaviour m2) live.Remove(m2);
                return;
            }
            // A Transform also lands here and is only marked destroyed, while its GameObject
            // stays. Unity instead refuses to destroy a Transform and logs an error.
            obj.destroyed = true;
        }

        static void Send(MonoBehaviour m, string message)
        {
            Type t = m.GetType();
            if (!messages.TryGetValue((t, message), out var mi))
            {
                for (Type k = t; k != null && mi == null && k != typeof(MonoBehaviour); k = k.BaseType)
                    mi = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(t, message)] = mi;
            }
            if (mi == null) return;
            // A Start or other message declared to return IEnumerator is invoked and its
            // enumerator is dropped, so its body never runs. Unity would run it as a coroutine.
            try { mi.Invoke(m, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(t.Name + "." + message + ": " + (e.InnerException ?? e)); }
        }
    }
}
