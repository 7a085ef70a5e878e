// Stand-in for the engine's Addressables and asset bundles: assets come from a key table the game stand-in fills.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<string, Func<Object>> s_Builders = new Dictionary<string, Func<Object>>();
        private static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();

        // The game stand-in's key table: build runs once, on first load. A built GameObject that is a scene root
        // is kept as a prefab (under StandIn.PrefabHolder).
        public static void Register(string key, Func<Object> build)
        {
            s_Builders[key] = build;
            s_Cache.Remove(key);
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            string k = KeyOf(key);
            object result = Load(k);
            if (result != null && !(result is T))
            {
                if (result is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)))
                {
                    result = go.GetComponent(typeof(T));
                }
                else
                {
                    result = null;
                }
            }
            if (result == null)
            {
                Debug.LogWarning($"Addressables: no asset of type {typeof(T).Name} under key \"{k}\"");
            }
            return new AsyncOperationHandle<T>(result == null ? default : (T)result);
        }

        private static string KeyOf(object key) => key is AssetReference r ? r.RuntimeKey as string : key?.ToString();

        private static Object Load(string key)
        {
            if (key == null)
            {
                return null;
            }
            if (s_Cache.TryGetValue(key, out Object cached) && !Object.IsNull(cached))
            {
                return cached;
            }
            if (!s_Builders.TryGetValue(key, out Func<Object> build))
            {
                return null;
            }
            Object built = build();
            if (built is GameObject go && go.transform.parent == null && !StandIn.IsPrefab(go))
            {
                go.transform.SetParent(StandIn.PrefabHolder, false);
            }
            s_Cache[key] = built;
            return built;
        }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField]
        private string m_AssetGUID;

        public AssetReference()
        {
        }

        public AssetReference(string guid)
        {
            m_AssetGUID = guid;
        }

        public virtual object RuntimeKey => m_AssetGUID;
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid)
            : base(guid)
        {
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // Loads complete at once: Completed fires when subscribed.
    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject m_Result;

        internal AsyncOperationHandle(TObject result)
        {
            m_Result = result;
        }

        public TObject Result => m_Result;

        public TObject WaitForCompletion() => m_Result;
    }
}

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        // A placeholder bundle is a text file that lists, one a line, the names of the assets it holds. Each loads as a
        // blank asset of the type asked for (a model GameObject carries an Animator and is kept as a prefab); any other
        // name gives null. A missing file gives null.
        private HashSet<string> m_Names;
        private readonly Dictionary<string, Object> m_Loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
            var names = new HashSet<string>();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length > 0) names.Add(line.Trim());
            }
            return new AssetBundle { name = Path.GetFileName(path), m_Names = names };
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null || !m_Names.Contains(name)) return null;
            string key = typeof(T).FullName + "/" + name;
            if (!m_Loaded.TryGetValue(key, out Object asset))
            {
                if (typeof(T) == typeof(GameObject))
                {
                    var model = new GameObject(name);
                    model.transform.SetParent(StandIn.PrefabHolder, false);
                    model.AddComponent<Animator>();
                    asset = model;
                }
                else
                {
                    asset = (Object)Activator.CreateInstance(typeof(T));
                    asset.name = name;
                }
                m_Loaded[key] = asset;
            }
            return (T)asset;
        }

        public T[] LoadAllAssets<T>() where T : Object => new T[0];
    }
}
