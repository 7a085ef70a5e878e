using GohanMod.Modules;
using RoR2;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GohanMod.Components
{
    // A showcase of every fighter on the title screen: each custom body posed in its signature beam pose, strung out
    // along the ground in front of the title camera. The fighters go on their own overlay camera that draws only the
    // manual render layer and mirrors the title camera.
    public class TitleLineup : MonoBehaviour
    {
        /// <summary>
        /// Each time the title scene becomes active, a new lineup is built. It is created in that
        /// now-active scene, so it is destroyed when the scene unloads.
        /// </summary>
        public static void Init()
        {
            // Build once the "title" scene becomes active, if the lineup is enabled in the config.
            SceneManager.activeSceneChanged += (_, to) =>
            {
                if (System.Environment.GetEnvironmentVariable("DBZ_AUTOTEST") != null) GohanPlugin.Log.LogInfo($"[DBZ] scene -> {to.name}");
                if (to.name == "title" && GohanConfig.TitleLineup.Value)
                    new GameObject("DBZTitleLineup").AddComponent<TitleLineup>();
            };
        }

        // Debug readout of what spawned (for the DBZ_AUTOTEST probe).
        public string Describe() { return string.Join(", ", placed); }

        // The signature pose for each fighter, played on its "Gesture, Override" layer. A fighter whose clip is
        // missing just stands in the idle pose, so no entry ever hard-fails.
        static readonly Dictionary<string, (string state, int form)> Poses = new Dictionary<string, (string, int)>
        {
            { "Gohan",   ("T_ChargeMasenko_C",             0) },
            { "Goku",    ("T_GokuChargeKamehameha_C",      0) },
            { "Vegeta",  ("T_VegetaChargeFinalFlash_C",    0) },
            { "Trunks",  ("T_TrunksShiningSword_C",        0) },
            { "Piccolo", ("T_PiccoloBeamCannon_C",         0) },
            { "Cell",    ("T_CellChargeSolarKame_C",       0) },
            { "Frieza",  ("T_FriezaDeathBeam_F",           0) },
            { "Broly",   ("T_BrolyChargeCannon_C",         0) },
            { "Jiren",   ("T_JirenMightyExplosiveWave_C",  0) },
            { "Beerus",  ("T_BeerusHakaiShot_C",           0) },
        };

        readonly List<string> placed = new List<string>();
        Camera sceneCamera;
        Camera overlay;
        int layer;
        int maskBefore;

        IEnumerator Start()
        {
            Camera cam = null;
            // Polls Camera.main once per frame for up to five seconds of unscaled time, so the
            // wait still ends when timeScale is zero.
            for (float t = 0f; t < 5f && !cam; t += Time.unscaledDeltaTime) { cam = Camera.main; yield return null; }
            if (System.Environment.GetEnvironmentVariable("DBZ_AUTOTEST") != null)
                GohanPlugin.Log.LogInfo($"[DBZ] title lineup: camera {(cam ? cam.name + " " + cam.transform.position : "none")}");
            if (!cam) yield break;
            sceneCamera = cam;

            // Hide the fighters from the plain title camera and draw them on an overlay that copies its settings.
            layer = LayerIndex.manualRender.intVal >= 0 ? LayerIndex.manualRender.intVal : 31;
            // Saved so OnDestroy can restore the title camera's mask.
            maskBefore = sceneCamera.cullingMask;
            sceneCamera.cullingMask &= ~(1 << layer);

            var oc = new GameObject("DBZTitleLineupCamera");
            oc.transform.SetParent(transform, false);
            overlay = oc.AddComponent<Camera>();
            overlay.CopyFrom(sceneCamera);
            // Clearing only depth keeps the title camera's image underneath, and scenery never
            // hides the fighters.
            overlay.clearFlags = CameraClearFlags.Depth;
            overlay.cullingMask = 1 << layer;
            // A higher depth makes the overlay render after the title camera.
            overlay.depth = sceneCamera.depth + 0.1f;

            var defs = Fighters.All.Where(d => d != null && d.hasCustomModel && d.displayPrefab && d.bodyPrefab).ToList();
            // With no fighters, the overlay stays up but draws nothing.
            if (defs.Count == 0) yield break;

            // Spaced across the lower part of the view, from a little left of the middle to near the right edge.
            const float leftX = 0.42f, rightX = 0.95f;
            for (int i = 0; i < defs.Count; i++)
            {
                var def = defs[i];
                // With three fighters, x is 0.42, 0.685 and 0.95. A single fighter sits at 0.685,
                // which also avoids dividing by zero.
                float vx = Mathf.Lerp(leftX, rightX, defs.Count == 1 ? 0.5f : i / (float)(defs.Count - 1));
                float depth = 11f + (i % 2 == 0 ? 0f : 1.6f); // alternating 11m / 12.6m in front of the camera
                var feet = cam.ViewportToWorldPoint(new Vector3(vx, 0.1f, depth));
                // Looks for ground from 5m above the point to 10m below it. On a miss, the fighter
                // stays at the viewport point.
                if (Physics.Raycast(feet + Vector3.up * 5f, Vector3.down, out var hit, 15f, LayerIndex.world.mask))
                    feet = hit.point;
                var toCamera = cam.transform.position - feet;
                toCamera.y = 0f;
                // A fighter almost straight below the camera has no usable flat direction, so it
                // faces back along the camera's forward axis instead.
                if (toCamera.sqrMagnitude < 0.01f) toCamera = -cam.transform.forward;

                SpawnFighter(def, feet, Quaternion.LookRotation(toCamera.normalized, Vector3.up));
                yield return null;
            }
        }

        // Keep the overlay matched to the title camera.
        void LateUpdate()
        {
            if (!overlay || !sceneCamera) return;
            // CopyFrom only took a snapshot, so the pose and field of view are copied every frame.
            overlay.transform.SetPositionAndRotation(sceneCamera.transform.position, sceneCamera.transform.rotation);
            overlay.fieldOfView = sceneCamera.fieldOfView;
        }

        void OnDestroy()
        {
            if (sceneCamera) sceneCamera.cullingMask = maskBefore;
        }

        void SpawnFighter(FighterDef def, Vector3 feet, Quaternion facing)
        {
            var go = Instantiate(def.displayPrefab, feet, facing, transform);
            // Inactive children are included, so parts switched on later still show only on the
            // overlay.
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            var anim = go.GetComponentInChildren<Animator>();
            var loco = def.bodyPrefab.GetComponent<ModelLocator>();
            // Uses the body model's controller, so the display model has the pose states.
            var proto = loco && loco.modelTransform ? loco.modelTransform.GetComponent<Animator>() : null;
            if (anim && proto && proto.runtimeAnimatorController)
                anim.runtimeAnimatorController = proto.runtimeAnimatorController;

            if (!anim || !Poses.TryGetValue(def.key, out var pose)) { placed.Add(def.key); return; }

            GohanModelSwap.ShowForm(def, anim.transform, pose.form);
            anim.SetBool("isGrounded", true);
            var L = anim.GetLayerIndex("Gesture, Override");
            // Without the state, the fighter stays idle and is logged as missing.
            if (L >= 0 && anim.HasState(L, Animator.StringToHash(pose.state)))
            {
                anim.Play(pose.state, L, 0f);
                placed.Add($"{def.key}:{pose.state}");
            }
            else placed.Add($"{def.key}:(no {pose.state})");
        }
    }
}
