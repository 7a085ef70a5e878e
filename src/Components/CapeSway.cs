using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GohanMod.Components
{
    // Inertial cape: each authored chain ("cape left 1a" -> "cape left 1b" -> ...) is re-solved
    // every frame from its rest pose. Segments lean toward gravity, trail against motion and
    // are stirred by slow noise, then pushed out of a hip block and the leg capsules. Once
    // every cape bone is set, the last bone swings the hem toward its own solved direction.
    // Skips rigs without cape bones.
    public class CapeSway : MonoBehaviour
    {
        // Matches the cape bones — "cape <left|middle|right> <number><letter>", a = top.
        static readonly Regex Seg = new Regex(@"^cape (left|right|middle) (\d)([a-z])$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Both variables must be set; either one alone leaves the cape solver on.
        /// </summary>
        static readonly bool AuditOff = System.Environment.GetEnvironmentVariable("DBZ_AUTOTEST") != null
                                        && System.Environment.GetEnvironmentVariable("DBZ_CAPE_NOFIX") != null;
        /// <summary>
        /// Side panel n gets wrap 0.24 * n (left 2 gives 0.48), and middle panels get 0. Wrap is
        /// subtracted from the backward lean, so higher-numbered side panels lean less far back.
        /// </summary>
        const float WrapPerPanel = 0.24f;
        const float Stir = 0.05f;
        class Chain
        {
            public Transform[] bones;
            public Quaternion[] bindLocal;     // the rig's rest rotations, cached at Awake
            public float[] len;                // rest length of bone i's segment (toward bone i+1)
            public Vector3[] dir;              // last applied direction of each segment
            public Vector3[] p;                // scratch: solved positions this frame
            public Vector3 lastRoot;
            public bool live;
            public Vector3 tipLocalDir;        // the hem's authored lean, in the last bone's frame
            public float ext;                  // hem length below the last bone
            public Vector3 extDir;             // the hem direction applied last frame
            public float wrap;                 // how far back the chain rides
            public float phase;                // its own noise phase, so panels desync
        }
        readonly List<Chain> chains = new List<Chain>();
        public float gravity = 0.55f;          // how strongly segments lean toward straight down
        Animator animator;

        public static void Attach(GameObject model)
        {
            if (AuditOff) return;   // DBZ_CAPE_NOFIX: leave the authored pose as-is
            // Does nothing when already attached or when no "a" cape bone exists.
            if (!model || model.GetComponent<CapeSway>() || !HasCape(model)) return;
            model.AddComponent<CapeSway>();
        }

        public static bool HasCape(GameObject model)
            => model.GetComponentsInChildren<Transform>(true)
                    .Any(t => { var m = Seg.Match(t.name); return m.Success && m.Groups[3].Value.ToLowerInvariant() == "a"; });

        void Awake()
        {
            animator = GetComponent<Animator>();
            // Group cape bones per panel (side + number, e.g. "left1"), then keep each group
            // whose bones are linked parent to child as one chain.
            var families = new Dictionary<string, List<(char seg, Transform t)>>();
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                var m = Seg.Match(t.name);
                if (!m.Success) continue;
                // The key is the lowercased side plus one digit, so names differing only in case
                // join one panel, and panel numbers run 0 to 9.
                string fam = m.Groups[1].Value.ToLowerInvariant() + m.Groups[2].Value;   // "left1" / "middle1"
                if (!families.TryGetValue(fam, out var list)) families[fam] = list = new List<(char, Transform)>();
                list.Add((char.ToLowerInvariant(m.Groups[3].Value[0]), t));
            }
            foreach (var fam in families.Values)
            {
                var ordered = fam.OrderBy(x => x.seg).Select(x => x.t).ToArray();
                // a,b,c,... must each be a child of the one before
                if (ordered.Length < 2) continue;
                bool linked = true;
                // IsChildOf also accepts deeper descendants, so bones between two lettered
                // segments are allowed.
                for (int i = 1; i < ordered.Length; i++) linked &= ordered[i].IsChildOf(ordered[i - 1]);
                if (!linked) continue;
                string panel = fam.Count > 0 ? Seg.Match(ordered[0].name).Groups[1].Value.ToLowerInvariant() : "middle";
                int pn = int.Parse(Seg.Match(ordered[0].name).Groups[2].Value);
                var chain = new Chain {
                    bones = ordered,
                    bindLocal = ordered.Select(b => b.localRotation).ToArray(),
                    len = new float[ordered.Length - 1],
                    dir = new Vector3[ordered.Length - 1],
                    p = new Vector3[ordered.Length],
                    wrap = panel == "middle" ? 0f : WrapPerPanel * pn,
                    phase = (panel == "left" ? 1.7f : panel == "right" ? 3.9f : 0f) + pn * 1.3f,
                };
                // Lengths come from the rest pose at Awake and are kept fixed by every solve.
                for (int i = 0; i < chain.len.Length; i++)
                    chain.len[i] = Vector3.Distance(ordered[i].position, ordered[i + 1].position);
                // The authored lean of the last bone in its own frame, recorded in the rest pose,
                // and the hem's length from that bone down to the feet.
                var last = ordered[ordered.Length - 1];
                chain.tipLocalDir = last.InverseTransformDirection((last.position - ordered[ordered.Length - 2].position).normalized);
                // At least 0.1, so the hem keeps some length even when the last bone sits at or
                // below the feet.
                chain.ext = Mathf.Max(0.1f, last.position.y - FootY());
                chains.Add(chain);
            }
            // A rig with no linked chain stops per-frame solving here.
            if (chains.Count == 0) enabled = false;
            if (System.Environment.GetEnvironmentVariable("DBZ_AUTOTEST") != null)
                Debug.Log($"[DBZ] CapeSway on {name}: {chains.Count} panels");
        }

        float FootY()   // lowest foot height, or the model's origin without a humanoid rig
        {
            var animator = GetComponent<Animator>();
            float y = transform.position.y;
            if (animator && animator.isHuman)
                foreach (var b in new[] { HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot })
                {
                    var t = animator.GetBoneTransform(b);
                    // The first foot found replaces the origin height and later feet lower it, so
                    // the result is the lowest foot even when it sits above the origin.
                    if (t) y = Mathf.Min(y == transform.position.y ? t.position.y : y, t.position.y);
                }
            return y;
        }

        // The legs as they stand this frame, as capsules for per-joint collision (radius 0.34 of
        // the thigh length, 0.26 of the shin length), plus the hip block's clamps and the
        // body's back direction and height.
        void LegCapsules(out Vector3 back, out float height)
        {
            Transform B(HumanBodyBones b) => animator.GetBoneTransform(b);
            capsules.Clear();
            // Without a humanoid rig or all six leg bones these defaults stand: back is the
            // model's rear, there are no capsules and no hip block.
            back = -transform.forward;
            height = 1.7f;
            haveBody = false;
            if (!animator || !animator.isHuman) return;
            var lThigh = B(HumanBodyBones.LeftUpperLeg); var lShin = B(HumanBodyBones.LeftLowerLeg); var lFoot = B(HumanBodyBones.LeftFoot);
            var rThigh = B(HumanBodyBones.RightUpperLeg); var rShin = B(HumanBodyBones.RightLowerLeg); var rFoot = B(HumanBodyBones.RightFoot);
            var head = B(HumanBodyBones.Head);
            if (!lThigh || !lShin || !lFoot || !rThigh || !rShin || !rFoot) return;
            var lat = Vector3.ProjectOnPlane(rThigh.position - lThigh.position, Vector3.up);
            // Thigh-to-thigh flattened gives the body's sideways axis, and crossing it with up
            // gives the rear. This follows the hips, not the root, and is skipped when the thighs
            // overlap from above.
            if (lat.sqrMagnitude > 1e-8f) back = -Vector3.Cross(lat.normalized, Vector3.up);
            if (head) height = Mathf.Max(0.5f, head.position.y - Mathf.Min(lFoot.position.y, rFoot.position.y));
            float thighL = Vector3.Distance(lThigh.position, lShin.position);
            float shinL = Vector3.Distance(lShin.position, lFoot.position);
            // The hip block: below the hips, cloth can't come further forward than frontLimit,
            // and it never drops below the floor.
            hipMid = (lThigh.position + rThigh.position) * 0.5f;
            fwdDir = -back;
            // 2% of height under the lowest foot: with a height of 1.7 that is 0.034.
            floorY = Mathf.Min(lFoot.position.y, rFoot.position.y) - 0.02f * height;
            frontLimit = 0.06f * height;    // cloth stops this far ahead of the hips
            clothSpread = 0.08f * height;   // cloth further to the side than this is left alone
            haveBody = true;
            var legs = new (Transform hip, Transform knee, Transform foot)[] { (lThigh, lShin, lFoot), (rThigh, rShin, rFoot) };
            foreach (var (hipT, kneeT, footT) in legs)
            {
                // The thigh capsule starts 10% of thigh length above the hip joint. With a thigh
                // of 0.45 its radius is 0.153.
                capsules.Add(new Capsule { a = hipT.position + Vector3.up * 0.1f * thighL, b = kneeT.position, r = 0.34f * thighL });
                capsules.Add(new Capsule { a = kneeT.position, b = footT.position, r = 0.26f * shinL });
            }
        }

        struct Capsule { public Vector3 a, b; public float r; }
        readonly List<Capsule> capsules = new List<Capsule>();

        Vector3 PushOut(Vector3 q)
        {
            // First the hip block (forward limit, floor, and cloth kept behind legs that sit
            // behind the hips), then the leg capsules themselves, so the legs always win.
            if (haveBody)
            {
                if (q.y < hipMid.y)   // below the hips
                {
                    float f = Vector3.Dot(q - hipMid, fwdDir);
                    if (f > frontLimit) q -= (f - frontLimit) * fwdDir;
                }
                if (q.y < floorY) q.y = floorY;   // never below the ground
                foreach (var c in capsules)
                {
                    // Only capsules whose height span, padded by their radius, covers the point
                    // are considered.
                    if (q.y < Mathf.Min(c.a.y, c.b.y) - c.r || q.y > Mathf.Max(c.a.y, c.b.y) + c.r) continue;
                    float t = c.b.y - c.a.y;
                    // A level capsule has no height span to map, so its midpoint is used.
                    float u = Mathf.Abs(t) > 1e-4f ? Mathf.Clamp01((q.y - c.a.y) / t) : 0.5f;
                    var cn = Vector3.Lerp(c.a, c.b, u);
                    var side = Vector3.Cross(Vector3.up, fwdDir);
                    if (Mathf.Abs(Vector3.Dot(q - cn, side)) > c.r + clothSpread) continue;   // cloth off to the side is not affected
                    // Where the leg at this height sits behind the hips, keep the cloth behind
                    // its back surface plus the cloth's thickness (0.02).
                    float tt = Vector3.Dot(cn - hipMid, fwdDir);
                    float tf = Vector3.Dot(q - hipMid, fwdDir);
                    float limit = tt - c.r - 0.02f;
                    // This applies only where the leg centre at this height is less than 0.05
                    // ahead of the hip midpoint.
                    if (tf > limit && tt < Stir)
                        q -= (tf - limit) * fwdDir;
                }
            }
            foreach (var c in capsules)
            {
                var ab = c.b - c.a;
                // Closest point on the capsule axis; the floor of 1e-6 keeps a zero-length capsule
                // from dividing by zero.
                float t = Mathf.Clamp01(Vector3.Dot(q - c.a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                var cn = c.a + t * ab;
                var off = q - cn;
                float d = off.magnitude;
                // A point exactly on the axis has no outward direction, so it is pushed toward the
                // model's rear.
                if (d < c.r) q = cn + (d > 1e-5f ? off / d : -transform.forward) * c.r;
            }
            return q;
        }

        void LateUpdate()
        {
            // Once ApplyNow has run, per-frame solving stays off for this component.
            if (manual || Time.deltaTime <= 0f) return;   // a zero step would divide by zero in the root velocity
            Step(Time.deltaTime);
        }

        public void ApplyNow()   // one full integration pass, for editor verification renders
        {
            manual = true;
            // Drop the motion history so the chains settle from rest.
            foreach (var c in chains) c.live = false;
            // 60 steps of 1/120 s simulate half a second.
            for (int i = 0; i < 60; i++) Step(1f / 120f);
        }

        public string Diagnose()   // per-chain rest and solved tip offsets from the hips (right, up, forward)
        {
            var lines = new List<string>();
            // This also refreshes hipMid, which F measures from.
            LegCapsules(out var b, out var h);   // same axis Step uses
            var rt = Vector3.Cross(Vector3.up, -b);
            foreach (var c in chains)
            {
                var tip = c.bones[c.bones.Length - 1];
                var solved = tip.position;
                // The rest pose is restored only long enough to read the rest tip position; then
                // the solved rotations, hem included, are put back.
                var saved = c.bones.Select(t => t.localRotation).ToArray();
                for (int i = 0; i < c.bones.Length; i++) c.bones[i].localRotation = c.bindLocal[i];
                var cut = tip.position;
                for (int i = 0; i < c.bones.Length; i++) c.bones[i].localRotation = saved[i];
                string F(Vector3 v) { var d = v - hipMid; return $"({Vector3.Dot(d, rt):+0.00;-0.00},{d.y:+0.00;-0.00},{Vector3.Dot(d, -b):+0.00;-0.00})"; }
                lines.Add($"{c.bones[0].name}: cut {F(cut)} solved {F(solved)}");
            }
            return $"{chains.Count} panels, capsules {capsules.Count}: " + string.Join("; ", lines);
        }

        void Step(float dt)
        {
            LegCapsules(out var back, out var height);
            clock += dt;
            var side = Vector3.Cross(Vector3.up, -back);   // sideways, relative to the body's facing
            foreach (var c in chains)
            {
                int count = c.bones.Length;
                if (!c.bones[0].gameObject.activeInHierarchy) { c.live = false; continue; }   // hidden model: no solve, and the history resets
                // 1) Start every solve from the authored rest pose.
                for (int i = 0; i < count; i++) c.bones[i].localRotation = c.bindLocal[i];
                var anchor = c.bones[0].position;
                // On the first solve after a reset the velocity is zero, so a jump in position
                // causes no jerk. The cap is 30 units/s: a move of 0.1 in 1/60 s gives 6.
                var rootVel = c.live ? Vector3.ClampMagnitude((anchor - c.lastRoot) / dt, 30f) : Vector3.zero;
                c.lastRoot = anchor;
                c.p[0] = anchor;
                // Frame-rate independent blend: at dt = 1/60 it is about 0.14 per step.
                float sw = 1f - Mathf.Exp(-9f * dt);
                // 2) Each segment blends its authored direction with gravity, a backward lean,
                //    the panel's wrap, the stir noise and a lean against the root's motion.
                for (int i = 1; i < count; i++)
                {
                    // This is the rest direction, because every bone was just reset to its rest
                    // rotation.
                    var authored = (c.bones[i].position - c.bones[i - 1].position).normalized;
                    // The weight rises from 0.6x to 1.15x gravity toward the tip. With 0.55 the
                    // tip's weight is about 0.63; above about 0.87 the authored direction gets a
                    // negative weight at the tip.
                    float s = gravity * Mathf.Lerp(0.6f, 1.15f, i / (float)(count - 1));
                    float f = i / (float)(count - 1);
                    var stir = (side * Mathf.Sin(clock * 1.3f + c.phase) + back * (0.5f + 0.5f * Mathf.Sin(clock * 0.9f + c.phase * 0.7f))) * Stir * f;
                    var des = (authored * (1f - s) + Vector3.down * s + back * (0.08f + 0.12f * f)
                               - back * c.wrap * f + stir - rootVel * 0.025f).normalized;
                    // A chain with no history takes the target direction at once.
                    var cur = c.live ? Vector3.Slerp(c.dir[i - 1], des, sw) : des;
                    // 3) Place the point a rest length down, push it out of the body, and
                    //    restore the segment's length; twice, so both settle.
                    var pos = c.p[i - 1] + cur * c.len[i - 1];
                    for (int iter = 0; iter < 2; iter++)
                    {
                        pos = PushOut(pos);
                        pos = c.p[i - 1] + (pos - c.p[i - 1]).normalized * c.len[i - 1];
                    }
                    c.p[i] = pos;
                    c.dir[i - 1] = (pos - c.p[i - 1]).normalized;
                }
                // Set before the hem solve, which keys its smoothing on extDir instead; extDir
                // stays zero until the first hem pass.
                c.live = true;
                // 4) Apply: each bone rotates so its child lands on the solved point.
                for (int i = 0; i < count - 1; i++)
                {
                    // Bones are rotated root first, so each rest direction is read after its
                    // parents have already moved.
                    var restDir = c.bones[i + 1].position - c.bones[i].position;
                    var wantDir = c.p[i + 1] - c.bones[i].position;
                    if (restDir.sqrMagnitude > 1e-10f && wantDir.sqrMagnitude > 1e-10f)
                        c.bones[i].rotation = Quaternion.FromToRotation(restDir, wantDir) * c.bones[i].rotation;
                }
                // Hem: the last bone turns toward a direction of its own, which is sampled
                // along the hem's length and pushed clear of the body.
                var tipBone = c.bones[count - 1];
                var tipRest = tipBone.position;
                // Read after the chain was applied, so the authored lean rides along with the
                // solved last segment.
                var tipStart = tipBone.TransformDirection(c.tipLocalDir);
                var stir2 = (side * Mathf.Sin(clock * 1.3f + c.phase + 0.6f) + back * Mathf.Sin(clock * 0.9f + c.phase)) * Stir * 1.4f;
                var wantDir2 = (tipStart * 0.25f + Vector3.down * 0.75f + back * (0.3f - c.wrap * 1.2f) + stir2 - rootVel * 0.02f).normalized;
                var tipDir = c.live && c.extDir.sqrMagnitude > 0.5f ? Vector3.Slerp(c.extDir, wantDir2, sw) : wantDir2;
                // Each pass averages four pushed-out sample directions, letting the hem bend
                // around the legs rather than clip at one point.
                for (int iter = 0; iter < 3; iter++)
                {
                    var sum = Vector3.zero;
                    for (int i = 1; i <= 4; i++)   // sample four points along the hem
                    {
                        float len = c.ext * i / 4f;
                        var q = PushOut(tipRest + tipDir * len);
                        sum += (q - tipRest).normalized;
                    }
                    tipDir = sum.normalized;
                }
                c.extDir = tipDir;
                if (tipStart.sqrMagnitude > 1e-6f)
                    tipBone.rotation = Quaternion.FromToRotation(tipStart, tipDir) * tipBone.rotation;
            }
        }

        float clock;   // clock for the stir noise, per model
        bool haveBody, manual;   // manual = an editor verification render is driving ApplyNow directly
        float floorY, frontLimit, clothSpread;   // current-frame clamps, set with the hip block
        Vector3 hipMid, fwdDir;

        // World positions of every cape bone, chain by chain, for chains on an active model.
        public void CapePoints(List<Vector3[]> into)
        {
            foreach (var c in chains)
                if (c.bones[0].gameObject.activeInHierarchy)
                    into.Add(c.bones.Select(b => b.position).ToArray());
        }
    }
}
