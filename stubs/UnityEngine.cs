// Stand-in for Unity's core object model (Object, GameObject, components, Transform) and its frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public class Object
    {
        static int nextId;
        internal int instanceId = --nextId;
        internal bool destroyed;
        string objName = "";
        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags;
        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";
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
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var o = (T)Clone(original, null);
            var t = o is GameObject g ? g.transform : (o as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return o;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var o = Instantiate(original, position, rotation);
            (o is GameObject g ? g.transform : (o as Component)?.transform)?.SetParent(parent, true);
            return o;
        }
        public static Object Instantiate(Object original) => Clone(original, null);

        static Object Clone(Object original, Transform parent)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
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
            return v;
        }

        static IEnumerable<T> AllOf<T>(bool inactive) where T : class =>
            GameObject.all.Where(g => inactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>());
        public static T FindAnyObjectByType<T>() where T : Object => AllOf<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => AllOf<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => AllOf<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => AllOf<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object => AllOf<T>(inactive == FindObjectsInactive.Include).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf_ = true;
        public string tag = "Untagged";
        public int layer;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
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
        public bool CompareTag(string t) => tag == t;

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
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(components.OfType<T>()); }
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
        public static GameObject Find(string name) => all.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        public static GameObject FindWithTag(string tag) => all.FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
    }

    public class Component : Object
    {
        internal bool awakePending;
        GameObject go;
        public GameObject gameObject { get => go; internal set => go = value; }
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => go.TryGetComponent(out c);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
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
        public bool isActiveAndEnabled => enabled_ && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time) => Frames.Send(this, methodName);
    }

    public class Transform : Component, IEnumerable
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
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parent_) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public int GetSiblingIndex() => parent_ == null ? 0 : parent_.children.IndexOf(this);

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
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parent_ == null ? localScale : Vector3.Scale(parent_.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale; var l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : l.x / s.x, s.y == 0 ? 0 : l.y / s.y, s.z == 0 ? 0 : l.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void Translate(Vector3 d) => position += rotation * d;
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void LookAt(Transform target) => LookAt(target.position);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    public static class Time
    {
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime, realtimeSinceStartup, fixedTime, timeSinceLevelLoad;
        public static float fixedDeltaTime = Frames.DeltaTime, timeScale = 1f;
        public static int frameCount;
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
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = Time.fixedDeltaTime = DeltaTime;
            Time.time += DeltaTime; Time.unscaledTime += DeltaTime; Time.fixedTime += DeltaTime;
            Time.realtimeSinceStartup += DeltaTime; Time.timeSinceLevelLoad += DeltaTime;
            InputSystem.Keyboard.current?.BeginFrame();
            var live = Live();
            foreach (var b in live)
                if (!b.started && !b.destroyed && b.enabled_ && b.gameObject.activeInHierarchy) { b.started = true; Send(b, "Start"); }
            Each(live, "Update");
            Each(live, "LateUpdate");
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
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float t = 0f) { }
    }

    public static class Application
    {
        public static string version = "1.0", productName = "PEAK", persistentDataPath = System.IO.Path.GetTempPath();
        public static bool isPlaying = true, isFocused = true;
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string t) { } }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string t) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class RequireComponent : Attribute { public RequireComponent(Type t) { } }
}

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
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
        public float normalizedTime, length;
        public int shortNameHash => Animator.StringToHash(name ?? "");
        public bool IsName(string n) => name == n;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        public AnimatorStateInfo currentState;
        // Stand-in only: names of the states that loop when played.
        public readonly HashSet<string> loopingStates = new HashSet<string>();
        public float speed = 1f;
        public static int StringToHash(string s) { unchecked { int h = (int)2166136261; foreach (char c in s) h = (h ^ c) * 16777619; return h; } }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => currentState;
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) =>
            currentState = new AnimatorStateInfo { name = stateName, loop = loopingStates.Contains(stateName), normalizedTime = normalizedTime, length = 1f };
        public void SetBool(int id, bool v) => parameters[id] = v;
        public void SetBool(string n, bool v) => SetBool(StringToHash(n), v);
        public bool GetBool(int id) => parameters.TryGetValue(id, out var v) && v is bool b && b;
        public bool GetBool(string n) => GetBool(StringToHash(n));
        public void SetFloat(int id, float v) => parameters[id] = v;
        public void SetFloat(string n, float v) => SetFloat(StringToHash(n), v);
        public float GetFloat(int id) => parameters.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public float GetFloat(string n) => GetFloat(StringToHash(n));
        public void SetInteger(int id, int v) => parameters[id] = v;
        public void SetInteger(string n, int v) => SetInteger(StringToHash(n), v);
        public int GetInteger(int id) => parameters.TryGetValue(id, out var v) && v is int i ? i : 0;
        public int GetInteger(string n) => GetInteger(StringToHash(n));
        public void SetTrigger(string n) => parameters[StringToHash(n)] = true;
        public void SetTrigger(int id) => parameters[id] = true;
        public void ResetTrigger(string n) => parameters.Remove(StringToHash(n));
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public float radius = 0.5f;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1f, drag, angularDrag = 0.05f;
        public bool isKinematic, useGravity = true;
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) =>
            velocity += mode == ForceMode.VelocityChange ? f : mode == ForceMode.Impulse ? f / mass : f * Time.fixedDeltaTime / (mode == ForceMode.Force ? mass : 1f);
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
    }

    // Stand-in: what a collision message carries; built by whoever reports the contact.
    public class Collision
    {
        public Collider collider;
        public Vector3 relativeVelocity;
        public Collision(Collider other) { collider = other; }
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        // Colliders on active objects whose sphere (position, radius) touches the given sphere.
        public static Collider[] OverlapSphere(Vector3 p, float radius) => GameObject.all.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled && Vector3.Distance(c.transform.position, p) <= radius + c.radius).ToArray();
    }
}
