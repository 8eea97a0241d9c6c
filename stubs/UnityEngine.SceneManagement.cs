// Stand-in for UnityEngine.SceneManagement: scenes are registered by name by the host as code that
// builds their objects; loading runs that code (Single replaces the loaded scenes' objects but the
// DontDestroyOnLoad ones, Additive adds), and unloading destroys a scene's objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool isLoaded => SceneManager.loaded.Contains(this);
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> builders = new();
        internal static readonly List<Scene> loaded = new();
        internal static readonly Scene dontDestroy = new() { handle = -1, name = "DontDestroyOnLoad" };
        internal static Scene? building;
        static Scene active;
        static int handles;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// The host names a scene and gives the code that creates and wires its objects.
        public static void Register(string name, Action build) => builders[name] = build;

        public static int sceneCount => loaded.Count;
        public static Scene GetActiveScene() => active;
        public static Scene GetSceneAt(int index) => loaded[index];

        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single) => Load(name, mode);

        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // An unknown name throws here; Unity logs an error and returns null for a scene
            // missing from the build settings.
            if (!builders.ContainsKey(name)) throw new ArgumentException($"Scene '{name}' is not registered");
            var op = new AsyncOperation();
            op.complete = () => Load(name, mode);
            Host.operations.Add(op);
            return op;
        }

        /// <summary>
        /// The last loaded scene can be unloaded here, leaving none loaded; Unity refuses to unload
        /// it.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            op.complete = () => Unload(scene);
            Host.operations.Add(op);
            return op;
        }

        static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var s in loaded.ToList()) Unload(s);
            var scene = new Scene { handle = ++handles, name = name };
            loaded.Add(scene);
            if (mode == LoadSceneMode.Single || loaded.Count == 1) active = scene;
            building = scene;
            try { builders[name](); }
            finally { building = null; }
            foreach (var go in Roots(scene)) go.Activate();
            sceneLoaded?.Invoke(scene, mode);
        }

        static void Unload(Scene scene)
        {
            foreach (var go in Roots(scene)) Host.DestroyNow(go);
            loaded.Remove(scene);
            if (active == scene && loaded.Count > 0) active = loaded[0];
        }

        internal static List<GameObject> Roots(Scene scene) => Host.components.OfType<Transform>()
            .Where(t => t.parent == null && t.gameObject.scene == scene).Select(t => t.gameObject).ToList();

        internal static void Clear()
        {
            loaded.Clear();
            active = default;
            sceneLoaded = null;
        }
    }
}
