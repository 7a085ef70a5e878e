// Stand-in for the game's HUD, menus and camera rig: plain data and events; nothing is drawn.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2
{
    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public Vector3 standardLocalCameraPos = new Vector3(0f, 0f, -5f);
        public float fov = 60f;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;
    }

    // Follows its target's camera pivot; an override camera provider, when set, decides the view.
    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => instances;

        public Camera sceneCam;
        public UI.HUD hud;
        public LocalUser localUserViewer;
        public CameraState currentCameraState;
        private GameObject targetObject;
        private ICameraStateProvider overrideCam;

        public GameObject target
        {
            get => targetObject;
            set
            {
                targetObject = value;
                targetBody = value ? value.GetComponent<CharacterBody>() : null;
                if (hud) hud.targetBodyObject = value;
            }
        }

        public CharacterBody targetBody { get; private set; }

        /// <summary>
        /// The lerpDuration argument is ignored, so the new provider takes over the view at once on
        /// the next LateUpdate, unlike the game's rig, which blends into the new view over that
        /// time.
        /// </summary>
        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f)
        {
            overrideCam = newOverrideCam;
        }

        private void OnEnable()
        {
            instances.Add(this);
        }

        private void OnDisable()
        {
            instances.Remove(this);
        }

        // Makes the rig's scene camera and its HUD when it has none.
        private void Start()
        {
            if (!sceneCam)
            {
                var cameraObject = new GameObject("Scene Camera");
                cameraObject.transform.SetParent(transform, false);
                sceneCam = cameraObject.AddComponent<Camera>();
            }
            if (!hud)
            {
                var hudObject = new GameObject("HUDSimple", typeof(RectTransform));
                hudObject.transform.SetParent(transform, false);
                hudObject.AddComponent<Canvas>();
                var mainContainer = new GameObject("MainContainer", typeof(RectTransform));
                mainContainer.transform.SetParent(hudObject.transform, false);
                hud = hudObject.AddComponent<UI.HUD>();
                hud.mainContainer = mainContainer;
                hud.targetBodyObject = targetObject;
            }
        }

        private void LateUpdate()
        {
            // A rig that views for a local player follows that player's current body.
            if (localUserViewer != null)
            {
                GameObject bodyObject = localUserViewer.cachedBodyObject;
                if (bodyObject != targetObject) target = bodyObject;
            }
            if (overrideCam != null)
            {
                overrideCam.GetCameraState(this, ref currentCameraState);
            }
            else if (targetBody)
            {
                CameraTargetParams targetParams = targetBody.GetComponent<CameraTargetParams>();
                Transform pivot = targetParams && targetParams.cameraPivotTransform ? targetParams.cameraPivotTransform : targetBody.transform;
                Vector3 offset = targetParams && targetParams.cameraParams ? targetParams.cameraParams.standardLocalCameraPos : new Vector3(0f, 0f, -5f);
                currentCameraState.rotation = pivot.rotation;
                currentCameraState.position = pivot.position + pivot.rotation * offset;
                currentCameraState.fov = targetParams && targetParams.cameraParams ? targetParams.cameraParams.fov : 60f;
            }
            else
            {
                return;
            }
            if (sceneCam)
            {
                sceneCam.transform.position = currentCameraState.position;
                sceneCam.transform.rotation = currentCameraState.rotation;
            }
        }
    }
}

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instances = new List<HUD>();
        public static IReadOnlyList<HUD> readOnlyInstanceList => instances;
        public static event Action<HUD> onHudTargetChangedGlobal;

        public GameObject mainContainer;
        private GameObject targetObject;

        public GameObject targetBodyObject
        {
            get => targetObject;
            set
            {
                targetObject = value;
                onHudTargetChangedGlobal?.Invoke(this);
            }
        }

        private void OnEnable()
        {
            instances.Add(this);
        }

        private void OnDisable()
        {
            instances.Remove(this);
        }
    }

    public class HGTextMeshProUGUI : TextMeshProUGUI
    {
    }

    public class MPEventSystem : EventSystem
    {
        private static readonly List<MPEventSystem> instances = new List<MPEventSystem>();
        public static IReadOnlyList<MPEventSystem> readOnlyInstancesList => instances;

        protected override void OnEnable()
        {
            base.OnEnable();
            instances.Add(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            instances.Remove(this);
        }
    }

    // One survivor's icon in the character-select grid.
    public class SurvivorIconController : MonoBehaviour
    {
    }

    // The character-select bar: its grid of survivor icons.
    public class CharacterSelectBarController : MonoBehaviour
    {
        public GridLayoutGroup iconContainerGrid;
        public SurvivorIconController pickedIcon;
    }
}

namespace RoR2.UI.MainMenu
{
    public class BaseMainMenuScreen : MonoBehaviour
    {
    }

    public class MainMenuController : MonoBehaviour
    {
        public static MainMenuController instance { get; private set; }

        public BaseMainMenuScreen titleMenuScreen;
        public BaseMainMenuScreen currentMenuScreen;

        private void Awake()
        {
            instance = this;
            if (!currentMenuScreen) currentMenuScreen = titleMenuScreen;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
