// Stand-in for Unity's core object model (Object, GameObject, components, Transform) and its frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum FindObjectsInactive { Include = 1 }

    public class Object
    {
        static int nextId;
        internal int instanceId = --nextId;
        internal bool destroyed;
        string objName = "";
        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags;
        public int GetInstanceID() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// The delay t is ignored, and outside a frame the object is destroyed at once. Unity
        /// instead waits t seconds, and even with no delay it destroys the object only after the
        /// current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (Dead(obj)) return;
            if (Frames.InFrame) Frames.pendingDestroy.Add(obj); else DestroyImmediate(obj);
        }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Transform t) DestroyImmediate(t.gameObject);
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }
        /// <summary>
        /// This does nothing here, unlike Unity, which keeps the object alive when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

        static Object Clone(Object original, Transform parent)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            // An Object that is neither a GameObject nor a Component is returned as itself, not
            // copied, unlike Unity, which gives a new copy of it.
            if (srcGo == null) return original;
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(srcGo, map);
            foreach (var kv in map)
                if (kv.Value is Component c && !(c is Transform)) CopyFields((Component)kv.Key, c, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.name = srcGo.name + "(Clone)";
            foreach (var kv in map.ToList())
                if (kv.Value is Component c && !(c is Transform)) c.gameObject.Wake(c);
            return map[original];
        }
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            go.activeSelf_ = src.activeSelf;
            map[src] = go; map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = go; go.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform.children.ToList())
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }
        /// <summary>
        /// Every instance field is copied, private and non-serialized ones included, unlike Unity,
        /// where only serialized fields carry over and the rest start at their defaults.
        /// </summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.DeclaringType != typeof(Behaviour)) f.SetValue(to, Remap(f.GetValue(from), map));
            if (from is Behaviour b) ((Behaviour)to).enabled_ = b.enabled_;
        }
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
            {
                var na = (Array)a.Clone();
                for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map), i);
                return na;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)
                && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
            {
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) nl.Add(Remap(e, map));
                return nl;
            }
            // Any other value is passed through as it is. A clone therefore shares the same arrays
            // of non-Object elements, other collections and class instances as the original,
            // unlike Unity, which gives the clone its own copy of serialized data.
            return v;
        }

        static IEnumerable<T> AllOf<T>(bool inactive) where T : class =>
            GameObject.all.Where(g => inactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>());
        public static T FindAnyObjectByType<T>() where T : Object => AllOf<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => AllOf<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf_ = true;
        public string tag = "Untagged";
        public int layer;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            this.components.Add(transform);
            all.Add(this);
            foreach (var t in components) AddComponent(t);
        }

        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == activeSelf_) return;
            bool was = activeInHierarchy;
            activeSelf_ = value;
            if (was != activeInHierarchy) NotifyActive(activeInHierarchy);
        }
        internal void NotifyActive(bool on)
        {
            foreach (var c in components.ToList())
            {
                if (on && c.awakePending) { c.awakePending = false; Frames.Send(c, "Awake"); }
                if (c is Behaviour b && b.enabled_ && !c.destroyed) Frames.Send(b, on ? "OnEnable" : "OnDisable");
            }
            foreach (var ch in transform.children.ToList())
                if (ch.gameObject.activeSelf_) ch.gameObject.NotifyActive(on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Wake(c);
            return c;
        }
        internal void Wake(Component c)
        {
            if (!activeInHierarchy) { c.awakePending = true; return; }
            Frames.Send(c, "Awake");
            if (c is Behaviour b && b.enabled_ && !c.destroyed) Frames.Send(c, "OnEnable");
        }
        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && b.enabled_ && activeInHierarchy) Frames.Send(c, "OnDisable");
            Frames.Send(c, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }
        internal void DestroyAll()
        {
            foreach (var ch in transform.children.ToList()) ch.gameObject.DestroyAll();
            foreach (var c in components.ToList()) if (!(c is Transform)) RemoveComponent(c);
            transform.SetParent(null, true);
            transform.destroyed = true;
            destroyed = true;
            all.Remove(this);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) r.AddRange(t.gameObject.components.OfType<T>());
            return r.ToArray();
        }
        IEnumerable<GameObject> Tree(bool inactive)
        {
            if (!inactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in transform.children.ToList())
                foreach (var g in ch.gameObject.Tree(inactive)) yield return g;
        }
    }

    public class Component : Object
    {
        internal bool awakePending;
        GameObject go;
        public GameObject gameObject { get => go; internal set => go = value; }
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go != null) go.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabled_ = true;
        internal bool started;
        public bool enabled
        {
            get => enabled_;
            set
            {
                if (value == enabled_) return;
                enabled_ = value;
                if (gameObject != null && gameObject.activeInHierarchy && !destroyed) Frames.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parent_;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parent_; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parent_) return;
            var pos = position; var rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parent_?.children.Remove(this);
            parent_ = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (wasActive != gameObject.activeInHierarchy) gameObject.NotifyActive(!wasActive);
        }
        public Transform root => parent_ == null ? this : parent_.root;
        /// <summary>
        /// Only a direct child with exactly that name matches, unlike Unity, where the argument may
        /// also be a slash-separated path to a deeper descendant.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public Vector3 position
        {
            get => parent_ == null ? localPosition : parent_.TransformPoint(localPosition);
            set => localPosition = parent_ == null ? value : parent_.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent_ == null ? localRotation : parent_.rotation * localRotation;
            set => localRotation = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value;
        }
        public Vector3 lossyScale => parent_ == null ? localScale : Vector3.Scale(parent_.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale; var l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : l.x / s.x, s.y == 0 ? 0 : l.y / s.y, s.z == 0 ? 0 : l.z / s.z);
        }
        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
    }

    public static class Time
    {
        public static float time, deltaTime, realtimeSinceStartup;
        public static float fixedDeltaTime = Frames.DeltaTime;
    }

    // Stand-in only: the frame loop the host drives.
    public static class Frames
    {
        public const float DeltaTime = 0.1f;
        internal static bool InFrame;
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(type, name)] = m;
        }
        internal static void Send(Component c, string message)
        {
            var m = Find(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        public static void Run(int count = 1) { for (int i = 0; i < count; i++) Frame(); }
        public static void RunSeconds(float seconds) => Run(Math.Max(1, (int)Math.Ceiling(seconds / DeltaTime - 1e-4)));

        static List<Behaviour> Live() => GameObject.all.ToList().Where(g => !g.destroyed && g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<Behaviour>()).ToList();
        static void Each(List<Behaviour> list, string message)
        {
            foreach (var b in list) if (!b.destroyed && b.enabled_ && b.gameObject.activeInHierarchy) Send(b, message);
        }

        static void Frame()
        {
            InFrame = true;
            Time.deltaTime = Time.fixedDeltaTime = DeltaTime;
            Time.time += DeltaTime;
            // This advances by the fixed step just as game time does, unlike Unity, where it reads
            // the real clock.
            Time.realtimeSinceStartup += DeltaTime;
            InputSystem.Keyboard.current?.BeginFrame();
            var live = Live();
            foreach (var b in live)
                if (!b.started && !b.destroyed && b.enabled_ && b.gameObject.activeInHierarchy) { b.started = true; Send(b, "Start"); }
            Each(live, "Update");
            Each(live, "LateUpdate");
            // FixedUpdate runs once per frame, after LateUpdate, unlike Unity, which runs it
            // before Update on the fixed timestep, zero or more times per frame.
            Each(live, "FixedUpdate");
            if (GUIRecorder.BeginFrame()) { Each(Live(), "OnGUI"); GUIRecorder.Repaint(); }
            Each(Live(), "OnGUI");
            GUIRecorder.EndFrame();
            InFrame = false;
            foreach (var o in pendingDestroy.ToList()) Object.DestroyImmediate(o);
            pendingDestroy.Clear();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }
}

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        // Like Unity: the first enabled camera whose GameObject is tagged "MainCamera".
        public static Camera main => GameObject.all.Where(g => g.activeInHierarchy && g.tag == "MainCamera")
            .SelectMany(g => g.components.OfType<Camera>()).FirstOrDefault(c => c.enabled);
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float f = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            if (Math.Abs(v.z) < 1e-6f) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, v.z);
            return new Vector3(Screen.width * 0.5f + v.x * f / v.z, Screen.height * 0.5f + v.y * f / v.z, v.z);
        }
    }

    public struct AnimatorStateInfo
    {
        public string name;
        public bool loop;
        public bool IsName(string n) => name == n;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        public AnimatorStateInfo currentState;
        // Stand-in only: names of the states that loop when played.
        public readonly HashSet<string> loopingStates = new HashSet<string>();
        public static int StringToHash(string s) { unchecked { int h = (int)2166136261; foreach (char c in s) h = (h ^ c) * 16777619; return h; } }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => currentState;
        /// <summary>
        /// The layer and normalizedTime arguments are ignored, unlike Unity, which starts the state
        /// on the given layer at the given normalized time.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) =>
            currentState = new AnimatorStateInfo { name = stateName, loop = loopingStates.Contains(stateName) };
        public void SetBool(int id, bool v) => parameters[id] = v;
    }

    public class Collider : Component { }

    // Stand-in: what a collision message carries; built by whoever reports the contact.
    public class Collision
    {
        public Collider collider;
        public Vector3 relativeVelocity;
        public Collision(Collider other) { collider = other; }
    }
}
