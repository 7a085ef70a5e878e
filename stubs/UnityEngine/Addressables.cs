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

        public static bool StandInHasKey(string key) => key != null && s_Builders.ContainsKey(key);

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
            return new AsyncOperationHandle<T>(result == null ? default : (T)result, result == null ? AsyncOperationStatus.Failed : AsyncOperationStatus.Succeeded);
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false)
        {
            GameObject prefab = LoadAssetAsync<GameObject>(key).Result;
            GameObject go = prefab != null ? Object.Instantiate(prefab, parent, instantiateInWorldSpace) : null;
            return new AsyncOperationHandle<GameObject>(go, go != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed);
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            GameObject prefab = LoadAssetAsync<GameObject>(key).Result;
            GameObject go = prefab != null ? Object.Instantiate(prefab, position, rotation, parent) : null;
            return new AsyncOperationHandle<GameObject>(go, go != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed);
        }

        public static void Release<T>(T obj)
        {
        }

        public static void Release(AsyncOperationHandle handle)
        {
        }

        public static void Release<T>(AsyncOperationHandle<T> handle)
        {
        }

        public static bool ReleaseInstance(GameObject instance)
        {
            Object.Destroy(instance);
            return true;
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

        public string AssetGUID => m_AssetGUID;

        public virtual object RuntimeKey => m_AssetGUID;

        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);

        public Object Asset { get; private set; }

        public AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            AsyncOperationHandle<TObject> h = Addressables.LoadAssetAsync<TObject>(m_AssetGUID);
            Asset = h.Result as Object;
            return h;
        }

        public void ReleaseAsset()
        {
            Asset = null;
        }
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid)
            : base(guid)
        {
        }

        public AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid)
            : base(guid)
        {
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    // Loads complete at once: Completed fires when subscribed.
    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject m_Result;
        private readonly AsyncOperationStatus m_Status;

        internal AsyncOperationHandle(TObject result, AsyncOperationStatus status)
        {
            m_Result = result;
            m_Status = status;
        }

        public TObject Result => m_Result;
        public AsyncOperationStatus Status => m_Status;
        public bool IsDone => true;
        public bool IsValid() => true;
        public float PercentComplete => 1f;
        public Exception OperationException => m_Status == AsyncOperationStatus.Failed ? new Exception("asset not found") : null;
        public System.Threading.Tasks.Task<TObject> Task => System.Threading.Tasks.Task.FromResult(m_Result);

        public TObject WaitForCompletion() => m_Result;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add => value?.Invoke(this);
            remove
            {
            }
        }

        public event Action<AsyncOperationHandle> CompletedTypeless
        {
            add => value?.Invoke(this);
            remove
            {
            }
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> h) => new AsyncOperationHandle(h.m_Result, h.m_Status);
    }

    public struct AsyncOperationHandle
    {
        private readonly object m_Result;
        private readonly AsyncOperationStatus m_Status;

        internal AsyncOperationHandle(object result, AsyncOperationStatus status)
        {
            m_Result = result;
            m_Status = status;
        }

        public object Result => m_Result;
        public AsyncOperationStatus Status => m_Status;
        public bool IsDone => true;
        public bool IsValid() => true;

        public object WaitForCompletion() => m_Result;

        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(m_Result is T t ? t : default, m_Status);

        public event Action<AsyncOperationHandle> Completed
        {
            add => value?.Invoke(this);
            remove
            {
            }
        }
    }
}

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        // There is no bundle format here: a missing file gives null, and so does an existing one (nothing could be read
        // from it); the plug-in's callers treat null as "no bundle".
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
            Debug.LogWarning($"AssetBundle.LoadFromFile(\"{path}\"): the stand-in cannot read asset bundles");
            return null;
        }

        public static AssetBundle LoadFromMemory(byte[] binary) => null;

        public static AssetBundle LoadFromStream(Stream stream) => null;

        public T LoadAsset<T>(string name) where T : Object => null;

        public Object LoadAsset(string name) => null;

        public Object LoadAsset(string name, Type type) => null;

        public T[] LoadAllAssets<T>() where T : Object => new T[0];

        public string[] GetAllAssetNames() => new string[0];

        public bool Contains(string name) => false;

        public void Unload(bool unloadAllLoadedObjects)
        {
            m_Destroyed = true;
        }
    }
}
