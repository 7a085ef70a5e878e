using System;
using System.Collections.Generic;
using UnityEngine;

namespace GohanMod.Components
{
    /// <summary>
    /// Moves the model's sheathed sword bone into the right hand while drawn
    /// and shows a generated blade on it.
    /// </summary>
    public class DrawnSword : MonoBehaviour
    {
        /// <summary>Sheathed sword bone on the model.</summary>
        public const string BoneName = "Sword Sheathed";

        /// <summary>Blade dimensions, in the sword bone's local units.</summary>
        private const float BladeLength = 0.07f;
        private const float BladeHalfWidth = 0.0041f;
        private const float BladeHalfThickness = 0.0006f;
        private const float TipLength = 0.012f;

        /// <summary>Blade direction (local space of the sword bone).</summary>
        private static readonly Vector3 BladeAxis = new Vector3(-0.5685f, -0.8225f, -0.0192f);

        /// <summary>Blade width direction (local space of the sword bone).</summary>
        private static readonly Vector3 WidthAxis = new Vector3(-0.8227f, 0.5681f, 0.021f);

        /// <summary>Sword-bone-local point that is placed at the grip.</summary>
        private static readonly Vector3 GripLocal = new Vector3(0.0013f, 0.0019f, 0f);

        /// <summary>Where the blade's local origin sits on the sword bone.</summary>
        private static readonly Vector3 StubTipLocal = new Vector3(-0.026f, -0.0376f, -0.0009f);

        /// <summary>Engine standard material at the blade color.</summary>
        public static Func<Color, Material> MaterialFactory = c => new Material(Shader.Find("Standard")) { color = c };

        /// <summary>Steel blade color.</summary>
        public static Color BladeColor = new Color(0.86f, 0.88f, 0.92f);

        private class Hilt
        {
            public Transform bone;
            public Vector3 bindPos;          // bone's rest pose
            public Quaternion bindRot;
            public SkinnedMeshRenderer[] skins;
            public GameObject blade;

            /// <summary>
            /// Whether the bone is in the live hierarchy and at least one skin
            /// that uses it renders.
            /// </summary>
            public bool Shown
            {
                get
                {
                    if (!bone.gameObject.activeInHierarchy) return false;
                    // The implicit bool check also skips renderers that have been destroyed.
                    foreach (var r in skins) if (r && r.enabled && r.gameObject.activeInHierarchy) return true;
                    return false;
                }
            }
        }

        private readonly List<Hilt> hilts = new List<Hilt>();
        private Animator animator;
        /// <summary>
        /// Negative infinity keeps the sword sheathed until Draw is called.
        /// </summary>
        private float drawnUntil = float.NegativeInfinity;
        private bool drawn;
        private bool manualClock;

        /// <summary>Adds the component to the model, if it has the sword bone.</summary>
        public static void Attach(GameObject model)
        {
            // Inactive children are searched too, so a currently hidden sword bone still counts.
            if (!model || model.GetComponent<DrawnSword>()) return;
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (t.name == BoneName)
                {
                    model.AddComponent<DrawnSword>();
                    return;
                }
        }

        /// <summary>Keeps the sword drawn on a model for the given number of seconds.</summary>
        public static void Draw(Transform model, float seconds)
        {
            var sword = model ? model.GetComponent<DrawnSword>() : null;
            // Max keeps a shorter later request from cutting an earlier one short. Disabled
            // components ignore the request.
            if (sword && sword.enabled) sword.drawnUntil = Mathf.Max(sword.drawnUntil, Time.time + seconds);
        }

        /// <summary>
        /// Drives placement from the caller's clock instead of LateUpdate.
        /// </summary>
        public void ApplyNow(bool draw)
        {
            // manualClock is never cleared here, so after one call LateUpdate no longer places the
            // sword for this component's lifetime.
            manualClock = true;
            Apply(draw);
        }

        private void Awake()
        {
            animator = GetComponent<Animator>();
            var renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var bone in GetComponentsInChildren<Transform>(true))
            {
                if (bone.name != BoneName) continue;
                var usedBy = new List<SkinnedMeshRenderer>();
                foreach (var r in renderers)
                    if (Array.IndexOf(r.bones, bone) >= 0) usedBy.Add(r);
                // A bone no skin reads would move nothing visible.
                if (usedBy.Count == 0) continue; // no skin reads this bone
                hilts.Add(new Hilt { bone = bone, bindPos = bone.localPosition, bindRot = bone.localRotation, skins = usedBy.ToArray() });
            }
            // With no usable bone, disabling stops LateUpdate from running at all.
            if (hilts.Count == 0) enabled = false;
        }

        /// <summary>After the animator: hand-hold goes over the pose.</summary>
        private void LateUpdate()
        {
            if (manualClock) return;
            Apply(Time.time < drawnUntil);
        }

        private void OnDisable()
        {
            // LateUpdate stops once disabled, so the bone is put back here; otherwise it stays in
            // the hand.
            if (drawn) Apply(false); // restore the hilts' rest pose
        }

