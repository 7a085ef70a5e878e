using System.Collections.Generic;
using GohanMod.Modules;
using RoR2;
using UnityEngine;

namespace GohanMod.Components
{
    /// Shows a held weapon prop in the character's right hand, sized by the
    /// character size setting, with a short extend cycle on demand.
    public class HeldProp : MonoBehaviour
    {
        private const float Out = 0.07f, Hold = 0.06f, Back = 0.16f;

        private PropSpec spec;
        private GameObject root;
        private Transform shaft, capFront, capBack;
        private Transform hand;
        private Transform forearm, indexProx, littleProx, indexMid, littleMid;
        private Animator anim;
        private Vector3 clearDir;

        private float visibleUntil;
        private float extendLength;
        private float extendAge = -1f;   // <0 = not extending
        private float extendOut = Out, extendHold = Hold, extendBack = Back;
        private Vector3 alignDir;         // swing target, zero = none

        private static Shader hgShader;

        public static HeldProp For(GameObject body)
        {
            return body.GetComponent<HeldProp>() ?? body.AddComponent<HeldProp>();
        }

        public void Show(PropSpec s, float seconds)
        {
            // The same spec reuses the existing parts. A new spec, or a destroyed root, rebuilds
            // them.
            if (spec != s || !root)
            {
                Build(s);
            }

            if (!root.activeSelf) clearDir = Vector3.zero;   // fresh pick: no stale swing target
            visibleUntil = Time.time + seconds;
            root.SetActive(true);
        }

        /// Flash the spec's reach and pull it back, on its own timer
        /// separate from the visibility one.
        public void Extend(float multiplier)
        {
            if (spec == null) return;
            if (!hand) FindBones();
            // Bones are looked up first so Size uses the configured scale rather than 1.
            ExtendTo(spec.extendLength * multiplier * Size, Out, Hold, Back);
        }

        /// One extension cycle: out / hold / back, in meters of total length.
        public void ExtendTo(float lengthMeters, float outTime, float hold, float backTime)
        {
            extendAge = 0f;
            extendLength = lengthMeters;
            // Out and back are kept above zero because LateUpdate divides by them. Hold may be
            // zero.
            extendOut = Mathf.Max(0.01f, outTime);
            extendHold = Mathf.Max(0f, hold);
            extendBack = Mathf.Max(0.01f, backTime);
            alignDir = Vector3.zero;   // plain extend must not inherit a stale bend
        }

        /// Bend the extended shaft toward this direction; it is cleared when
        /// the extension ends. Zero clears it.
        public void AlignTo(Vector3 direction)
        {
            // Near-zero vectors clear the bend instead of being normalized.
            alignDir = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.zero;
        }

        /// The hand's grip point, for anything that must line up with the held
        /// shaft. False before the hand bone is found.
        public bool TryGetGrip(out Vector3 grip)
        {
            if (!hand) FindBones();
            grip = hand ? Grip(out _) : Vector3.zero;
            return hand;
        }

        /// <summary>
        /// This returns 1 until the hand bone is found. The config value is clamped to 0.5–2, so 3
        /// becomes 2.
        /// </summary>
        private float Size => hand && hand.lossyScale.y > 0f
            ? Mathf.Clamp(GohanConfig.CharacterSize.Value, 0.5f, 2f) : 1f;

        private void Build(PropSpec s)
        {
            if (root) Destroy(root);
            spec = s;

            // The root is not parented to the body, so it needs explicit hiding and destruction.
            root = new GameObject("DBZHeldProp");
            shaft = Part("Shaft", spec.color);
            capFront = Part("CapFront", spec.capColor);
            capBack = Part("CapBack", spec.capColor);
            // Built hidden. Show activates it.
            root.SetActive(false);
        }

        private Transform Part(string name, Color color)
        {
            var p = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            p.name = name;
            // The collider is removed so the prop never collides with anything.
            Destroy(p.GetComponent<Collider>());
            if (!hgShader)
            {
                // Loaded once and shared by every instance.
                hgShader = GohanAssets.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");
            }
            // Fall back to the primitive's own material when the shader is missing.
            var m = hgShader
                ? new Material(hgShader)
                : new Material(p.GetComponent<Renderer>().sharedMaterial);
            m.color = color;
            var renderer = p.GetComponent<Renderer>();
            renderer.sharedMaterial = m;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            p.transform.SetParent(root.transform, false);
            return p.transform;
        }

