// Stand-in for UnityEngine (the engine): scenes (UnityEngine.SceneManagement.Scene/SceneManager) and Resources.
// New GameObjects go into the active scene; DontDestroyOnLoad moves a root into the "DontDestroyOnLoad" scene.
// LoadScene is immediate here (Unity finishes it on the next frame): it destroys the objects of the loaded
// scenes (not the DontDestroyOnLoad ones) and makes a new active scene with a new handle.
// Resources.Load<T> finds only what the host registered with Resources.Register(path, obj).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene : System.IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public string name => SceneManager.NameOf(m_Handle);
        public bool isLoaded => SceneManager.NameOf(m_Handle) != null;
        public bool IsValid() => SceneManager.NameOf(m_Handle) != null;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return Object.AllLive<GameObject>().Where(g => g.sceneHandle == h && g.transform.parent == null).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal const string FirstSceneName = "Main";
        static readonly Dictionary<int, string> loaded = new Dictionary<int, string>();
        static int lastHandle, activeHandle, dontDestroyHandle;

        internal static string NameOf(int handle) => loaded.TryGetValue(handle, out string n) ? n : null;

        public static Scene GetActiveScene() => new Scene(HandleForNewObject());

        public static void LoadScene(string sceneName)
        {
            HandleForNewObject();
            foreach (GameObject go in Object.AllLive<GameObject>())
                if (go.sceneHandle != dontDestroyHandle && go.transform.parent == null) Object.Destroy(go);
            foreach (int h in loaded.Keys.ToArray()) if (h != dontDestroyHandle) loaded.Remove(h);
            activeHandle = NewScene(sceneName);
        }

        internal static int HandleForNewObject()
        {
            if (activeHandle == 0) activeHandle = NewScene(FirstSceneName);
            return activeHandle;
        }
        static int NewScene(string name) { lastHandle += 2; loaded[lastHandle] = name; return lastHandle; }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            if (dontDestroyHandle == 0) dontDestroyHandle = NewScene("DontDestroyOnLoad");
            Transform.SetScene(root.transform, dontDestroyHandle);
        }

        // Engine.Reset. Handles keep counting up so an old handle never matches a new scene.
        internal static void Reset() { loaded.Clear(); activeHandle = 0; dontDestroyHandle = 0; }
    }
}

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();

        // Host side: what Resources.Load(path) returns.
        public static void Register(string path, Object obj) => registered[path] = obj;

        public static T Load<T>(string path) where T : Object =>
            registered.TryGetValue(path, out Object o) && o is T t && t ? t : null;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive<T>().ToArray();

        internal static void Reset() => registered.Clear();
    }
}
