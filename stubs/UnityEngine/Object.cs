// Stand-in for the engine's Object: destroyed objects compare equal to null; Instantiate clones a whole hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        /// <summary>
        /// Only None and HideAndDontSave are defined in this stub; Unity's HideFlags also has the
        /// single flags, such as HideInHierarchy and DontSave, that HideAndDontSave combines.
        /// </summary>
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int s_NextId = 1;

        [NonSerialized]
        internal int m_InstanceID;

        [NonSerialized]
        internal bool m_Destroyed;

        [NonSerialized]
        internal string m_Name = "";

        [NonSerialized]
        private HideFlags m_HideFlags;

        public Object()
        {
            m_InstanceID = s_NextId++;
        }

        internal static int NextId() => s_NextId++;

        public string name
        {
            get => GetNameInternal();
            set => SetNameInternal(value);
        }

        internal virtual string GetNameInternal() => m_Name;

        internal virtual void SetNameInternal(string value)
        {
            m_Name = value ?? "";
        }

        public HideFlags hideFlags
        {
            get => m_HideFlags;
            set => m_HideFlags = value;
        }

        public int GetInstanceID() => m_InstanceID;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a);
            bool bn = IsNull(b);
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            return other == null && m_Destroyed;
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => $"{name} ({GetType().FullName})";

        // ---- destruction ----

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
            {
                return;
            }
            Engine.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go))
            {
                return;
            }
            // The root of the target's hierarchy is moved to the kept scene even when the target
            // sits lower down; Unity applies DontDestroyOnLoad only to root objects and only logs
            // a warning for others.
            go.transform.root.gameObject.m_SceneHandle = Scenes.DontDestroyHandle;
        }

        // ---- finding ----

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);

        public static Object FindObjectOfType(Type type, bool includeInactive) => Engine.FindObjects(type, includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindObjects(typeof(T), false).Cast<T>().ToArray();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.FindObjects(typeof(T), includeInactive).Cast<T>().ToArray();

        // ---- instantiation ----

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, position, rotation);
    }

    // Copies objects the way the engine's serializer does: a GameObject with its whole hierarchy, every component and
    // its field values; references into the copied hierarchy are remapped to the copy's own parts.
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        public static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // Assets (scriptable objects, materials, meshes...): a field-by-field copy.
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                Object copy = HasDefaultCtor(original.GetType()) ? (Object)Create(original.GetType()) : ShallowCopy(original);
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.m_Name = original.m_Name + "(Clone)";
                if (copy is ScriptableObject so)
                {
                    Messages.Send(so, "Awake");
                    Messages.Send(so, "OnEnable");
                }
                return copy;
            }

            var objMap = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(srcGo, objMap);
            root.m_Name = srcGo.name + "(Clone)";

            // Field values, after every object exists so references can be remapped.
            foreach (var pair in objMap.ToList())
            {
                if (pair.Key is Component sc && !(sc is Transform))
                {
                    CopyFields(sc, pair.Value, objMap);
                }
                else if (pair.Key is Transform st)
                {
                    CopyFields(st, pair.Value, objMap);
                }
            }

            Transform rt = root.transform;
            if (parent != null)
            {
                rt.SetParentNoSync(parent, false);
                if (worldStays)
                {
                    rt.position = srcGo.transform.position;
                    rt.rotation = srcGo.transform.rotation;
                }
            }
            if (position.HasValue)
            {
                rt.position = position.Value;
            }
            if (rotation.HasValue)
            {
                rt.rotation = rotation.Value;
            }
            if (parent == null)
            {
                root.m_SceneHandle = Scenes.ActiveHandle;
            }
            Engine.SyncTree(root);
            if (original is Component oc)
            {
                return (Object)objMap[oc];
            }
            return root;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.m_Name, src.transform.GetType(), true);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform)
                {
                    map[c] = go.transform;
                    continue;
                }
                if (Object.IsNull(c))
                {
                    continue;
                }
                var nc = (Component)Create(c.GetType());
                nc.m_GameObject = go;
                go.m_Components.Add(nc);
                Engine.Register(nc);
                map[c] = nc;
            }
            foreach (Transform child in src.transform.m_Children)
            {
                GameObject cc = CloneTree(child.gameObject, map);
                cc.transform.SetParentNoSync(go.transform, false);
            }
            return go;
        }

        private static bool HasDefaultCtor(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;

        // For asset types without a parameterless constructor: a member-wise copy with its own instance id.
        private static Object ShallowCopy(Object original)
        {
            var copy = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
            copy.m_InstanceID = Object.NextId();
            return copy;
        }

        internal static object Create(Type t)
        {
            return Activator.CreateInstance(t, true);
        }

        private static FieldInfo[] FieldsOf(Type t)
        {
            if (!s_Fields.TryGetValue(t, out FieldInfo[] fs))
            {
                var list = new List<FieldInfo>();
                for (Type k = t; k != null && k != typeof(object); k = k.BaseType)
                {
                    foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Every instance field is copied except NonSerialized, readonly and
                        // delegate fields, so private fields without SerializeField are copied
                        // too; Unity's serializer copies only public fields and fields marked
                        // SerializeField, so in Unity other private state keeps the clone's own
                        // initial values.
                        if (f.IsNotSerialized || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType))
                        {
                            continue;
                        }
                        list.Add(f);
                    }
                }
                fs = list.ToArray();
                s_Fields[t] = fs;
            }
            return fs;
        }

        // Copies every serializable-looking field of src into dst (same type), remapping references through map.
        internal static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
            {
                f.SetValue(dst, Remap(f.GetValue(src), map));
            }
        }

        private static bool IsPlainValue(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t.Namespace == "UnityEngine" && t.IsValueType && t.Assembly == typeof(Object).Assembly && !HasRefs(t);
        }

        private static readonly Dictionary<Type, bool> s_HasRefs = new Dictionary<Type, bool>();

        private static bool HasRefs(Type t)
        {
            if (!s_HasRefs.TryGetValue(t, out bool r))
            {
                s_HasRefs[t] = false;
                r = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum);
                s_HasRefs[t] = r;
            }
            return r;
        }

        private static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null)
            {
                return null;
            }
            Type t = v.GetType();
            if (IsPlainValue(t))
            {
                return v;
            }
            if (v is Object uo)
            {
                return map.TryGetValue(uo, out object m) ? m : uo;
            }
            if (map.TryGetValue(v, out object done))
            {
                return done;
            }
            if (v is Array arr)
            {
                if (arr.Rank != 1)
                {
                    return arr.Clone();
                }
                Type et = t.GetElementType();
                var na = Array.CreateInstance(et, arr.Length);
                map[v] = na;
                bool plain = IsPlainValue(et);
                for (int i = 0; i < arr.Length; i++)
                {
                    na.SetValue(plain ? arr.GetValue(i) : Remap(arr.GetValue(i), map), i);
                }
                return na;
            }
            if (t.IsValueType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
                {
                    return v;
                }
                object copy = RuntimeHelpers.GetObjectValue(v);
                CopyFields(v, copy, map);
                return copy;
            }
            if (t.IsGenericType)
            {
                Type gd = t.GetGenericTypeDefinition();
                // Lists, hash sets, queues and dictionaries are all copied here; Unity's
                // serializer keeps List fields but not HashSet, Queue or Dictionary fields, which
                // stay as the new object's constructor left them.
                if (gd == typeof(List<>) || gd == typeof(HashSet<>) || gd == typeof(Queue<>))
                {
                    object nl = Activator.CreateInstance(t);
                    map[v] = nl;
                    MethodInfo add = t.GetMethod(gd == typeof(Queue<>) ? "Enqueue" : "Add");
                    foreach (object e in (IEnumerable)v)
                    {
                        add.Invoke(nl, new[] { Remap(e, map) });
                    }
                    return nl;
                }
                if (gd == typeof(Dictionary<,>))
                {
                    var nd = (IDictionary)Activator.CreateInstance(t);
                    map[v] = nd;
                    foreach (DictionaryEntry e in (IDictionary)v)
                    {
                        nd[Remap(e.Key, map)] = Remap(e.Value, map);
                    }
                    return nd;
                }
            }
            if (t.IsSerializable && !(v is Delegate) && !(v is Type) && !(v is MemberInfo) && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null && t.Assembly != typeof(object).Assembly)
            {
                object copy = Create(t);
                // Because the copy is recorded in the map, two fields that point at one plain
                // object end up sharing one copy; Unity's serializer, without SerializeReference,
                // gives each field its own copy.
                map[v] = copy;
                CopyFields(v, copy, map);
                return copy;
            }
            return v;
        }

        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public new bool Equals(object a, object b) => ReferenceEquals(a, b);

            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }
}
