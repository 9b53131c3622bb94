/*
 * Stand-in for the Unity engine (UnityEngine), which can't be had here. Objects, GameObjects with
 * their components, the transform hierarchy and Unity's null check for destroyed objects work as
 * the engine's do; EngineLoop is the player loop, advanced by the host one frame at a time. Only
 * what src/ calls, plus the few controls a host needs to drive it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the part of UnityEngine the game uses. Objects live in scene root lists and in
    /// transform child lists, and each frame EngineLoop walks those lists to call Awake, Update,
    /// OnGUI and OnDestroy by reflection, looking each method up by name and caching it per type.
    /// Instantiate, SetActive, AddComponent and SetParent all end in EngineLoop.Wake, so Awake runs
    /// as soon as an object becomes active in the hierarchy. Unlike Unity, Start, OnEnable,
    /// OnDisable, LateUpdate and the physics callbacks are never called.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    /// <summary>
    /// Members are numbered from zero in declaration order, unlike Unity's KeyCode, where Backspace
    /// is 8 and Space is 32, so a number cast to or from KeyCode names a different key here.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, KeypadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
    }

    public class Object
    {
        private static int s_lastID;
        private readonly int m_instanceID = ++s_lastID;
        internal bool m_destroyed;
        private string m_name;

        public virtual string name { get { return m_name; } set { m_name = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return m_instanceID; }

        // A destroyed object compares as null and converts to false, as in Unity.
        private static bool Exists(Object o) { return (object)o != null && !o.m_destroyed; }
        public static implicit operator bool(Object o) { return Exists(o); }
        public static bool operator ==(Object a, Object b) { return Exists(a) || Exists(b) ? ReferenceEquals(a, b) : true; }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !Exists(this); }
        public override int GetHashCode() { return m_instanceID; }
        /// <summary>
        /// Gives only the name, unlike Unity, which appends the type in parentheses.
        /// </summary>
        public override string ToString() { return name; }

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj) { EngineLoop.DestroyLater(obj); }
        public static void DestroyImmediate(Object obj) { EngineLoop.DestroyNow(obj); }

        /// <summary>
        /// Copies a GameObject's whole hierarchy with its components and their fields; references
        /// to objects inside the copied hierarchy point at their copies.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            GameObject source = original as GameObject;
            // Unity also accepts a Component, clones its GameObject and returns the matching
            // component on the copy; here anything but a GameObject throws.
            if (source == null) throw new NotSupportedException("The stand-in instantiates GameObjects only.");
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, parent, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            EngineLoop.Wake(copy);
            return copy as T;
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { tag = source.tag };
            copy.SetActiveQuietly(source.activeSelf);
            copy.transform.SetParentQuietly(parent);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                if (c is Behaviour b) ((Behaviour)cc).enabled = b.enabled;
                map[c] = cc;
            }
            foreach (Transform child in source.transform.m_children.ToArray())
                CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>
        /// Copies every instance field, public or private, serialized or not, unlike Unity, which
        /// carries over only serialized fields and leaves the rest at their initial values.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array a)
            {
                var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }

        /// <summary>Every live object of the type on GameObjects active in the hierarchy.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return EngineLoop.AllGameObjects().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.m_components).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        /// <summary>The scene of a root object; children take their root's.</summary>
        internal SceneData m_scene;

        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        /// <summary>A new object stands at the root of the active scene.</summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            m_scene = SceneManager.GetActiveScene().m_data;
            m_scene.Roots.Add(this);
        }

        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy { get { return m_activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }
        public Scene scene { get { return new Scene(transform.root.gameObject.m_scene); } }

        /// <summary>Awake runs on the components that this makes active in the hierarchy.</summary>
        public void SetActive(bool value)
        {
            m_activeSelf = value;
            if (value) EngineLoop.Wake(this);
        }

        internal void SetActiveQuietly(bool value) { m_activeSelf = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            EngineLoop.Wake(this);
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t) return t;
            return default(T);
        }

        public T[] GetComponents<T>() { return m_components.OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        /// <summary>Depth first, this object first; inactive objects only when asked for.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public bool CompareTag(string tag) { return m_gameObject.tag == tag; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Set once Awake has run; Update and OnGUI reach only awake behaviours.</summary>
        internal bool m_awake;
    }

    /// <summary>
    /// Position and rotation are kept relative to the parent; the scale is kept as data and is not
    /// applied to the children's positions.
    /// </summary>
    public sealed class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public Transform root { get { return m_parent ? m_parent.root : this; } }
        public int childCount { get { return m_children.Count; } }
        public Transform GetChild(int index) { return m_children[index]; }

        public Vector3 position
        {
            get { return m_parent ? m_parent.position + m_parent.rotation * localPosition : localPosition; }
            set { localPosition = m_parent ? Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position) : value; }
        }

        public Quaternion rotation
        {
            get { return m_parent ? m_parent.rotation * localRotation : localRotation; }
            set { localRotation = m_parent ? Quaternion.Inverse(m_parent.rotation) * value : value; }
        }

        /// <summary>A GameObject that this makes active in the hierarchy wakes up.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            SetParentQuietly(newParent);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            EngineLoop.Wake(gameObject);
        }

        internal void SetParentQuietly(Transform newParent)
        {
            SceneData scene = root.gameObject.m_scene;
            Detach();
            m_parent = newParent;
            if (newParent) newParent.m_children.Add(this);
            else
            {
                gameObject.m_scene = scene;
                scene.Roots.Add(gameObject);
            }
        }

        internal void Detach()
        {
            if (m_parent) m_parent.m_children.Remove(this);
            else root.gameObject.m_scene?.Roots.Remove(gameObject);
        }

        private IList Siblings() { return m_parent ? (IList)m_parent.m_children : gameObject.m_scene.Roots; }
        private object Self() { return m_parent ? (object)this : gameObject; }

        public int GetSiblingIndex() { return Siblings().IndexOf(Self()); }

        public void SetSiblingIndex(int index)
        {
            IList siblings = Siblings();
            siblings.Remove(Self());
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), Self());
        }

        /// <summary>True for the transform itself and for anything below it.</summary>
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t; t = t.m_parent) if (t == other) return true;
            return false;
        }
    }

    /// <summary>
    /// The player loop, advanced by the host: each frame moves the clocks on, runs Update and then
    /// OnGUI of every live, enabled and awake behaviour on an active object, and ends with the
    /// destroys asked for during the frame.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<Object> s_toDestroy = new List<Object>();
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_methods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            foreach (MonoBehaviour b in LiveBehaviours()) Call(b, "Update");
            foreach (MonoBehaviour b in LiveBehaviours()) Call(b, "OnGUI");
            Object[] pending = s_toDestroy.ToArray();
            s_toDestroy.Clear();
            foreach (Object o in pending) DestroyNow(o);
            Input.EndFrame();
        }

        public static void Run(float seconds, float deltaTime = 1f / 30f)
        {
            for (int i = (int)Math.Round(seconds / deltaTime); i > 0; i--) Frame(deltaTime);
        }

        /// <summary>
        /// A fresh start of the game in the same process: every object and scene is gone, event
        /// handlers are dropped and the engine's settings are back at their defaults. The clocks
        /// keep running.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in AllGameObjects().Where(g => !g.transform.parent).ToArray()) DestroyNow(go);
            s_toDestroy.Clear();
            SceneManager.Reset();
            Application.Reset();
            AudioSettings.Reset(AudioSettings.Default);
            GUIUser.Reset();
        }

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            var all = new List<GameObject>();
            foreach (SceneData scene in SceneManager.s_loaded)
                foreach (GameObject root in scene.Roots.ToArray())
                    all.AddRange(root.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject));
            return all;
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            return AllGameObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.m_components)
                .OfType<MonoBehaviour>().Where(b => b.m_awake && b.enabled).ToList();
        }

        /// <summary>Runs Awake once on each behaviour of the objects active in the hierarchy.</summary>
        internal static void Wake(GameObject go)
        {
            if (!go || !go.activeInHierarchy) return;
            foreach (MonoBehaviour b in go.m_components.OfType<MonoBehaviour>().ToArray())
            {
                if (b.m_awake || !b) continue;
                b.m_awake = true;
                Call(b, "Awake");
            }
            foreach (Transform child in go.transform.m_children.ToArray()) Wake(child.gameObject);
        }

        /// <summary>An exception is logged, as Unity logs it, and the loop goes on.</summary>
        private static void Call(MonoBehaviour b, string method)
        {
            if (!b) return;
            var key = new KeyValuePair<Type, string>(b.GetType(), method);
            if (!s_methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = b.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void DestroyLater(Object obj)
        {
            if (obj) s_toDestroy.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) DestroyComponent(c);
                go.transform.Detach();
            }
            else if (obj is Component c) DestroyComponent(c);
            obj.m_destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b && b.m_awake) Call(b, "OnDestroy");
            if (!(c is Transform)) c.gameObject.m_components.Remove(c);
            c.m_destroyed = true;
        }
    }

    public static class Time
    {
        /// <summary>
        /// The three clocks always move by exactly the step the host passes: there is no timeScale,
        /// so time and unscaledTime stay equal, and deltaTime is never capped as Unity caps it with
        /// maximumDeltaTime.
        /// </summary>
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            unscaledTime += dt;
        }
    }

    /// <summary>The host presses a key; it is down during the next frame.</summary>
    public static class Input
    {
        private static HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static void Press(KeyCode key) { s_pressed.Add(key); }
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        /// <summary>
        /// Same as GetKeyDown here, true only in the one frame after Press, unlike Unity, where
        /// GetKey stays true for every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) { return s_down.Contains(key); }

        internal static void BeginFrame()
        {
            s_down = s_pressed;
            s_pressed = new HashSet<KeyCode>();
        }

        internal static void EndFrame() { s_down.Clear(); }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>
        /// A fixed string, unlike Unity, which gives the running engine's version.
        /// </summary>
        public static string unityVersion { get { return "stand-in"; } }

        /// <summary>The URLs that OpenURL was asked to open, in order.</summary>
        public static readonly List<string> OpenedURLs = new List<string>();
        /// <summary>
        /// Only records the URL, unlike Unity, which hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) { OpenedURLs.Add(url); }

        internal static void Log(string message, string stackTrace, LogType type)
        {
            Console.WriteLine("[Unity " + type + "] " + message);
            logMessageReceived?.Invoke(message, stackTrace, type);
        }

        internal static void Reset()
        {
            logMessageReceived = null;
            OpenedURLs.Clear();
        }
    }

    /// <summary>The game's messages reach Application.logMessageReceived, as Unity sends them.</summary>
    public static class Debug
    {
        public static void Log(object message) { Application.Log(Convert.ToString(message), "", LogType.Log); }
        public static void LogWarning(object message) { Application.Log(Convert.ToString(message), "", LogType.Warning); }
        public static void LogError(object message) { Application.Log(Convert.ToString(message), Environment.StackTrace, LogType.Error); }
        public static void LogException(Exception e) { Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }

        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        /// <summary>Degrees; Unity's order: around z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, value)); }
        public static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public sealed class CharacterController : Behaviour { }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    /// <summary>The world is flat ground at height 0.</summary>
    public static class Physics
    {
        /// <summary>
        /// layerMask is ignored, unlike Unity, which tests only colliders on layers in the mask.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            Vector3 d = direction.normalized;
            if (d.y >= 0f || origin.y < 0f) return false;
            float distance = origin.y / -d.y;
            if (distance > maxDistance) return false;
            hitInfo = new RaycastHit { point = origin + d * distance, distance = distance };
            return true;
        }
    }

    public sealed class AudioClip : Object
    {
        /// <summary>
        /// Settable here; in Unity the length is read-only and comes from the clip's audio data.
        /// </summary>
        public float length { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        public int priority { get; set; } = 128;
        public AudioClip clip { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true and time stays at 0 until Stop, unlike Unity, where playback
        /// advances time and isPlaying turns false when a non-looping clip ends.
        /// </summary>
        public void Play()
        {
            isPlaying = true;
            time = 0f;
        }

        public void Stop() { isPlaying = false; }
    }

    public struct AudioConfiguration
    {
        public int numRealVoices;
        public int numVirtualVoices;
    }

    /// <summary>One configuration for the whole engine; Reset replaces it and stops what plays.</summary>
    public static class AudioSettings
    {
        internal static readonly AudioConfiguration Default = new AudioConfiguration { numRealVoices = 32, numVirtualVoices = 512 };
        private static AudioConfiguration s_config = Default;

        public static AudioConfiguration GetConfiguration() { return s_config; }

        public static bool Reset(AudioConfiguration config)
        {
            s_config = config;
            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>()) source.Stop();
            return true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        public string Name;
        public int BuildIndex;
        public readonly List<GameObject> Roots = new List<GameObject>();
    }

    public struct Scene
    {
        internal readonly SceneData m_data;
        internal Scene(SceneData data) { m_data = data; }

        public string name { get { return m_data?.Name; } }
        public int buildIndex { get { return m_data?.BuildIndex ?? -1; } }
        public bool isLoaded { get { return m_data != null && SceneManager.s_loaded.Contains(m_data); } }
        public GameObject[] GetRootGameObjects() { return m_data == null ? new GameObject[0] : m_data.Roots.ToArray(); }

        public static bool operator ==(Scene a, Scene b) { return a.m_data == b.m_data; }
        public static bool operator !=(Scene a, Scene b) { return a.m_data != b.m_data; }
        public override bool Equals(object other) { return other is Scene s && s == this; }
        public override int GetHashCode() { return m_data?.GetHashCode() ?? 0; }
    }

    /// <summary>
    /// The first scene, "Main", holds what lives for the whole run. The host fills a scene it
    /// created and then marks it loaded, which raises sceneLoaded.
    /// </summary>
    public static class SceneManager
    {
        internal static readonly List<SceneData> s_loaded = new List<SceneData>();
        private static SceneData s_active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        static SceneManager() { Reset(); }

        internal static void Reset()
        {
            s_loaded.Clear();
            s_active = new SceneData { Name = "Main", BuildIndex = 0 };
            s_loaded.Add(s_active);
            sceneLoaded = null;
            sceneUnloaded = null;
        }

        public static Scene GetActiveScene() { return new Scene(s_active); }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            s_active = scene.m_data;
            return true;
        }

        public static Scene CreateScene(string sceneName, int buildIndex = -1)
        {
            var data = new SceneData { Name = sceneName, BuildIndex = buildIndex };
            s_loaded.Add(data);
            return new Scene(data);
        }

        public static void Loaded(Scene scene, LoadSceneMode mode = LoadSceneMode.Single)
        {
            sceneLoaded?.Invoke(scene, mode);
        }

        /// <summary>The scene's objects are destroyed at once, then sceneUnloaded is raised.</summary>
        public static void UnloadSceneAsync(Scene scene)
        {
            foreach (GameObject root in scene.GetRootGameObjects()) EngineLoop.DestroyNow(root);
            s_loaded.Remove(scene.m_data);
            if (s_active == scene.m_data) s_active = s_loaded[0];
            sceneUnloaded?.Invoke(scene);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent) throw new ArgumentException("Only root objects can move to another scene.");
            go.transform.Detach();
            go.m_scene = scene.m_data;
            scene.m_data.Roots.Add(go);
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
    }

    /// <summary>One walkable NavMesh covers the flat ground at height 0.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// areaMask is ignored, unlike Unity, which samples only the areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z), distance = Math.Abs(sourcePosition.y) };
            return hit.distance <= maxDistance;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// True here whenever the object is within 0.5 of the ground plane, unlike Unity, where it
        /// reports whether the agent is bound to the NavMesh.
        /// </summary>
        public bool isOnNavMesh { get { return NavMesh.SamplePosition(transform.position, out NavMeshHit _, 0.5f, NavMesh.AllAreas); } }
        /// <summary>
        /// The transform's position, unlike Unity, where it is the agent's simulated position and
        /// can drift from the transform when updatePosition is off.
        /// </summary>
        public Vector3 nextPosition { get { return transform.position; } }
    }
}
