// Stand-in for the Unity engine's player loop: the frame loop that calls the component lifecycle,
// steps coroutines, tweens and scene loads, pumps the main-thread SynchronizationContext and
// destroys objects at the end of the frame; plus the host's input (keys, clicks, typing, drags).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    public class AsyncOperation
    {
        internal Action complete;
        internal int steps;
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
    }

    public static class Host
    {
        internal static readonly List<Component> components = new();
        internal static readonly List<Object> destroyQueue = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<AsyncOperation> operations = new();
        internal static readonly List<Func<bool>> tweens = new();
        internal static bool buildingAsset;
        static readonly LoopContext context = new();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly Dictionary<(System.Type, string), MethodInfo> methods = new();
        public static int frameCount { get; private set; }

        /// Runs one frame: posted continuations, scene loads, Start and Update, coroutines, tweens,
        /// then the destroys queued during the frame.
        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            var now = (float)clock.Elapsed.TotalSeconds;
            Time.deltaTime = frameCount == 0 ? 0 : now - Time.time;
            Time.time = now;
            context.Pump();
            foreach (var op in operations.ToList())
            {
                // A load finishes on its third frame here, with progress going 0.3, 0.6, 0.9 and
                // then 1, whereas Unity's progress follows the real load.
                op.progress = Math.Min(0.9f, ++op.steps * 0.3f);
                if (op.steps < 3) continue;
                operations.Remove(op);
                op.complete?.Invoke();
                op.progress = 1;
                op.isDone = true;
            }
            var live = components.ToList();
            foreach (var c in live.Where(c => Live(c) && !c.started)) { c.started = true; Call(c, "Start"); }
            foreach (var c in live.Where(c => Live(c) && c.started)) Call(c, "Update");
            foreach (var co in coroutines.ToList())
            {
                if (co.startFrame == frameCount) continue;
                bool alive = co.owner != null && co.owner.gameObject.activeInHierarchy;
                if (!alive || !Safe(co.Step)) coroutines.Remove(co);
            }
            foreach (var t in tweens.ToList()) if (!Safe(t)) tweens.Remove(t);
            Input.down.Clear();
            var doomed = destroyQueue.ToList();
            destroyQueue.Clear();
            foreach (var o in doomed) DestroyNow(o);
            frameCount++;
        }

        /// Runs frames for the given number of seconds of real time.
        public static void Run(float seconds)
        {
            var end = clock.Elapsed.TotalSeconds + seconds;
            do { Frame(); Thread.Sleep(5); } while (clock.Elapsed.TotalSeconds < end);
        }

        /// Runs frames until nothing was posted and no scene load is pending for a few frames.
        public static void Settle(float maxSeconds = 10)
        {
            var end = clock.Elapsed.TotalSeconds + maxSeconds;
            for (int quiet = 0; quiet < 4 && clock.Elapsed.TotalSeconds < end;)
            {
                int before = context.executed;
                Frame();
                quiet = context.executed != before || operations.Count > 0 ? 0 : quiet + 1;
                Thread.Sleep(2);
            }
        }

        public static void Press(KeyCode key)
        {
            Input.down.Add(key);
            Frame();
        }

        /// The newest active object of that name, or of a path "name/child/...".
        public static GameObject Find(string path)
        {
            var parts = path.Split('/', 2);
            return components.OfType<Transform>().Reverse().Where(t => t.name == parts[0])
                .Select(t => parts.Length > 1 ? t.Find(parts[1]) : t).FirstOrDefault(t => t != null && t.gameObject.activeInHierarchy)?.gameObject;
        }

        /// The root objects of the loaded scenes and of DontDestroyOnLoad, oldest first.
        public static List<GameObject> Roots() =>
            components.OfType<Transform>().Where(t => t.parent == null && (t.gameObject.scene.isLoaded || t.gameObject.scene == SceneManager.dontDestroy)).Select(t => t.gameObject).ToList();

        public static bool Click(string name)
        {
            var go = Find(name);
            if (go == null) return false;
            if (go.GetComponent<Button>() is Button b) b.onClick.Invoke();
            else if (go.GetComponent<Toggle>() is Toggle t) t.isOn = !t.isOn;
            else Send(go, "OnMouseUpAsButton");
            return true;
        }

        public static bool Type(string name, string text)
        {
            var field = Find(name)?.GetComponent<TMP_InputField>();
            if (field == null) return false;
            field.text = text;
            field.onEndEdit.Invoke(text);
            return true;
        }

        public static bool Drag(string name, float x, float y)
        {
            var go = Find(name);
            if (go == null) return false;
            Input.mousePosition = Camera.main.WorldToScreenPoint(go.transform.position);
            // Down, drag and up come in one call with no frame between them, whereas Unity sends
            // OnMouseDrag on every frame the button is held.
            Send(go, "OnMouseDown");
            Input.mousePosition = Camera.main.WorldToScreenPoint(new Vector3(x, y));
            Send(go, "OnMouseDrag");
            Send(go, "OnMouseUp");
            return true;
        }

        static void Send(GameObject go, string message)
        {
            foreach (var c in go.components.OfType<MonoBehaviour>().ToList()) Call(c, message);
        }

        /// Destroys every object and forgets every scene, routine and service record, for a fresh start.
        public static void Reset()
        {
            foreach (var t in components.OfType<Transform>().Where(t => t.parent == null).ToList()) DestroyNow(t.gameObject);
            components.Clear();
            destroyQueue.Clear();
            coroutines.Clear();
            operations.Clear();
            tweens.Clear();
            SceneManager.Clear();
            Application.quitRequested = false;
            Resetting?.Invoke();
        }

        internal static event Action Resetting;

        static bool Live(Component c) => !c.destroyed && c.awoken && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);

        internal static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken) { c.awoken = true; Call(c, "Awake"); }
            if (c is Behaviour b && b.enabled && !c.enabledCalled && c.gameObject.activeInHierarchy) { c.enabledCalled = true; Call(c, "OnEnable"); }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var g in go.Tree().ToList())
                {
                    foreach (var c in g.components.ToList()) DestroyNow(c);
                    g.destroyed = true;
                }
                go.transform.SetParent(null, false);
            }
            else if (o is Component c)
            {
                // Only OnDestroy runs here; Unity calls OnDisable before it on a component that
                // was enabled on an active object.
                if (c.awoken) Call(c, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                components.Remove(c);
            }
        }

        static void Call(Component c, string name)
        {
            var key = (c.GetType(), name);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m == null) return;
            try
            {
                // Any message method that returns an IEnumerator is run as a coroutine here,
                // Update included, while Unity does this for Start but rejects Update as a
                // coroutine.
                if (m.Invoke(c, null) is System.Collections.IEnumerator routine) ((MonoBehaviour)c).StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { LogException(e.InnerException); }
        }

        static bool Safe(Func<bool> step)
        {
            try { return step(); }
            catch (Exception e) { LogException(e); return false; }
        }

        internal static void LogException(Exception e) =>
            Debug.LogError($"{e.GetType().Name}: {e.Message} {e.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}");

        sealed class LoopContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new();
            internal int executed;
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;

            internal void Pump()
            {
                while (queue.TryDequeue(out var work))
                {
                    executed++;
                    try { work.Item1(work.Item2); }
                    catch (Exception e) { LogException(e); }
                }
            }
        }
    }
}
