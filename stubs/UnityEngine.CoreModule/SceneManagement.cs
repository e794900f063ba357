// Stands in for UnityEngine.SceneManagement: scenes are named groups of root GameObjects; the host loads them by name (StubHost.LoadScene).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal int handle => m_Handle;
        SceneManager.Data D => SceneManager.Find(m_Handle);

        public bool IsValid() => D != null;
        public string name => D?.Name;
        /// <summary>
        /// The path is always made up under Assets/Scenes from the name, whatever the scene's real
        /// location would be in Unity.
        /// </summary>
        public string path => D == null ? null : m_Handle == SceneManager.DontDestroyOnLoadHandle ? "" : "Assets/Scenes/" + D.Name + ".unity";
        public int buildIndex => D?.BuildIndex ?? -1;
        public bool isLoaded => D != null && D.Loaded;
        public int rootCount => Roots().Count;
        public GameObject[] GetRootGameObjects() => Roots().ToArray();
        internal int RootIndex(GameObject go) => Roots().IndexOf(go);
        List<GameObject> Roots()
        {
            int h = m_Handle;
            return GameObject.s_Scene.Where(g => !g.m_Destroyed && g.m_SceneHandle == h && g.transform.parent == null).ToList();
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class Data { public int Handle, BuildIndex; public string Name; public bool Loaded = true; }

        internal const int DontDestroyOnLoadHandle = -1;
        internal const string FirstSceneName = "Main";
        static readonly List<Data> s_Scenes = new List<Data>();
        static readonly List<string> s_BuildOrder = new List<string>();
        static int s_NextHandle;
        internal static int ActiveHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        static SceneManager() => Reset();

        internal static void Reset()
        {
            s_Scenes.Clear(); s_BuildOrder.Clear(); s_NextHandle = 0;
            s_Scenes.Add(new Data { Handle = DontDestroyOnLoadHandle, Name = "DontDestroyOnLoad", BuildIndex = -1 });
            ActiveHandle = Open(FirstSceneName).Handle;
        }

        static Data Open(string name)
        {
            if (!s_BuildOrder.Contains(name)) s_BuildOrder.Add(name);
            // Build indices come from the order in which names are first opened, not from build
            // settings as in Unity.
            var d = new Data { Handle = ++s_NextHandle, Name = name, BuildIndex = s_BuildOrder.IndexOf(name) };
            s_Scenes.Add(d);
            return d;
        }

        internal static Data Find(int handle) => s_Scenes.FirstOrDefault(s => s.Handle == handle);
        static List<Data> Loaded() => s_Scenes.Where(s => s.Loaded && s.Handle != DontDestroyOnLoadHandle).ToList();

        public static int sceneCount => Loaded().Count;
        public static Scene GetActiveScene() => new Scene(ActiveHandle);
        public static Scene GetSceneAt(int index) => new Scene(Loaded()[index].Handle);

        /// <summary>
        /// This stub loads the scene at once and accepts any name, giving a new name the next build
        /// index; Unity's LoadScene finishes in the next frame and fails for a scene that is not in
        /// the build.
        /// </summary>
        public static void LoadScene(string sceneName) => Load(sceneName);

        // Single mode: the old scene's objects are destroyed and it is unloaded, then the new one is loaded and made active.
        internal static void Load(string name)
        {
            var old = new Scene(ActiveHandle);
            foreach (var go in old.GetRootGameObjects()) PlayerLoop.DestroyNow(go);
            Find(ActiveHandle).Loaded = false;
            sceneUnloaded?.Invoke(old);
            s_Scenes.RemoveAll(s => s.Handle == old.handle);
            var d = Open(name);
            ActiveHandle = d.Handle;
            sceneLoaded?.Invoke(new Scene(d.Handle), LoadSceneMode.Single);
        }
    }
}