        private void FindBones()
        {
            var model = GetComponent<ModelLocator>();
            anim = model && model.modelTransform ? model.modelTransform.GetComponent<Animator>() : null;
            // Non-humanoid models leave the hand unset, so LateUpdate keeps the prop hidden.
            if (!anim || !anim.isHuman) return;
            hand = anim.GetBoneTransform(HumanBodyBones.RightHand);
            forearm = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
            indexProx = anim.GetBoneTransform(HumanBodyBones.RightIndexProximal);
            littleProx = anim.GetBoneTransform(HumanBodyBones.RightLittleProximal);
            indexMid = anim.GetBoneTransform(HumanBodyBones.RightIndexIntermediate);
            littleMid = anim.GetBoneTransform(HumanBodyBones.RightLittleIntermediate);
        }

        /// Where the hand grips and which way the shaft lies. The knuckles are
        /// used when present; otherwise the wrist, with the forearm-to-hand
        /// direction (or the hand's forward) as the axis.
        private Vector3 Grip(out Vector3 thumbDir)
        {
            // The knuckle axis needs the two bones to be more than 1 mm apart.
            if (indexProx && littleProx && (indexProx.position - littleProx.position).sqrMagnitude > 1e-6f)
            {
                thumbDir = (indexProx.position - littleProx.position).normalized;
                return indexMid && littleMid
                    ? (indexProx.position + littleProx.position + indexMid.position + littleMid.position) * 0.25f
                    : (indexProx.position + littleProx.position) * 0.5f;
            }

            thumbDir = forearm && (hand.position - forearm.position).sqrMagnitude > 1e-6f
                ? (hand.position - forearm.position).normalized
                : hand.forward;
            return hand.position;
        }

        private void LateUpdate()
        {
            if (!root) return;
            if (Time.time > visibleUntil)
            {
                if (root.activeSelf) root.SetActive(false);
                return;
            }

            if (!hand) FindBones();
            if (!hand)
            {
                root.SetActive(false);
                return;
            }

            float size = Size;
            float length = spec.length * size;
            var extend = 0f;
            if (extendAge >= 0f)
            {
                extendAge += Time.deltaTime;
                // Out, hold at full length, then back, eased with SmoothStep.
                float k = extendAge < extendOut ? extendAge / extendOut
                        : extendAge < extendOut + extendHold ? 1f
                        : 1f - Mathf.Clamp01((extendAge - extendOut - extendHold) / extendBack);
                extend = Mathf.SmoothStep(0f, 1f, k);
                // Max keeps an extension from ever shortening the staff. For example, with length
                // 1.5 and reach 3, extend 0.5 gives 2.25.
                length = Mathf.Lerp(length, Mathf.Max(length, extendLength), extend);
                if (extendAge > extendOut + extendHold + extendBack)
                {
                    extendAge = -1f;
                    // The bend only lasts for one cycle.
                    alignDir = Vector3.zero;
                }
            }

            float behind = spec.behindHand * size;
            float radius = spec.radius * size;

            Vector3 grip = Grip(out Vector3 up);
            // The bend is weighted by the same eased factor, so at rest there is no bend. The body
            // clearance runs after the bend.
            if (alignDir != Vector3.zero) up = Vector3.Slerp(up, alignDir, extend).normalized;
            up = ClearOfBody(grip, up, length, behind, radius);
            var from = grip - up * behind;
            var tip = grip + up * length;
            var rot = Quaternion.FromToRotation(Vector3.up, up);

            shaft.SetPositionAndRotation((from + tip) * 0.5f, rot);
            // Unity's cylinder primitive is 2 units tall and 1 unit wide along Y, so Y is half the
            // length and X/Z are the diameter.
            shaft.localScale = new Vector3(radius * 2f, (length + behind) * 0.5f, radius * 2f);

            float capLength = 0.09f * size;
            float capRadius = radius * 2.3f;
            // Caps are inset by half their length so they end flush with the shaft ends.
            capFront.SetPositionAndRotation(tip - up * capLength * 0.5f, rot);
            capFront.localScale = new Vector3(capRadius, capLength * 0.5f, capRadius);
            capBack.SetPositionAndRotation(from + up * capLength * 0.5f, rot);
            capBack.localScale = new Vector3(capRadius, capLength * 0.5f, capRadius);
        }

        // Capsules for the parts of the body the staff can pass through: the
        // pelvis-to-chest trunk, the head, and both legs. Rebuilt each frame
        // from the animator's bones.
        private readonly List<(Vector3, Vector3, float)> capsules = new List<(Vector3, Vector3, float)>();

