// Stand-in for the game's sound, shake, overlay and damage-number presentation: plain data, the sound engine plays nothing.
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT
{
    AK_NotImplemented = 0,
    AK_Success = 1,
    AK_Fail = 2,
    AK_PartialSuccess = 3,
    AK_NotCompatible = 4,
    AK_AlreadyConnected = 5,
    AK_InvalidFile = 7,
    AK_BankAlreadyLoaded = 10,
    AK_IDNotFound = 15,
    AK_InvalidParameter = 31
}

// The sound engine stand-in: answers success and plays nothing.
public static class AkSoundEngine
{
    private static readonly Dictionary<string, uint> banks = new Dictionary<string, uint>();
    private static uint nextPlayingId = 1;

    public static AKRESULT LoadBank(string bankName, out uint bankId)
    {
        if (!banks.TryGetValue(bankName ?? "", out bankId))
        {
            bankId = (uint)(banks.Count + 1);
            banks[bankName ?? ""] = bankId;
        }
        return AKRESULT.AK_Success;
    }

    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        return string.IsNullOrEmpty(eventName) ? 0u : nextPlayingId++;
    }

    public static uint PostEvent(uint eventId, GameObject gameObject)
    {
        return eventId == 0u ? 0u : nextPlayingId++;
    }

    public static void StopPlayingID(uint playingId)
    {
    }

    public static AKRESULT SetRTPCValue(string name, float value)
    {
        return AKRESULT.AK_Success;
    }

    public static AKRESULT SetRTPCValue(string name, float value, GameObject gameObject)
    {
        return AKRESULT.AK_Success;
    }

    public static AKRESULT SetRTPCValueByPlayingID(string name, float value, uint playingId)
    {
        return AKRESULT.AK_Success;
    }
}

namespace RoR2
{
    public enum NetworkSoundEventIndex
    {
        Invalid = -1
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        internal NetworkSoundEventIndex indexValue = NetworkSoundEventIndex.Invalid;
        public uint akId;
        public string eventName;

        // Assigned once the game has loaded and the def is part of the content.
        public NetworkSoundEventIndex index
        {
            get
            {
                if (indexValue == NetworkSoundEventIndex.Invalid && RoR2Application.loadFinished) Audio.NetworkSoundEventCatalog.Sync();
                return indexValue;
            }
            set => indexValue = value;
        }
    }

    public static class EntitySoundManager
    {
        public static void EmitSoundServer(NetworkSoundEventIndex networkSoundEventIndex, GameObject gameObject)
        {
            Util.PlaySound(Audio.NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(networkSoundEventIndex), gameObject);
        }

        public static void EmitSoundServer(string soundString, GameObject gameObject)
        {
            Util.PlaySound(soundString, gameObject);
        }
    }

    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;

