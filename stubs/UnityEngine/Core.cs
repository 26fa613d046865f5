// Stand-in for Unity: objects, the hierarchy, components and their messages, coroutines.
// Written from Unity's documentation of each member; see Engine.cs for the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model: destroyed objects compare equal to null, each GameObject
    /// holds a list of components under a Transform tree, Behaviour enable and disable messages go
    /// through Engine, and Engine advances coroutines each frame. Creating a GameObject registers
    /// it with Engine, and adding a component to an active object wakes that component at once. The
    /// comments below mark where members differ from Unity.
    /// </summary>
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Holds a single required type, unlike Unity's RequireComponent, which also takes two or
        /// three types in its other constructors.
        /// </summary>
        public readonly Type m_Type0;
        public RequireComponent(Type t) { m_Type0 = t; }
    }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => id;

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o is null && destroyed);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        // Takes effect at the end of the frame, as Unity documents.
        public static void Destroy(Object o) { if (!IsNull(o)) Engine.QueueDestroy(o); }
        /// <summary>
        /// The delay t is ignored and the object goes at the end of the current frame, unlike
        /// Unity, which destroys it after t seconds.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        /// <summary>
        /// The sort argument is ignored, so no InstanceID ordering is applied, unlike Unity;
        /// results come in registration order, each object ahead of its own components.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.AllObjects())
            {
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T FindFirstObjectByType<T>() where T : Object
        {
            var all = FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }

        internal virtual void OnDestroyed() { }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object, unlike Unity, which also calls Awake and OnEnable on a newly
        /// created ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        bool activeSelfValue = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            var t = new Transform();
            Attach(t);
            transform = t;
            Engine.Register(this);
            foreach (var type in types) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted, unlike Unity, which throws when the tag is not defined in the
        /// Tag Manager; CompareTag here also gives false for such a tag without logging an error.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            var before = Engine.ActiveStates(this);
            activeSelfValue = value;
            Engine.ApplyActivation(before);
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            if (type == typeof(RectTransform) && transform is RectTransform) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is RectTransform rt)
            {
                // A RectTransform takes the place of the plain Transform.
                var old = transform;
                rt.TakeOver(old);
                components.Remove(old);
                components.Insert(0, rt);
                rt.gameObject = this;
                transform = rt;
                return rt;
            }
            Attach(c);
            Engine.Added(c);
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components) if (!c.destroyed && c is T x) list.Add(x);
            foreach (var child in t.children.ToArray()) Collect(child, includeInactive, list);
        }

        /// <summary>
        /// Walks up through inactive parents too, unlike Unity, whose GetComponentInParent without
        /// includeInactive returns only components on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (awoken && gameObject.activeInHierarchy)
                {
                    if (value) Engine.CallEnable(this); else Engine.CallDisable(this);
                }
            }
        }
        public bool isActiveAndEnabled => enabledValue && gameObject.activeInHierarchy && !destroyed;
        internal virtual void EnableMessage() { }
        internal virtual void DisableMessage() { }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        double resumeAt = double.NegativeInfinity;
        bool realtime;
        Coroutine waitFor;
        internal int lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready => !done && (waitFor == null || waitFor.done)
            && (realtime ? Time.unscaledTimeDouble : Time.timeDouble) >= resumeAt - 1e-6;

        // Runs until the routine yields or ends; a nested routine runs at once, in place.
        internal void Advance()
        {
            lastFrame = Time.frameCount;
            waitFor = null;
            resumeAt = double.NegativeInfinity;
            while (stack.Count > 0 && !done)
            {
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (done) return;
                if (!moved) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds w: realtime = false; resumeAt = Time.timeDouble + w.seconds; return;
                    case WaitForSecondsRealtime r: realtime = true; resumeAt = Time.unscaledTimeDouble + r.seconds; return;
                    case Coroutine c: waitFor = c; return;
                    default: return;
                }
            }
            done = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool started;
        internal Action awake, onEnable, start, update, lateUpdate, onDisable, onDestroy, onApplicationQuit;

        static readonly Dictionary<Type, MethodInfo[]> messageCache = new Dictionary<Type, MethodInfo[]>();
        /// <summary>
        /// FixedUpdate, OnGUI and the other Unity messages not listed here are never called, unlike
        /// Unity.
        /// </summary>
        static readonly string[] messageNames = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy", "OnApplicationQuit" };

        internal void BindMessages()
        {
            var type = GetType();
            if (!messageCache.TryGetValue(type, out var methods))
            {
                methods = new MethodInfo[messageNames.Length];
                for (int i = 0; i < messageNames.Length; i++)
                    for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        var m = t.GetMethod(messageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        // Only void methods bind, so an IEnumerator Start is never run, unlike
                        // Unity, which starts it as a coroutine.
                        if (m != null && m.ReturnType == typeof(void)) { methods[i] = m; break; }
                    }
                messageCache[type] = methods;
            }
            Action Bind(int i) => methods[i] == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), this, methods[i]);
            awake = Bind(0); onEnable = Bind(1); start = Bind(2); update = Bind(3);
            lateUpdate = Bind(4); onDisable = Bind(5); onDestroy = Bind(6); onApplicationQuit = Bind(7);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            if (!gameObject.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!"); c.done = true; return c; }
            coroutines.Add(c);
            c.Advance();
            return c;
        }

        public void StopCoroutine(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            coroutines.Remove(c);
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines) c.done = true;
            coroutines.Clear();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentValue;
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        internal Transform() { }

        // Used when a RectTransform replaces a plain Transform.
        internal void TakeOver(Transform old)
        {
            parentValue = old.parentValue;
            localPos = old.localPos; localRot = old.localRot; localScl = old.localScl;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(old)] = this;
            foreach (var c in old.children) { children.Add(c); c.parentValue = this; }
        }

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public Transform root { get { var t = this; while (t.parentValue != null) t = t.parentValue; return t; } }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentValue) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            var before = Engine.ActiveStates(gameObject);
            if (parentValue != null) parentValue.children.Remove(this);
            parentValue = p;
            if (p != null) { p.children.Add(this); gameObject.keepOnLoad = false; }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Engine.ApplyActivation(before);
        }
        static float Div(float a, float b) => Math.Abs(b) > 1e-10f ? a / b : a;

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.Normalized(); }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentValue != null ? parentValue.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentValue != null ? parentValue.localToWorldMatrix.MultiplyPoint3x4(localPos) : localPos;
            set => localPos = parentValue != null ? parentValue.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => parentValue != null ? parentValue.rotation * localRot : localRot;
            set => localRotation = parentValue != null ? Quaternion.Inverse(parentValue.rotation) * value : value;
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = parentValue != null ? parentValue.lossyScale : Vector3.one;
                return Vector3.Scale(s, localScl);
            }
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRot * q;
            else rotation = q * rotation;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (var p = this; p != null; p = p.parent) if (p == ancestor) return true;
            return false;
        }
    }
}
