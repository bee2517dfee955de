// Stand-in for Unity's SceneManagement: scenes that the host registers by name, built in code when loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        static int nextHandle;
        internal readonly int handle = ++nextHandle;
        internal string name;
        internal int buildIndex = -1;
        internal bool isLoaded;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        public int handle => data?.handle ?? 0;
        public int buildIndex => data?.buildIndex ?? -1;
        public bool isLoaded => data != null && data.isLoaded;
        /// <summary>
        /// Built from a fixed folder and the scene name, whereas Unity gives the scene asset's real
        /// path.
        /// </summary>
        public string path => data == null ? "" : "Assets/Scenes/" + data.name + ".unity";
        public int rootCount => data?.roots.Count ?? 0;
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects() => data?.roots.ToArray() ?? new GameObject[0];
        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> registry = new Dictionary<string, Action>();
        static readonly List<string> buildOrder = new List<string>();
        static readonly List<SceneData> loaded = new List<SceneData>();
        static readonly List<(string name, LoadSceneMode mode, SceneData unload, AsyncOperation op)> queue = new List<(string, LoadSceneMode, SceneData, AsyncOperation)>();
        static SceneData active;
        static SceneData building;
        internal static readonly SceneData DontDestroyScene = new SceneData { name = "DontDestroyOnLoad", isLoaded = true };
        internal static float LevelLoadTime;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneData ActiveData => building ?? active;

        /// <summary>The host's registry, in place of the build settings: a scene is built by its code when loaded.</summary>
        public static void RegisterScene(string name, Action build)
        {
            if (!registry.ContainsKey(name)) buildOrder.Add(name);
            registry[name] = build;
        }

        internal static IEnumerable<GameObject> LoadedRoots() => loaded.Append(DontDestroyScene).SelectMany(s => s.roots);

        public static int sceneCount => loaded.Count;
        public static int sceneCountInBuildSettings => buildOrder.Count;
        public static Scene GetActiveScene() => new Scene(active);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            Scene old = GetActiveScene();
            active = scene.data;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(loaded[index]);
        public static Scene GetSceneByName(string name) => new Scene(loaded.FirstOrDefault(s => s.name == name));
        public static Scene GetSceneByBuildIndex(int index) => new Scene(loaded.FirstOrDefault(s => s.buildIndex == index));
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.MoveToScene(scene.data);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => LoadScene(buildOrder.ElementAtOrDefault(sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (sceneName == null || !registry.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            queue.Add((sceneName, mode, null, op));
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        /// <summary>
        /// Any loaded scene is queued for unloading, even the last one, whereas Unity refuses to
        /// unload the last loaded scene and returns null.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded) throw new ArgumentException("Scene to unload is invalid");
            var op = new AsyncOperation();
            queue.Add((null, LoadSceneMode.Additive, scene.data, op));
            return op;
        }

        /// <summary>Loads a scene at once (the host's first scene).</summary>
        public static Scene LoadNow(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneName, mode);

        internal static void Reset()
        {
            queue.Clear();
            loaded.Clear();
            DontDestroyScene.roots.Clear();
            active = null;
        }

        internal static void ProcessQueue()
        {
            while (queue.Count > 0)
            {
                var item = queue[0];
                queue.RemoveAt(0);
                if (item.unload != null) Unload(item.unload);
                else Load(item.name, item.mode);
                item.op.Complete();
            }
        }

        static void Unload(SceneData data)
        {
            if (!data.isLoaded) return;
            foreach (GameObject root in data.roots.ToList()) EngineLoop.DestroyNow(root);
            data.isLoaded = false;
            loaded.Remove(data);
            if (active == data) active = loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(new Scene(data));
        }

        static Scene Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) foreach (SceneData s in loaded.ToList()) Unload(s);
            var data = new SceneData { name = name, buildIndex = buildOrder.IndexOf(name) };
            loaded.Add(data);
            Scene old = GetActiveScene();
            if (mode == LoadSceneMode.Single || active == null) active = data;
            using (EngineLoop.Defer())
            {
                building = data;
                try { registry[name](); }
                finally { building = null; }
            }
            data.isLoaded = true; // as in Unity, only once its objects have woken
            LevelLoadTime = Time.time;
            if (active == data) activeSceneChanged?.Invoke(old, new Scene(data));
            sceneLoaded?.Invoke(new Scene(data), mode);
            return new Scene(data);
        }
    }
}
