// Stand-in for the engine's GameObject: components, activation with the engine's messages, layer, tag and scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public class GameObject : Object
    {
        [NonSerialized]
        internal readonly List<Component> m_Components = new List<Component>();

        [NonSerialized]
        internal Transform m_Transform;

        [NonSerialized]
        internal bool m_ActiveSelf = true;

        [NonSerialized]
        internal int m_SceneHandle;

        [NonSerialized]
        private int m_Layer;

        [NonSerialized]
        private string m_Tag = "Untagged";

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
            : this(name, typeof(Transform), true)
        {
            Engine.SyncTree(this);
        }

        public GameObject(string name, params Type[] components)
            : this(name, components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? typeof(RectTransform) : typeof(Transform), true)
        {
            foreach (Type t in components ?? Type.EmptyTypes)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponentNoSync(t);
                }
            }
            Engine.SyncTree(this);
        }

        // Raw construction: no messages; the caller syncs.
        internal GameObject(string name, Type transformType, bool raw)
        {
            m_Name = name ?? "";
            m_SceneHandle = Scenes.ActiveHandle;
            var tr = (Transform)Cloner.Create(transformType);
            tr.m_GameObject = this;
            m_Transform = tr;
            m_Components.Add(tr);
            Engine.Register(this);
        }

        public Transform transform => m_Transform;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy => !m_Destroyed && m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.gameObject.activeInHierarchy);

        // Active for component searches: prefabs under the stand-in's prefab holder count as active, as prefab assets do.
        internal bool activeForSearch => m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent == StandIn.s_PrefabHolder || m_Transform.m_Parent.gameObject.activeForSearch);

        public int layer
        {
            get => m_Layer;
            // Any int is stored as the layer here, while Unity accepts only layers 0 to 31 and
            // logs an error for other values.
            set => m_Layer = value;
        }

        public string tag
        {
            get => m_Tag;
            // Any string is accepted as the tag in this stub, while Unity throws for a tag that is
            // not defined in the project's tag list.
            set => m_Tag = value ?? "Untagged";
        }

        public bool CompareTag(string t) => m_Tag == t;

        public SceneManagement.Scene scene => new SceneManagement.Scene(transform.root.gameObject.m_SceneHandle);

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value)
            {
                return;
            }
            m_ActiveSelf = value;
            Engine.SyncTree(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Plain mesh and renderer if the rendering stand-in has them; a collider of the primitive's shape.
            foreach (string n in new[] { "UnityEngine.MeshFilter", "UnityEngine.MeshRenderer" })
            {
                Type t = typeof(Object).Assembly.GetType(n);
                if (t != null)
                {
                    go.AddComponent(t);
                }
            }
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                // Plane and Quad get a flat BoxCollider in this stub, unlike Unity, whose Plane
                // and Quad primitives carry a MeshCollider.
                case PrimitiveType.Plane:
                    go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f);
                    break;
                case PrimitiveType.Quad:
                    go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
                    break;
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = AddComponentNoSync(componentType);
            if (c != null)
            {
                Engine.SyncTree(this);
            }
            return c;
        }

        internal Component AddComponentNoSync(Type t)
        {
            if (m_Destroyed)
            {
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(t))
            {
                if (t == typeof(RectTransform) && !(m_Transform is RectTransform))
                {
                    return ReplaceTransform();
                }
                return t.IsInstanceOfType(m_Transform) ? m_Transform : null;
            }
            if (t.IsAbstract || !typeof(Component).IsAssignableFrom(t))
            {
                Debug.LogError($"AddComponent: {t} is not a concrete component type");
                return null;
            }
            // Only RequireComponent is honoured here, and DisallowMultipleComponent is never
            // checked, so a second copy of such a component is added where Unity would refuse it.
            foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                {
                    if (req != null && GetComponent(req) == null && !req.IsAbstract)
                    {
                        AddComponentNoSync(req);
                    }
                }
            }
            var c = (Component)Cloner.Create(t);
            c.m_GameObject = this;
            m_Components.Add(c);
            Engine.Register(c);
            return c;
        }

        private RectTransform ReplaceTransform()
        {
            Transform old = m_Transform;
            var rt = new RectTransform();
            rt.m_GameObject = this;
            rt.m_LocalPosition = old.m_LocalPosition;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                int i = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[i] = rt;
            }
            foreach (Transform c in old.m_Children)
            {
                c.m_Parent = rt;
                rt.m_Children.Add(c);
            }
            old.m_Children.Clear();
            old.m_Destroyed = true;
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            return rt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();

        public Component[] GetComponents(Type type) => m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return Search.InChildren(this, type, includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Search.InChildren(this, typeof(T), includeInactive).Cast<T>().ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component GetComponentInParent(Type type, bool includeInactive) => Search.InParent(this, type, includeInactive).FirstOrDefault();

        // ---- finding ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject r in Engine.RootObjects())
                {
                    if (r.m_Name == first && r.activeInHierarchy)
                    {
                        Transform t = slash < 0 ? r.transform : r.transform.Find(path.Substring(slash + 1));
                        if (t != null && t.gameObject.activeInHierarchy)
                        {
                            return t.gameObject;
                        }
                    }
                }
                return null;
            }
            return Engine.AllObjects().FirstOrDefault(g => g.m_Name == name && g.activeInHierarchy);
        }
    }

    internal static class Search
    {
        public static IEnumerable<Component> InChildren(GameObject go, Type type, bool includeInactive)
        {
            if (Object.IsNull(go) || !includeInactive && !go.activeForSearch)
            {
                yield break;
            }
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                {
                    yield return c;
                }
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                foreach (Component c in InChildren(child.gameObject, type, includeInactive))
                {
                    yield return c;
                }
            }
        }

        public static IEnumerable<Component> InParent(GameObject go, Type type, bool includeInactive)
        {
            for (Transform t = go?.transform; t != null && t != StandIn.s_PrefabHolder; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeForSearch)
                {
                    continue;
                }
                foreach (Component c in t.gameObject.m_Components.ToArray())
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    {
                        yield return c;
                    }
                }
            }
        }
    }
}
