using System;
using RoR2;
using UnityEngine;

namespace GohanMod.Effects {
    // A dome/sphere energy shield burst: a translucent shell that swells in, holds at full size
    // with a slight shimmer at the surface and then fades out. The shell is drawn with a
    // camera-facing Fresnel rim so the silhouette stays readable.
    internal class ShockDome : MonoBehaviour {
        private const int Seg = 32;
        private Mesh mesh;
        private MeshRenderer mr;
        private Vector3[] dirs, verts;
        private Color32[] cols;
        private int rows;
        private Color color, rimColor;
        private float radius, life, expand, age;

        // how long this burst takes to animate in
        public float ExpandTime { get { return expand; } }

        public static ShockDome Add(Transform parent, float radius, Color color, float duration, bool fullSphere) {
            var go = new GameObject("Dome");
            go.transform.SetParent(parent, false);
            var d = go.AddComponent<ShockDome>();
            d.radius = radius; d.color = color;
            d.rimColor = Color.Lerp(color, Color.white, 0.45f);
            d.life = duration;
            // Swell time is capped at 0.3 s and at half the lifetime, so a 0.4 s burst swells in
            // 0.2 s.
            d.expand = Mathf.Min(0.3f, duration * 0.5f);
            d.Build(fullSphere);
            return d;
        }

        void Build(bool fullSphere) {
            rows = fullSphere ? 16 : 9;
            float rowLo = fullSphere ? -90f : 0f;
            // Each ring holds Seg + 1 vertices: the first and last share a position so the seam
            // closes with its own UV slot.
            int count = (Seg + 1) * (rows + 1);
            dirs = new Vector3[count];
            verts = new Vector3[count];
            cols = new Color32[count];
            var uvs = new Vector2[count];
            int[] tris = new int[Seg * rows * 6];

            for (int r = 0; r <= rows; r++) {
                float elev = Mathf.Lerp(rowLo, 90f, r / (float)rows) * Mathf.Deg2Rad;
                float ce = Mathf.Cos(elev), se = Mathf.Sin(elev);
                for (int s = 0; s <= Seg; s++) {
                    float ang = (s / (float)Seg) * Mathf.PI * 2f;
                    int i = r * (Seg + 1) + s;
                    dirs[i] = new Vector3(Mathf.Cos(ang) * ce, se, Mathf.Sin(ang) * ce);
                    uvs[i] = new Vector2(0.5f, 0.5f);
                }
            }
            int ti = 0;
            for (int r = 0; r < rows; r++) {
                for (int s = 0; s < Seg; s++) {
                    int a = r * (Seg + 1) + s, b = a + Seg + 1;
                    tris[ti++] = a; tris[ti++] = b; tris[ti++] = a + 1;
                    tris[ti++] = a + 1; tris[ti++] = b; tris[ti++] = b + 1;
                }
            }

            mesh = new Mesh { name = "DBZShockDome" };
            mesh.MarkDynamic();
            // At age 0 every vertex sits at 12% radius with zero alpha, so the first frame draws
            // nothing.
            Fill(0f, null);
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.colors32 = cols;
            mesh.triangles = tris;
            // The largest shell is radius × 1.025 across each side, well inside this box, so
            // bounds never need recalculating.
            float boundsSize = radius * 2.6f + 2f;      // a generous static bound
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(boundsSize, boundsSize, boundsSize));
            mr = Shockwave.MakeRenderer(gameObject, mesh);
        }

        void Fill(float age, Transform cam) {
            float p = Mathf.Clamp01(age / expand);
            float inv = 1f - p;
            float ease = 1f - inv * inv * inv * inv;
            // after the swell the shield settles with a restrained shimmer (energy holding, not erupting)
            float breathe = age > expand ? 1f + Mathf.Sin((age - expand) * 18f) * 0.025f : 1f;
            float R = radius * Mathf.Lerp(0.12f, 1f, ease) * breathe;
            float tn = age / life;
            // Full strength for the first 60% of life, then linear to zero; at 80% of life this
            // gives 0.5.
            float life01 = tn < 0.6f ? 1f : Mathf.Clamp01(1f - (tn - 0.6f) / 0.4f);
            // Also ramps in over the first 0.04 s.
            life01 *= Mathf.Clamp01(age / 0.04f);
            // Overbright by up to 1.8× at spawn, settling to 1× once fully swelled.
            float pop = 1f + inv * 0.8f;

            Vector3 center = transform.position;
            // With no camera, a point 1000 units overhead stands in as the viewer, so rim terms
            // still resolve.
            Vector3 camPos = cam ? cam.position : center + Vector3.up * 1000f;
            float camDist = (camPos - center).magnitude;
            // a dome whose surface the camera is standing inside must fade with that proximity —
            // otherwise this shell fills the whole frame and reads as a cloud of fog
            life01 *= Mathf.Lerp(0.35f, 1f, Mathf.Clamp01((camDist - R * 0.85f) / Mathf.Max(0.5f, R * 0.3f)));

            for (int i = 0; i < dirs.Length; i++) {
                Vector3 d = dirs[i];
                Vector3 pos = d * R;
                verts[i] = pos;

                // camera-facing terms: rim (glancing) light up, interior face (head-on) light down
                Vector3 toCam = camPos - (center + pos);
                float dist = toCam.magnitude;
                // Abs treats the inner and outer faces alike, so the rim also reads from inside
                // the shell.
                float facing = dist > 0.001f ? Mathf.Abs(Vector3.Dot(d, toCam / dist)) : 1f;
                float rimF = 1f - facing;
                rimF *= rimF;
                float baseGlow = 0.1f + (1f - Mathf.Abs(d.y)) * 0.12f;   // base glow, slightly brighter toward the equator
                float bright = Mathf.Min(1f, (baseGlow + rimF * 0.85f) * pop);

                // Vertices within 1.5 units of the camera vanish, reaching full alpha at 5.5
                // units.
                float fa = bright * life01 * Mathf.Clamp01((dist - 1.5f) / 4f);
                cols[i] = Shockwave.C32(Color.Lerp(color, rimColor, rimF), fa);
            }
        }

        void LateUpdate() {
            age += Time.deltaTime;
            // The object is only hidden here; destroying it is left to its owner.
            if (age >= life) {
                if (mr) mr.enabled = false;
                enabled = false;
                return;
            }
            Fill(age, Shockwave.CameraTransform());
            mesh.vertices = verts;
            mesh.colors32 = cols;
        }

        void OnDestroy() {
            if (mesh) UnityEngine.Object.Destroy(mesh);
        }
    }
}
