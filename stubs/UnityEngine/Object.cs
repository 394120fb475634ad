// Stand-in for the Unity engine (UnityEngine): the object model (Object, GameObject, Component, MonoBehaviour, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        string _name = "";
        [NonSerialized] internal bool _destroyed;

        // A component's name is its GameObject's name.
        public string name
        {
            get => this is Component c ? c._go.name : _name;
            set { if (this is Component c) c._go.name = value; else _name = value; }
        }

        static bool Dead(Object o) => (object)o == null || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && _destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj) { if (!Dead(obj)) EngineHost.Doomed.Add(obj); }
        /// <summary>
        /// Does nothing in this stub; Unity moves the object into a scene that survives later scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?._go;
            // Objects that are neither GameObject nor Component get a shallow copy here, so
            // reference fields such as lists stay shared and the name is kept unchanged, whereas
            // Unity copies serialized data and appends (Clone) to the name.
            if (go == null) return (T)original.MemberwiseClone();
            var map = EngineHost.Clone(go, parent, worldPositionStays);
            return (T)map[original];
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var g in EngineHost.Objects.ToArray())
                if (!g._destroyed && g.activeInHierarchy)
                    foreach (var c in g._comps) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            var all = FindObjectsByType<T>(FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _comps = new List<Component>();
        internal Transform _tr;
        internal bool _active = true;

        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            EngineHost.Attach();
            EngineHost.Objects.Add(this);
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _tr = rect ? new RectTransform() : new Transform();
            _tr._go = this;
            _comps.Add(_tr);
            if (components != null) foreach (var t in components) Add(t, true);
        }

        public Transform transform => _tr;
        /// <summary>
        /// Any string is accepted here, whereas Unity throws when a tag is set that is not defined
        /// in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (_tr._parent == null || _tr._parent._go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy && !_destroyed) EngineHost.Activate(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)Add(typeof(T), true);

        // Adds a component: RequireComponent types first; a RectTransform replaces the Transform.
        internal Component Add(Type t, bool wake)
        {
            if (typeof(Transform).IsAssignableFrom(t))
            {
                if (t == typeof(RectTransform) && !(_tr is RectTransform)) _tr.SwapTo(new RectTransform());
                return _tr;
            }
            foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), true))
                if (Find(r._type) == null) Add(r._type, wake);
            var c = Attach(t);
            if (wake && c is MonoBehaviour b) EngineHost.Wake(b);
            return c;
        }

        internal Component Attach(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c._go = this;
            _comps.Add(c);
            if (c is MonoBehaviour b) EngineHost.Behaviours.Add(b);
            return c;
        }

        Component Find(Type t)
        {
            foreach (var c in _comps) if (t.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _comps) if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            var all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : default;
        }

        // Like Unity, skips objects that are not active in the hierarchy.
        public T[] GetComponentsInChildren<T>()
        {
            var list = new List<T>();
            if (activeInHierarchy) Collect(this, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject g, List<T> list)
        {
            foreach (var c in g._comps) if (c is T t) list.Add(t);
            foreach (var ch in g._tr._children) if (ch._go._active) Collect(ch._go, list);
        }

        // Components on this object that receive events: behaviours must be enabled and active.
        internal List<T> Handlers<T>()
        {
            var list = new List<T>();
            foreach (var c in _comps.ToArray())
                if (c is T t && (!(c is Behaviour b) || (b.enabled && activeInHierarchy))) list.Add(t);
            return list;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            ((MeshFilter)g.Add(typeof(MeshFilter), true)).sharedMesh = new Mesh { name = type.ToString() };
            // Unity's CreatePrimitive adds a MeshRenderer, a collider matched to the shape such as
            // BoxCollider for a cube, and a built-in mesh; here it adds base Renderer and Collider
            // components and a new Mesh given the type name.
            g.Add(typeof(Renderer), true);
            g.Add(typeof(Collider), true);
            return g;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go._tr;
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour b) { if (value) EngineHost.MakeLive(b); else EngineHost.KillLive(b); }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // _live: OnEnable has run and OnDisable has not.
        [NonSerialized] internal bool _awoken, _started, _live;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine not started: the game object '" + name + "' is inactive.");
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineHost.Coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine._done = true; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the instance here; Unity also calls Awake and OnEnable on a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; } = "";
    }

    // A running coroutine: a stack of nested enumerators and what the top one waits for.
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour _owner;
        readonly List<IEnumerator> _stack = new List<IEnumerator>();
        internal bool _done;
        int _frame;
        float _until;
        bool _real;
        Coroutine _wait;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Add(routine); }

        internal void Tick()
        {
            if (_done) return;
            if (_owner._destroyed) { _done = true; return; }
            if (Time.frameCount < _frame || (_wait != null && !_wait._done)) return;
            if ((_real ? Time.unscaledTime : Time.time) < _until) return;
            Step();
        }

        internal void Step()
        {
            _wait = null; _until = 0f; _real = false;
            while (!_done)
            {
                var top = _stack[_stack.Count - 1];
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); _done = true; return; }
                if (_done) return;
                if (!more)
                {
                    _stack.RemoveAt(_stack.Count - 1);
                    if (_stack.Count == 0) _done = true;
                    continue;
                }
                _frame = Time.frameCount + 1;
                switch (top.Current)
                {
                    case IEnumerator inner: _stack.Add(inner); continue;
                    case WaitForSeconds w: _until = Time.time + w._seconds; break;
                    case WaitForSecondsRealtime w: _real = true; _until = Time.unscaledTime + w._seconds; break;
                    case Coroutine c: _wait = c; break;
                }
                return;
            }
        }
    }

    // The wait starts each time the instance is yielded, so one instance can be reused.
    public sealed class WaitForSeconds
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float _seconds;
        public WaitForSecondsRealtime(float time) { _seconds = time; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines, int maxLines) { } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type _type;
        public RequireComponent(Type requiredComponent) { _type = requiredComponent; }
    }
}
