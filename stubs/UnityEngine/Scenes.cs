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
        }

        public const int DontDestroyHandle = -1;
        internal static readonly Dictionary<int, Data> s_Scenes = new Dictionary<int, Data>();
        internal static int s_Next = 1;

        public static int ActiveHandle { get; internal set; }

        static Scenes()
        {
            s_Scenes[DontDestroyHandle] = new Data { handle = DontDestroyHandle, name = "DontDestroyOnLoad", loaded = true };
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
            s_Scenes[h] = new Data { handle = h, name = name, loaded = true };
            return h;
        }

        internal static Data Get(int handle) => s_Scenes.TryGetValue(handle, out Data d) ? d : null;
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single exists here; Unity also has Additive.
    /// </summary>
    public enum LoadSceneMode
    {
        Single
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        private Scenes.Data Data => Scenes.Get(m_Handle);

        public string name => Data?.name;

        public bool isLoaded => Data != null && Data.loaded;

        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return Engine.RootObjects().Where(g => g.m_SceneHandle == h).ToArray();
        }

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

        public static Scene GetActiveScene() => new Scene(Scenes.ActiveHandle);

        public static Scene GetSceneAt(int index)
        {
            Scenes.Data d = Scenes.s_Scenes.Values.Where(x => x.loaded && x.handle != Scenes.DontDestroyHandle).OrderBy(x => x.handle).ElementAtOrDefault(index);
            // An index out of range gives a scene with handle 0, whose name is null and isLoaded
            // false, unlike Unity, which throws.
            return new Scene(d?.handle ?? 0);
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
                activeSceneChanged?.Invoke(old, next);
            }
            sceneLoaded?.Invoke(next, mode);
        }
    }
}
