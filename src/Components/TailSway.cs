using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GohanMod.Components
{
    // The tail is a chain of root bones (tail1 > tail2 > ...). This poses those bones
    // as a jointed rope, after the animator has run.
    public class TailSway : MonoBehaviour
    {
        // How the tail moves: at rest it keeps its shape and sways, in a run it swings
        // out behind, in the air it lifts off the body, on the floor it spreads flat,
        // while a Whip or Stab is out it follows the strike instead.
        [NonSerialized] readonly List<Chain> chains = new List<Chain>();
        [NonSerialized] readonly List<string> skipped = new List<string>();
        /// <summary>
        /// An end of NegativeInfinity means no strike is running; ClearStrike restores it.
        /// </summary>
        [NonSerialized] float strikeStart = 0, strikeImpact = 0, strikeEnd = float.NegativeInfinity;
        public enum Move { Whip, Stab }
        [NonSerialized] Move move = Move.Whip;
        [NonSerialized] Animator animator;
        [NonSerialized] bool hasGroundedParam;
        [NonSerialized] float clock;
        /// <summary>
        /// Once any pinned-clock call sets this, nothing here clears it, and LateUpdate stops
        /// posing for good.
        /// </summary>
        [NonSerialized] bool manualClock;

        /// <summary>
        /// Group 1 is the prefix and group 2 is "1" with any leading zeros. Later bone names reuse
        /// both.
        /// </summary>
        static readonly Regex RootName = new Regex(@"^((?:X_T_)?tail[ _]?)(0*1)$",
                                                   RegexOptions.IgnoreCase);
        static readonly int GroundedParam = Animator.StringToHash("isGrounded");
        static readonly Key[] WhipKeys = { new Key(0.55f, 215, 5, 30), new Key(1.0f, 65, 0, -85), new Key(1.3f, 45, -8, -55) };
        static readonly Key[] StabKeys = { new Key(0.6f, 135, 62, 90), new Key(1.0f, 125, 68, 145), new Key(1.45f, 125, 68, 145) };

        public static void Attach(GameObject model)
        {
            // At most one component per model.
            if (model && !model.GetComponent<TailSway>() && HasTail(model)) model.AddComponent<TailSway>();
        }

        public static bool HasTail(GameObject model)
        {
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (RootName.IsMatch(t.name)) return true;
            return false;
        }

        // Called from the move states: when the tail should follow the strike, and the
        // moment of the hit.
        public static void Strike(Transform model, Move kind, float impact, float total)
        {
            var ts = model ? model.GetComponent<TailSway>() : null;
            if (ts && ts.enabled) ts.Begin(kind, Time.time, impact, total);
        }

        // The strike landed now: hold the tail out `hold` seconds instead of waiting for
        // the rest of its windup timeline.
        public static void ImpactNow(Transform model, float hold)
        {
            var ts = model ? model.GetComponent<TailSway>() : null;
            // Ignored when no strike is running, including after ClearStrike.
            if (!ts || Time.time >= ts.strikeEnd) return;
            ts.strikeImpact = Time.time;
            // Keep the impact at least 0.05 s after the start, the same minimum Begin applies.
            ts.strikeStart = Mathf.Min(ts.strikeStart, Time.time - 0.05f);
            ts.strikeEnd = Time.time + hold;
        }

        // A strike on the pinned clock.
        public void StrikeAt(Move kind, float start, float impact, float total)
        {
            manualClock = true;
            Begin(kind, start, impact, total);
        }

        public void ClearStrike()
        {
            strikeEnd = float.NegativeInfinity;
        }

        void Begin(Move kind, float start, float impact, float total)
        {
            move = kind;
            strikeStart = start;
            // The impact comes at least 0.05 s in, and the end at least 0.15 s after the requested
            // impact. An impact of 0.3 with a total of 0.2 ends 0.45 s after the start.
            strikeImpact = start + Mathf.Max(0.05f, impact);
            strikeEnd = start + Mathf.Max(impact + 0.15f, total);
        }

        void Awake()
        {
            animator = GetComponent<Animator>();
            // The parameter counts only when it is a bool.
            if (animator)
                foreach (var p in animator.parameters)
                    if (p.nameHash == GroundedParam && p.type == AnimatorControllerParameterType.Bool)
                        hasGroundedParam = true;

            var renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                Match m = RootName.Match(t.name);
                if (!m.Success) continue;
                string prefix = m.Groups[1].Value;
                // Zero padding follows the root's digits. "tail_001" gives width 3, so the search
                // looks for "tail_002", and later "tail_012". PadLeft never cuts, so past the
                // width the numbers simply grow.
                int width = m.Groups[2].Value.Length;
                Transform ceiling = t;
                while (ceiling.parent && ceiling.parent != transform) ceiling = ceiling.parent;

                var bones = new List<Transform> { t };
                var taken = new HashSet<Transform> { t };
                for (int i = 2; ; i++)
                {
                    // FindNext searches outward from the last bone, one ancestor's subtree at a
                    // time, so the nearest bone with the name wins, and a bone already taken is
                    // never picked twice.
                    Transform next = FindNext(bones[bones.Count - 1], ceiling,
                                              prefix + i.ToString().PadLeft(width, '0'), taken);
                    if (!next) break;
                    bones.Add(next);
                    taken.Add(next);
                }
                if (bones.Count < 2) continue;

                int n = bones.Count;
                var carrier = Carrier(t, ceiling);
                var c = new Chain
                {
                    bones = bones.ToArray(),
                    bindLocal = new Quaternion[n],
                    bindLocalPos = new Vector3[n],
                    detached = new bool[n],
                    relPos = new Vector3[n],
                    relRot = new Quaternion[n],
                    rest = new Vector3[n - 1],
                    strike = new Vector3[n - 1],
                    final = new Vector3[n - 1],
                    segLen = new float[n - 1],
                    pos = new Vector3[n],
                    prev = new Vector3[n],
                };
                float total = 0;
                for (int b = 0; b < n; b++)
                {
                    c.bindLocal[b] = bones[b].localRotation;
                    c.bindLocalPos[b] = bones[b].localPosition;
                    if (b == 0) continue;
                    // When the next bone is not under the previous one, its bind offset from that
                    // bone is kept so Step can re-place it each frame.
                    c.detached[b] = !bones[b].IsChildOf(bones[b - 1]);
                    c.relPos[b] = bones[b - 1].InverseTransformPoint(bones[b].position);
                    c.relRot[b] = Quaternion.Inverse(bones[b - 1].rotation) * bones[b].rotation;
                    c.segLen[b - 1] = Vector3.Distance(bones[b - 1].position, bones[b].position);
                    total += c.segLen[b - 1];
                }
                var skinned = new List<SkinnedMeshRenderer>();
                foreach (var r in renderers)
                    foreach (var b in r.bones)
                        if (b && taken.Contains(b)) { skinned.Add(r); break; }
                c.skins = skinned.ToArray();
                if (carrier) SetCarry(c, carrier);
                float height = t.position.y - transform.position.y;
                // A chain needs a skin that uses its bones, and a length of at least 20% of the
                // root's height. With the root 1 m up, a 0.15 m chain counts as a stub.
                if (c.skins.Length == 0)
                    skipped.Add($"{t.parent?.name}/{t.name} x{n} (no mesh)");
                else if (total < 0.2f * Mathf.Abs(height))
                    skipped.Add($"{t.parent?.name}/{t.name} x{n} {total:0.00}m (stub)");
                else chains.Add(c);
            }

            // With no chains there is nothing to pose. Strike also ignores a disabled component.
            if (chains.Count == 0) enabled = false;
            if (Environment.GetEnvironmentVariable("DBZ_AUTOTEST") != null)
                Debug.Log("[DBZ] TailSway on " + name + ": " + Describe());
        }

        static readonly bool AuditNoCarry = Environment.GetEnvironmentVariable("DBZ_TAIL_NOCARRY") != null;
        static readonly Regex PelvisName = new Regex("pelvis|hips", RegexOptions.IgnoreCase);

        static readonly bool AuditNoFix = Environment.GetEnvironmentVariable("DBZ_AUTOTEST") != null &&
                                          Environment.GetEnvironmentVariable("DBZ_TAIL_NOFIX") != null;

        // The pelvis bone nearest the chain root to carry it, or null when the root
        // already hangs under one.
        static Transform Carrier(Transform root, Transform rig)
        {
            Transform best = null;
            foreach (var t in rig.GetComponentsInChildren<Transform>(true))
            {
                if (t == root || t.IsChildOf(root) || !PelvisName.IsMatch(t.name)) continue;
                // A root already under a pelvis or hips bone moves with the body, so it gets no
                // carrier.
                if (root.IsChildOf(t)) return null;
                // Nearest by squared distance; on a tie the first one found stays.
                if (best && (t.position - root.position).sqrMagnitude >= (best.position - root.position).sqrMagnitude)
                    continue;
                best = t;
            }
            return best;
        }

        // Ride the root at its bind-pose offset on the carrier, so the tail follows the
        // body as one rigid part.
        static void SetCarry(Chain c, Transform carrier)
        {
            Transform root = c.bones[0];
            c.carrier = carrier;
            c.carryPos = carrier.InverseTransformPoint(root.position);
            c.carryRot = Quaternion.Inverse(carrier.rotation) * root.rotation;
            foreach (var r in c.skins)
            {
                int iRoot = Array.IndexOf(r.bones, root);
                int iCarrier = Array.IndexOf(r.bones, carrier);
                Matrix4x4[] bp = r.sharedMesh ? r.sharedMesh.bindposes : null;
                // Skip a skin unless it lists both bones and has bindposes for them; the first
                // skin that qualifies wins, and with none the pose-time offset stays.
                if (iRoot < 0 || iCarrier < 0 || bp == null || iRoot >= bp.Length || iCarrier >= bp.Length) continue;
                // Bindposes map mesh space into each bone's bind space, so this product is the
                // root's bind matrix expressed in the carrier's space. Column 3 is the root's
                // local position and the rotation is its local rotation: the same two values taken
                // from the current pose above, but read from the skin's bind pose.
                Matrix4x4 delta = bp[iCarrier] * bp[iRoot].inverse;
                c.carryPos = delta.GetColumn(3);
                c.carryRot = delta.rotation;
                return;
            }
        }

        static Transform FindNext(Transform prev, Transform rig, string name, HashSet<Transform> taken)
        {
            for (Transform p = prev; p; p = p.parent)
            {
                foreach (var t in p.GetComponentsInChildren<Transform>(true))
                    if (t.name == name && !taken.Contains(t)) return t;
                if (p == rig) break;
            }
            return null;
        }

        void LateUpdate()
        {
            if (manualClock) return;
            if (Time.deltaTime <= 0) return; // paused
            clock = Time.time;
            Step(Time.deltaTime);
        }

        // Pose the chains for time t with the clock pinned, stepping from scratch so a
        // call at any t gives the same answer.
        public void ApplyAt(float t)
        {
            manualClock = true;
            foreach (var c in chains) c.live = false;
            // The warm-up runs 0.75 s at 120 Hz, about 90 steps, starting fresh. The small
            // tolerance keeps a final step at t despite float drift.
            for (float s = t - 0.75f; s < t + 0.0001f; s += 1f / 120f)
            {
                clock = s;
                Step(1f / 120f);
            }
        }

        // Advance the pose one step at a given clock.
        public void StepManual(float t, float dt)
        {
            manualClock = true;
            clock = t;
            Step(dt);
        }

        public string Describe()
        {
            var bits = new List<string>();
            foreach (var c in chains)
            {
                float len = 0;
                foreach (var l in c.segLen) len += l;
                int cut = 0;
                foreach (var d in c.detached) if (d) cut++;
                bits.Add($"{c.bones[0].parent?.name}/{c.bones[0].name} x{c.bones.Length} " +
                          $"{len:0.00}m{(cut > 0 ? $" ({cut} detached)" : "")} skins {c.skins.Length}");
            }
            foreach (var s in skipped) bits.Add(s);
            return string.Join("; ", bits);
        }

        // The bones of each chain that is actually on screen.
        public IEnumerable<Transform[]> ShownChains()
        {
            foreach (var c in chains) if (c.Shown) yield return c.bones;
        }

        // The tip's direction from the chain root, as azimuth from the facing and
        // elevation, with heights above the body, for checking the captures.
        public string DescribePose()
        {
            Facing(out var fwd, out var right);
            var bits = new List<string>();
            foreach (var c in chains)
            {
                if (!c.Shown) continue;
                var d = c.bones[c.bones.Length - 1].position - c.bones[0].position;
                float az = Mathf.Atan2(Vector3.Dot(d, right), Vector3.Dot(d, fwd)) * Mathf.Rad2Deg;
                float el = Mathf.Asin(Mathf.Clamp(d.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                bits.Add($"{c.bones[0].name}: tip az {az:0} el {el:0} ground {c.ground:F2} " +
                          $"rootY {c.bones[0].position.y - transform.position.y:F2} " +
                          $"tipY {c.bones[c.bones.Length - 1].position.y - transform.position.y:F2}");
            }
            return string.Join("; ", bits);
        }

        void Facing(out Vector3 fwd, out Vector3 right)
        {
            right = Vector3.zero;
            if (animator && animator.isHuman && animator.avatar)
            {
                var l = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                var r = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                if (l && r) right = Vector3.ProjectOnPlane(r.position - l.position, Vector3.up);
            }
            if (right.sqrMagnitude < 1e-8f)
                right = Vector3.ProjectOnPlane(transform.right, Vector3.up);
            right = right.sqrMagnitude > 1e-8f ? right.normalized : Vector3.right;
            // In Unity's axes, Cross(right, up) is forward: a right of +x gives a forward of +z.
            fwd = Vector3.Cross(right, Vector3.up);
        }

        void Step(float dt)
        {
            Facing(out var fwd, out var right);
            var up = Vector3.up;
            var back = -fwd;
            var bodyBack = BodyBack(fwd, right);

            // Strike shape and how much it holds the tail: a smoothstep easing in over the
            // windup, holding on the strike, then easing home.
            bool strikeActive = StrikeShape(out var w, out var key);
            // Without a bool isGrounded parameter the body always counts as grounded.
            bool grounded = !hasGroundedParam || animator.GetBool(GroundedParam);

            foreach (var c in chains)
            {
                Transform root = c.bones[0];
                // Pose only where it shows; a hidden chain starts fresh when it comes back.
                if (!c.Shown) { c.live = false; continue; }
                int n = c.bones.Length;

                // Each step starts from the bind pose. The aim below composes onto the bone's
                // current rotation, so without this reset each step's turns would stack on the
                // last.
                for (int i = 0; i < n; i++)
                {
                    c.bones[i].localRotation = c.bindLocal[i];
                    if (c.detached[i]) c.bones[i].localPosition = c.bindLocalPos[i];
                }
                if (c.carrier && !AuditNoCarry)
                    root.SetPositionAndRotation(
                        c.carrier.TransformPoint(c.carryPos), c.carrier.rotation * c.carryRot);
                for (int i = 1; i < n; i++)
                {
                    if (c.detached[i])
                        c.bones[i].SetPositionAndRotation(
                            c.bones[i - 1].TransformPoint(c.relPos[i]), c.bones[i - 1].rotation * c.relRot[i]);
                    // Lengths are re-measured every step, so scale changes show up in the layout.
                    c.segLen[i - 1] = Vector3.Distance(c.bones[i - 1].position, c.bones[i].position);
                }
                float total = 0;
                foreach (var l in c.segLen) total += l;
                if (total < 0.0001f) continue;

                // The floor is at 0.05 so the floor shape never works from a zero or negative
                // height.
                float height = Mathf.Max(0.05f, root.position.y - transform.position.y);
                bool fresh = !c.live;
                // This divides by dt, so dt must be above zero. LateUpdate returns on paused
                // frames, and StepManual callers must pass a positive step.
                Vector3 vel = fresh ? Vector3.zero
                                    : (root.position - c.lastPos) / dt;
                // A jump is not a velocity: treat a step faster than 60m/s as a new pose.
                if (vel.sqrMagnitude > 60f * 60f) { fresh = true; vel = Vector3.zero; }
                c.lastPos = root.position;
                vel = Vector3.ClampMagnitude(vel, 40f);
                float speed = new Vector3(vel.x, 0, vel.z).magnitude;
                // A fresh chain snaps. Otherwise the rate is 4/s: at 1/60 s each step moves about
                // 6.4% of the way.
                float settle = fresh ? 1f : 1f - Mathf.Exp(-4f * dt);
                c.air = Mathf.Lerp(c.air, grounded ? 0f : 1f, settle);
                // The run weight is 0 at 0.5 m/s and reaches 1 at 6.5 m/s.
                c.run = Mathf.Lerp(c.run, Mathf.Clamp01((speed - 0.5f) / 6f), settle);
                // The stream weight applies in the air only: 0 at 4 m/s, 1 at 14 m/s.
                c.stream = Mathf.Lerp(c.stream, grounded ? 0f : Mathf.Clamp01((vel.magnitude - 4f) / 10f), settle);
                // Lie flat only on the ground, when long enough to spread along it, and
                // less the faster the body moves.
                float flatTarget = grounded && total > 1.6f * height ? 1f - Mathf.Clamp01((speed - 1f) / 5f) : 0f;
                // This moves at 3 per second, so a full lay-down or lift takes a third of a
                // second.
                c.ground = fresh ? flatTarget : Mathf.MoveTowards(c.ground, flatTarget, 3f * dt);
                c.live = true;

                RestShape(c, fwd, right, bodyBack, vel);
                if (c.ground > 0f)
                {
                    // LayOnFloor uses the strike array as scratch space, so it must run before the
                    // strike shape below, which overwrites that array.
                    LayOnFloor(c, height, total, fwd, right);
                    for (int s = 0; s < n - 1; s++)
                        c.rest[s] = Vector3.Slerp(c.rest[s], c.strike[s], Smooth(c.ground));
                }

                if (strikeActive)
                {
                    Vector3 tip = AzEl(key.az, key.el, fwd, right);
                    // A Whip curls about world up and a Stab about the side axis.
                    Layout(c.strike, tip, key.bend, move == Move.Whip ? up : right, 0f, Vector3.zero);
                }
                for (int s = 0; s < n - 1; s++)
                    c.final[s] = strikeActive ? Vector3.Slerp(c.rest[s], c.strike[s], w) : c.rest[s];

                Follow(c, dt, strikeActive ? w : 0f, fresh);
                // The cap per joint is 300 degrees shared over the segments, kept between 20 and
                // 45. Ten segments give 33.3; four give 45; twenty give 20.
                LimitBend(c, Mathf.Clamp(300f / (n - 1), 20f, 45f));
                // The floor and leg corrections come after the bend limit so they have the last
                // word, even where that turns a joint past the cap.
                if (grounded && !AuditNoFix)
                    KeepAboveFloor(c, transform.position.y + 0.05f, back);
                KeepOutOfLegs(c, fwd, right);

                // Write the pose back as bone rotations so skinning follows. Each bone aims
                // at its child; detached children stay attached by their bind offset.
                Vector3 walk = Vector3.zero;
                // Store the corrected layout, root at the origin, so the next Follow lags from
                // what was actually shown rather than from its own uncorrected result.
                for (int i = 0; i < n - 1; i++)
                {
                    c.pos[i] = walk;
                    walk += c.final[i] * c.segLen[i];
                }
                c.pos[n - 1] = walk;
                for (int i = 0; i < n - 1; i++)
                {
                    Vector3 dir = c.final[i];
                    Transform b = c.bones[i];
                    // Re-place this bone first, since its parent was just turned.
                    if (i > 0 && c.detached[i])
                        b.SetPositionAndRotation(
                            c.bones[i - 1].TransformPoint(c.relPos[i]), c.bones[i - 1].rotation * c.relRot[i]);
                    // A detached child has not moved yet, so aim at where its bind offset puts it.
                    Vector3 curNext = (c.detached[i + 1]
                        ? b.TransformPoint(c.relPos[i + 1])
                        : c.bones[i + 1].position) - b.position;
                    if (curNext.sqrMagnitude > 1e-10f && dir.sqrMagnitude > 1e-6f)
                        b.rotation = Quaternion.FromToRotation(curNext, dir) * b.rotation;
                }
                // The tip bone aims at nothing and only rides its bind offset.
                if (c.detached[n - 1])
                    c.bones[n - 1].SetPositionAndRotation(
                        c.bones[n - 2].TransformPoint(c.relPos[n - 1]), c.bones[n - 2].rotation * c.relRot[n - 1]);
            }
        }

        // Unit direction built as azimuth measured forward toward right, and elevation.
        static Vector3 AzEl(float az, float el, Vector3 fwd, Vector3 right)
        {
            float a = az * Mathf.Deg2Rad, e = el * Mathf.Deg2Rad;
            var h = Mathf.Cos(a) * fwd + Mathf.Sin(a) * right;
            return (Mathf.Cos(e) * h + Mathf.Sin(e) * Vector3.up).normalized;
        }

        // Behind the body, from the pelvis up to the chest (the spine when there is no
        // chest bone).
        Vector3 BodyBack(Vector3 fwd, Vector3 right)
        {
            if (animator && animator.isHuman && animator.avatar)
            {
                Transform p = animator.GetBoneTransform(HumanBodyBones.Hips);
                Transform c = animator.GetBoneTransform(HumanBodyBones.Chest) ??
                              animator.GetBoneTransform(HumanBodyBones.Spine);
                if (p && c)
                {
                    // Cross facing with the measured axis so the sign follows the rig's
                    // winding rather than the chosen forward convention.
                    var axis = c.position - p.position;
                    // For an upright spine this is -fwd; a leaning spine tilts it.
                    var backDir = -Vector3.Cross(right, axis);
                    if (backDir.sqrMagnitude > 1e-8f) return backDir.normalized;
                }
            }
            return -fwd;
        }

        // The at-rest shape: a rope that lags the motion. It swings out behind against
        // the run, only while moving, and blends into streaming behind as speed builds in
        // the air. The segments are spread evenly along the tail, so `w` is where along
        // it each direction acts.
        void RestShape(Chain c, Vector3 fwd, Vector3 right, Vector3 bodyBack, Vector3 vel)
        {
            int segs = c.rest.Length;

            var flat = new Vector3(vel.x, 0, vel.z);
            float swing = flat.sqrMagnitude > 0.25f
                ? Mathf.Atan2(Vector3.Dot(-flat, right), Vector3.Dot(-flat, fwd)) * Mathf.Rad2Deg
                : 180f;
            // The swing is measured from straight back. Moving mostly backward, past 100 degrees,
            // gives no swing.
            float offset = Mathf.DeltaAngle(180f, swing);
            if (Mathf.Abs(offset) > 100f) offset = 0f;
            // Running toward the right gives an offset of 90, clamped to 70, so at full run the
            // tail heads to azimuth 250, behind and to the left.
            float streaming = 180f + Mathf.Clamp(offset, -70f, 70f) * c.run;

            var back = vel.sqrMagnitude > 1f ? -vel.normalized : -fwd;
            back = (back + 0.3f * bodyBack).normalized;
            var behind = Vector3.ProjectOnPlane(back, Vector3.up);
            // When the back direction is nearly vertical, fall back to straight behind.
            if (behind.sqrMagnitude < 0.04f) behind = -fwd * 0.2f;
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(back.y, -1f, 1f)) * Mathf.Rad2Deg, -55f, 40f) * Mathf.Deg2Rad;
            back = (behind.normalized * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch)).normalized;
            // Never stream far in front of the body.
            float ahead = Vector3.Dot(back, -bodyBack);
            // Any component toward the front beyond 0.2 is pulled back.
            if (ahead > 0.2f) back = (back + (ahead - 0.2f) * bodyBack).normalized;
            var sideDir = Vector3.Cross(back, right);
            if (sideDir.sqrMagnitude < 1e-4f) sideDir = Vector3.up;
            sideDir.Normalize();
            float swayDeg = 9f * Mathf.Sin(clock * 1.4f);

            for (int i = 0; i < segs; i++)
            {
                // Segment centres: four segments give 0.125, 0.375, 0.625 and 0.875.
                float w = (i + 0.5f) / segs;

                var climb = Mathf.Sin(clock * 1.4f - 2.2f * w) * 9f * w;
                // Elevation runs -12 at the root, dips to -64 at the middle, and rises to 26 at
                // the tip.
                float uh = w < 0.5f
                    ? Mathf.Lerp(-12f, -64f, Smooth(2f * w))
                    : Mathf.Lerp(-64f, 26f, Smooth(2f * w - 1f));
                float up = 32f + 40f * w;
                var bh = Mathf.Lerp(-6f, -16f, w) + 16f * Smooth((w - 0.55f) / 0.45f);
                float bp = 25f + 15f * w;
                var flies = Mathf.Lerp(-28f, -78f, Smooth(w / 0.75f)) + 34f * Smooth((w - 0.75f) / 0.25f);
                float fliesPitch = 30f + 30f * w;
                var runHeight = Mathf.Lerp(uh, bh, c.run);
                var runPitch = Mathf.Lerp(up, bp, c.run);
                var restHeight = Mathf.Lerp(runHeight, flies, c.air);
                var restPitch = Mathf.Lerp(runPitch, fliesPitch, c.air);
                // The azimuth offset rises from 32 at the root to 72 at the tip. Sway fades toward
                // the tip, while climb grows.
                Vector3 stillForm = AzEl(streaming - restPitch + swayDeg * (1f - w) + climb, restHeight,
                    fwd, right);
                // The airborne form waves about sideDir, from 5 degrees at the root to 20 at the
                // tip, with the phase travelling down the tail.
                Vector3 d = Quaternion.AngleAxis((5f + 15f * w) * Mathf.Sin(clock * 5.5f - 5f * w), sideDir) * back;
                d = Vector3.Slerp(d, Vector3.down, 0.1f * w);
                c.rest[i] = Vector3.Slerp(stillForm, d, Smooth(c.stream)).normalized;
            }
        }

        struct Key { public float u, az, el, bend; public Key(float u_, float az_, float el_, float b_) { u = u_; az = az_; el = el_; bend = b_; } }

        // The floor shape: straight down and back at 50 degrees below level until the
        // tip would reach the floor, then curling round along it.
        void LayOnFloor(Chain c, float height, float length, Vector3 fwd, Vector3 right)
        {
            // 50 degrees in radians.
            var slope = 0.87266463f;
            // The length of the sloped part reaches the floor, clamped to 10%–80% of the tail.
            // With a height of 0.5 and a length of 1.5: (0.5 − 0.045) / 0.766 ≈ 0.59.
            var z = Mathf.Clamp((height - 0.03f * length) / Mathf.Sin(slope), 0.1f * length, 0.8f * length);
            var az = 146f + 8f * Mathf.Sin(clock * 1.4f);
            var start = (Mathf.Sin(slope) * Vector3.down + Mathf.Cos(slope) * AzEl(az, 0, fwd, right)).normalized;
            float len = 0;
            for (int i = 0; i < c.segLen.Length; i++)
            {
                float mid = len + 0.5f * c.segLen[i];
                len += c.segLen[i];
                // Segments whose midpoint lies on the slope keep the slope direction; the rest
                // curl along the floor.
                if (mid < z) { c.strike[i] = start; continue; }
                float t = (mid - z) / Mathf.Max(0.001f, length - z);
                float turn = -110f * t + 6f * Mathf.Sin(clock * 1.3f - 3f * t);
                c.strike[i] = Quaternion.AngleAxis(turn, Vector3.up) * AzEl(az, 0, fwd, right);
            }
        }

        // Lay the chain along baseDir, bent about axis in its second half; wave sways
        // the second half about waveAxis with per-segment phase.
        void Layout(Vector3[] dirs, Vector3 baseDir, float bend, Vector3 axis,
                    float wave, Vector3 waveAxis)
        {
            int n = dirs.Length;
            // Bending starts at 45% of the way along and is split evenly. Eight segments give a
            // start of 3 over 5 steps, so a bend of 30 turns 6 degrees per segment.
            int mid = Mathf.Max(1, Mathf.FloorToInt(n * 0.45f));
            int steps = Mathf.Max(1, n - mid);
            var d = axis.sqrMagnitude > 1e-6f ? Quaternion.AngleAxis(bend / steps, axis.normalized) : Quaternion.identity;
            bool waving = wave > 0f && waveAxis.sqrMagnitude > 1e-6f;
            var waveDir = waving ? waveAxis.normalized : Vector3.up;
            Vector3 current = baseDir;
            for (int i = 0; i < n; i++)
            {
                if (i >= mid) current = d * current;
                if (waving && i > 0)
                    current = Quaternion.AngleAxis(wave * Mathf.Sin(clock * 2.2f - i * 0.55f), waveDir) * current;
                dirs[i] = current;
            }
        }

        // The strike hold factor and current shape of the move, or off to rest.
        bool StrikeShape(out float w, out Key key)
        {
            w = 0; key = default;
            if (clock < strikeStart || clock >= strikeEnd) return false;
            var keys = move == Move.Whip ? WhipKeys : StabKeys;
            // Before the first key the shape eases in from rest.
            float toImpact = Mathf.Max(0.001f, strikeImpact - strikeStart), after = Mathf.Max(0.001f, strikeEnd - strikeImpact);
            float lastU = keys[keys.Length - 1].u;
            // Keys no later than the impact ride the windup; later ones are the
            // follow-through, fit into the first 70% of the time after the impact so the
            // tail is home before the move ends.
            float KeyTime(Key k) => k.u <= 1f
                ? k.u * toImpact : toImpact + (k.u - 1f) / Mathf.Max(0.001f, lastU - 1f) * after * 0.7f;
            // Whip with 0.4 s to impact and 0.6 s after: the keys sit at 0.22, 0.40 and 0.4 + 0.6
            // × 0.7 = 0.82.
            float t = clock - strikeStart, t0 = KeyTime(keys[0]), t1 = KeyTime(keys[keys.Length - 1]);
            // Before the first key the shape is held while the weight eases in from rest.
            if (t <= t0) { key = keys[0]; w = Smooth(t / Mathf.Max(0.001f, t0)); return true; }
            if (t >= t1)
            {
                key = keys[keys.Length - 1];
                // The ease home uses whatever time remains until strikeEnd.
                w = 1f - Smooth((t - t1) / Mathf.Max(0.001f, toImpact + after - t1));
                return true;
            }
            w = 1f;
            for (int i = 0; i + 1 < keys.Length; i++)
            {
                float ta = KeyTime(keys[i]), tb = KeyTime(keys[i + 1]);
                if (t <= tb)
                {
                    float s = Smooth((t - ta) / Mathf.Max(0.001f, tb - ta));
                    key = new Key(0,
                        Mathf.Lerp(keys[i].az, keys[i + 1].az, s),
                        Mathf.Lerp(keys[i].el, keys[i + 1].el, s),
                        Mathf.Lerp(keys[i].bend, keys[i + 1].bend, s));
                    return true;
                }
            }
            key = keys[keys.Length - 1];
            return true;
        }

        // Lag along the chain: each joint keeps some of its own motion and is pulled
        // toward where the shape puts it, slower toward the tip and faster while a
        // strike holds the tail.
        static void Follow(Chain c, float dt, float strike, bool fresh)
        {
            int n = c.bones.Length;
            if (fresh)
            {
                // Settled on the derived shape.
                Vector3 walk = Vector3.zero;
                for (int i = 0; i < n; i++) { c.pos[i] = c.prev[i] = walk; if (i < n - 1) walk += c.final[i] * c.segLen[i]; }
                return;
            }
            float decay = Mathf.Exp(-8f * dt);
            // Positions are relative to the root, so the body's own travel is not lag here;
            // RestShape carries that through the velocity.
            c.pos[0] = Vector3.zero;
            for (int i = 1; i < n; i++)
            {
                float t = (i - 1f) / Mathf.Max(1f, n - 2f);
                // The pull rate runs from 26 at the first joint to 10 at the tip, rising toward 70
                // under a strike. At 26 and 1/60 s, each step closes about 35% of the gap.
                var rate = Mathf.Lerp(Mathf.Lerp(26f, 10f, t), 70f, strike);
                Vector3 cur = c.pos[i];
                // The kept motion decays at 8/s, about 0.875 per step at 60 fps.
                var step = cur + (cur - c.prev[i]) * decay;
                c.prev[i] = cur;
                Vector3 target = c.pos[i - 1] + c.final[i - 1] * c.segLen[i - 1];
                Vector3 scaled = Vector3.Lerp(step, target, 1f - Mathf.Exp(-rate * dt)) - c.pos[i - 1];
                if (scaled.sqrMagnitude > 1e-10f) c.final[i - 1] = scaled.normalized;
                // Rebuilding from direction times length keeps every segment its exact length.
                c.pos[i] = c.pos[i - 1] + c.final[i - 1] * c.segLen[i - 1];
            }
        }

        // No joint folds back on the one behind it: cap the turn between neighbours.
        static void LimitBend(Chain c, float maxDeg)
        {
            // This runs root to tip, so each cap is measured from the already-capped segment.
            for (int i = 1; i < c.final.Length; i++)
            {
                float a = Vector3.Angle(c.final[i - 1], c.final[i]);
                if (a > maxDeg) c.final[i] = Vector3.Slerp(c.final[i - 1], c.final[i], maxDeg / a).normalized;
            }
        }

        // A cut through the floor reads wrong, so bend the segment out of it.
        static void KeepAboveFloor(Chain c, float floor, Vector3 back)
        {
            Vector3 walk = c.bones[0].position;
            for (int i = 0; i < c.final.Length; i++)
            {
                var d = c.final[i];
                float len = c.segLen[i];
                if (walk.y + d.y * len < floor && len > 1e-5f)
                {
                    // This is the vertical share needed for the segment to end exactly at the
                    // floor, keeping its horizontal heading.
                    float y = Mathf.Clamp((floor - walk.y) / len, -1f, 1f);
                    var flat = new Vector3(d.x, 0, d.z);
                    if (flat.sqrMagnitude < 1e-6f) flat = back;
                    d = flat.normalized * Mathf.Sqrt(1f - y * y) + Vector3.up * y;
                    c.final[i] = d;
                }
                walk += c.final[i] * len;
            }
        }

        // Keep the tail out of the legs: a segment ending in the band around the thighs
        // is turned to leave it behind them.
        void KeepOutOfLegs(Chain c, Vector3 fwd, Vector3 right)
        {
            if (!animator || !animator.isHuman || AuditNoFix) return;
            var l = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            var r = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            var lf = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            var rf = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            if (!l || !r || !lf || !rf) return;
            var center = (l.position + r.position) * 0.5f;
            // Thighs 0.2 m apart and 0.45 m long give a clearance of 0.135 + 0.045 = 0.18, and a
            // band from -0.144 ahead up to 0.0675 above.
            float radius = 0.5f * Vector3.Distance(l.position, r.position);
            float thighLength = Vector3.Distance(l.position, lf.position);
            float clearance = radius * 1.35f + 0.25f * thighLength * 0.4f;
            float bandBelow = -0.32f * thighLength, bandAbove = 0.15f * thighLength;

            Vector3 walk = c.bones[0].position;
            for (int i = 0; i < c.final.Length; i++)
            {
                var d = c.final[i];
                float len = c.segLen[i];
                var rel = walk + d * len - center;
                float lateral = Vector3.Dot(rel, right), height = rel.y, ahead = Vector3.Dot(rel, fwd);
                if (Mathf.Abs(lateral) < clearance && height < bandAbove && ahead > bandBelow)
                {
                    float entry = Vector3.Dot(walk - center, fwd);
                    // This is the forward share that puts the segment's end on the band's rear
                    // edge. At -1 or below, even pointing straight back cannot reach it.
                    float t = (bandBelow - entry) / Mathf.Max(1e-4f, len);
                    if (t <= -1f)
                        d = -fwd; // came straight in from behind: turn around
                    else
                    {
                        float px = Vector3.Dot(d, right), py = d.y;
                        // Keep the side-to-vertical ratio and scale it so the direction stays a
                        // unit vector.
                        float rem = Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
                        float mag = Mathf.Sqrt(px * px + py * py);
                        // With no side or vertical part, point down.
                        if (mag < 1e-4f) { px = 0; py = -1; mag = 1; }
                        d = (px / mag) * rem * right + (py / mag) * rem * Vector3.up + t * fwd;
                    }
                    c.final[i] = d.normalized;
                }
                walk += c.final[i] * len;
            }
        }

        // Visible tail chains as point sets in world space, for the screenshot overlay.
        public void TailPoints(List<Vector3[]> into)
        {
            foreach (var c in chains)
                if (c.Shown) into.Add(c.bones.Select(b => b.position).ToArray());
        }

        /// <summary>
        /// Clamped first, so a negative input such as (w − 0.55) / 0.45 near the root gives 0, not
        /// a curve overshoot.
        /// </summary>
        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        class Chain
        {
            public Transform[] bones;
            public Quaternion[] bindLocal;
            public Vector3[] bindLocalPos;
            public bool[] detached;
            public Vector3[] relPos;
            public Quaternion[] relRot;
            public Vector3[] rest;
            public Vector3[] strike;
            public Vector3[] final;
            public float[] segLen;
            public Vector3[] pos;
            public Vector3[] prev;
            public Vector3 lastPos;
            public float air;
            public float run;
            public float stream;
            public Transform carrier;
            public Vector3 carryPos;
            public Quaternion carryRot;
            public float ground;
            public bool live;
            public SkinnedMeshRenderer[] skins;

            // Active, and drawn by at least one enabled skin.
            public bool Shown
            {
                get
                {
                    // An inactive root hides the chain even if a skin is still drawn.
                    if (!bones[0].gameObject.activeInHierarchy) return false;
                    foreach (var r in skins)
                        if (r && r.enabled && r.gameObject.activeInHierarchy) return true;
                    return false;
                }
            }
        }
    }
}