        public float Evaluate(float t)
        {
            return Mathf.Sin(2f * Mathf.PI * (frequency * t + cycleOffset)) * amplitude;
        }
    }

    // A camera shake source: keeps its wave and times out; no camera is moved.
    public class ShakeEmitter : MonoBehaviour
    {
        public bool shakeOnStart = true;
        public bool shakeOnEnable;
        public Wave wave;
        public float duration;
        public float radius;
        public bool scaleShakeRadiusWithLocalScale;
        public bool amplitudeTimeDecay = true;
        public float stopwatch = float.PositiveInfinity;

        private void Start()
        {
            if (shakeOnStart) StartShake();
        }

        private void OnEnable()
        {
            if (shakeOnEnable) StartShake();
        }

        public void StartShake()
        {
            stopwatch = 0f;
        }

        public Vector3 CurrentShake()
        {
            if (stopwatch >= duration) return Vector3.zero;
            float decay = amplitudeTimeDecay && duration > 0f ? 1f - stopwatch / duration : 1f;
            return Vector3.up * wave.Evaluate(stopwatch) * decay;
        }

        private void Update()
        {
            if (stopwatch < duration) stopwatch += Time.deltaTime;
        }
    }

    // One overlay on a character model: timed, its alpha read from the curve; nothing is drawn.
    public class TemporaryOverlayInstance
    {
        public float duration = 1f;
        public bool animateShaderAlpha;
        public AnimationCurve alphaCurve;
        public bool destroyComponentOnEnd;
        public bool destroyObjectOnEnd;
        public GameObject destroyEffectPrefab;
        public string destroyEffectChildString;
        public Material originalMaterial;
        public Material materialInstance;
        public bool inspectorCharacterModel;
        public CharacterModel targetCharacterModel;
        public GameObject assignedGameObject;
        public float stopwatch;
        public bool isAssigned;

        public float currentAlpha => alphaCurve != null && duration > 0f ? alphaCurve.Evaluate(stopwatch / duration) : 1f;

        public void AddToCharacterModel(CharacterModel characterModel)
        {
            targetCharacterModel = characterModel;
            if (originalMaterial) materialInstance = new Material(originalMaterial);
            isAssigned = true;
        }

        public void RemoveFromCharacterModel()
        {
            targetCharacterModel = null;
        }

        public void Destroy()
        {
            RemoveFromCharacterModel();
            TemporaryOverlayManager.Remove(this);
            if (destroyObjectOnEnd && assignedGameObject) Object.Destroy(assignedGameObject);
        }
    }

    public static class TemporaryOverlayManager
    {
        private static readonly List<TemporaryOverlayInstance> instances = new List<TemporaryOverlayInstance>();

        public static TemporaryOverlayInstance AddOverlay(GameObject gameObject)
        {
            var instance = new TemporaryOverlayInstance { assignedGameObject = gameObject };
            instances.Add(instance);
            if (gameObject && !gameObject.GetComponent<TemporaryOverlayTicker>()) gameObject.AddComponent<TemporaryOverlayTicker>();
            return instance;
        }

        internal static void Remove(TemporaryOverlayInstance instance)
        {
            instances.Remove(instance);
        }

        // Advances the overlays on one object and ends those whose time is up.
        internal static void Tick(GameObject gameObject, float dt)
        {
            foreach (TemporaryOverlayInstance instance in instances.ToArray())
            {
                if (instance.assignedGameObject != gameObject) continue;
                instance.stopwatch += dt;
                if (instance.stopwatch >= instance.duration) instance.Destroy();
            }
        }
    }

    // Ticks the overlays on the object it sits on.
    public class TemporaryOverlayTicker : MonoBehaviour
    {
        private void Update()
        {
            TemporaryOverlayManager.Tick(gameObject, Time.deltaTime);
        }
    }

    public class DamageNumberManager : MonoBehaviour
    {
        public static DamageNumberManager instance { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}

namespace RoR2.Audio
{
    // Sound events known by index: the content's network sound defs, numbered in the order added.
    public static class NetworkSoundEventCatalog
    {
        private static readonly List<NetworkSoundEventDef> defs = new List<NetworkSoundEventDef>();

        internal static void Sync()
        {
            foreach (NetworkSoundEventDef def in StandInContent.networkSoundEventDefs)
            {
                if (!def || defs.Contains(def)) continue;
                def.indexValue = (NetworkSoundEventIndex)defs.Count;
                defs.Add(def);
            }
        }

        public static NetworkSoundEventIndex FindNetworkSoundEventIndex(string eventName)
        {
            Sync();
            NetworkSoundEventDef def = defs.Find(d => d && d.eventName == eventName);
            return def ? def.indexValue : NetworkSoundEventIndex.Invalid;
        }

        public static string GetEventNameFromNetworkIndex(NetworkSoundEventIndex index)
        {
            Sync();
            int i = (int)index;
            return i >= 0 && i < defs.Count && defs[i] ? defs[i].eventName : null;
        }
    }
}
