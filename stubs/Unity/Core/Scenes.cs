// Stand-in for UnityEngine.SceneManagement (Unity engine): scenes are built by code the start registers; written from the game's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle; internal string nameField; internal int index;
        public string name => nameField;
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static readonly List<(string name, Action build)> registered = new();
        static int nextHandle = 1;
        static Scene active;
        internal static Scene dontDestroyScene, sceneForNewObjects;
        static int pending = -1;
        static bool loading;
        static readonly List<AsyncOperation> waiting = new();
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager() => ResetScenes();
        internal static void ResetScenes()
        {
            pending = -1; loading = false; waiting.Clear();
            dontDestroyScene = new Scene { handle = nextHandle++, nameField = "DontDestroyOnLoad", index = -1 };
            active = sceneForNewObjects = new Scene { handle = nextHandle++, nameField = "", index = -1 };
        }

        // stand-in-only: the start registers a builder per scene; index 0 is the first registered.
        public static void RegisterScene(string name, Action build) => registered.Add((name, build));
        public static Scene GetActiveScene() => active;

        static int IndexOf(string name)
        {
            int i = registered.FindIndex(r => r.name == name);
            // Unity logs an error for a scene name it cannot load rather than throwing; here the
            // caller gets an ArgumentException.
            if (i < 0) throw new ArgumentException($"Scene '{name}' couldn't be loaded because it has not been registered");
            return i;
        }
        public static void LoadScene(string sceneName) => LoadScene(IndexOf(sceneName));
        public static void LoadScene(int index)
        {
            if (index < 0 || index >= registered.Count) throw new ArgumentException($"Scene with build index {index} couldn't be loaded");
            Queue(index, new AsyncOperation());
        }
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            Queue(IndexOf(sceneName), op);
            return op;
        }
        // A load runs at the end of the current frame (at once when no frame is running); the last one asked for wins.
        static void Queue(int index, AsyncOperation op)
        {
            pending = index; waiting.Add(op);
            if (!Engine.InStep) ProcessPending();
        }
        internal static void ProcessPending()
        {
            if (loading) return;
            loading = true;
            try
            {
                while (pending >= 0)
                {
                    int i = pending; pending = -1;
                    var ops = waiting.ToArray(); waiting.Clear();
                    Load(i);
                    foreach (var op in ops) op.done = true;
                }
            }
            finally { loading = false; }
        }
        // Old scene's objects go (not DontDestroyOnLoad ones), the builder runs with messages held back,
        // then Awake/OnEnable reach every new object, then sceneLoaded.
        static void Load(int index)
        {
            foreach (var g in Engine.Findable().Where(g => g.transform.parent == null && g.sceneField != dontDestroyScene).ToArray()) Engine.DestroyNow(g);
            Engine.Purge();
            var (name, build) = registered[index];
            active = sceneForNewObjects = new Scene { handle = nextHandle++, nameField = name, index = index };
            var before = new HashSet<GameObject>(Engine.GameObjects);
            Engine.hold++;
            try { build(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { Engine.hold--; }
            foreach (var g in Engine.GameObjects.Where(g => !before.Contains(g)).ToArray())
                foreach (var c in g.components.ToArray()) Engine.RefreshComponent(c);
            Engine.ProcessDestroys();   // e.g. duplicates that destroyed themselves in Awake
            var h = sceneLoaded;
            // Handlers always receive LoadSceneMode.Single, because no load here takes a mode,
            // whereas Unity passes the mode the load was asked with.
            if (h != null) foreach (Action<Scene, LoadSceneMode> cb in h.GetInvocationList()) { try { cb(active, LoadSceneMode.Single); } catch (Exception e) { Debug.LogException(e); } }
        }
    }
}
