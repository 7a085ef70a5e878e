/*
 * Spawns short-lived shockwave visuals: ground rings that hug the terrain, a dome with flash and
 * base rings, and combined power bursts. Each effect lives under its own root object, which is
 * destroyed on a timer. Ground and Dome both snap the position to world geometry with a downward
 * raycast. Each then builds a root carrying a ShockwaveCounter, so a shared active count caps how
 * many effects run at once, and attaches ShockRing meshes, particles and a LightFade. ShockRing
 * rebuilds its ring vertices every frame from its normalized age, while the shared ring material
 * stays fixed and fading is carried by vertex alpha.
 */
using GohanMod.Modules;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace GohanMod.Effects
{
    public static class Shockwave
    {
        /// <summary>
        /// Ground and Dome return early once this many roots are alive. PowerBurst makes separate
        /// calls that each check the cap, so near the cap a burst can come out partial.
        /// </summary>
        private const int MaxActive = 20;
        /// <summary>
        /// Count of live roots, kept by ShockwaveCounter: it goes up when each root is created and
        /// down when the root is destroyed.
        /// </summary>
        internal static int active;

        private static Material ringMaterial;
        private static Material dustMaterial;

        internal static Material RingMaterial
        {
            get
            {
                if (ringMaterial) return ringMaterial;
                // Built once and cached. Every ring renderer shares this one material, so each
                // ring fades through vertex colors rather than through material changes.
                ringMaterial = GohanAssets.TintedMaterial("RoR2/Base/Common/VFX/matGlow1Soft.mat",
                    Color.white, 2f);
                // Turning culling off draws both faces, so a ring seen from underneath still
                // shows. Each property is written only if the shader exposes it.
                if (ringMaterial.HasProperty("_Cull"))    ringMaterial.SetFloat("_Cull", (float)CullMode.Off);
                if (ringMaterial.HasProperty("_InvFade")) ringMaterial.SetFloat("_InvFade", 10f);
                return ringMaterial;
            }
        }

        internal static Material DustMaterial
        {
            get
            {
                if (dustMaterial) return dustMaterial;
                // Tries two dust materials in order, falls back to the glow material when neither
                // loads, and caches the result.
                dustMaterial = GohanAssets.Load<Material>("RoR2/Base/Common/VFX/DustNSmoke/matOpaqueDustLarge.mat")
                               ?? GohanAssets.Load<Material>("RoR2/Base/Common/VFX/DustNSmoke/matGenericDustImpactCloud.mat")
                               ?? GohanEffects.GlowMaterial;
                return dustMaterial;
            }
        }

        public static void Ground(Vector3 pos, float radius, Color color,
                                  float duration = -1f, bool dust = true, float delay = 0f,
                                  Vector3? blastCenter = null)
        {
            // Nothing is spawned in batch mode, when the active cap is reached, or for radii of
            // 0.05 or less.
            if (Application.isBatchMode || active >= MaxActive || radius <= 0.05f) return;
            // A non-positive duration is derived from the radius, capped at 30: radius 10 gives
            // 0.45 + 10 × 0.012 = 0.57 seconds.
            if (duration <= 0f) duration = 0.45f + Mathf.Min(radius, 30f) * 0.012f;

            Vector3 rayPoint, normal;
            // Looks for world geometry from 1.5 above pos down to 6 below it.
            bool grounded = SnapToGround(pos, 6f, out rayPoint, out normal);

            // With a blast center, the ring becomes the circle where a sphere of the given radius
            // around that center cuts the ground plane. The distance to the plane, dVert, gives
            // radius √(r² − dVert²), so radius 10 at dVert 6 becomes 8.
            if (blastCenter.HasValue)
            {
                Vector3 cp = blastCenter.Value;
                float dVert = grounded ? Mathf.Abs(Vector3.Dot(cp - rayPoint, normal)) : radius;
                float rem = radius * radius - dVert * dVert;
                // If the cut is too small (rem of 0.25 or less, a circle of radius 0.5 or less),
                // or no ground was hit (dVert equals radius, so rem is 0), the ring is drawn
                // unsnapped with the full radius, centered on the blast center.
                if (grounded && rem > 0.25f) radius = Mathf.Sqrt(rem);
                else { grounded = false; pos = cp; }
            }

            // A grounded root sits 0.08 along the normal above the hit and is tilted so its up
            // axis matches the surface. The flat rings are built in the root's local XZ plane.
            var root = NewRoot("DBZShockwaveGround",
                grounded ? rayPoint + normal * 0.08f : pos,
                grounded ? Quaternion.FromToRotation(Vector3.up, normal) : Quaternion.identity);

            // Radius 10 gives leadIn 3 and thick 0.5. The outer ring then grows from 1.2 to 10
            // while its width thins from 6.6 to 1.25; the brighter inner ring is narrower,
            // slightly smaller and finishes sooner.
            float leadIn = Mathf.Min(radius * 0.3f, 4f);
            float thick  = Mathf.Max(0.15f, radius * 0.05f);

            ShockRing.Add(root.transform, false, false, 64, color, 0.6f,
                          radius * 0.12f, radius, leadIn * 2.2f, thick * 2.5f, duration, delay);
            ShockRing.Add(root.transform, false, false, 64, Color.Lerp(color, Color.white, 0.6f), 1f,
                          radius * 0.10f, radius * 0.97f, leadIn * 0.55f, thick * 0.6f, duration * 0.85f, delay);

            // A delayed call, such as PowerBurst's echo, adds only the rings, which stay hidden
            // for the delay. Dust, sparks and the light come only with undelayed calls, and dust
            // also needs ground.
            if (delay <= 0f)
            {
                if (dust && grounded) KickDust(root.transform, radius, color);
                Sparks(root.transform, radius, color);
                var li = GohanEffects.CreateLight(root.transform, color, radius * 1.6f + 4f, 5f);
                li.transform.localPosition = Vector3.up * 1.0f;
                // The light starts at intensity 5 and fades out over 80% of the ring duration.
                root.AddComponent<LightFade>().Init(li, 5f, duration * 0.8f);
            }

            // The root and all its children are destroyed 1.6 seconds after the delay plus the
            // duration.
            Object.Destroy(root, duration + delay + 1.6f);
        }

        public static void Dome(Vector3 pos, float radius, Color color, float duration = 0.6f)
        {
            if (Application.isBatchMode || active >= MaxActive || radius <= 0.05f) return;
            // Duration is at least 0.25 seconds. The ground search reaches only 1.6 below pos, so
            // a dome higher up stays where it was asked.
            duration = Mathf.Max(0.25f, duration);

            bool grounded = SnapToGround(pos, 1.6f, out Vector3 gp, out Vector3 gn);
            var root = NewRoot("DBZShockwaveDome", grounded ? gp : pos, Quaternion.identity);
            // ShockDome is told whether ground was missed. Its ExpandTime later paces the base
            // ring.
            var dome = ShockDome.Add(root.transform, radius, color, duration, !grounded);
            // The flash ring grows over at most 0.45 seconds, even on longer domes.
            float expand = Mathf.Min(0.45f, duration);

            var hub = new GameObject("FlashRingHolder");
            hub.transform.SetParent(root.transform, false);
            // On ground, the flash ring is raised to 35% of the radius. It grows from 20% to 125%
            // of the radius, and ShockRing turns this vertical ring toward the camera every frame.
            hub.transform.localPosition = Vector3.up * (grounded ? radius * 0.35f : 0f);
            ShockRing.Add(hub.transform, true, true, 48, Color.Lerp(color, Color.white, 0.5f), 1f,
                          radius * 0.2f, radius * 1.25f,
                          Mathf.Min(radius * 0.25f, 3f), Mathf.Max(0.1f, radius * 0.03f), expand, 0f);

            if (grounded)
            {
                var baseRing = new GameObject("BaseRingHolder");
                baseRing.transform.SetParent(root.transform, false);
                // Placed in world space, 0.08 along the normal and tilted to the surface, because
                // the dome root itself is left untilted.
                baseRing.transform.SetPositionAndRotation(gp + gn * 0.08f, Quaternion.FromToRotation(Vector3.up, gn));
                // This ring holds full alpha until 60% of its life, and its growth ends at the
                // dome's ExpandTime, capped to the ring's own life.
                ShockRing.Add(baseRing.transform, false, false, 48, color, 0.8f,
                              radius * 0.15f, radius * 1.02f,
                              Mathf.Min(radius * 0.4f, 4f), Mathf.Max(0.2f, radius * 0.12f), duration,
                              0f, true, dome.ExpandTime);
            }

            var flash = GohanEffects.CreateParticles(root.transform, "CoreFlash", GohanEffects.GlowMaterial,
                        Color.Lerp(color, Color.white, 0.75f), 0f,
                        Mathf.Min(radius * 0.6f, 5f), 0.3f, 0f, 0.05f, false);
            flash.transform.localPosition = Vector3.up * (grounded ? 1f : 0f);
            // Two core flash particles are emitted once, 1 unit up when grounded.
            flash.Emit(2);

            var light = GohanEffects.CreateLight(root.transform, color, radius * 2.2f + 6f, 8f);
            light.transform.localPosition = Vector3.up * (grounded ? radius * 0.4f : 0f);
            // The light fades from 8 over the whole dome duration, and the root is destroyed one
            // second after that.
            root.AddComponent<LightFade>().Init(light, 8f, duration);
            Object.Destroy(root, duration + 1f);
        }

        public static void PowerBurst(Vector3 footPos, float radius, Color color,
                                      float domeDuration = 0.6f, Vector3? blastCenter = null)
        {
            Ground(footPos, radius, color, blastCenter: blastCenter);
            // The dome radius is half the burst radius, clamped to 2.5–7: radius 16 gives 7 and
            // radius 4 gives 2.5.
            Dome(footPos, Mathf.Clamp(radius * 0.5f, 2.5f, 7f), color, domeDuration);
            // Bursts of radius 12 or more add a dustless echo ring at 75% radius, 0.14 seconds
            // later, so radius 16 adds a 12-unit ring.
            if (radius >= 12f) Ground(footPos, radius * 0.75f, color, dust: false, delay: 0.14f,
                                      blastCenter: blastCenter);
        }

        private static GameObject NewRoot(string name, Vector3 pos, Quaternion rot)
        {
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(pos, rot);
            // ShockwaveCounter raises the active count in Awake, which runs inside AddComponent,
            // so the count is already up before any rings are added.
            go.AddComponent<ShockwaveCounter>();
            return go;
        }

        private static bool SnapToGround(Vector3 pos, float maxDrop, out Vector3 point, out Vector3 normal)
        {
            Vector3 origin = pos + Vector3.up * 1.5f;
            float maxDist = maxDrop + 1.5f;
            // Only world-layer colliders can be hit, and triggers are ignored.
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, maxDist, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                point  = hit.point;
                // Surfaces whose normal has a y of 0.3 or less, such as steep walls and overhangs,
                // report straight up instead, so rings placed on them stay horizontal.
                normal = hit.normal.y > 0.3f ? hit.normal : Vector3.up;
                return true;
            }
            // On a miss, the input position and world up are returned.
            point  = pos;
            normal = Vector3.up;
            return false;
        }

        private static void KickDust(Transform root, float radius, Color color)
        {
            // A dusty grey-brown takes 12% of the effect color, and alpha is reset to 0.85 after
            // the blend.
            Color c = Color.Lerp(new Color(0.55f, 0.50f, 0.44f, 0.85f), color, 0.12f);
            c.a = 0.85f;
            // Sizing uses the radius capped at 30. Radius 10 gives a rise of 2.8 and emits 22
            // particles; the count always stays within 12–48.
            float r = Mathf.Min(radius, 30f);
            float rise = Mathf.Clamp(r * 0.28f, 1.2f, 5f);
            var ps = GohanEffects.CreateParticles(root, "Dust", DustMaterial, c,
                     0f, rise, 1.1f, r * 2.2f, r * 0.15f, true, ParticleSystemShapeType.Circle, -0.04f);
            // Rotating −90° about X maps the emitter's local Z to the root's up. The circle shape,
            // which lies in the emitter's XY plane, therefore sits flat, and the local Z velocity
            // below lifts the dust.
            ps.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ps.transform.localPosition = Vector3.up * (rise * 0.35f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space   = ParticleSystemSimulationSpace.Local;
            vel.x       = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y       = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z       = new ParticleSystem.MinMaxCurve(r * 0.05f, r * 0.15f);
            var main    = ps.main;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var limitVel = ps.limitVelocityOverLifetime;
            limitVel.enabled = true;
            // Speed is damped toward r × 0.35, which is 3.5 at radius 10.
            limitVel.limit   = r * 0.35f;
            limitVel.dampen  = 0.12f;
            var size    = ps.sizeOverLifetime;
            // Particle size eases from half to 1.6 times its start size over each particle's life.
            size.size   = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.6f));
            ps.Emit(Mathf.Clamp(Mathf.RoundToInt(r * 2.2f), 12, 48));
        }

        private static void Sparks(Transform root, float radius, Color color)
        {
            // Sparks use the same radius cap and the same flat emitter; radius 10 emits 15, and
            // the count stays within 8–30.
            float r = Mathf.Min(radius, 30f);
            var ps = GohanEffects.CreateParticles(root, "KiSparks", GohanEffects.GlowMaterial,
                     Color.Lerp(color, Color.white, 0.4f), 0f, 0.3f, 0.45f, r * 2.6f, r * 0.10f,
                     true, ParticleSystemShapeType.Circle, 0.4f);
            ps.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ps.transform.localPosition = Vector3.up * 0.4f;
            var psr = ps.GetComponent<ParticleSystemRenderer>();
            // Stretch mode draws each spark as a streak along its velocity.
            psr.renderMode    = ParticleSystemRenderMode.Stretch;
            psr.velocityScale = 0.05f;
            psr.lengthScale   = 1f;
            ps.Emit(Mathf.Clamp(Mathf.RoundToInt(r * 1.5f), 8, 30));
        }

        /// <summary>Any live camera's transform, or null (dedicated server / headless).</summary>
        internal static Transform CameraTransform()
        {
            var cams = CameraRigController.readOnlyInstancesList;
            for (int i = 0; i < cams.Count; i++)
            {
                var c = cams[i];
                if (c && c.sceneCam) return c.sceneCam.transform;
            }
            // Used only when no camera rig has a scene camera.
            var main = Camera.main;
            return main ? main.transform : null;
        }

        /// <summary>
        /// Gives a runtime mesh a renderer with the shared ring material, and turns off shadows,
        /// light probes and reflection probes.
        /// </summary>
        internal static MeshRenderer MakeRenderer(GameObject go, Mesh mesh)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = RingMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return mr;
        }

        /// <summary>
        /// Channels are clamped to 0–1 and truncated to bytes, so 0.5 becomes 127. Alpha comes from
        /// a, not from c.a.
        /// </summary>
        internal static Color32 C32(Color c, float a) => new Color32(
            (byte)(Mathf.Clamp01(c.r) * 255f),
            (byte)(Mathf.Clamp01(c.g) * 255f),
            (byte)(Mathf.Clamp01(c.b) * 255f),
            (byte)(Mathf.Clamp01(a) * 255f));
    }

    /// <summary>
    /// Attached to each shockwave root; the lifetime of each instance is what the active count
    /// measures.
    /// </summary>
    internal class ShockwaveCounter : MonoBehaviour
    {
        private void Awake() => Shockwave.active++;
        /// <summary>
        /// The count never goes below zero.
        /// </summary>
        private void OnDestroy() => Shockwave.active = Mathf.Max(0, Shockwave.active - 1);
    }

    /// <summary>
    /// Fades a light with the square of its remaining life: halfway through, the intensity is a
    /// quarter of peak.
    /// </summary>
    internal class LightFade : MonoBehaviour
    {
        private Light target;
        private float peak, life, age;
        public void Init(Light light, float intensity, float duration)
        {
            target = light;
            peak = intensity;
            // Life is at least 0.05 seconds, which keeps the division in Update well defined.
            life = Mathf.Max(0.05f, duration);
        }
        private void Update()
        {
            // If the light is gone, the component simply stops.
            if (!target) { enabled = false; return; }
            age += Time.deltaTime;
            float f = 1f - Mathf.Clamp01(age / life);
            target.intensity = peak * f * f;
            // At the end, the light is switched off and the component stops; nothing is destroyed
            // here.
            if (f <= 0f) { target.enabled = false; enabled = false; }
        }
    }

    /// <summary>
    /// One expanding, fading ring band built from a dynamic mesh.
    /// </summary>
    internal class ShockRing : MonoBehaviour
    {
        /// <summary>
        /// The mesh is built in Build and owned by this ring; OnDestroy frees it.
        /// </summary>
        private Mesh mesh;
        private MeshRenderer mr;
        private Vector3[] verts;
        private Color32[] cols;
        /// <summary>
        /// Cosine and sine for each spoke are computed once, so Fill only has to scale them.
        /// </summary>
        private float[] cos, sin;
        private int seg;
        private bool vertical, billboard, holdAtEnd;
        private Color color;
        /// <summary>
        /// r0/r1 and w0/w1 are the start and end radius and the full band width. age starts below
        /// zero by the delay and counts up in seconds.
        /// </summary>
        private float peak, r0, r1, w0, w1, life, growLife, age;

        /// <summary>
        /// Creates a holder under parent with a new ring. Flat rings lie in the parent's XZ plane
        /// and vertical ones in its XY plane; billboard rings are turned toward the camera every
        /// frame.
        /// </summary>
        public static ShockRing Add(Transform parent, bool vertical, bool billboard, int segments,
                                    Color color, float peak,
                                    float startRadius, float endRadius, float startWidth, float endWidth,
                                    float life, float delay,
                                    bool holdAtEnd = false, float growTime = 0f)
        {
            var go = new GameObject(vertical ? "VerticalRing" : "GroundRing");
            go.transform.SetParent(parent, false);
            var ring = go.AddComponent<ShockRing>();
            ring.vertical   = vertical;
            ring.billboard  = billboard;
            ring.holdAtEnd  = holdAtEnd;
            ring.color      = color;
            ring.peak       = peak;
            ring.r0         = startRadius;
            ring.r1         = endRadius;
            ring.w0         = startWidth;
            ring.w1         = endWidth;
            ring.life       = Mathf.Max(0.05f, life);
            // growTime shortens only the radius and width growth and is capped at life; zero means
            // growth spans the whole life.
            ring.growLife   = growTime > 0f ? Mathf.Min(growTime, ring.life) : ring.life;
            // The negative age is the delay, and LateUpdate keeps the renderer hidden until age
            // reaches zero.
            ring.age        = -Mathf.Max(0f, delay);
            // The segment count is clamped to 8–128.
            ring.Build(Mathf.Clamp(segments, 8, 128));
            return ring;
        }

        private void Build(int segments)
        {
            seg = segments;
            // Each of the seg + 1 spokes has three vertices: inner, center and outer. The last
            // spoke repeats angle 2π, so the strip closes on its own seam vertices; 64 segments
            // give 195 vertices.
            int n = (seg + 1) * 3;
            verts = new Vector3[n];
            cols  = new Color32[n];
            cos   = new float[seg + 1];
            sin   = new float[seg + 1];
            var uvs = new Vector2[n];
            // Each segment joins two neighboring spokes with two quads (inner–center and
            // center–outer), which makes four triangles and 12 indices.
            var tris = new int[seg * 12];
            for (int i = 0; i <= seg; i++)
            {
                float a = (float)i / seg * Mathf.PI * 2f;
                cos[i] = Mathf.Cos(a);
                sin[i] = Mathf.Sin(a);
                // UVs never change: u stays 0.5 and v runs 0, 0.5, 1 across the band.
                uvs[i * 3]     = new Vector2(0.5f, 0f);
                uvs[i * 3 + 1] = new Vector2(0.5f, 0.5f);
                uvs[i * 3 + 2] = new Vector2(0.5f, 1f);
            }
            int t = 0;
            for (int i = 0; i < seg; i++)
            {
                int a = i * 3, b = (i + 1) * 3;
                for (int k = 0; k < 2; k++)
                {
                    tris[t++] = a + k;     tris[t++] = b + k;     tris[t++] = a + k + 1;
                    tris[t++] = a + k + 1; tris[t++] = b + k;     tris[t++] = b + k + 1;
                }
            }
            mesh = new Mesh { name = "DBZShockRing" };
            // Marked dynamic because LateUpdate uploads vertices and colors every frame.
            mesh.MarkDynamic();
            // Fill(0) gives the starting shape; at t = 0 the fade-in term makes every color fully
            // transparent.
            Fill(0f);
            mesh.vertices = verts;
            mesh.uv       = uvs;
            mesh.colors32 = cols;
            mesh.triangles = tris;
            // Bounds are set once, because later vertex updates never recompute them. They cover
            // the final radius plus twice the start width and a margin: radius 10 with start width
            // 6.6 gives a cube 48.4 wide.
            float rMax = r1 + w0 * 2f + 1f;
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(rMax * 2f, rMax * 2f, rMax * 2f));
            mr = Shockwave.MakeRenderer(gameObject, mesh);
            // A delayed ring starts with its renderer off.
            mr.enabled = age >= 0f;
        }

        /// <summary>
        /// Writes vertex positions and colors for normalized age t, running from 0 to 1.
        /// </summary>
        private void Fill(float t)
        {
            // Growth runs on its own clock: when growLife is half of life, t 0.5 already gives
            // lifeT 1, and the ring then stays at full size.
            float lifeT = Mathf.Clamp01(t * life / growLife);
            // Cubic ease-out: lifeT 0.5 gives e 0.875, so most of the growth happens early.
            float e = 1f - (1f - lifeT) * (1f - lifeT) * (1f - lifeT);
            float center = Mathf.Lerp(r0, r1, e);
            // Halved here to get the half-width on each side of center.
            float width  = Mathf.Lerp(w0, w1, e) * 0.5f;
            float fade;
            if (holdAtEnd)
            {
                float holdFor = 0.6f;
                // Hold mode keeps full alpha until t 0.6, then falls linearly to 0 at t 1; for
                // example, t 0.8 gives 0.5.
                fade = t < holdFor ? 1f : 1f - (t - holdFor) / (1f - holdFor);
            }
            else
            {
                // Otherwise alpha follows (1 − t)^1.5, so t 0.5 gives about 0.35.
                fade = (1f - t) * Mathf.Sqrt(1f - t);
            }
            // Both modes fade in over the first 5% of life.
            fade *= Mathf.Clamp01(t / 0.05f);
            // The inner edge is clamped at zero, so a band wider than its radius fills in as a
            // disc.
            float inner = Mathf.Max(0f, center - width);
            float outer = center + width;
            Color32 hot  = Shockwave.C32(color, peak * fade);
            Color32 edge = Shockwave.C32(color, 0f);
            for (int i = 0; i <= seg; i++)
            {
                float c = cos[i], s = sin[i];
                int b = i * 3;
                if (vertical)
                {
                    verts[b]     = new Vector3(c * inner, s * inner, 0f);
                    verts[b + 1] = new Vector3(c * center, s * center, 0f);
                    verts[b + 2] = new Vector3(c * outer,  s * outer,  0f);
                }
                else
                {
                    verts[b]     = new Vector3(c * inner, 0f, s * inner);
                    verts[b + 1] = new Vector3(c * center, 0f, s * center);
                    verts[b + 2] = new Vector3(c * outer,  0f, s * outer);
                }
                // Edges are transparent while the center carries peak × fade alpha, which gives a
                // soft band.
                cols[b]     = edge;
                cols[b + 1] = hot;
                cols[b + 2] = edge;
            }
        }

        private void LateUpdate()
        {
            // Once life runs out, both the renderer and this component are turned off; the object
            // itself is left for its root's timed Destroy.
            age += Time.deltaTime;
            if (age < 0f) return;
            if (age >= life)
            {
                if (mr) mr.enabled = false;
                enabled = false;
                return;
            }
            if (mr && !mr.enabled) mr.enabled = true;
            if (billboard)
            {
                var cam = Shockwave.CameraTransform();
                if (cam)
                {
                    Vector3 d = cam.position - transform.position;
                    // Halving the vertical offset means the ring only partly tilts toward a camera
                    // that is above or below it.
                    d.y *= 0.5f;
                    // LookRotation of −d points local Z away from the camera, so a ring in local
                    // XY faces it. Near-zero offsets are skipped.
                    if (d.sqrMagnitude > 1e-4f)
                        transform.rotation = Quaternion.LookRotation(-d, Vector3.up);
                }
            }
            Fill(age / life);
            // Only vertices and colors are re-uploaded; UVs, triangles and bounds stay as Build
            // left them.
            mesh.vertices = verts;
            mesh.colors32 = cols;
        }

        private void OnDestroy()
        {
            // A mesh created at runtime is not freed with its GameObject, so it is destroyed here.
            if (mesh) Destroy(mesh);
        }
    }
}
