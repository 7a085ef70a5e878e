// Stand-in for the engine's animation types: plain data (parameters, states and layer weights kept), no clip is played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest
    }

    // A rig description: whether it is human, and the transform name of each human bone (unlisted bones use the enum's name).
    public class Avatar : Object
    {
        public bool isHuman { get; set; } = true;
        public bool isValid { get; set; } = true;
        public Dictionary<HumanBodyBones, string> boneNames = new Dictionary<HumanBodyBones, string>();
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Bool = 4
    }

    [Serializable]
    public class AnimatorControllerParameter
    {
        private string paramName = "";

        public int nameHash => Animator.StringToHash(paramName);
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
    }

    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
    }

    // The controller's layout: its layers, the states of each layer (with clips, if any) and its parameters.
    public class RuntimeAnimatorController : Object
    {
        public List<string> layers = new List<string> { "Base Layer" };
        public List<Dictionary<string, AnimationClip>> states = new List<Dictionary<string, AnimationClip>> { new Dictionary<string, AnimationClip>() };
        public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();

        internal string StateName(int layer, int hash)
        {
            if (layer < 0 || layer >= states.Count) return null;
            foreach (string state in states[layer].Keys)
            {
                if (Animator.StringToHash(state) == hash || Animator.StringToHash(layers[layer] + "." + state) == hash) return state;
            }
            return null;
        }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public class Animator : Behaviour
    {
        // Runtime state: a clone starts fresh, as in the engine.
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        private readonly Dictionary<int, AnimatorStateInfo> current = new Dictionary<int, AnimatorStateInfo>();
        private readonly Dictionary<int, string> currentNames = new Dictionary<int, string>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }

        public bool isHuman => avatar && avatar.isHuman;
        public int layerCount => runtimeAnimatorController ? runtimeAnimatorController.layers.Count : 0;

        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController ? runtimeAnimatorController.parameters.ToArray() : new AnimatorControllerParameter[0];

        public static int StringToHash(string name)
        {
            // FNV-1a: stable across runs and processes.
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "")
                {
                    h ^= c;
                    h *= 16777619;
                }
                return (int)h;
            }
        }

        private T Value<T>(int id, T fallback)
        {
            return values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        }

        public void SetFloat(string name, float value) => values[StringToHash(name)] = value;
        public void SetBool(string name, bool value) => values[StringToHash(name)] = value;
        public bool GetBool(string name) => Value(StringToHash(name), false);
        public bool GetBool(int id) => Value(id, false);

        public int GetLayerIndex(string layerName)
        {
            return runtimeAnimatorController ? runtimeAnimatorController.layers.IndexOf(layerName) : -1;
        }

        public string GetLayerName(int layerIndex)
        {
            return layerIndex >= 0 && layerIndex < layerCount ? runtimeAnimatorController.layers[layerIndex] : "";
        }

        // The base layer weighs 1 and the others 0 until set, as the engine starts them.
        public float GetLayerWeight(int layerIndex)
        {
            return weights.TryGetValue(layerIndex, out float w) ? w : (layerIndex == 0 ? 1f : 0f);
        }

        public void SetLayerWeight(int layerIndex, float weight)
        {
            weights[layerIndex] = weight;
        }

        public bool HasState(int layerIndex, int stateID)
        {
            return runtimeAnimatorController && runtimeAnimatorController.StateName(layerIndex, stateID) != null;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Play(StringToHash(stateName), layer, normalizedTime);
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Enter(stateNameHash, layer, float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime);
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            // Unlike Unity, which blends into the new state over fixedTransitionDuration seconds
            // and starts it at fixedTimeOffset, this stub ignores both arguments and switches to
            // the state at once, at normalized time 0.
            Enter(StringToHash(stateName), layer, 0f);
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            // Like the string overload, this ignores the transition duration and time offset and
            // switches to the state at once.
            Enter(stateHashName, layer, 0f);
        }

        // Records the state as the layer's current one; a state the controller lacks is kept by its hash alone.
        private void Enter(int hash, int layer, float normalizedTime)
        {
            // In Unity a layer of -1 plays the first state with this hash found in any layer; this
            // stub always uses the base layer instead.
            if (layer < 0) layer = 0;
            string name = runtimeAnimatorController ? runtimeAnimatorController.StateName(layer, hash) : null;
            current[layer] = new AnimatorStateInfo
            {
                shortNameHash = name != null ? StringToHash(name) : hash,
                normalizedTime = normalizedTime,
            };
            currentNames[layer] = name;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return current.TryGetValue(layerIndex, out AnimatorStateInfo info) ? info : default;
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            // This stub has no transitions, so this gives the default (empty) info, whereas Unity
            // returns the target state's info while a crossfade runs.
            return default;
        }

        public bool IsInTransition(int layerIndex)
        {
            // This is false in this stub even right after a cross-fade call, unlike Unity, which
            // reports true while the blend is under way.
            return false;
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            if (!currentNames.TryGetValue(layerIndex, out string name) || name == null) return new AnimatorClipInfo[0];
            AnimationClip clip = runtimeAnimatorController.states[layerIndex][name];
            return clip ? new[] { new AnimatorClipInfo { clip = clip, weight = 1f } } : new AnimatorClipInfo[0];
        }

        public void Rebind()
        {
            values.Clear();
            weights.Clear();
            current.Clear();
            currentNames.Clear();
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string bone = avatar.boneNames.TryGetValue(humanBoneId, out string n) ? n : humanBoneId.ToString();
            return FindDeep(transform, bone);
        }

        private static Transform FindDeep(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name) return child;
                Transform found = FindDeep(child, name);
                if (found) return found;
            }
            return null;
        }
    }
}