        private void Apply(bool draw)
        {
            if (!draw)
            {
                // The rest pose is written once, on the drawn-to-sheathed change. Writing it every
                // frame would overwrite the animator's pose of the bone.
                if (!drawn) return;
                drawn = false;
                foreach (var h in hilts)
                {
                    h.bone.localPosition = h.bindPos;
                    h.bone.localRotation = h.bindRot;
                    if (h.blade) h.blade.SetActive(false);
                }
                return;
            }

            if (!Grip(out Vector3 grip, out Vector3 thumbDir, out Vector3 knuckles))
            {
                // With no usable hand, the sword is sheathed rather than left at a stale pose.
                Apply(false);
                return;
            }
            drawn = true;

            Vector3 upRef = Vector3.ProjectOnPlane(knuckles, thumbDir);
            // When the wrist-to-knuckle direction runs along thumbDir, its projection is near zero
            // and LookRotation would get no usable up, so world up is used instead.
            if (upRef.sqrMagnitude < 1e-6f) upRef = Vector3.ProjectOnPlane(Vector3.up, thumbDir);
            // Blade axis along the hand, width toward the knuckles.
            Quaternion target = Quaternion.LookRotation(thumbDir, upRef.normalized);

            Quaternion bladeLocal = Quaternion.LookRotation(
                BladeAxis.normalized,
                Vector3.ProjectOnPlane(WidthAxis, BladeAxis).normalized);

            // The blade child carries bladeLocal as its local rotation, so this bone rotation
            // makes the blade's world rotation equal target: blade axis along thumbDir, width
            // toward the knuckles.
            Quaternion world = target * Quaternion.Inverse(bladeLocal);
            // Place the bone so that GripLocal lands on the grip point.
            foreach (var h in hilts)
            {
                bool shown = h.Shown;
                // The blade follows the skin's visibility, and hidden hilts are left unmoved.
                if (h.blade && h.blade.activeSelf != shown) h.blade.SetActive(shown);
                if (!shown) continue;
                float s = h.bone.lossyScale.x;
                // Puts the bone-local GripLocal point on the grip. Only lossyScale.x is read, so
                // the bone is taken to be uniformly scaled; at s = 100 the offset is world *
                // (0.13, 0.19, 0).
                h.bone.SetPositionAndRotation(grip - world * (GripLocal * s), world);
                // The blade is built once per hilt, on the first draw that finds it shown.
                if (!h.blade) h.blade = BuildBlade(h.bone);
                h.blade.SetActive(true);
            }
        }

        /// <summary>
        /// Grip state from the right hand's bones: the direction across the
        /// knuckles (index base to little-finger base), the direction from the
        /// wrist to the knuckle midpoint, and the grip point as the centre of
        /// the index and little-finger bases and middles (the knuckle midpoint
        /// when the middles are missing).
        /// </summary>
        private bool Grip(out Vector3 grip, out Vector3 thumbDir, out Vector3 knuckles)
        {
            knuckles = thumbDir = grip = Vector3.zero;
            if (!animator || !animator.isHuman || !animator.avatar) return false;
            var hand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            var indexBase = animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
            var littleBase = animator.GetBoneTransform(HumanBodyBones.RightLittleProximal);
            if (!hand || !indexBase || !littleBase) return false;
            Vector3 across = indexBase.position - littleBase.position;
            // Coincident finger bases would leave nothing to normalize.
            if (across.sqrMagnitude < 1e-8f) return false;

            var indexMid = animator.GetBoneTransform(HumanBodyBones.RightIndexIntermediate);
            var littleMid = animator.GetBoneTransform(HumanBodyBones.RightLittleIntermediate);
            thumbDir = across.normalized;
            Vector3 anchor = (indexBase.position + littleBase.position) * 0.5f;
            knuckles = (anchor - hand.position).normalized;
            // Mean of four points, or of the two bases when either middle bone is missing.
            grip = indexMid && littleMid
                ? (indexBase.position + littleBase.position + indexMid.position + littleMid.position) * 0.25f
                : anchor;
            return true;
        }

        /// <summary>
        /// The blade mesh: a diamond-section prism running along local +Z from
        /// the hilt base, closed by a pointed tip and a back cap.
        /// </summary>
        private static GameObject BuildBlade(Transform bone)
        {
            var obj = new GameObject("DBZDrawnBlade");
            obj.transform.SetParent(bone, false);
            obj.transform.localPosition = StubTipLocal;
            // Must stay equal to bladeLocal in Apply, or the drawn blade stops lining up with the
            // hand.
            obj.transform.localRotation = Quaternion.LookRotation(
                BladeAxis.normalized,
                Vector3.ProjectOnPlane(WidthAxis, BladeAxis).normalized);
            obj.layer = bone.gameObject.layer;

            // tipPlane = 0.07 - 0.012 = 0.058: the prism runs to z = 0.058 and the tip closes it
            // at z = 0.07.
            float hw = BladeHalfWidth, ht = BladeHalfThickness, z1 = BladeLength, tipPlane = z1 - TipLength;
            // Cross-section corners; length runs along local +Z.
            Vector3[] quad = {
                new Vector3(0f, hw, 0f), new Vector3(ht, 0f, 0f),
                new Vector3(0f, -hw, 0f), new Vector3(-ht, 0f, 0f)
            };
            var verts = new List<Vector3>();
            var tris = new List<int>();
            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                // Each triangle gets its own three vertices, so RecalculateNormals gives flat
                // per-face shading, with no smoothing across the diamond's edges.
                int i = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(c);
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            }
            Vector3 apex = new Vector3(0f, 0f, z1);
            for (int e = 0; e < 4; e++)
            {
                // Blade prism (base at hilt base, running to the tip plane).
                Vector3 p = quad[e], q = quad[(e + 1) % 4];
                Vector3 pe = p + Vector3.forward * tipPlane, qe = q + Vector3.forward * tipPlane;
                Tri(p, pe, qe); Tri(p, qe, q);
                Tri(pe, apex, qe);
                // Fan from the origin, the centre of the diamond, closes the hilt end.
                Tri(p, q, Vector3.zero); // back cap at the hilt base face

            }
            var mesh = new Mesh { name = "DBZDrawnBlade" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = obj.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MaterialFactory(BladeColor);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return obj;
        }
    }
}
