// Stand-in for the Unity engine's object model: objects, components, the frame loop, time,
// input and the small static services the plug-in calls. Not Unity; only what the callers use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        internal bool destroyed;

        static readonly List<Object> pending = new List<Object>();

        static bool Gone(Object o) => (object)o == null || o.destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) =>
            (object)a == null || (object)b == null ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        // Carried out at the end of the frame.
        public static void Destroy(Object o)
        {
            if (o != null && !pending.Contains(o)) pending.Add(o);
        }

        /// <summary>
        /// This does nothing here, as there are no scenes to unload, whereas Unity moves the object
        /// to a scene that is kept across loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject copy = Copy(original as GameObject);
            copy.transform.SetParent(parent, worldPositionStays);
            return copy as T;
        }

        /// <summary>
        /// Clones get no Awake call here, unlike Unity, which wakes the components of an
        /// instantiated active object.
        /// </summary>
        static GameObject Copy(GameObject g)
        {
            GameObject c = new GameObject(g.name);
            c.components.Clear();
            foreach (Component k in g.components)
            {
                Component n = (Component)k.MemberwiseClone();
                n.gameObject = c;
                if (n is Transform t) { t.parent = null; t.children = new List<Transform>(); }
                c.components.Add(n);
            }
            foreach (Transform child in g.transform.children) Copy(child.gameObject).transform.SetParent(c.transform, false);
            return c;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.SelectMany(g => g.components).OfType<T>().Where(o => o != null).ToArray();

        internal static void Flush()
        {
            while (pending.Count > 0)
            {
                Object o = pending[0];
                pending.RemoveAt(0);
                // The plug-in destroys only GameObjects.
                Kill((GameObject)o);
            }
        }

        static void Kill(GameObject g)
        {
            if (g.destroyed) return;
            foreach (Transform child in g.transform.children.ToArray()) Kill(child.gameObject);
            foreach (Component c in g.components.ToArray()) { Call(c, "OnDestroy"); c.destroyed = true; }
            g.destroyed = true;
            GameObject.all.Remove(g);
            g.transform.parent?.children.Remove(g.transform);
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // The engine's messages (Awake, Start, Update, OnDestroy), found by name as Unity does.
        internal static void Call(Component c, string message)
        {
            Type type = c.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{type.Name}.{message}: {e.InnerException}"); }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            // Every object here is a UI object, so its transform is a RectTransform.
            components.Add(new RectTransform { gameObject = this });
            all.Add(this);
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// This stays true until the object is destroyed, since nothing here can deactivate an
        /// object. In Unity it also turns false for an inactive object or parent.
        /// </summary>
        public bool activeInHierarchy => !destroyed;

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        internal IEnumerable<T> InChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.InChildren<T>()));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.InChildren<T>().ToArray();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        internal bool started;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour { }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        // The host's frame step: Start once before a component's first Update, then Update on
        // live components, then the destroys asked for during the frame.
        public static void Step(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            Behaviour[] live = Object.FindObjectsOfType<Behaviour>();
            // Destroys wait for the frame's end, so every one of these stays live until then.
            foreach (Behaviour b in live)
                if (b.enabled && !b.started) { b.started = true; Object.Call(b, "Start"); }
            foreach (Behaviour b in live)
                if (b.enabled) Object.Call(b, "Update");
            Object.Flush();
            Input.keysDown.Clear();
            Input.buttonsDown.Clear();
            Input.buttonsUp.Clear();
        }
    }

    public enum KeyCode { Backspace = 8, Return = 13, Escape = 27, Alpha0 = 48, Keypad0 = 256, KeypadEnter = 271 }

    // Set by the host for the next frame.
    public static class Input
    {
        /// <summary>
        /// The setter lets the host move the pointer, whereas in Unity mousePosition is read-only.
        /// </summary>
        public static Vector3 mousePosition { get; set; }
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static readonly HashSet<int> buttonsDown = new HashSet<int>(), buttonsUp = new HashSet<int>();
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetMouseButtonDown(int button) => buttonsDown.Contains(button);
        public static bool GetMouseButtonUp(int button) => buttonsUp.Contains(button);
    }

    public static class Cursor
    {
        public static bool visible = true;
    }

    public static class Application
    {
        public static string version = "1.0";
        // The host's loop ends once this is set.
        public static bool quitting;
        public static void Quit() => quitting = true;
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values are kept in memory only and lost when the process ends, unlike Unity, which saves
        /// PlayerPrefs to disk.
        /// </summary>
        static readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public static int GetInt(string key) => ints.TryGetValue(key, out int v) ? v : 0;
        public static void SetInt(string key, int value) => ints[key] = value;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        /// <summary>
        /// Register has no Unity counterpart. An asset loads here only after the host has
        /// registered it, and any other path loads as null.
        /// </summary>
        public static void Register(string path, Object asset) => assets[path] = asset;
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out Object o) ? o as T : null;
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static int Range(int min, int max) => rng.Next(min, max);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
