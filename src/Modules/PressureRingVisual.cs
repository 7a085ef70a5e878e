/*
 * Draws a travelling shockwave from start to end. Spawn creates a root object, and Build gives it
 * a launch ring and a moving head. Update then slides the head along the line each frame, drops
 * stationary echo rings behind it and fires a single burst when it arrives. Every ring and
 * particle anchor is a child of the root, which destroys itself 0.7 s after the travel time and
 * takes them all with it.
 */
namespace GohanMod.Modules
{
    using GohanMod.Effects;
    using UnityEngine;

    // A pressure-wave visual: a shockwave that travels from start to end at high speed, leaving echo
    // rings in its wake and bursting when it reaches the end.

    public class PressureRingVisual : MonoBehaviour
    {
        private const float Speed = 160f;     // travel speed, metres per second
        private const float EchoInterval = 0.025f;

        private Transform head;
        private Vector3 start;
        private Vector3 end;
        private float radius;
        private float travel;
        private float age;
        private float echoTimer;
        private Color color;
        private bool burst;

        public static void Spawn(Vector3 start, Vector3 end, float radius, Color color)
        {
            // Nothing is built in batch mode, where nothing is rendered, or for radii of 0.01 or
            // less.
            if (Application.isBatchMode || radius <= 0.01f) return;
            GameObject holder = new GameObject("DBZPressureRing");
            holder.AddComponent<PressureRingVisual>().Build(start, end, radius, color);
        }

        private void Build(Vector3 from, Vector3 to, float hitRadius, Color c)
        {
            start = from; end = to; radius = hitRadius; color = c;
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // A near-zero-length path falls back to world forward, so LookRotation never gets a
            // zero vector.
            transform.SetPositionAndRotation(from, Quaternion.LookRotation(length > 0.01f ? delta / length : Vector3.forward));

            // Travel time follows Speed only for paths between 8 and 40 m. A 20 m path takes 0.125
            // s, while 2 m clamps up to 0.05 s and 80 m clamps down to 0.25 s.
            travel = Mathf.Clamp(length / Speed, 0.05f, 0.25f);

            // Launch burst at the caster.
            ShockRing.Add(transform, true, false, 40, Color.Lerp(c, Color.white, 0.4f), 0.9f,
                radius * 0.2f, radius * 0.85f, radius * 0.3f, radius * 0.05f, 0.16f, 0f);

            // The head leads along the path.
            head = new GameObject("Head").transform;
            head.SetParent(transform, false);
            // The head rings outlast the trip; with a travel time of 0.125 s this is about 0.26 s.
            float tail = travel / 0.6f + 0.05f;
            ShockRing.Add(head, true, false, 56, c, 0.85f, radius * 0.92f, radius * 0.92f,
                radius * 0.16f, radius * 0.16f, tail, 0f, true);
            ShockRing.Add(head, true, false, 40, Color.Lerp(c, Color.white, 0.5f), 0.45f,
                radius * 0.5f, radius * 0.6f, radius * 0.14f, radius * 0.08f, tail, 0f, true);

            // The extra 0.7 s leaves room for the 0.3 s arrival rings and particles to finish.
            UnityEngine.Object.Destroy(gameObject, travel + 0.7f);
        }

        void Update()
        {
            if (!head) return;
            float dt = Time.deltaTime;
            age += dt;
            float t = Mathf.Clamp01(age / travel);
            head.position = Vector3.Lerp(start, end, t);

            // Echo: a fainter ring left behind as it travels.
            echoTimer -= dt;
            // echoTimer starts at zero, so the first frame drops an echo, then one follows every
            // 0.025 s until arrival.
            if (t < 1f && echoTimer <= 0f)
            {
                echoTimer = EchoInterval;
                // Echoes attach to a new anchor at the head's current position rather than to the
                // head, so they stay where they were left.
                ShockRing.Add(Anchor(head.position), true, false, 40, color, 0.3f,
                    radius * 0.85f, radius * 1.15f, radius * 0.22f, radius * 0.04f, 0.2f, 0f);
            }

            if (t >= 1f && !burst)
            {
                // The flag makes the burst fire once, even though t stays at 1 on every later
                // frame.
                burst = true;
                Transform at = Anchor(end);
                ShockRing.Add(at, true, false, 56, Color.Lerp(color, Color.white, 0.3f), 0.9f,
                    radius * 0.9f, radius * 1.9f, radius * 0.35f, radius * 0.05f, 0.3f, 0f);
                ShockRing.Add(at, true, false, 48, color, 0.5f, radius * 0.4f, radius * 1.4f,
                    radius * 0.3f, radius * 0.05f, 0.3f, 0.05f);
                GohanEffects.CreateParticles(at, "Puff", GohanEffects.GlowMaterial,
                    Color.Lerp(color, Color.white, 0.5f), 0f, radius * 1.1f, 0.18f, 0f, radius * 0.2f).Emit(3);
                GohanEffects.CreateParticles(at, "Spray", GohanEffects.GlowMaterial, color, 0f,
                    radius * 0.18f, 0.3f, 10f + radius * 4f, radius * 0.3f).Emit(10);
            }
        }

        private Transform Anchor(Vector3 pos)
        {
            // Parenting under the root means anchors are destroyed along with it, and copying the
            // root's rotation faces each ring along the path.
            Transform t = new GameObject("Ripple").transform;
            t.SetParent(transform, false);
            t.SetPositionAndRotation(pos, transform.rotation);
            return t;
        }
    }
}
