// Stand-in for the Unity engine's object model and frame loop: objects, components, scene, Time, coroutines,
// Resources and scene loading. Plain C#, run frame by frame by the host through Engine.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's objects, components, hierarchy, Time, coroutines, Resources and scene
    /// loading in plain C#. The host drives it with Engine.Frame, which runs Start, Update,
    /// coroutines, LateUpdate and OnGUI, then the deferred destroys. Behaviours are woken (Awake,
    /// then OnEnable) when added, activated or instantiated into the scene. Prefabs are marked as
    /// assets and stay out of the scene until cloned.
    /// </summary>
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = --_nextId;
        internal bool _destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;
        public override string ToString() => name;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDead(this);

        private static bool IsDead(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (IsDead(a) || IsDead(b)) return IsDead(a) && IsDead(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsDead(o);

        public static T Instantiate<T>(T original) where T : Object => (T)Scene.Clone(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Scene.Clone(original, position, rotation);

        public static void Destroy(Object obj) { if (obj) Scene.PendingDestroy.Add(obj); }
        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            // In this stub, a child object marks its root as kept, unlike Unity, which only
            // accepts root objects and warns otherwise.
            if (go != null) go.transform.root.gameObject._keep = true;
        }

        /// <summary>
        /// The sort mode is ignored in this stub, and results come in list order, components before
        /// GameObjects.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (Component c in Scene.Components)
            {
                if (c is T t && c && c.gameObject.activeInHierarchy && c.gameObject.inScene) found.Add(t);
            }
            if (typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object))
            {
                foreach (GameObject g in Scene.Objects)
                    if (g is T t && g && g.activeInHierarchy && g.inScene) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _keep, _asset, _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Scene.Objects.Add(this);
            transform = new Transform();
            Attach(transform);
        }

        /// <summary>Host side: a prefab, kept outside the scene until instantiated.</summary>
        public static GameObject CreatePrefab(string name)
        {
            GameObject go = new GameObject(name);
            go._asset = true;
            return go;
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool inScene => !transform.root.gameObject._asset && !_destroyed;
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            _active = value;
            // In this stub, activation only wakes behaviours that were never awoken: OnEnable runs
            // once and OnDisable never runs, unlike Unity, which calls them on each activation
            // change.
            if (!was && activeInHierarchy) Scene.WakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (inScene && activeInHierarchy) Scene.Wake(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
            Scene.Components.Add(c);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
                if (c && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in _components)
                if (c && c is T t) list.Add(t);
            return list.ToArray();
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(GetComponents<T>());
            foreach (Transform child in transform.Children) child.gameObject.Collect(list, includeInactive);
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null && (object)found is Object o && o) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In this stub, setting enabled calls neither OnEnable nor OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal float WaitUntil;
        internal MonoBehaviour Owner;
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { Owner = this };
            c.Stack.Push(routine);
            Scene.Coroutines.Add(c);
            Scene.Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) => Scene.Coroutines.Remove(routine);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = pos;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position
        {
            // In this stub, world position ignores parent rotation, and rotation below equals
            // localRotation, unlike Unity, which composes parent rotations.
            get => _parent == null ? localPosition : _parent.position + Vector3.Scale(_parent.lossyScale, localPosition);
            set => localPosition = _parent == null ? value : Vector3.Scale(value - _parent.position, Inverse(_parent.lossyScale));
        }
        public Quaternion rotation { get => localRotation; set => localRotation = value; }

        private static Vector3 Inverse(Vector3 s) => new Vector3(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);

        public Transform Find(string n)
        {
            // In this stub, only direct children are matched by exact name; Unity's Find also
            // accepts slash-separated paths.
            foreach (Transform c in Children) if (c.name == n || c.gameObject.name == n) return c;
            return null;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Host side: runs frames of the stand-in engine.</summary>
    public static class Engine
    {
        public const float Step = 1f / 30f;

        /// <summary>One frame: time, Start, Update, coroutines, LateUpdate, OnGUI, then the frame's destroys.</summary>
        public static void Frame(float dt = Step)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;

            foreach (MonoBehaviour b in Scene.Live())
            {
                if (b._started || !b.isActiveAndEnabled) continue;
                b._started = true;
                Scene.Call(b, "Start");
            }
            foreach (MonoBehaviour b in Scene.Live()) if (b.isActiveAndEnabled && b._started) Scene.Call(b, "Update");
            foreach (Coroutine c in Scene.Coroutines.ToArray())
            {
                if (!c.Owner || !c.Owner.gameObject.activeInHierarchy) { Scene.Coroutines.Remove(c); continue; }
                if (Time.time >= c.WaitUntil && Scene.Coroutines.Contains(c)) Scene.Step(c);
            }
            foreach (MonoBehaviour b in Scene.Live()) if (b.isActiveAndEnabled && b._started) Scene.Call(b, "LateUpdate");

            List<Action> gui = new List<Action>();
            foreach (MonoBehaviour b in Scene.Live())
            {
                MethodInfo m = Scene.Method(b.GetType(), "OnGUI");
                MonoBehaviour target = b;
                if (m != null && b.isActiveAndEnabled) gui.Add(() => { if (target.isActiveAndEnabled) Scene.Call(target, "OnGUI"); });
            }
            GUIHost.Run(gui);
            Input.EndFrame();

            while (Scene.PendingDestroy.Count > 0)
            {
                Object[] now = Scene.PendingDestroy.ToArray();
                Scene.PendingDestroy.Clear();
                foreach (Object o in now) Scene.Kill(o);
            }
        }

        /// <summary>Runs frames for the given seconds of game time.</summary>
        public static void Run(float seconds, float dt = Step)
        {
            for (float t = 0; t < seconds; t += dt) Frame(dt);
        }
    }

    internal static class Scene
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static List<MonoBehaviour> Live()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (Component c in Components)
                if (c is MonoBehaviour b && b && b._awoken && b.gameObject.inScene) list.Add(b);
            return list;
        }

        internal static MethodInfo Method(Type t, string name)
        {
            if (Methods.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type x = t; x != null && m == null; x = x.BaseType)
                m = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(t, name)] = m;
        }

        internal static void Call(Component c, string name)
        {
            MethodInfo m = Method(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"[engine] {c.GetType().Name}.{name}: {e.InnerException}"); }
        }

        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour b || b._awoken) return;
            b._awoken = true;
            Call(b, "Awake");
            if (b.enabled) Call(b, "OnEnable");
        }

        internal static void WakeTree(GameObject go)
        {
            if (!go.inScene || !go.activeInHierarchy) return;
            foreach (Component c in go._components.ToArray()) Wake(c);
            foreach (Transform child in go.transform.Children.ToArray()) WakeTree(child.gameObject);
        }

        internal static void Step(Coroutine c)
        {
            while (c.Stack.Count > 0)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Console.Error.WriteLine("[engine] coroutine: " + e); more = false; c.Stack.Clear(); }
                if (!more) { c.Stack.TryPop(out _); continue; }
                if (top.Current is IEnumerator nested) { c.Stack.Push(nested); continue; }
                if (top.Current is WaitForSeconds w) c.WaitUntil = Time.time + w.Seconds;
                return;
            }
            Coroutines.Remove(c);
        }

        internal static void Kill(Object o)
        {
            if (o is null || o._destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) Kill(child.gameObject);
                foreach (Component c in go._components.ToArray()) Kill(c);
                go.transform.SetParent(null);
                Objects.Remove(go);
            }
            else if (o is Component c)
            {
                // In this stub, destroying calls OnDestroy but never OnDisable, unlike Unity,
                // which calls OnDisable first on enabled behaviours.
                if (c is MonoBehaviour b && b._awoken) Call(b, "OnDestroy");
                Coroutines.RemoveAll(r => r.Owner == c);
                Components.Remove(c);
                c.gameObject?._components.Remove(c);
            }
            o._destroyed = true;
        }

        // Instantiate: copies the hierarchy with every component's fields (those not [NonSerialized]);
        // lists and arrays are copied, and references into the copied hierarchy point into the copy.
        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            // In this stub, a non-GameObject object comes back as the same object unless it is
            // ICloneable, unlike Unity, which copies it.
            if (src == null) return original is ICloneable cl ? (Object)cl.Clone() : original;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(src, null, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            copy.name = src.name + "(Clone)";
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            WakeTree(copy);
            return map[original];
        }

        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(src.name) { tag = src.tag, layer = src.layer, _active = src._active };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (Component c in src._components)
            {
                if (c is Transform) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(n);
                map[c] = n;
            }
            foreach (Transform child in src.transform.Children) CopyTree(child.gameObject, go.transform, map);
            return go;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
            {
                if (t == typeof(Behaviour) || t == typeof(MonoBehaviour)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // In this stub, private fields without SerializeField are copied too, and
                    // dictionaries and other non-list objects are shared by reference, unlike
                    // Unity, which copies only serialized fields.
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
            if (from is Behaviour fb) ((Behaviour)to).enabled = fb.enabled;
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case Array a:
                    Array na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                    return na;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    IList nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in l) nl.Add(CopyValue(item, map));
                    return nl;
                default: return v;
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>Host side: makes an asset loadable by path.</summary>
        public static void Register(string path, Object asset) => Assets[path] = asset;
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object o) ? o as T : null;
    }

    namespace SceneManagement
    {
        public static class SceneManager
        {
            /// <summary>Clears the scene but for DontDestroyOnLoad objects.</summary>
            public static void LoadScene(string sceneName)
            {
                // In this stub, the scene is cleared at once and no scene content is loaded; in
                // Unity, the load completes in a later frame.
                foreach (GameObject go in Scene.Objects.ToArray())
                    if (go.transform.parent == null && !go._keep && !go._asset) Scene.Kill(go);
                Scene.PendingDestroy.Clear();
            }
        }
    }
}
