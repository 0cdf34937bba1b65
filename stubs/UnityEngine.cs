// Stand-in for the Unity engine's core: objects, components, the transform tree, coroutines and
// a frame loop on a simulated clock. Nothing is rendered; positions are translation only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Copies the whole tree with its components; references inside it point at the copies.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Only GameObjects and Components can be copied here; any other Object fails this
            // cast, whereas Unity also instantiates other kinds such as ScriptableObjects.
            GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject copy = CloneTree(src, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            copy.name = src.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            if (worldPositionStays) copy.transform.position = src.transform.position;
            if (copy.activeInHierarchy) copy.Awaken();
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.active = src.active;
            map[src] = go;
            foreach (Component c in src.components)
            {
                Component to = c is Transform ? go.transform : go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
                map[c] = to;
                pairs.Add((c, to));
            }
            foreach (Transform child in src.transform.children)
                CloneTree(child.gameObject, map, pairs).transform.SetParent(go.transform, false);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    object v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                    else if (v is Events.UnityEventBase e) v = e.Copy(map);
                    f.SetValue(to, v);
                }
        }

        public static void Destroy(Object obj) { if (obj) EngineLoop.destroyQueue.Add(obj); }

        /// <summary>
        /// Destroying never sends OnDestroy or OnDisable, which Unity does; this stub sends no
        /// OnEnable or OnDisable messages anywhere, including from SetActive and AddComponent.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { c.gameObject.components.Remove(c); c.destroyed = true; }
            else obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.Root().gameObject.persistent = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject go in EngineLoop.objects.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is T found) return found;
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, persistent;

        public Transform transform { get; private set; }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            EngineLoop.objects.Add(this);
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy && c is MonoBehaviour b) b.Awaken();
            return c;
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) Awaken();
        }

        /// <summary>Runs Awake on every component of the tree that has not had it yet.</summary>
        internal void Awaken()
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour b) b.Awaken();
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.active) child.gameObject.Awaken();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components) c.destroyed = true;
            transform.SetParent(null, false);
            EngineLoop.objects.Remove(this);
            destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }

        /// <summary>The first active object of that name.</summary>
        public static GameObject Find(string name)
        {
            // Matches the whole name only, whereas Unity's GameObject.Find treats a '/' in the
            // name as a path through the hierarchy.
            foreach (GameObject go in EngineLoop.objects)
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal bool Live => !destroyed && enabled && gameObject.activeInHierarchy;

        internal void Awaken()
        {
            if (awoken || destroyed) return;
            awoken = true;
            Call("Awake");
        }

        internal void Call(string message)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m == null) continue;
                // A message declared as an IEnumerator, such as a coroutine Start, is invoked and
                // its enumerator dropped, so none of its body runs; Unity runs such a Start as a
                // coroutine.
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity Log] " + e.InnerException); }
                return;
            }
        }

        /// <summary>Runs the routine up to its first yield; the frame loop resumes it.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            coroutines.Add(c);
            c.Advance();
            return c;
        }
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        int readyFrame;
        double wakeAt;
        internal bool done;

        internal Coroutine(IEnumerator routine) { stack.Push(routine); }

        internal bool Ready => Time.frameCount >= readyFrame && Time.clock >= wakeAt;

        internal void Advance()
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Console.WriteLine("[Error  : Unity Log] " + e); break; }
                if (!more) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                // Any yielded value other than an IEnumerator or WaitForSecondsRealtime waits one
                // frame, so yielding a Coroutine does not wait for it to finish as it does in
                // Unity.
                readyFrame = Time.frameCount + 1;
                wakeAt = top.Current is WaitForSecondsRealtime w ? Time.clock + w.seconds : 0;
                return;
            }
            done = true;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public class Transform : Component
    {
        [NonSerialized] Transform _parent;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;

        public Transform parent => _parent;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public Vector3 InverseTransformPoint(Vector3 point) => point - position;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Math.Clamp(index, 0, _parent.children.Count), this);
        }

        /// <summary>Finds a descendant by a path of names joined with '/', inactive ones included.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal Transform Root() => _parent == null ? this : _parent.Root();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        /// <summary>The pivot's offset from its anchor point in the parent's rect.</summary>
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorPoint();
            set => localPosition = new Vector3(value.x + AnchorPoint().x, value.y + AnchorPoint().y, localPosition.z);
        }

        Vector2 AnchorPoint()
        {
            if (!(parent is RectTransform p)) return Vector2.zero;
            Rect r = p.rect;
            return new Vector2(r.x + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                               r.y + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position;
            corners[0] = p + new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = p + new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = p + new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = p + new Vector3(r.xMax, r.yMin, 0f);
        }
    }

    /// <summary>The engine's frame loop over every live object, on a clock of fixed steps.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();

        /// <summary>One frame: Start (first time), Update, coroutines, LateUpdate, OnGUI, then pending destroys.</summary>
        public static void Step()
        {
            Time.frameCount++;
            Time.clock += Time.unscaledDeltaTime;
            // Only enabled behaviours on active objects get their coroutines resumed: disabling a
            // component pauses its coroutines, which Unity keeps running, and deactivating the
            // object pauses them rather than stopping them as Unity does.
            var live = new List<MonoBehaviour>();
            foreach (GameObject go in objects)
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is MonoBehaviour b && b.enabled) live.Add(b);
            foreach (MonoBehaviour b in live)
                if (b.Live && !b.started) { b.started = true; b.Call("Start"); }
            foreach (MonoBehaviour b in live) if (b.Live) b.Call("Update");
            foreach (MonoBehaviour b in live)
            {
                foreach (Coroutine c in b.coroutines.ToArray())
                    if (!b.destroyed && !c.done && c.Ready) c.Advance();
                b.coroutines.RemoveAll(c => c.done);
            }
            foreach (MonoBehaviour b in live) if (b.Live) b.Call("LateUpdate");
            GUI.BeginPass();
            // OnGUI is called once a frame; Unity calls it once per GUI event, with separate
            // layout and repaint passes.
            foreach (MonoBehaviour b in live) if (b.Live) b.Call("OnGUI");
            GUI.EndPass();
            foreach (Object o in destroyQueue.ToArray()) Object.DestroyImmediate(o);
            destroyQueue.Clear();
        }

        /// <summary>Runs frames until Application.Quit() is called or the clock passes the cap.</summary>
        public static void Run(float capSeconds)
        {
            while (!Application.quitRequested && Time.realtimeSinceStartup < capSeconds) Step();
        }

        /// <summary>Steps frames for that many seconds of the clock.</summary>
        public static void RunFor(float seconds)
        {
            double end = Time.clock + seconds;
            while (Time.clock < end) Step();
        }

        /// <summary>Destroys every object and starts the clock again, as a fresh start of the engine.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) if (go.transform.parent == null) go.DestroyTree();
            destroyQueue.Clear();
            Application.quitRequested = false;
            Time.clock = 0;
            Time.frameCount = 0;
            GUIRecord.Clear();
        }
    }

    public static class Time
    {
        internal static double clock;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// A fixed 0.02 s per frame, unlike Unity's measured frame time.
        /// </summary>
        public static float unscaledDeltaTime => 0.02f;
        public static float realtimeSinceStartup => (float)clock;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        internal static bool quitRequested;
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Game_Data");
        public static void Quit() { quitRequested = true; }
    }

    public static class ScreenCapture
    {
        // A 1x1 white PNG: there is no renderer, so a screenshot is a blank placeholder.
        static readonly byte[] Blank =
        {
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 0x52,
            0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x01, 0x08, 0x02, 0x00, 0x00, 0x00, 0x90, 0x77, 0x53,
            0xDE, 0x00, 0x00, 0x00, 0x0C, 0x49, 0x44, 0x41, 0x54, 0x78, 0x9C, 0x63, 0xF8, 0xFF, 0xFF, 0x3F,
            0x00, 0x05, 0xFE, 0x02, 0xFE, 0x0D, 0xEF, 0x46, 0xB8, 0x00, 0x00, 0x00, 0x00, 0x49, 0x45, 0x4E,
            0x44, 0xAE, 0x42, 0x60, 0x82,
        };

        /// <summary>
        /// Writes the file at once, whereas Unity writes it asynchronously after the frame has been
        /// rendered.
        /// </summary>
        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, Blank);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    /// <summary>Translation and scale only, as the stand-in draws nothing.</summary>
    public struct Matrix4x4
    {
        public Vector3 translation, scale;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { translation = pos, scale = s };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color white => new Color(1f, 1f, 1f);
        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1E-44f);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>A scene change: every root object not kept by DontDestroyOnLoad goes.</summary>
        public static void LoadScene(string sceneName)
        {
            // The change happens at once and loads no objects, whereas Unity's LoadScene completes
            // in the next frame and builds the new scene's objects.
            foreach (GameObject go in EngineLoop.objects.ToArray())
                if (go.transform.parent == null && !go.persistent) go.DestroyTree();
        }
    }
}
