using UnityEngine;

namespace GohanMod.Components
{
    // Stretch-arm attacks: each hand extends away from its forearm, or toward an aim point,
    // over an out / hold / back timeline. Applied in LateUpdate after the animator, so the
    // animation doesn't overwrite it.
    public class ArmStretch : MonoBehaviour
    {
        public void ApplyNow(float dt)   // editor verification drives it without waiting for a frame
        {
            // Looked up lazily so a call before the first frame still finds the animator.
            if (!anim) anim = GetComponent<Animator>();
            if (!anim || !anim.isHuman) return;
            for (int i = 0; i < 2; i++)
            {
                var a = arms[i];
                // A negative age means the arm is idle; it returns to -1 once out + hold + back
                // has passed.
                if (a.age < 0) continue;
                a.age += dt;
                if (a.age > a.outTime + a.hold + a.back) { a.age = -1; continue; }
                var end = anim.GetBoneTransform(i == 1 ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
                var wrist = anim.GetBoneTransform(i == 1 ? HumanBodyBones.RightLowerArm : HumanBodyBones.LeftLowerArm);
                if (!end || !wrist) continue;
                var d = Amount(a);
                Vector3 pull;
                if (a.hasTarget)   // aimed: the hand ends on the target point
                {
                    if (a.follow) a.target = a.follow.position;
                    // Scaled by the timeline amount: at 1 the hand reaches the target, at 0.5 it
                    // sits halfway.
                    pull = (a.target - end.position) * d;
                    var to = a.target - wrist.position;
                    // Turning is skipped when the target is within 0.01 of the wrist, where the
                    // direction is unstable.
                    if (to.sqrMagnitude > 1e-4f)   // and the hand turns toward it
                        end.rotation = Quaternion.Slerp(end.rotation,
                            Quaternion.FromToRotation(end.position - wrist.position, to) * end.rotation, d);
                }
                else pull = (end.position - wrist.position).normalized * a.length * d;
                end.position += pull;
            }
        }
        Animator anim;
        class Arm
        {
            public float age = -1, length, outTime, hold, back;
            public Vector3 target; public bool hasTarget; public Transform follow;
        }
        /// <summary>
        /// Index 0 drives the left hand, 1 the right.
        /// </summary>
        readonly Arm[] arms = { new Arm(), new Arm() };

        /// <summary>
        /// Eases 0 to 1 over outTime, holds 1, then eases back to 0 over back. With outTime 0.2 and
        /// age 0.1 it is SmoothStep(0, 1, 0.5) = 0.5.
        /// </summary>
        static float Amount(Arm a)
        {
            if (a.age < a.outTime) return Mathf.SmoothStep(0, 1, a.age / a.outTime);
            if (a.age < a.outTime + a.hold) return 1;
            return 1 - Mathf.SmoothStep(0, 1, (a.age - a.outTime - a.hold) / a.back);
        }

        /// <summary>
        /// Starts one arm reaching for a world point: out over grow, held for hold, back over
        /// recoil. A new reach restarts that arm's timeline.
        /// </summary>
        public void ReachFor(bool left, Vector3 worldPoint, float grow, float hold, float recoil)
            => Begin(left, worldPoint, null, grow, hold, recoil);

        /// <summary>
        /// The same reach, with the hand following a moving transform (e.g. a grabbed body).
        /// </summary>
        public void ReachFor(bool left, Transform follow, float grow, float hold, float recoil)
        {
            // Without a transform there is nothing to reach for.
            if (follow) Begin(left, follow.position, follow, grow, hold, recoil);
        }

        void Begin(bool left, Vector3 point, Transform follow, float grow, float hold, float recoil)
        {
            var a = arms[left ? 0 : 1];
            a.age = 0; a.outTime = Mathf.Max(0, grow); a.hold = Mathf.Max(0, hold);
            // A zero back time would divide by zero in Amount.
            a.back = Mathf.Max(0.01f, recoil);
            a.target = point; a.follow = follow; a.hasTarget = true;
        }

        /// <summary>
        /// Runs after the animator has posed the bones this frame.
        /// </summary>
        void LateUpdate() => ApplyNow(Time.deltaTime);
    }
}
