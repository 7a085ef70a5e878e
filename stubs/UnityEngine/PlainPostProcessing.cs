// Stand-in for the post-processing stack: plain data (volumes, profiles and their settings kept), nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public T value;

        public ParameterOverride()
        {
        }
    }

    [Serializable]
    public sealed class BoolParameter : ParameterOverride<bool>
    {
    }

    [Serializable]
    public sealed class FloatParameter : ParameterOverride<float>
    {
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { value = false };
    }

    public sealed class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new FloatParameter { value = 10f };
        public FloatParameter aperture = new FloatParameter { value = 5.6f };
        public FloatParameter focalLength = new FloatParameter { value = 50f };
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            foreach (PostProcessEffectSettings s in settings)
            {
                if (s is T t)
                {
                    outSetting = t;
                    return true;
                }
            }
            outSetting = null;
            return false;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        private PostProcessProfile own;

        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float weight = 1f;

        // Reading profile gives this volume its own copy of the shared profile, as the engine does.
        public PostProcessProfile profile
        {
            get
            {
                if (!own)
                {
                    own = ScriptableObject.CreateInstance<PostProcessProfile>();
                    // The new profile holds the very same settings objects as sharedProfile, so
                    // editing a setting through profile also changes the shared one. The
                    // post-processing stack instead instantiates a copy of each setting.
                    if (sharedProfile) own.settings.AddRange(sharedProfile.settings);
                }
                return own;
            }
            set => own = value;
        }
    }
}
