// Stand-in for the engine's object bookkeeping: live objects, activation messages and end-of-frame destruction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<GameObject> s_Objects = new List<GameObject>();
        internal static readonly Dictionary<int, GameObject> s_ById = new Dictionary<int, GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<ScriptableObject> s_Assets = new List<ScriptableObject>();
        private static readonly List<(Object obj, float at)> s_PendingDestroy = new List<(Object, float)>();

        public static void Register(GameObject go)
        {
            s_Objects.Add(go);
            s_ById[go.m_InstanceID] = go;
        }

        public static void Register(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                s_Behaviours.Add(mb);
            }
        }

        public static GameObject FindById(int id) => s_ById.TryGetValue(id, out GameObject go) && !go.m_Destroyed ? go : null;

        public static IEnumerable<GameObject> AllObjects() => s_Objects.Where(g => !g.m_Destroyed).ToArray();

        public static IEnumerable<GameObject> RootObjects() => s_Objects.Where(g => !g.m_Destroyed && g.m_Transform.m_Parent == null).ToArray();

        public static int RootIndex(GameObject go) => RootObjects().Where(g => g.m_SceneHandle == go.m_SceneHandle).ToList().IndexOf(go);

        // Brings every component of the tree in line with its active/enabled state: Awake on first activation, then OnEnable/OnDisable.
        public static void SyncTree(GameObject go)
        {
            if (Object.IsNull(go))
            {
                return;
            }
            bool active = go.activeInHierarchy;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!c.m_Destroyed)
                {
                    SyncComponent(c, active);
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                SyncTree(child.gameObject);
            }
        }

        public static void SyncComponent(Component c)
        {
            SyncComponent(c, c.m_GameObject != null && c.m_GameObject.activeInHierarchy);
        }

        private static void SyncComponent(Component c, bool goActive)
        {
            if (!(c is MonoBehaviour mb))
            {
                return;
            }
            if (goActive && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Messages.Send(mb, "Awake");
                if (mb.m_Destroyed)
                {
                    return;
                }
                goActive = mb.m_GameObject.activeInHierarchy;
            }
            bool want = goActive && mb.enabled && mb.m_Awoken;
            if (want != mb.m_OnEnableState)
            {
                mb.m_OnEnableState = want;
                Messages.Send(mb, want ? "OnEnable" : "OnDisable");
            }
            if (!goActive && mb.m_Coroutines.Count > 0 && !mb.m_Destroyed && !mb.m_GameObject.activeInHierarchy)
            {
                // Deactivating the object stops its coroutines, as the engine does.
                mb.StopAllCoroutines();
            }
        }

        // ---- destruction ----

        public static void QueueDestroy(Object obj, float delay)
        {
            float at = Time.time + Math.Max(0f, delay);
            for (int i = 0; i < s_PendingDestroy.Count; i++)
            {
                if (ReferenceEquals(s_PendingDestroy[i].obj, obj))
                {
                    if (at < s_PendingDestroy[i].at)
                    {
                        s_PendingDestroy[i] = (obj, at);
                    }
                    return;
                }
            }
            s_PendingDestroy.Add((obj, at));
        }

        public static void ProcessDestroys()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = s_PendingDestroy.Where(p => p.at <= Time.time + 1e-6f).ToList();
                if (due.Count == 0)
                {
                    return;
                }
                s_PendingDestroy.RemoveAll(p => p.at <= Time.time + 1e-6f);
                foreach (var p in due)
                {
                    DestroyNow(p.obj);
                }
            }
        }

        public static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj))
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    Messages.Send(so, "OnDisable");
                    Messages.Send(so, "OnDestroy");
                    so.m_Destroyed = true;
                    s_Assets.Remove(so);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.m_OnEnableState)
                {
                    mb.m_OnEnableState = false;
                    Messages.Send(mb, "OnDisable");
                }
                if (mb.m_Awoken)
                {
                    Messages.Send(mb, "OnDestroy");
                }
                mb.StopAllCoroutines();
                mb.CancelInvoke();
                s_Behaviours.Remove(mb);
            }
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
        }

        private static void DestroyGameObject(GameObject go)
        {
            var tree = new List<GameObject>();
            Collect(go, tree);
            foreach (GameObject g in tree)
            {
                foreach (MonoBehaviour mb in g.m_Components.OfType<MonoBehaviour>().ToArray())
                {
                    if (mb.m_OnEnableState && !mb.m_Destroyed)
                    {
                        mb.m_OnEnableState = false;
                        Messages.Send(mb, "OnDisable");
                    }
                }
            }
            foreach (GameObject g in tree)
            {
                foreach (MonoBehaviour mb in g.m_Components.OfType<MonoBehaviour>().ToArray())
                {
                    if (mb.m_Awoken && !mb.m_Destroyed)
                    {
                        Messages.Send(mb, "OnDestroy");
                    }
                }
            }
            go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb)
                    {
                        mb.StopAllCoroutines();
                        mb.CancelInvoke();
                        s_Behaviours.Remove(mb);
                    }
                    c.m_Destroyed = true;
                }
                g.m_Destroyed = true;
                s_Objects.Remove(g);
                s_ById.Remove(g.m_InstanceID);
                Networking.NetworkIdentity.Forget(g);
            }
        }

        private static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform c in go.m_Transform.m_Children.ToArray())
            {
                Collect(c.gameObject, into);
            }
        }

        // ---- finding ----

        public static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                return s_Assets.Where(a => !a.m_Destroyed && type.IsInstanceOfType(a)).Cast<Object>().ToArray();
            }
            var found = new List<Object>();
            foreach (GameObject go in s_Objects.ToArray())
            {
                if (go.m_Destroyed || IsPrefab(go) || !includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                }
                foreach (Component c in go.m_Components)
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    {
                        found.Add(c);
                    }
                }
            }
            return found;
        }

        public static bool IsPrefab(GameObject go)
        {
            for (Transform t = go.m_Transform; t != null; t = t.m_Parent)
            {
                if (t == StandIn.s_PrefabHolder)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
