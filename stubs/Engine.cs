// Stand-in for the Unity engine (UnityEngine): objects, components, transforms, lifecycle messages,
// frames, scenes, input and the small static services the scripts call; Engine is the host's handle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Base of everything the engine owns; a destroyed object compares equal to null.</summary>
    public class Object
    {
        static int nextId;
        readonly int id = Interlocked.Increment(ref nextId);
        string objectName = "";
        internal bool destroyed;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public int GetInstanceID()
        {
            return id;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            return Engine.Instantiate(original, position, rotation);
        }

        public static void Destroy(Object obj)
        {
            Engine.Destroy(obj);
        }

        static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a);
            bool bn = IsNull(b);
            if (an || bn)
            {
                return an && bn;
            }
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
            return other is Object o ? this == o : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return id;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isPrefab;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Engine.Register(this);
        }

        public Transform transform { get; }

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                Transform p = transform.parent;
                return active && (p == null || p.gameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            active = value;
            Engine.Refresh(this);
        }

        internal void SetActiveQuietly(bool value)
        {
            active = value;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    return t;
                }
            }
            return default(T);
        }

        /// <summary>This object first, then its children depth first; active ones only.</summary>
        public T GetComponentInChildren<T>()
        {
            foreach (GameObject go in transform.Subtree())
            {
                T t = go.GetComponent<T>();
                if (t != null && go.activeInHierarchy)
                {
                    return t;
                }
            }
            return default(T);
        }

        /// <summary>Every T on the active objects of this one and its descendants, depth first.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            foreach (GameObject go in transform.Subtree())
            {
                foreach (Component c in go.components)
                {
                    if (c is T t && !c.destroyed && go.activeInHierarchy)
                    {
                        found.Add(t);
                    }
                }
            }
            return found.ToArray();
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            Engine.Refresh(this);
            return c;
        }

        /// <summary>The first object with this name that is active in the hierarchy, or null.</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.Objects)
            {
                if (go.name == name && go.activeInHierarchy && !go.destroyed)
                {
                    return go;
                }
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        internal bool enableSent;
        internal bool started;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject != null ? gameObject.name : base.name; }
            set
            {
                if (gameObject != null)
                {
                    gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>();
        }

        internal virtual bool IsEnabled => true;

        /// <summary>A memberwise copy for a clone of its object, with the lifecycle flags cleared.</summary>
        internal Component CloneFor(GameObject owner)
        {
            // A shallow copy: arrays, lists and references to objects inside the copied tree stay
            // shared with the source here, while Unity's Instantiate copies serialized fields and
            // points references within the copied hierarchy at the new objects.
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            copy.awoken = false;
            copy.enableSent = false;
            copy.started = false;
            copy.destroyed = false;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value)
                {
                    return;
                }
                isEnabled = value;
                if (gameObject != null)
                {
                    Engine.Reconcile(gameObject);
                }
            }
        }

        internal override bool IsEnabled => isEnabled;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the coroutine to its end at once, nested coroutines first.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine.Run(routine);
            return new Coroutine();
        }
    }

    /// <summary>A started coroutine; here it has always already finished.</summary>
    public sealed class Coroutine
    {
        internal Coroutine()
        {
        }

        internal static void Run(IEnumerator routine)
        {
            while (routine != null && routine.MoveNext())
            {
                // Only nested enumerators are run; any other yielded value, such as null, moves
                // straight on, while Unity would resume the coroutine a frame or a set time later.
                if (routine.Current is IEnumerator inner)
                {
                    Run(inner);
                }
            }
        }
    }

    /// <summary>Position and scale in a parent chain; rotation is kept but not used in the maths.</summary>
    public sealed class Transform : Component
    {
        Transform parentTransform;
        readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public Quaternion rotation { get; set; } = new Quaternion(0, 0, 0, 1);

        public Transform parent => parentTransform;

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                return parentTransform == null ? s : Mul(s, parentTransform.lossyScale);
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + Mul(localScale, point);
            return parentTransform == null ? p : parentTransform.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            Vector3 s = localScale;
            return new Vector3(Div(p.x - localPosition.x, s.x), Div(p.y - localPosition.y, s.y), Div(p.z - localPosition.z, s.z));
        }

        /// <summary>Re-parents keeping the world position and scale, as Unity's default does.</summary>
        public void SetParent(Transform newParent)
        {
            if (newParent == parentTransform)
            {
                return;
            }
            Vector3 worldPosition = position;
            Vector3 worldScale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            Vector3 ps = newParent == null ? new Vector3(1, 1, 1) : newParent.lossyScale;
            localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
            position = worldPosition;
            Engine.Refresh(gameObject);
        }

        /// <summary>Links a clone under its parent without moving it or sending messages.</summary>
        internal void AttachQuietly(Transform newParent)
        {
            parentTransform = newParent;
            newParent.children.Add(this);
        }

        internal void DetachQuietly()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        /// <summary>This object and every descendant, depth first.</summary>
        internal IEnumerable<GameObject> Subtree()
        {
            yield return gameObject;
            foreach (Transform child in children.ToArray())
            {
                foreach (GameObject go in child.Subtree())
                {
                    yield return go;
                }
            }
        }

        static Vector3 Mul(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        static float Div(float a, float b)
        {
            return b == 0 ? 0 : a / b;
        }
    }

    /// <summary>
    /// The host's handle on the engine: scenes, frames, input, prefabs. State is main-thread only.
    /// </summary>
    public static class Engine
    {
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<GameObject> prefabs = new List<GameObject>();
        static readonly List<Object> pendingDestroys = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrameTime = -1;
        static string pendingScene;
        static bool building;
        static readonly GameObject[] hovered = new GameObject[2];

        // Input given by the host since the last frame, and the state the current frame reads.
        static float mouseX;
        static float mouseY;
        static readonly bool[] held = new bool[3];
        static readonly bool[] pressedSinceFrame = new bool[3];
        static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        internal static readonly bool[] frameDown = new bool[3];
        internal static readonly bool[] frameHeld = new bool[3];
        internal static readonly HashSet<KeyCode> frameKeys = new HashSet<KeyCode>();
        internal static Vector3 frameMouse;

        public static bool QuitRequested { get; internal set; }

        /// <summary>Every object of the current scene, inactive ones included, in creation order.</summary>
        public static IEnumerable<GameObject> Objects => objects.ToArray();

        public static void RegisterScene(string name, Action build)
        {
            scenes[name] = build;
        }

        public static void SetMouse(float x, float y)
        {
            mouseX = x;
            mouseY = y;
        }

        public static void Press(int button)
        {
            held[button] = true;
            pressedSinceFrame[button] = true;
        }

        public static void Release(int button)
        {
            held[button] = false;
        }

        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                keysHeld.Add(key);
            }
            else
            {
                keysHeld.Remove(key);
            }
        }

        /// <summary>Takes go and its children out of the scene: a template for Instantiate.</summary>
        public static void MarkPrefab(GameObject go)
        {
            foreach (GameObject g in go.transform.Subtree())
            {
                g.isPrefab = true;
                objects.Remove(g);
            }
            if (!prefabs.Contains(go))
            {
                prefabs.Add(go);
            }
        }

        /// <summary>Drops every object, the pending load and destroys, the input and the quit flag.</summary>
        public static void Clear()
        {
            DropAll();
            pendingScene = null;
            building = false;
            Array.Clear(hovered);
            mouseX = 0;
            mouseY = 0;
            Array.Clear(held);
            Array.Clear(pressedSinceFrame);
            Array.Clear(frameDown);
            Array.Clear(frameHeld);
            keysHeld.Clear();
            frameKeys.Clear();
            frameMouse = new Vector3(0, 0, 0);
            QuitRequested = false;
            Application.targetFrameRate = -1;
            Time.deltaTime = 0;
            lastFrameTime = -1;
        }

        /// <summary>
        /// One frame: input, mouse-over messages, Start where due, Update, then the destroys and a
        /// pending scene load.
        /// </summary>
        public static void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            Time.deltaTime = lastFrameTime < 0 ? 0 : (float)(now - lastFrameTime);
            lastFrameTime = now;

            for (int b = 0; b < held.Length; b++)
            {
                frameDown[b] = pressedSinceFrame[b];
                frameHeld[b] = held[b] || pressedSinceFrame[b];
                pressedSinceFrame[b] = false;
            }
            frameKeys.Clear();
            frameKeys.UnionWith(keysHeld);
            frameMouse = new Vector3(mouseX, mouseY, 0);

            UpdateHover();

            // Only Start and Update are sent; LateUpdate and FixedUpdate, which Unity also calls
            // each frame, never run here.
            GameObject[] snapshot = objects.ToArray();
            foreach (GameObject go in snapshot)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (!c.started && IsLive(c))
                    {
                        c.started = true;
                        Send(c, "Start");
                    }
                }
            }
            foreach (GameObject go in snapshot)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (c.started && IsLive(c))
                    {
                        Send(c, "Update");
                    }
                }
            }

            ProcessDestroys();
            if (pendingScene != null)
            {
                string scene = pendingScene;
                pendingScene = null;
                LoadNow(scene);
            }
        }

        internal static void RequestScene(string name)
        {
            if (!scenes.ContainsKey(name))
            {
                Console.Error.WriteLine("Scene '" + name + "' couldn't be loaded: it is not registered.");
                return;
            }
            pendingScene = name;
        }

        internal static void Quit()
        {
            if (QuitRequested)
            {
                return;
            }
            QuitRequested = true;
            foreach (GameObject go in objects.ToArray())
            {
                foreach (Component c in go.components.ToArray())
                {
                    Send(c, "OnApplicationQuit");
                }
            }
        }

        /// <summary>Marks every scene object and prefab destroyed and forgets them.</summary>
        static void DropAll()
        {
            foreach (GameObject go in objects)
            {
                MarkDestroyed(go);
            }
            foreach (GameObject p in prefabs)
            {
                foreach (GameObject g in p.transform.Subtree())
                {
                    MarkDestroyed(g);
                }
            }
            objects.Clear();
            prefabs.Clear();
            pendingDestroys.Clear();
        }

        static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            foreach (Component c in go.components)
            {
                c.destroyed = true;
            }
        }

        internal static void Register(GameObject go)
        {
            objects.Add(go);
        }

        static bool InScene(GameObject go)
        {
            return !go.destroyed && !go.isPrefab;
        }

        static bool IsLive(Component c)
        {
            return !c.destroyed && InScene(c.gameObject) && c.gameObject.activeInHierarchy && c.IsEnabled;
        }

        /// <summary>Brings the messages of go and its descendants up to their activation state.</summary>
        internal static void Refresh(GameObject go)
        {
            if (building || !InScene(go))
            {
                return;
            }
            foreach (GameObject g in go.transform.Subtree())
            {
                Reconcile(g);
            }
        }

        /// <summary>Awake the first time the object is active, then OnEnable or OnDisable as due.</summary>
        internal static void Reconcile(GameObject go)
        {
            if (building || !InScene(go))
            {
                return;
            }
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed)
                {
                    continue;
                }
                if (!c.awoken && go.activeInHierarchy)
                {
                    c.awoken = true;
                    Send(c, "Awake");
                }
                bool live = IsLive(c);
                if (live && !c.enableSent && c.awoken)
                {
                    c.enableSent = true;
                    Send(c, "OnEnable");
                }
                else if (!live && c.enableSent)
                {
                    c.enableSent = false;
                    Send(c, "OnDisable");
                }
            }
        }

        static void LoadNow(string name)
        {
            foreach (GameObject go in objects.ToArray())
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (c.enableSent)
                    {
                        c.enableSent = false;
                        Send(c, "OnDisable");
                    }
                }
            }
            // Objects of the old scene get OnDisable but no OnDestroy, which Unity sends when a
            // scene is unloaded.
            DropAll();
            Array.Clear(hovered);

            building = true;
            try
            {
                scenes[name]();
            }
            finally
            {
                building = false;
            }

            GameObject[] built = objects.ToArray();
            foreach (GameObject go in built)
            {
                if (!InScene(go) || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.components.ToArray())
                {
                    if (!c.awoken && !c.destroyed)
                    {
                        c.awoken = true;
                        Send(c, "Awake");
                    }
                }
            }
            foreach (GameObject go in built)
            {
                Reconcile(go);
            }
        }

        internal static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = CloneTree(original, null);
            clone.name = original.name + "(Clone)";
            clone.transform.localPosition = position;
            clone.transform.rotation = rotation;
            Refresh(clone);
            return clone;
        }

        static GameObject CloneTree(GameObject source, Transform parent)
        {
            var go = new GameObject(source.name);
            go.SetActiveQuietly(source.activeSelf);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localScale = source.transform.localScale;
            go.transform.rotation = source.transform.rotation;
            if (parent != null)
            {
                go.transform.AttachQuietly(parent);
            }
            foreach (Component c in source.components)
            {
                if (!(c is Transform) && !c.destroyed)
                {
                    go.components.Add(c.CloneFor(go));
                }
            }
            for (int i = 0; i < source.transform.childCount; i++)
            {
                CloneTree(source.transform.GetChild(i).gameObject, go.transform);
            }
            return go;
        }

        internal static void Destroy(Object obj)
        {
            if (obj == null || pendingDestroys.Contains(obj))
            {
                return;
            }
            pendingDestroys.Add(obj);
        }

        static void ProcessDestroys()
        {
            while (pendingDestroys.Count > 0)
            {
                Object obj = pendingDestroys[0];
                pendingDestroys.RemoveAt(0);
                if (obj.destroyed)
                {
                    continue;
                }
                if (obj is GameObject go)
                {
                    var subtree = new List<GameObject>(go.transform.Subtree());
                    foreach (GameObject g in subtree)
                    {
                        foreach (Component c in g.components.ToArray())
                        {
                            if (c.enableSent)
                            {
                                c.enableSent = false;
                                Send(c, "OnDisable");
                            }
                        }
                    }
                    go.transform.DetachQuietly();
                    foreach (GameObject g in subtree)
                    {
                        // Destroyed objects get OnDisable only; Unity also sends OnDestroy to each
                        // destroyed component.
                        MarkDestroyed(g);
                        objects.Remove(g);
                    }
                    prefabs.Remove(go);
                }
                else if (obj is Component comp && !(obj is Transform))
                {
                    if (comp.enableSent)
                    {
                        comp.enableSent = false;
                        Send(comp, "OnDisable");
                    }
                    comp.destroyed = true;
                    comp.gameObject.components.Remove(comp);
                }
                else if (!(obj is Transform))
                {
                    obj.destroyed = true;
                }
            }
            for (int k = 0; k < hovered.Length; k++)
            {
                if (hovered[k] != null && hovered[k].destroyed)
                {
                    hovered[k] = null;
                }
            }
        }

        /// <summary>
        /// Sends OnMouseExit and OnMouseEnter when the 3D or, apart from it, the 2D collider under
        /// the mouse changes.
        /// </summary>
        static void UpdateHover()
        {
            GameObject[] now = Physics.ObjectsUnderMouse();
            for (int k = 0; k < hovered.Length; k++)
            {
                GameObject before = hovered[k];
                if (ReferenceEquals(now[k], before))
                {
                    continue;
                }
                hovered[k] = now[k];
                if (before != null)
                {
                    SendToObject(before, "OnMouseExit");
                }
                if (now[k] != null)
                {
                    SendToObject(now[k], "OnMouseEnter");
                }
            }
        }

        static void SendToObject(GameObject go, string message)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (IsLive(c))
                {
                    Send(c, message);
                }
            }
        }

        /// <summary>
        /// Calls the parameterless method of that name, public or private, declared on the
        /// component's type or a base; an exception is printed and the frame goes on, as in Unity.
        /// </summary>
        static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!messageCache.TryGetValue((type, message), out MethodInfo method))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                }
                messageCache[(type, message)] = method;
            }
            if (method == null)
            {
                return;
            }
            try
            {
                // A message that returns an enumerator, such as an IEnumerator Start, runs as a
                // coroutine to its end within this call, where Unity spreads it over frames.
                if (method.Invoke(c, null) is IEnumerator routine)
                {
                    Coroutine.Run(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(type.Name + "." + message + ": " + e.InnerException);
            }
        }
    }

    public static class Application
    {
        /// <summary>
        /// Only stored here; Host.Frames reads it to pace frames, whereas Unity throttles its own
        /// frame loop to it.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Sends OnApplicationQuit to every component and ends the host's loop.</summary>
        public static void Quit()
        {
            Engine.Quit();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            // Prints to standard output, where Unity writes to its console and log file.
            Console.WriteLine(message == null ? "Null" : message.ToString());
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, with a fixed 1600 by 900 screen by default; in Unity width and height are
        /// read-only and give the real window size.
        /// </summary>
        public static int width { get; set; } = 1600;

        public static int height { get; set; } = 900;
    }

    /// <summary>Input as the host gave it, taken at the start of each frame.</summary>
    public static class Input
    {
        public static Vector3 mousePosition => Engine.frameMouse;

        public static bool GetMouseButtonDown(int button)
        {
            return button >= 0 && button < Engine.frameDown.Length && Engine.frameDown[button];
        }

        public static bool GetMouseButton(int button)
        {
            return button >= 0 && button < Engine.frameHeld.Length && Engine.frameHeld[button];
        }

        public static bool GetKey(KeyCode key)
        {
            return Engine.frameKeys.Contains(key);
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        /// <summary>
        /// Does nothing here; Unity replaces the cursor image with the texture.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Loads the registered scene at the end of the frame.</summary>
        public static void LoadScene(string sceneName)
        {
            Engine.RequestScene(sceneName);
        }
    }
}

namespace UnityEngine.Profiling
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    internal static class NamespacePlaceholder
    {
    }
}
