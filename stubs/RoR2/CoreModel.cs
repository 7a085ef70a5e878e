// Stand-in for the game's body model parts: model locator, character model with renderer infos, child locator and skins; plain data, nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        [SerializeField]
        private Transform _modelTransform;
        public Transform modelBaseTransform;

        public event Action<Transform> onModelChanged;

        public Transform modelTransform
        {
            get => _modelTransform;
            set
            {
                if (_modelTransform == value) return;
                _modelTransform = value;
                onModelChanged?.Invoke(value);
            }
        }
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public bool autoPopulateLightInfos = true;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public int invisibilityCount;

        private void Awake()
        {
            if (!body)
            {
                ModelLocator locator = GetComponentInParent<ModelLocator>();
                if (locator) body = locator.GetComponent<CharacterBody>();
            }
        }

        // Invisibility hides the listed renderers while the count is above zero.
        private void LateUpdate()
        {
            // Switching renderers off is this stub's own way of hiding; the game keeps them on and
            // draws them with a cloaking material while the count is above zero.
            bool visible = invisibilityCount <= 0;
            foreach (RendererInfo info in baseRendererInfos)
                if (info.renderer) info.renderer.enabled = visible;
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField]
        private NameTransformPair[] transformPairs = new NameTransformPair[0];

        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++)
                if (transformPairs[i].name == childName) return i;
            return -1;
        }

        public Transform FindChild(string childName)
        {
            return FindChild(FindChildIndex(childName));
        }

        public Transform FindChild(int childIndex)
        {
            return childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
        public SkinDef[] baseSkins = new SkinDef[0];
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public RuntimeAnimatorController _animatorController;
        public Avatar _avatar;
    }
}
