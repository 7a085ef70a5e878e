// Stand-in for the game's effects: plain, effect prefabs are instantiated where the data says and time out; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum EffectIndex
    {
        Invalid = -1
    }

    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color color = Color.white;
        public float genericFloat;
        public uint genericUInt;
        public GameObject rootObject;
        public short modelChildIndex = -1;
        private GameObject networkedObject;

        public void SetNetworkedObjectReference(GameObject networkedObject)
        {
            this.networkedObject = networkedObject;
        }

        public GameObject ResolveNetworkedObjectReference()
        {
            return networkedObject;
        }

        public EffectData Clone()
        {
            return (EffectData)MemberwiseClone();
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public bool applyScale;
        public bool disregardZScale;
        public string soundName;

        private void Start()
        {
            if (effectData == null) return;
            if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject);
            Transform referenced = ReferencedTransform();
            if (referenced)
            {
                if (positionAtReferencedTransform)
                {
                    transform.position = referenced.position;
                    transform.rotation = referenced.rotation;
                }
                if (parentToReferencedTransform) transform.SetParent(referenced, true);
            }
            if (applyScale)
            {
                float s = effectData.scale;
                transform.localScale = new Vector3(s, s, disregardZScale ? transform.localScale.z : s);
            }
        }

        private Transform ReferencedTransform()
        {
            GameObject root = effectData.rootObject;
            if (!root) return null;
            if (effectData.modelChildIndex < 0) return root.transform;
            ModelLocator locator = root.GetComponent<ModelLocator>();
            ChildLocator childLocator = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
            Transform child = childLocator ? childLocator.FindChild(effectData.modelChildIndex) : null;
            return child ? child : root.transform;
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority
        {
            Medium,
            Always
        }

        public enum VFXIntensity
        {
            Low,
            Medium,
        }

        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public bool DoNotPool;
        public Light[] optionalLights = new Light[0];
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration = 1f;
        public bool resetAgeOnDisable;
        public float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration) Destroy(gameObject);
        }

        private void OnDisable()
        {
            if (resetAgeOnDisable) age = 0f;
        }
    }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public string prefabName;
        public EffectComponent prefabEffectComponent;
        public VFXAttributes prefabVfxAttributes;

        public EffectDef()
        {
        }

        public EffectDef(GameObject prefab)
        {
            this.prefab = prefab;
            prefabName = prefab ? prefab.name : null;
            prefabEffectComponent = prefab ? prefab.GetComponent<EffectComponent>() : null;
            prefabVfxAttributes = prefab ? prefab.GetComponent<VFXAttributes>() : null;
        }
    }

    // Effects known by index: the content's effects plus any effect prefab looked up by the game's own code.
    public static class EffectCatalog
    {
        private static readonly List<EffectDef> defs = new List<EffectDef>();
        private static readonly Dictionary<GameObject, EffectIndex> byPrefab = new Dictionary<GameObject, EffectIndex>();

        private static EffectIndex Add(EffectDef def)
        {
            if (def == null || !def.prefab) return EffectIndex.Invalid;
            if (byPrefab.TryGetValue(def.prefab, out EffectIndex known)) return known;
            def.index = (EffectIndex)defs.Count;
            if (def.prefabEffectComponent == null) def.prefabEffectComponent = def.prefab.GetComponent<EffectComponent>();
            if (def.prefabVfxAttributes == null) def.prefabVfxAttributes = def.prefab.GetComponent<VFXAttributes>();
            if (string.IsNullOrEmpty(def.prefabName)) def.prefabName = def.prefab.name;
            defs.Add(def);
            byPrefab[def.prefab] = def.index;
            return def.index;
        }

        // Takes in content added since the last look.
        private static void Sync()
        {
            foreach (EffectDef def in StandInContent.effectDefs) Add(def);
            foreach (GameObject prefab in StandInContent.effectPrefabs)
                if (prefab && !byPrefab.ContainsKey(prefab)) Add(new EffectDef(prefab));
        }

        public static EffectIndex FindEffectIndexFromPrefab(GameObject effectPrefab)
        {
            if (!effectPrefab) return EffectIndex.Invalid;
            Sync();
            if (byPrefab.TryGetValue(effectPrefab, out EffectIndex index)) return index;
            // A prefab outside the content that carries an EffectComponent is added on its first
            // lookup here. In the game, a prefab missing from the effect catalog gives
            // EffectIndex.Invalid.
            return effectPrefab.GetComponent<EffectComponent>() ? Add(new EffectDef(effectPrefab)) : EffectIndex.Invalid;
        }

        public static EffectDef GetEffectDef(EffectIndex effectIndex)
        {
            Sync();
            int i = (int)effectIndex;
            return i >= 0 && i < defs.Count ? defs[i] : null;
        }
    }

    public static class EffectManager
    {
        // Makes the effect at the data's place, turn and scale, and hands it a copy of the data.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            // The prefab is instantiated directly, whether or not it is in the catalog, and
            // transmit is ignored. In the game, the prefab has to be in the effect catalog, and
            // transmit from the server also sends the effect to clients.
            GameObject effect = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            if (component)
            {
                component.effectData = effectData.Clone();
                if (component.applyScale) effect.transform.localScale = Vector3.one * effectData.scale;
            }
        }

        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            EffectDef def = EffectCatalog.GetEffectDef(effectIndex);
            if (def != null) SpawnEffect(def.prefab, effectData, transmit);
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
        {
            SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);
        }

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit)
        {
            SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Util.QuaternionSafeLookRotation(normal) }, transmit);
        }
    }
}
