// Stand-in for the engine's scenes: one active scene at a time, entered by name through StandIn.EnterScene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Scenes
    {
        internal sealed class Data
        {
            public int handle;
            public string name;
            public bool loaded;
            public int buildIndex;
        }

        public const int DontDestroyHandle = -1;
        internal static readonly Dictionary<int, Data> s_Scenes = new Dictionary<int, Data>();
        internal static int s_Next = 1;

        public static int ActiveHandle { get; internal set; }

        static Scenes()
        {
            s_Scenes[DontDestroyHandle] = new Data { handle = DontDestroyHandle, name = "DontDestroyOnLoad", loaded = true, buildIndex = -1 };
            Reset();
        }

        internal static void Reset()
        {
            foreach (int h in s_Scenes.Keys.Where(k => k != DontDestroyHandle).ToList())
            {
                s_Scenes.Remove(h);
            }
            ActiveHandle = New("StandIn");
        }

        internal static int New(string name)
        {
            int h = s_Next++;
            s_Scenes[h] = new Data { handle = h, name = name, loaded = true, buildIndex = h - 1 };
            return h;
        }

        internal static Data Get(int handle) => s_Scenes.TryGetValue(handle, out Data d) ? d : null;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public int handle => m_Handle;

        private Scenes.Data Data => Scenes.Get(m_Handle);

        public string name => Data?.name;

        public string path => Data == null ? "" : "Assets/Scenes/" + Data.name + ".unity";

        public bool isLoaded => Data != null && Data.loaded;

        public int buildIndex => Data?.buildIndex ?? -1;

        public int rootCount => GetRootGameObjects().Length;

        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return Engine.RootObjects().Where(g => g.m_SceneHandle == h).ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;

        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;

        public bool Equals(Scene o) => m_Handle == o.m_Handle;

        public override bool Equals(object o) => o is Scene s && Equals(s);

        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static int sceneCount => Scenes.s_Scenes.Values.Count(d => d.loaded && d.handle != Scenes.DontDestroyHandle);

        public static int sceneCountInBuildSettings => sceneCount;

        public static Scene GetActiveScene() => new Scene(Scenes.ActiveHandle);

        public static Scene GetSceneAt(int index)
        {
            Scenes.Data d = Scenes.s_Scenes.Values.Where(x => x.loaded && x.handle != Scenes.DontDestroyHandle).OrderBy(x => x.handle).ElementAtOrDefault(index);
            return new Scene(d?.handle ?? 0);
        }

        public static Scene GetSceneByName(string name)
        {
            Scenes.Data d = Scenes.s_Scenes.Values.FirstOrDefault(x => x.loaded && x.name == name);
            return new Scene(d?.handle ?? 0);
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || scene.handle == Scenes.DontDestroyHandle)
            {
                return false;
            }
            Scene old = GetActiveScene();
            Scenes.ActiveHandle = scene.handle;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Enter(sceneName, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            Enter(sceneName, mode);
            return new AsyncOperation();
        }

        internal static void Enter(string sceneName, LoadSceneMode mode)
        {
            Scene old = GetActiveScene();
            int h = Scenes.New(sceneName);
            Scene next = new Scene(h);
            if (mode == LoadSceneMode.Single)
            {
                foreach (Scenes.Data d in Scenes.s_Scenes.Values.Where(x => x.loaded && x.handle != Scenes.DontDestroyHandle && x.handle != h).ToList())
                {
                    foreach (GameObject go in new Scene(d.handle).GetRootGameObjects())
                    {
                        Object.DestroyImmediate(go);
                    }
                    d.loaded = false;
                    sceneUnloaded?.Invoke(new Scene(d.handle));
                }
                Scenes.ActiveHandle = h;
                StandIn.s_LevelLoadTime = Time.time;
                activeSceneChanged?.Invoke(old, next);
            }
            sceneLoaded?.Invoke(next, mode);
        }
    }
}