        // Keep the staff off the body: if the shaft passes through a capsule,
        // tilt the direction away from it, then ease the cached direction
        // toward the result.
        private Vector3 ClearOfBody(Vector3 grip, Vector3 dir, float front, float back, float radius)
        {
            if (!anim) return dir;

            Transform pelvis = anim.GetBoneTransform(HumanBodyBones.Hips);
            Transform head = anim.GetBoneTransform(HumanBodyBones.Head);
            Transform spineTop = anim.GetBoneTransform(HumanBodyBones.UpperChest) ?? anim.GetBoneTransform(HumanBodyBones.Chest);
            if (!pelvis || !head || !spineTop) return dir;

            // Body proportions scale with the pelvis-to-head span, taking 0.36 as unit size. For
            // example, a span of 0.72 gives f = 2 and a trunk radius of 0.2.
            float f = Vector3.Distance(pelvis.position, head.position) / 0.36f;
            // The trunk must stay the first entry, because ClosestOnTrunk reads capsules[0].
            capsules.Clear();

            Vector3 axis = (head.position - pelvis.position).normalized;
            // The trunk starts slightly below the pelvis.
            capsules.Add((pelvis.position - axis * 0.04f * f, spineTop.position, 0.1f * f));
            // Head: a sphere a little above the head bone.
            capsules.Add((head.position + axis * 0.06f * f,
                          head.position + axis * 0.06f * f, 0.075f * f));

            // Legs: upper leg to knee and knee to foot on each side.
            foreach (var (bigger, smaller) in new[]
            {
                (HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg),
                (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot),
                (HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg),
                (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot),
            })
            {
                Transform a = anim.GetBoneTransform(bigger);
                Transform b = anim.GetBoneTransform(smaller);
                // A leg segment with a missing bone is skipped.
                if (a && b) capsules.Add((a.position, b.position, 0.055f * f));
            }

            Vector3 dir0 = dir;
            Vector3 target = dir0;
            if (Hits(grip, dir0, front, back, radius))
            {
                // Cone around the direction in 10-degree tilts out to 80. The
                // first tilt with any clear candidate wins, and within it the
                // candidate whose tip is farthest from the trunk.
                Vector3 ortho = Vector3.Cross(dir0, Mathf.Abs(Vector3.Dot(dir0, axis)) < 0.9f ? axis : Vector3.right).normalized;
                bool foundClear = false;
                // At most 8 tilts of 16 directions each, so 128 candidates. If none is clear, the
                // target stays the original direction.
                for (int tilt = 1; tilt <= 8 && !foundClear; tilt++)
                {
                    float best = float.MaxValue;
                    for (int r = 0; r < 16; r++)
                    {
                        Vector3 about = Quaternion.AngleAxis(r * 22.5f, dir0) * ortho;
                        Vector3 cand = Quaternion.AngleAxis(tilt * 10f, about) * dir0;
                        if (Hits(grip, cand, front, back, radius)) continue;

                        Vector3 tipProbe = grip + cand * front;
                        // The distance is negated so the minimum search picks the candidate whose
                        // tip is farthest from the trunk.
                        float clearance = -Vector3.Distance(tipProbe, ClosestOnTrunk(tipProbe));
                        if (clearance < best) { best = clearance; target = cand; foundClear = true; }
                    }
                }
            }

            // Ease toward the chosen direction so it doesn't snap between frames.
            clearDir = clearDir == Vector3.zero
                ? target
                : Vector3.Slerp(clearDir, target, 1f - Mathf.Exp(-18f * Time.deltaTime));
            return clearDir.normalized;
        }

        private bool Hits(Vector3 grip, Vector3 dir, float front, float back, float radius)
        {
            Vector3 from = grip - dir * back;
            Vector3 tip = grip + dir * front;
            foreach (var (p0, p1, radius2) in capsules)
                if (SegmentDistance(from, tip, p0, p1) < radius2 + radius) return true;
            return false;
        }

        // Nearest point on the trunk capsule's axis to `p` — the trunk is the
        // first capsule added.
        private Vector3 ClosestOnTrunk(Vector3 p)
        {
            var (p0, p1, _) = capsules[0];
            Vector3 axis = p1 - p0;
            return p0 + axis * Mathf.Clamp01(Vector3.Dot(p - p0, axis) / Mathf.Max(1e-6f, axis.sqrMagnitude));
        }

        /// <summary>
        /// The result is approximate, with samples spaced at one twelfth of the staff length.
        /// </summary>
        private static float SegmentDistance(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1)
        {
            // The staff segment sampled at 13 points, each closest-point-clamped
            // onto the capsule segment.
            Vector3 seg = q1 - q0;
            float best = float.MaxValue;
            for (int i = 0; i <= 12; i++)
            {
                Vector3 p = Vector3.Lerp(p0, p1, i / 12f);
                // The Max guard handles zero-length capsules such as the head sphere, where the
                // nearest point is always q0.
                Vector3 near = q0 + seg * Mathf.Clamp01(Vector3.Dot(p - q0, seg) / Mathf.Max(1e-6f, seg.sqrMagnitude));
                best = Mathf.Min(best, (p - near).magnitude);
            }
            return best;
        }

        private void OnDisable()
        {
            if (root) root.SetActive(false);
        }

        // Don't leave a stray prop behind.
        private void OnDestroy()
        {
            if (root) Destroy(root);
        }
    }
}
