using UnityEngine;

namespace GohanMod.Effects
{
    /// <summary>
    /// The Ki charge state's electric envelope: a small pool of jagged bolts that flash around a body
    /// for a moment and switch off, re-rolled on a short jittered loop so the envelope never holds still.
    ///
    /// Bolts are world-space line renderers sharing one strip material.
    /// </summary>
    public class AuraLightning : MonoBehaviour
    {
        private const int Pool = 4;            // bolts alive at once
        private const int Points = 7;          // points per bolt

        private LineRenderer[] bolts;
        private float[] until;
        private float next;
        private float radius;
        private float interval;

        /// <summary>
        /// boltsPerSecond sets how often a bolt is struck, clamped to at least 0.5 per second.
        /// </summary>
        public static AuraLightning Create(Transform parent, Color color, float radius, float boltsPerSecond)
        {
            var go = new GameObject("AuraLightning");
            go.transform.SetParent(parent, false);
            var al = go.AddComponent<AuraLightning>();
            al.radius = radius;
            // For example, 10 per second gives 0.1 s; zero or negative input becomes 0.5, giving 2
            // s.
            al.interval = 1f / Mathf.Max(0.5f, boltsPerSecond);

            al.bolts = new LineRenderer[Pool];
            al.until = new float[Pool];
            // One material is shared by all bolts, tinted 35% toward white.
            var mat = GohanMod.Modules.FingerLaserVisual.StripMaterial(Color.Lerp(color, Color.white, 0.35f), true);
            for (int i = 0; i < Pool; i++)
            {
                var bolt = new GameObject("Bolt" + i);
                bolt.transform.SetParent(go.transform, false);
                var lr = bolt.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.positionCount = Points;
                lr.sharedMaterial = mat;
                lr.startColor = lr.endColor = color;
                lr.numCornerVertices = 1;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.enabled = false;
                al.bolts[i] = lr;
            }
            return al;
        }

        private void Update()
        {
            float now = Time.time;

            for (int i = 0; i < Pool; i++)
                if (bolts[i].enabled && now > until[i])
                    bolts[i].enabled = false;

            // next starts at 0, so the first Update strikes at once.
            if (now < next) return;
            next = now + interval * Random.Range(0.5f, 1.5f); // jittered, so the churn never lands on a beat

            // find a spare bolt; if all are lit, this strike is skipped
            for (int i = 0; i < Pool; i++)
            {
                if (bolts[i].enabled) continue;
                Strike(bolts[i]);
                // A struck bolt stays lit for 60–140 ms.
                until[i] = now + Random.Range(0.06f, 0.14f);
                break;
            }
        }

        /// <summary>
        /// One bolt: a jagged segment starting at a random point around the body and heading mostly upward,
        /// scaled off the envelope's radius (capped at 1.2 m).
        /// </summary>
        private void Strike(LineRenderer lr)
        {
            float reach = Mathf.Min(radius, 1.2f);
            // The start point is 0.1–1.3 m above the origin and 30–60% of reach out sideways. A
            // vertical sample projects to zero and starts the bolt on the axis.
            Vector3 a = transform.position + Vector3.up * Random.Range(0.1f, 1.3f)
                      + Vector3.ProjectOnPlane(Random.onUnitSphere, Vector3.up).normalized * reach * Random.Range(0.3f, 0.6f);
            Vector3 dir = (Vector3.up * Random.Range(0.6f, 1.2f) + Random.insideUnitSphere * 0.7f).normalized;
            // For example, a 2 m radius caps reach at 1.2 m, so the bolt is 0.42–0.84 m long.
            float len = reach * Random.Range(0.35f, 0.7f);
            Vector3 tangent = Vector3.Cross(dir, Random.onUnitSphere).normalized;

            for (int i = 0; i < Points; i++)
            {
                float frac = i / (float)(Points - 1);
                float offset = (i == 0 || i == Points - 1) ? 0f : Random.Range(-0.18f, 0.18f) * len; // endpoints get no sideways jag
                Vector3 onLine = a + dir * (len * frac);
                Vector3 jag = tangent * offset
                            + Random.insideUnitSphere * 0.03f * len; // tiny wobble so repeated strikes never trace one zigzag
                lr.SetPosition(i, onLine + jag);
            }

            // width follows the radius, clamped to 2-6 cm
            float width = Mathf.Clamp(radius * 0.035f, 0.02f, 0.06f);
            lr.startWidth = width;
            lr.endWidth = width * 0.4f; // thick at the start, wispy at the tip

            lr.enabled = true;
        }
    }
}
