// Stand-in for the Unity engine (UnityEngine): objects, components, transforms, the component
// lifecycle, math, input, time, 2D colliders, camera, audio and renderer placeholders. The frame
// loop and the host's input live in Host below. Not Unity's code: written from the scripts' calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, position, rotation);

        static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion rotation) where T : Object
        {
            var srcGo = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = GameObject.CloneTree(srcGo, map, parent);
            copy.name = srcGo.name + "(Clone)";
            if (position.HasValue) { copy.transform.position = position.Value; copy.transform.rotation = rotation; }
            copy.Activate();
            return (T)map[original];
        }

        public static void Destroy(Object obj) { if (obj != null) Host.destroyQueue.Add(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child is moved to the root here; Unity's DontDestroyOnLoad works only on root
            // objects and warns about a child without moving it.
            go.transform.SetParent(null);
            go.scene = SceneManager.dontDestroy;
        }
        public static T FindObjectOfType<T>() where T : Object =>
            Host.components.OfType<T>().FirstOrDefault(c => c != null && (c as Component).gameObject.activeInHierarchy);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Scene scene { get; internal set; }
        internal bool isAsset;
        public Transform transform { get; }
        public string tag = "Untagged";
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public GameObject gameObject => this;

        public GameObject(string name = "New Game Object", params Type[] types)
        {
            this.name = name;
            isAsset = Host.buildingAsset;
            scene = isAsset ? default : SceneManager.building ?? SceneManager.GetActiveScene();
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var t in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (!isAsset) Host.components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (!isAsset && SceneManager.building == null && activeInHierarchy) Host.Wake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        /// <summary>
        /// Inactive children are searched here too, while Unity's overload without includeInactive
        /// skips inactive objects.
        /// </summary>
        public T GetComponentInChildren<T>() => GetComponent<T>() is T c && c != null ? c :
            transform.children.Select(ch => ch.gameObject.GetComponentInChildren<T>()).FirstOrDefault(x => x != null);

        /// <summary>
        /// Deactivating calls no OnDisable here, though Unity calls it on each enabled component;
        /// it only clears enabledCalled so that the next activation sends OnEnable again.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            if (value) Activate();
            else foreach (var c in Tree().SelectMany(g => g.components)) c.enabledCalled = false;
        }

        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));

        /// Awake and OnEnable for every component that has come alive in this hierarchy.
        internal void Activate()
        {
            if (isAsset || SceneManager.building != null || !activeInHierarchy) return;
            foreach (var g in Tree().ToList())
                if (g.activeInHierarchy)
                    foreach (var c in g.components.ToList()) Host.Wake(c);
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, Transform parent)
        {
            var copy = Copy(src, map, parent);
            foreach (var pair in map.ToList())
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            return copy;
        }

        static GameObject Copy(GameObject src, Dictionary<Object, Object> map, Transform parent)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            { tag = src.tag, layer = src.layer, activeSelf = src.activeSelf };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            foreach (var c in src.components.Where(c => !(c is Transform)))
            {
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform.children) Copy(child.gameObject, map, go.transform);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
            foreach (var f in SerializedFields(from.GetType()))
                f.SetValue(to, Remap(f.GetValue(from), map));
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type t)
        {
            for (; t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))
                        yield return f;
        }

        /// <summary>
        /// Any struct and any dictionary pass here; Unity serializes neither a Dictionary nor a
        /// struct lacking Serializable, apart from its own built-in types.
        /// </summary>
        static bool Serializable(Type t) => !typeof(Delegate).IsAssignableFrom(t) &&
            (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || typeof(IList).IsAssignableFrom(t)
             || typeof(IDictionary).IsAssignableFrom(t) || t.IsDefined(typeof(SerializableAttribute)));

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList l:
                    var list = (IList)Activator.CreateInstance(l.GetType());
                    foreach (var x in l) list.Add(Remap(x, map));
                    return list;
                case IDictionary d:
                    var dict = (IDictionary)Activator.CreateInstance(d.GetType());
                    foreach (DictionaryEntry e in d) dict[Remap(e.Key, map)] = Remap(e.Value, map);
                    return dict;
                // An instance of a Serializable class is shared by the original and the clone
                // here, while Unity's Instantiate gives the clone its own copy.
                default: return value;
            }
        }
    }

    public class Component : Object
    {
        internal bool awoken, enabledCalled, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling enabled calls neither OnEnable nor OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// A coroutine starts on an inactive object here and runs to its first yield; Unity logs an
        /// error and starts nothing.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this, startFrame = Host.frameCount };
            co.stack.Push(routine);
            Host.coroutines.Add(co);
            co.Step();
            return co;
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal object waiting;
        internal int startFrame;

        /// Runs the routine up to its next yield; false once it has finished.
        internal bool Step()
        {
            if (waiting is CustomYieldInstruction y && y.keepWaiting) return true;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                waiting = top.Current;
                if (waiting is IEnumerator nested) { stack.Push(nested); continue; }
                if (waiting is CustomYieldInstruction w && !w.keepWaiting) continue;
                // Anything else yielded, a Coroutine included, waits one frame here, whereas in
                // Unity yielding a Coroutine waits until that routine ends.
                return true;
            }
            return false;
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var pos = position;
            var rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (p != null) gameObject.scene = p.gameObject.scene;
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Euler(0, 0, value.z - parent.rotation.z);
        }

        public Vector3 position
        {
            // There is no scale here, only the parent's position plus its rotated local offset;
            // Unity also applies the parents' scale.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Euler(0, 0, -parent.rotation.z) * (value - parent.position);
        }

        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers.x, eulers.y, eulers.z);

        /// Finds a descendant by its name, or by a path of names separated by '/'.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public void SetAsFirstSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(0, this);
        }
    }

    public class RectTransform : Transform { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 back => new(0, 0, -1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    /// Rotation about the z axis only (the game is flat); z is the angle in degrees.
    public struct Quaternion
    {
        internal float z;
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new() { z = ((z % 360) + 360) % 360 };
        public static Quaternion operator *(Quaternion a, Quaternion b) => Euler(0, 0, a.z + b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            double r = q.z * Math.PI / 180, c = Math.Round(Math.Cos(r), 6), s = Math.Round(Math.Sin(r), 6);
            return new Vector3((float)(v.x * c - v.y * s), (float)(v.x * s + v.y * c), v.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color red => new(1, 0, 0);
        public static Color green => new(0, 1, 0);
        public static Color blue => new(0, 0, 1);
        public static Color yellow => new(1, 0.92f, 0.016f);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        /// <summary>
        /// t is not clamped here, unlike Unity's Color.Lerp, which clamps it to 0..1.
        /// </summary>
        public static Color Lerp(Color a, Color b, float t) =>
            new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public static class Mathf
    {
        public static float Round(float f) => (float)Math.Round(f);
        public static float Clamp01(float f) => Math.Clamp(f, 0, 1);
    }

    public static class Random
    {
        static readonly System.Random rng = new();
        public static int Range(int min, int max) => rng.Next(min, max);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode { None, Escape, Return, Space, UpArrow, DownArrow, LeftArrow, RightArrow, R }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new();
        internal static readonly Dictionary<string, float> axes = new();
        public static Vector3 mousePosition { get; internal set; }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static float GetAxis(string axis) => axes.TryGetValue(axis, out var v) ? v : 0;
    }

    public static class Application
    {
        public static bool quitRequested { get; internal set; }
        /// <summary>
        /// Only a flag is set and logged; Unity's Quit ends the player.
        /// </summary>
        public static void Quit() { quitRequested = true; Debug.Log("Application.Quit"); }
        public static string persistentDataPath =>
            Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH") ?? System.IO.Path.Combine(AppContext.BaseDirectory, "SaveData");
    }

    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json reads public fields and public properties here; Unity's JsonUtility
        /// reads public and SerializeField fields and no properties.
        /// </summary>
        public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
    }

    /// Nothing here stores preferences, so every key reads its default.
    public static class PlayerPrefs
    {
        public static string GetString(string key, string defaultValue = "") => defaultValue;
    }

    public static class LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Tiles", "Meeples" };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        /// <summary>
        /// An unknown name gives layer -1, and C# masks that shift count to 31, so it sets bit 31;
        /// Unity's GetMask skips names it doesn't know.
        /// </summary>
        public static int GetMask(params string[] layers) => layers.Aggregate(0, (m, l) => m | 1 << NameToLayer(l));
    }

    public struct ContactFilter2D
    {
        public bool useLayerMask;
        public int layerMask;
        public void SetLayerMask(int mask) { layerMask = mask; useLayerMask = true; }
    }

    public class Collider2D : Behaviour { }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = new(1, 1);

        bool Overlaps(BoxCollider2D o)
        {
            Vector3 a = transform.position, b = o.transform.position;
            // Boxes are compared axis-aligned at their centres, with no rotation, offset or scale,
            // and edges that only touch don't count; Unity's BoxCollider2D turns with its
            // transform and has an offset.
            return Math.Abs(a.x - b.x) < (size.x + o.size.x) / 2 && Math.Abs(a.y - b.y) < (size.y + o.size.y) / 2;
        }

        public int OverlapCollider(ContactFilter2D filter, List<Collider2D> results)
        {
            results.Clear();
            results.AddRange(Host.components.OfType<BoxCollider2D>().Where(c => c != this && c != null && c.enabled
                && c.gameObject.activeInHierarchy && (!filter.useLayerMask || (filter.layerMask & 1 << c.gameObject.layer) != 0) && Overlaps(c)));
            return results.Count;
        }
    }

    public class Camera : Behaviour
    {
        public const float PixelsPerUnit = 100, ScreenWidth = 1920, ScreenHeight = 1080;
        public static Camera main => Host.components.OfType<Camera>().FirstOrDefault(c => c != null && c.gameObject.activeInHierarchy && c.CompareTag("MainCamera"));
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            // Uses a fixed 100 pixels per unit on a 1920 by 1080 screen and ignores the camera's
            // rotation and size, where Unity uses its projection and the real screen: a camera at
            // (0,0,-10) maps (1,2,0) to (1060,740,10).
            var d = (p - transform.position) * PixelsPerUnit;
            return new Vector3(d.x + ScreenWidth / 2, d.y + ScreenHeight / 2, p.z - transform.position.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s) =>
            transform.position + new Vector3((s.x - ScreenWidth / 2) / PixelsPerUnit, (s.y - ScreenHeight / 2) / PixelsPerUnit, s.z);
    }

    public class Material : Object
    {
        public Color color = Color.white;
    }

    public class Renderer : Component
    {
        public string sortingLayerName = "Default";
        public Material material;
    }

    public class SpriteRenderer : Renderer
    {
        public Color color = Color.white;
    }

    public class LineRenderer : Renderer
    {
        public readonly Vector3[] positions = new Vector3[2];
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        /// <summary>
        /// Play and PlayOneShot only log the clip's name and no sound plays, unlike Unity.
        /// </summary>
        public void Play() => Debug.Log($"[audio] {gameObject.name} plays {clip?.name}");
        public void PlayOneShot(AudioClip c) => Debug.Log($"[audio] {gameObject.name} plays {c?.name}");
    }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field)]
    public class FormerlySerializedAs : Attribute { public FormerlySerializedAs(string oldName) { } }
}
