// Stand-in for UnityEngine.SceneManagement (Unity engine): scenes are built by code registered by the start, written from the game's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int handleField; internal string nameField; internal int index;
        public int handle => handleField;
        public string name => nameField;
        public int buildIndex => index;
        public string path => nameField == null ? null : "Assets/Scenes/" + nameField + ".unity";
        public bool isLoaded => IsValid() && (this == SceneManager.GetActiveScene() || this == SceneManager.dontDestroyScene);
        public bool IsValid() => handleField != 0;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() { var me = this; return Engine.Findable().Where(g => g.transform.parent == null && g.sceneField == me).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.handleField == b.handleField;
        public static bool operator !=(Scene a, Scene b) => a.handleField != b.handleField;
        public bool Equals(Scene o) => handleField == o.handleField;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handleField;
    }

    public static class SceneManager
    {
        static readonly List<(string name, Action build)> registered = new();
        static int nextHandle = 1;
        static Scene active;
        internal static Scene dontDestroyScene, sceneForNewObjects;
        static (int index, AsyncOperation op)? pending;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager() => ResetScenes();
        internal static void ResetScenes()
        {
            pending = null;
            dontDestroyScene = new Scene { handleField = nextHandle++, nameField = "DontDestroyOnLoad", index = -1 };
            active = sceneForNewObjects = new Scene { handleField = nextHandle++, nameField = "", index = -1 };
        }

        public static void RegisterScene(string name, Action build) => registered.Add((name, build));
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => registered.Count;
        public static Scene GetActiveScene() => active;
        public static Scene GetSceneByName(string name) => active.name == name ? active : default;
        public static Scene GetSceneAt(int i) => active;

        static int IndexOf(string name)
        {
            int i = registered.FindIndex(r => r.name == name || name.EndsWith("/" + r.name) || name == r.name + ".unity");
            if (i < 0) throw new ArgumentException($"Scene '{name}' couldn't be loaded because it has not been registered");
            return i;
        }
        public static void LoadScene(string sceneName) => LoadScene(IndexOf(sceneName));
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(IndexOf(sceneName));
        public static void LoadScene(int index, LoadSceneMode mode) => LoadScene(index);
        public static void LoadScene(int index)
        {
            if (index < 0 || index >= registered.Count) throw new ArgumentException($"Scene with build index {index} couldn't be loaded");
            Queue(index, new AsyncOperation());
        }
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(IndexOf(sceneName));
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => LoadSceneAsync(IndexOf(sceneName));
        public static AsyncOperation LoadSceneAsync(int index, LoadSceneMode mode) => LoadSceneAsync(index);
        public static AsyncOperation LoadSceneAsync(int index)
        {
            if (index < 0 || index >= registered.Count) { Debug.LogError($"Scene with build index {index} couldn't be loaded"); return null; }
            var op = new AsyncOperation { progressField = 0.9f };
            Queue(index, op);
            return op;
        }
        // A load runs at the end of the current frame (now when no frame is running).
        static void Queue(int index, AsyncOperation op)
        {
            pending = (index, op);
            if (!Engine.InStep) ProcessPending();
        }
        internal static void ProcessPending()
        {
            if (pending is not { } p || !p.op.allowSceneActivation) return;
            pending = null;
            Load(p.index);
            p.op.Complete();
        }
        static void Load(int index)
        {
            var old = active;
            foreach (var g in Engine.Findable().Where(g => g.transform.parent == null && g.sceneField != dontDestroyScene).ToArray()) Engine.DestroyNow(g);
            Engine.Purge();
            if (old.IsValid()) sceneUnloaded?.Invoke(old);
            var (name, build) = registered[index];
            active = sceneForNewObjects = new Scene { handleField = nextHandle++, nameField = name, index = index };
            activeSceneChanged?.Invoke(old, active);
            Time.levelLoadTime = Time.time;
            var before = new HashSet<GameObject>(Engine.GameObjects);
            Engine.hold++;
            try { build(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { Engine.hold--; }
            foreach (var g in Engine.GameObjects.Where(g => !before.Contains(g)).ToArray())
                foreach (var c in g.components.ToArray()) Engine.RefreshComponent(c);
            Engine.ProcessDestroys();   // e.g. duplicates that destroyed themselves in Awake
            var h = sceneLoaded;
            if (h != null) foreach (Action<Scene, LoadSceneMode> cb in h.GetInvocationList()) { try { cb(active, LoadSceneMode.Single); } catch (Exception e) { Debug.LogException(e); } }
        }
    }
}
