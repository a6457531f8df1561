/*
 * Stand-in for the Unity engine's object model: Object (identity, Unity null after Destroy),
 * GameObject, Component, Transform, Behaviour, MonoBehaviour, ScriptableObject, scenes, Time,
 * coroutines, Instantiate with Unity's copy rule, JsonUtility, and the host-side frame loop
 * (Engine) that runs Awake, Start, Update, LateUpdate, coroutines and OnDestroy by name.
 * Nothing is drawn; this only lets the plug-in's code run as it would in the engine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
    public class UnityException : Exception { public UnityException(string m) : base(m) { } }

    public class Object
    {
        static int nextId;
        readonly int id = System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed;
        string objName = "";
        public virtual string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        protected Object() { Engine.Register(this); }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object o) => o is Object u ? this == u : (o == null && !this);
        public override int GetHashCode() => id;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) Engine.DestroyLater(obj, Time.time + t); }
        public static void DestroyImmediate(Object obj) { if (obj) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.MoveToScene(SceneManager.dontDestroy);
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return (T)Engine.CloneAsset(original);
            var clone = Engine.CloneTree(srcGo, parent, instantiateInWorldSpace);
            if (original is GameObject) return clone as T;
            return clone.GetComponents<Component>()[Array.IndexOf(srcGo.GetComponents<Component>(), original)] as T;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find(typeof(T), false).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            // Only Awake is called here; Unity also calls OnEnable on a newly created
            // ScriptableObject.
            Engine.Call(so, "Awake");
            return so;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find(typeof(T), true).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string tag) => go.CompareTag(tag);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentsInParent<T>(false).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive) => go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (awoken && go.activeInHierarchy) Engine.Call(this, value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner; internal readonly Stack<IEnumerator> stack = new(); internal float wakeAt; internal Func<bool> waitFor; internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }
    public class AsyncOperation : YieldInstruction
    {
        internal Func<bool> check;
        bool doneFlag;
        public bool isDone { get => doneFlag || (check != null && check()); internal set => doneFlag = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts and runs to its first yield even when the object is inactive;
            // Unity refuses to start a coroutine on an inactive object, logs an error and returns
            // null.
            var c = new Coroutine(this, routine);
            Engine.Step(c);
            if (!c.done) Engine.coroutines.Add(c);
            return c;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal Scene.Data home;
        bool active = true;
        string tagName = "Untagged";
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            home = SceneManager.active;
            home.roots.Add(this);
            Engine.gameObjects.Add(this);
        }
        /// <summary>Tags defined in the host's tag manager; setting any other throws, as in the engine.</summary>
        public static readonly HashSet<string> DefinedTags = new() { "Untagged", "Respawn", "Finish", "EditorOnly", "MainCamera", "Player", "GameController",
            "AINode", "OutsideAINode", "ItemShipLandingNode", "MapPropsContainer", "SpawnDenialPoint", "OutsideLevelNavMesh", "MoldAttractionPoint",
            "TerrainContourMap", "MapCamera", "InsideEntranceDoor", "Wood", "Grass", "Gravel", "Concrete", "Metal", "InteractTrigger", "PhysicsProp", "Enemy" };
        public string tag
        {
            get => tagName;
            set { if (!DefinedTags.Contains(value)) throw new UnityException("Tag: " + value + " is not defined."); tagName = value; }
        }
        public bool CompareTag(string t) => tagName == t;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.home);
        /// <summary>
        /// Deactivating here calls no OnDisable, and reactivating calls OnEnable only on components
        /// never woken, since Wake returns early for awoken ones; Unity calls OnDisable on
        /// deactivation and OnEnable on every reactivation of enabled behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (value) Engine.Awaken(this);
        }
        internal void MoveToScene(Scene.Data s) { home.roots.Remove(this); home = s; s.roots.Add(this); }
        internal void Attach(Component c) { c.go = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.components.OfType<T>());
                foreach (var c in g.transform.children) Walk(c.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.components.OfType<T>());
            return list.ToArray();
        }
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            if (!DefinedTags.Contains(tag)) throw new UnityException("Tag: " + tag + " is not defined.");
            return Engine.AllGameObjects().Where(g => g.activeInHierarchy && g.tagName == tag).ToArray();
        }
        /// <summary>The first active object with this name in the loaded scenes.</summary>
        public static GameObject Find(string name) => Engine.AllGameObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        Transform parentT;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentT;
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT == null ? local : parentT.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parentT == null ? p : parentT.InverseTransformPoint(p);
            var v = Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            if (parentT != null) parentT.children.Remove(this); else gameObject.home.roots.Remove(this.gameObject);
            parentT = p;
            if (p != null) p.children.Add(this); else { gameObject.home = SceneOf(this); gameObject.home.roots.Add(gameObject); }
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (!wasActive && gameObject.activeInHierarchy) Engine.Awaken(gameObject);
        }
        static Scene.Data SceneOf(Transform t) => t.gameObject.home ?? SceneManager.active;
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        /// <summary>
        /// The host can set this path here; Unity's Application.temporaryCachePath is read-only.
        /// </summary>
        static string cache = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LakeNoodleHost");
        /// <summary>The engine makes this folder before anything asks for it.</summary>
        public static string temporaryCachePath { get { System.IO.Directory.CreateDirectory(cache); return cache; } set => cache = value; }
    }

    /// <summary>
    /// Host side of the stand-in engine: the object registry, the frame loop that calls the
    /// engine messages by name, deferred destruction and Instantiate's copy.
    /// </summary>
    public static class Engine
    {
        static readonly List<WeakReference<Object>> registry = new();
        internal static readonly List<Coroutine> coroutines = new();
        static readonly List<(Object obj, float at)> pending = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        internal static void Register(Object o) { lock (registry) registry.Add(new WeakReference<Object>(o)); }

        internal static readonly List<GameObject> gameObjects = new();
        internal static IEnumerable<GameObject> AllGameObjects()
        {
            gameObjects.RemoveAll(g => g.destroyed);
            return gameObjects.Where(g => { var h = g.transform.root.gameObject.home; return h == SceneManager.dontDestroy || SceneManager.loaded.Contains(h); }).ToList();
        }

        internal static IEnumerable<Object> Find(Type t, bool all)
        {
            if (typeof(Component).IsAssignableFrom(t) || t == typeof(GameObject))
            {
                var gos = AllGameObjects().Where(g => all || g.activeInHierarchy);
                return t == typeof(GameObject) ? gos : gos.SelectMany(g => g.components).Where(c => t.IsInstanceOfType(c) && c);
            }
            var live = new List<Object>();
            lock (registry)
            {
                registry.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed);
                foreach (var w in registry) if (w.TryGetTarget(out var o) && t.IsInstanceOfType(o)) live.Add(o);
            }
            return live;
        }

        /// <summary>Calls a parameterless engine message (Awake, Start, Update ...) by name, private or public.</summary>
        internal static void Call(object target, string message)
        {
            var t = target.GetType();
            MethodInfo m;
            lock (messages)
                if (!messages.TryGetValue((t, message), out m))
                {
                    for (var k = t; k != null && m == null; k = k.BaseType)
                        m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    messages[(t, message)] = m;
                }
            if (m == null) return;
            // The return value is dropped, so an IEnumerator Start, which Unity runs as a
            // coroutine, never runs its body here.
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("[engine] " + message + " on " + target + ": " + e.InnerException); }
        }

        internal static void Wake(Component c)
        {
            if (c.awoken) return;
            c.awoken = true;
            Call(c, "Awake");
            if (c is not Behaviour b || b.enabled) Call(c, "OnEnable");
        }
        internal static void Awaken(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var c in g.components.ToList()) if (c) Wake(c);
            foreach (var ch in g.transform.children.ToList()) Awaken(ch.gameObject);
        }

        /// <summary>Runs one frame of dt seconds: Start, Update, coroutines, LateUpdate, then the destroys that fall due.</summary>
        public static void Frame(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            var behaviours = AllGameObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<Behaviour>().ToList();
            foreach (var b in behaviours) if (b && b.isActiveAndEnabled && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in behaviours) if (b && b.isActiveAndEnabled && b.started) Call(b, "Update");
            foreach (var c in coroutines.ToList())
            {
                if (c.done || !c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                if (c.waitFor != null ? c.waitFor() : Time.time >= c.wakeAt) Step(c);
            }
            coroutines.RemoveAll(c => c.done);
            foreach (var b in behaviours) if (b && b.isActiveAndEnabled && b.started) Call(b, "LateUpdate");
            foreach (var p in pending.Where(p => p.at <= Time.time).ToList()) { pending.Remove(p); DestroyNow(p.obj); }
        }
        /// <summary>Runs frames of dt seconds until the given in-game seconds have passed.</summary>
        public static void Run(float seconds, float dt = 0.02f) { for (float t = 0; t < seconds - 1e-4f; t += dt) Frame(dt); }

        internal static void Step(Coroutine c)
        {
            c.waitFor = null; c.wakeAt = 0f;
            while (c.stack.Count > 0)
            {
                var it = c.stack.Peek();
                bool more;
                try { more = it.MoveNext(); }
                catch (Exception e) { Console.Error.WriteLine("[engine] coroutine: " + e); c.done = true; return; }
                if (!more) { c.stack.Pop(); continue; }
                switch (it.Current)
                {
                    case WaitForSeconds w: c.wakeAt = Time.time + w.seconds; return;
                    case AsyncOperation op: c.waitFor = () => op.isDone; return;
                    case Coroutine inner: c.waitFor = () => inner.done; return;
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    default: c.wakeAt = Time.time + 1e-6f; return;
                }
            }
            c.done = true;
        }

        internal static void DestroyLater(Object o, float at) { if (!pending.Any(p => ReferenceEquals(p.obj, o))) pending.Add((o, at)); }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject g:
                    foreach (var ch in g.transform.children.ToList()) DestroyNow(ch.gameObject);
                    foreach (var c in g.components.ToList()) if (c is not Transform) DestroyNow(c);
                    if (g.transform.parent != null) g.transform.parent.children.Remove(g.transform); else g.home.roots.Remove(g);
                    g.transform.destroyed = true;
                    break;
                // Destroying a Transform here destroys its whole GameObject; Unity refuses to
                // destroy a Transform and logs an error instead.
                case Transform t: DestroyNow(t.gameObject); return;
                case Component c:
                    if (c.awoken) { if (c is not Behaviour b || b.enabled) Call(c, "OnDisable"); Call(c, "OnDestroy"); }
                    c.gameObject.components.Remove(c);
                    break;
            }
            o.destroyed = true;
        }

        /// <summary>Host-side: drops every loaded scene, pending destroy and coroutine; DontDestroyOnLoad objects stay and the clock runs on.</summary>
        public static void Reset()
        {
            foreach (var g in SceneManager.loaded.SelectMany(s => s.roots.ToList()).ToList()) DestroyNow(g);
            SceneManager.ResetScenes();
            pending.Clear(); coroutines.Clear();
        }

        // ---------------------------------------------------------------- Instantiate
        internal static Object CloneAsset(Object o)
        {
            var c = (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(o.GetType());
            Register(c);
            // Every field is copied here, private and non-serialized ones included; Unity's
            // Instantiate of an object that is not a GameObject or component copies only
            // serialized fields.
            CopyFields(o, c, new Dictionary<object, object>(), true);
            c.name = o.name + "(Clone)";
            return c;
        }

        internal static GameObject CloneTree(GameObject src, Transform parent, bool worldSpace)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject Shell(GameObject s, Transform p)
            {
                var g = new GameObject(s.name) { layer = s.layer, hideFlags = s.hideFlags };
                g.tag = s.tag;
                if (!s.activeSelf) g.SetActive(false);
                map[s] = g; map[s.transform] = g.transform;
                if (p != null) g.transform.SetParent(p, false);
                g.transform.localPosition = s.transform.localPosition; g.transform.localRotation = s.transform.localRotation; g.transform.localScale = s.transform.localScale;
                foreach (var c in s.components)
                {
                    if (c is Transform) continue;
                    var n = (Component)Activator.CreateInstance(c.GetType(), true);
                    g.Attach(n); map[c] = n;
                }
                foreach (var ch in s.transform.children) Shell(ch.gameObject, g.transform);
                return g;
            }
            bool wasActive = src.activeSelf;
            var clone = Shell(src, null);
            clone.SetActive(false);
            foreach (var kv in map.ToList())
                if (kv.Key is Component c && c is not Transform) CopyFields(c, kv.Value, map, false);
            clone.name = src.name + "(Clone)";
            if (parent != null)
            {
                if (worldSpace) { clone.transform.SetParent(parent, true); clone.transform.position = src.transform.position; clone.transform.rotation = src.transform.rotation; }
                else clone.transform.SetParent(parent, false);
            }
            clone.SetActive(wasActive);
            return clone;
        }

        static bool EngineType(Type t) => t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro") || t.Namespace.StartsWith("Unity."));

        static void CopyFields(object src, object dst, Dictionary<object, object> map, bool all)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool copy = all || EngineType(t) || ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly && Serialisable(f.FieldType));
                    if (copy) f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, EngineType(t) || all));
                }
        }

        static bool Serialisable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serialisable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialisable(t.GetGenericArguments()[0]);
            return !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericType;
        }

        static object CopyValue(object v, Type declared, Dictionary<object, object> map, bool shallowRefs)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return v;
            if (shallowRefs && !(v is Array) && !(v is IList)) return v;
            if (v is Array a)
            {
                var r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), t.GetElementType(), map, shallowRefs), i);
                return r;
            }
            if (v is IList l && t.IsGenericType)
            {
                var r = (IList)Activator.CreateInstance(t);
                foreach (var x in l) r.Add(CopyValue(x, t.GetGenericArguments()[0], map, shallowRefs));
                return r;
            }
            if (!Serialisable(t)) return shallowRefs ? v : null;
            var o = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && Serialisable(f.FieldType))
                    f.SetValue(o, CopyValue(f.GetValue(v), f.FieldType, map, false));
            return o;
        }
    }

    /// <summary>Public fields of [Serializable] classes, as the engine's JsonUtility reads them.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// Only public fields are read, because IncludeFields covers public fields only; Unity's
        /// JsonUtility also reads private fields marked SerializeField.
        /// </summary>
        static readonly System.Text.Json.JsonSerializerOptions opts = new() { IncludeFields = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString };
        public static T FromJson<T>(string json)
        {
            var v = System.Text.Json.JsonSerializer.Deserialize<T>(json, opts);
            Fill(v);
            return v;
        }
        // The engine's serialiser never leaves a string, array or nested class null.
        static void Fill(object o)
        {
            if (o == null) return;
            foreach (var f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var v = f.GetValue(o);
                if (v == null)
                {
                    if (f.FieldType == typeof(string)) f.SetValue(o, "");
                    else if (f.FieldType.IsArray) f.SetValue(o, Array.CreateInstance(f.FieldType.GetElementType(), 0));
                    else if (f.FieldType.IsClass && f.FieldType.IsDefined(typeof(SerializableAttribute), false)) f.SetValue(o, Activator.CreateInstance(f.FieldType));
                }
                else if (v is Array a) { foreach (var x in a) if (x != null && !x.GetType().IsPrimitive && x is not string) Fill(x); }
                else if (f.FieldType.IsClass && f.FieldType != typeof(string)) Fill(v);
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] readonly List<UnityAction<T0>> calls = new();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var c in calls.ToList()) c(arg0); }
    }
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal sealed class Data { internal int handle; internal string name; internal readonly List<GameObject> roots = new(); }
        internal readonly Data data;
        internal Scene(Data d) { data = d; }
        public int handle => data?.handle ?? 0;
        public string name => data?.name;
        /// <summary>
        /// A scene with no data gives an empty array here; Unity throws an ArgumentException when
        /// the scene is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.roots.Where(g => g).ToArray();
    }

    public static class SceneManager
    {
        static int nextHandle = 1;
        internal static readonly List<Scene.Data> loaded = new();
        internal static Scene.Data active, dontDestroy;
        static SceneManager() => ResetScenes();
        internal static void ResetScenes()
        {
            loaded.Clear();
            dontDestroy = new Scene.Data { handle = -1, name = "DontDestroyOnLoad" };
            active = new Scene.Data { handle = nextHandle++, name = "SampleSceneRelay" };
            loaded.Add(active);
        }
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        /// <summary>Host-side: the content each named scene holds, built when the scene loads.</summary>
        public static readonly Dictionary<string, Action<Scene>> Content = new();
        public static Scene GetActiveScene() => new Scene(active);
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go.transform.parent == null && scene.data != null) go.MoveToScene(scene.data); }

        /// <summary>Host-side: loads a named scene, builds its content and raises sceneLoaded.</summary>
        public static Scene LoadScene(string sceneName, LoadSceneMode mode)
        {
            // The load finishes before this returns: the content is built and sceneLoaded is
            // raised. Unity completes a LoadScene call in the next frame.
            if (mode == LoadSceneMode.Single) foreach (var s in loaded.ToList()) Unload(s);
            var d = new Scene.Data { handle = nextHandle++, name = sceneName };
            loaded.Add(d);
            var previous = active; active = d;
            try { if (Content.TryGetValue(sceneName, out var build)) build(new Scene(d)); }
            finally { if (mode == LoadSceneMode.Additive && previous != null && loaded.Contains(previous)) active = previous; }
            sceneLoaded?.Invoke(new Scene(d), mode);
            return new Scene(d);
        }
        /// <summary>Host-side: destroys the scene's roots and raises sceneUnloaded.</summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            // The scene is unloaded at once, and the returned operation is already done, even when
            // no loaded scene has that name; Unity unloads over later frames.
            var d = loaded.FirstOrDefault(s => s.name == sceneName);
            if (d != null) Unload(d);
            return new AsyncOperation { isDone = true };
        }
        static void Unload(Scene.Data d)
        {
            foreach (var g in d.roots.ToList()) Engine.DestroyNow(g);
            loaded.Remove(d);
            // Unloading the last scene leaves a new empty active scene here; Unity does not allow
            // the last loaded scene to be unloaded.
            if (active == d) active = loaded.LastOrDefault() ?? (active = new Scene.Data { handle = nextHandle++, name = "Empty" });
            if (!loaded.Contains(active)) loaded.Add(active);
            sceneUnloaded?.Invoke(new Scene(d));
        }
    }
}
