// Stand-in for the Unity engine (UnityEngine): scene objects, components and the player loop, written from
// what src/, host/ and tests/ call. It is not Unity: nothing is rendered, no scene file is read, and the
// host builds the scene in code and moves the game only through Engine.Frame, Input and button clicks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        // As in Unity, the object goes at the end of the frame.
        public static void Destroy(GameObject obj) => Engine.doomed.Add(obj);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = Engine.Clone(original, null);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.SetActive(true);
            return clone;
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var clone = Engine.Clone(original, parent);
            clone.SetActive(true);
            return clone;
        }

        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object =>
            Engine.Find<T>(includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find<T>(false).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
            components.Add(transform = new Transform { gameObject = this });
        }

        public Transform transform { get; }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) Engine.Wake(Tree());
        }

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) Engine.Enable(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => Tree().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        // Unlike Unity's, it finds inactive objects too, so that the host can tell why a button can't be clicked.
        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(g => g.name == name);

        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));

        internal void Kill()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.Kill();
            destroyed = true;
            components.ForEach(c => c.destroyed = true);
            transform.parent = null;
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        internal Component Copy() => (Component)MemberwiseClone();
    }

    // Parents pass on their position and rotation; the offset of a child is not turned with its parent.
    public class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
        internal bool awake, started;

        public void StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Engine.Coroutine { owner = this, routine = routine };
            Engine.coroutines.Add(coroutine);
            Engine.Resume(coroutine);
        }

        public void StopAllCoroutines() => Engine.coroutines.RemoveAll(c => c.owner == this);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // Stand-in only: what the engine does between the scripts, called by the host and the tests.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<GameObject> doomed = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static bool loading;
        static float fixedTime;

        internal class Coroutine
        {
            public MonoBehaviour owner;
            public IEnumerator routine;
            public int frame;
            public float until;
        }

        // Drops the scene that is there, lets build make the new one, then wakes it as Unity does a loaded
        // scene: Awake and OnEnable once every object and field is in place.
        public static void LoadScene(Action build)
        {
            objects.ToList().ForEach(g => g.Kill());
            coroutines.Clear();
            doomed.Clear();
            loading = true;
            build();
            loading = false;
            Wake(objects);
        }

        // Awake and OnEnable for the active ones, on a copy, since these may add objects.
        internal static void Wake(IEnumerable<GameObject> gameObjects)
        {
            foreach (var go in gameObjects.Where(g => g.activeInHierarchy).ToList()) go.components.ForEach(Enable);
        }

        // One frame: the time, Start for new scripts, the fixed steps that fall due, Update, the coroutines
        // and then the objects destroyed in it. during runs as the frame's input, before the Updates.
        public static void Frame(float deltaTime, Action during = null)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var b in Live<MonoBehaviour>().Where(b => !b.started)) { b.started = true; Call(b, "Start"); }
            for (; fixedTime + Time.fixedDeltaTime <= Time.time; fixedTime += Time.fixedDeltaTime)
            {
                CallAll("FixedUpdate");
                Live<Rigidbody2D>().ForEach(r => r.Step(Time.fixedDeltaTime));
            }
            during?.Invoke();
            CallAll("Update");
            foreach (var c in coroutines.ToList())
            {
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) coroutines.Remove(c);
                else if (coroutines.Contains(c) && Time.frameCount >= c.frame && Time.time >= c.until) Resume(c);
            }
            doomed.ForEach(g => g.Kill());
            doomed.Clear();
        }

        internal static void Resume(Coroutine c)
        {
            if (!c.routine.MoveNext()) { coroutines.Remove(c); return; }
            c.frame = Time.frameCount + 1;
            c.until = c.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive) =>
            objects.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>());

        static List<T> Live<T>() => Find<T>(false).ToList();

        static void CallAll(string method)
        {
            foreach (var b in Live<MonoBehaviour>())
                if (b.started && !b.destroyed && b.gameObject.activeInHierarchy) Call(b, method);
        }

        internal static void Enable(Component component)
        {
            if (loading || !(component is MonoBehaviour b)) return;
            if (!b.awake) { b.awake = true; Call(b, "Awake"); }
            Call(b, "OnEnable");
        }

        static void Call(MonoBehaviour b, string method)
        {
            var key = (b.GetType(), method);
            if (!methods.TryGetValue(key, out var info))
                methods[key] = info = key.Item1.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            info?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        // A copy of the hierarchy with its components, built inactive; Instantiate wakes it.
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var go = new GameObject(original.name) { active = false };
            go.transform.parent = parent;
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            go.transform.localScale = original.transform.localScale;
            foreach (var c in original.components.Where(c => !(c is Transform))) go.Attach(c.Copy());
            foreach (Transform child in original.transform) Clone(child.gameObject, go.transform).active = child.gameObject.active;
            return go;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None, Escape }
    public enum TouchPhase { Began, Moved }

    public struct Touch
    {
        public Vector2 position;
        public TouchPhase phase;
    }

    public static class Input
    {
        // Stand-in only: the host sets what the next frame sees.
        public static Vector3 mousePosition { get; set; }
        public static bool mouseHeld;
        public static KeyCode keyDown;

        public static int touchCount => 0; // no touchscreen here
        public static Touch GetTouch(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public static bool GetMouseButton(int button) => button == 0 && mouseHeld;
        public static bool GetKeyDown(KeyCode key) => key == keyDown;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        public static bool quitRequested { get; private set; } // stand-in only: the host stops on it
        public static void Quit() => quitRequested = true;
    }

    public static class SystemInfo
    {
        // The same on each run on a machine.
        public static string deviceUniqueIdentifier =>
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();
    }

    // Kept in memory; Save writes them to a file in the working folder, which the first use reads back.
    public static class PlayerPrefs
    {
        const string file = "PlayerPrefs.txt";
        static Dictionary<string, string> prefs;

        static Dictionary<string, string> Prefs => prefs ??= File.Exists(file)
            ? File.ReadAllLines(file).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => p[1])
            : new Dictionary<string, string>();

        public static int GetInt(string key, int defaultValue) =>
            Prefs.TryGetValue(key, out var v) ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;

        public static float GetFloat(string key, float defaultValue) =>
            Prefs.TryGetValue(key, out var v) ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;

        public static void SetInt(string key, int value) => Prefs[key] = value.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => Prefs[key] = value.ToString(CultureInfo.InvariantCulture);
        public static void Save() => File.WriteAllLines(file, Prefs.Select(p => p.Key + "\t" + p.Value));
        public static void DeleteAll() { Prefs.Clear(); File.Delete(file); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RequireComponent : Attribute
    {
        public RequireComponent(Type type) { }
    }

    public class Sprite : Object { } // art is blank: a sprite is its name
    public class AudioClip : Object { }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
    }

    public class AudioSource : Component
    {
        public void PlayOneShot(AudioClip clip) { } // no sound device here
    }

    // Editor only: draws nothing.
    public static class Gizmos
    {
        public static Color color;
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    // Orthographic, on a screen of pixelWidth x pixelHeight; main is the first active camera.
    public class Camera : Component
    {
        public float orthographicSize = 5f;
        public int pixelWidth = 1080, pixelHeight = 1920;

        public static Camera main => Object.FindObjectOfType<Camera>();

        float HalfWidth => orthographicSize * pixelWidth / pixelHeight;

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            var c = transform.position;
            return new Vector3(c.x + (p.x / pixelWidth * 2 - 1) * HalfWidth, c.y + (p.y / pixelHeight * 2 - 1) * orthographicSize, c.z + p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var c = transform.position;
            return new Vector3(((p.x - c.x) / HalfWidth + 1) / 2 * pixelWidth, ((p.y - c.y) / orthographicSize + 1) / 2 * pixelHeight, p.z - c.z);
        }
    }
}
