// Stand-in for the game's sound, shake, overlay and damage-number presentation: plain data, the sound engine plays nothing.
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT
{
    AK_Success = 1,
    AK_BankAlreadyLoaded = 10,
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
            // The event is played only on this machine, by name, through Util.PlaySound. The
            // game's method runs on the server and sends the sound event to clients over the
            // network.
            Util.PlaySound(Audio.NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(networkSoundEventIndex), gameObject);
        }
    }

    public struct Wave
    {
        public float amplitude;
        public float frequency;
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
        public Material originalMaterial;
        public GameObject assignedGameObject;
        public float stopwatch;

        public void AddToCharacterModel(CharacterModel characterModel)
        {
        }

        public void Destroy()
        {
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

        public static string GetEventNameFromNetworkIndex(NetworkSoundEventIndex index)
        {
            Sync();
            int i = (int)index;
            return i >= 0 && i < defs.Count && defs[i] ? defs[i].eventName : null;
        }
    }
}
