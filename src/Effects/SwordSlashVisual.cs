using System.Collections.Generic;
using GohanMod.Modules;
using R2API;
using RoR2;
using UnityEngine;

namespace GohanMod.Effects
{
    /// <summary>Sword-style melee slash: a pale blue crescent meshed along a circular arc,
    /// brightest in its middle and fading toward both tips, with small glints chipping off the edge and a
    /// light that follows the leading edge. Small arcs are pooled and reused between swings.</summary>
    public class SwordSlashVisual : MonoBehaviour
    {
        /// <summary>Trunks blue: a light, desaturated periwinkle.</summary>
        public static readonly Color TrunksBlue = new Color(0.55f, 0.88f, 1f);

        /// <summary>Per-swing settings. Angles are degrees from the centerline.</summary>
        public struct Arc
        {
            public Vector3 pivot;
            public Quaternion rotation;
            public float radius;
            /// <summary>Radial width of the crescent.</summary>
            public float thickness;
            public float startDeg;
            public float endDeg;
            public float sweep;
            public float fade;
            public float delay;
            public Color color;
            public float alpha;
            /// <summary>Fraction of radius gained by the arc end during the draw.</summary>
            public float grow;
            /// <summary>Glint ejection rate during the draw (glints/sec).</summary>
            public float sparkRate;
            public float sparkSize;
            public float lightRange;
            public float lightIntensity;
            /// <summary>When greater than zero an explosion of this scale lands where the arc finishes.</summary>
            public float impactScale;
        }

        private const int NormalSegments = 28;
        private const int GiantSegments = 56;
        private const int Layers = 3;
        private const int PoolCap = 24;

        private Mesh mesh;
        private MeshRenderer meshRenderer;
        private Vector3[] verts;
        private Color[] colors;
        private Vector2[] uvs;
        private int segments;
        private bool giant;
        private ParticleSystem sparks;
        private Light glow;
        private Arc arc;
        private float age;
        private float sparkAccum;
        private bool impactDone;
        private Color edgeColor;
        private Color haloColor;

        /// <summary>Tilt in degrees applied to a slash's plane toward the camera.</summary>
        private const float ViewTilt = 28f;
        /// <summary>Smaller tilt used for the giant slash.</summary>
        private const float GiantViewTilt = 22f;

        private static readonly Stack<SwordSlashVisual> pool = new Stack<SwordSlashVisual>();
        private static readonly Vector3[] comboPatterns = { new Vector3(25f, 80f, -80f), new Vector3(-25f, -80f, 80f), new Vector3(65f, -80f, 80f), new Vector3(0f, 85f, -85f) };
        /// <summary>Shuffled roll angles so consecutive barrage slashes do not repeat.</summary>
        private static readonly float[] barrageRolls = { 35f, -50f, 80f, -15f, 120f, -100f, 10f, 160f, -135f, 55f };
        private static Material haloMaterial;
        private static Material brightMaterial;

        public static void Spawn(Arc settings, bool giantArc = false)
        {
            Get(giantArc).Setup(settings);
        }

        /// <summary>Re-aims an arc's plane (never its local swing direction, so swept/trailing/cresting geometry is
        /// kept intact) so it faces the camera, tilted up or down so the arc reads clearly at the viewing distance.
        /// <paramref name="keepDeg"/> is a local angle whose point on the arc stays in place.</summary>
        private static Arc FaceCamera(Arc a, float keepDeg, float tilt)
        {
            float r = keepDeg * Mathf.Deg2Rad;
            Vector3 p = new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r)) * a.radius;
            Vector3 o = a.pivot + a.rotation * p;
            Quaternion up = a.rotation * Quaternion.Euler(-tilt, 0f, 0f);
            Quaternion down = a.rotation * Quaternion.Euler(tilt, 0f, 0f);
            Quaternion pick = up;
            // With no camera, the upward tilt is used.
            Transform camera = CameraTransform();
            if (camera)
            {
                // Choose the tilt whose plane faces the camera more squarely.
                Vector3 toCam = camera.position - o;
                if (Mathf.Abs(Vector3.Dot((down * Vector3.up), toCam)) > Mathf.Abs(Vector3.Dot((up * Vector3.up), toCam)))
                {
                    pick = down;
                }
            }
            a.rotation = pick;
            // Moves the pivot so the kept point stays at the same world position under the new
            // rotation.
            a.pivot = o - pick * p;
            return a;
        }

        private static Transform CameraTransform()
        {
            // The first rig with a scene camera wins. Otherwise it falls back to Camera.main, or
            // null when neither exists.
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
            {
                if (rig && rig.sceneCam)
                {
                    return rig.sceneCam.transform;
                }
            }
            Camera main = Camera.main;
            return main ? main.transform : null;
        }

        /// <summary>Spawns a swing tilted toward the camera about the point at its centerline.</summary>
        private static void SpawnFacing(Arc a, float tilt = ViewTilt)
        {
            Spawn(FaceCamera(a, 0f, tilt));
        }

        /// <summary>Like <see cref="FaceCamera"/> but picks the tilt from the pivot and keeps the pivot in place.</summary>
        private static Arc FaceCameraAboutPivot(Arc a, float tilt)
        {
            Quaternion up = a.rotation * Quaternion.Euler(-tilt, 0f, 0f);
            Quaternion down = a.rotation * Quaternion.Euler(tilt, 0f, 0f);
            Quaternion pick = up;
            Transform camera = CameraTransform();
            if (camera)
            {
                Vector3 toCam = camera.position - a.pivot;
                if (Mathf.Abs(Vector3.Dot((down * Vector3.up), toCam)) > Mathf.Abs(Vector3.Dot((up * Vector3.up), toCam)))
                {
                    pick = down;
                }
            }
            a.rotation = pick;
            return a;
        }

        /// <summary>Spawns a swing tilted toward the camera about its pivot.</summary>
        private static void SpawnOnBlast(Arc a, float tilt = ViewTilt, bool giantArc = false)
        {
            Spawn(FaceCameraAboutPivot(a, tilt), giantArc);
        }

        /// <summary>One combo slash at a melee target, cycling through preset swing patterns. Higher attack speed
        /// (capped) shortens the draw and fade; a finisher spawns a wider double arc.</summary>
        public static void ForMelee(CharacterBody body, Vector3 center, Vector3 dir, int index, bool finisher, float radius, float attackSpeed = 1f, Color? color = null)
        {
            if (!body)
            {
                return;
            }
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            }
            dir.Normalize();
            Color c = color ?? TrunksBlue;
            // Attack speed is clamped to [1, 2.2]. At the cap the draw shortens from 0.14 s to
            // about 0.064 s and the fade from 0.18 s to about 0.082 s.
            float speed = Mathf.Clamp(attackSpeed, 1f, 2.2f);
            float ease = 1f / speed;
            float r = Mathf.Max(0.5f, radius);
            if (finisher)
            {
                SpawnOnBlast(Make(center, Frame(dir, 90f), r, r * 0.4f, -70f, 100f, 0.18f, 0.26f, 0f, c, 1f, 0.06f, 70f, 0.35f, 7f, 4f));
                // The inner arc is smaller, fainter and 0.05 s late, with no glints or light.
                SpawnOnBlast(Make(center, Frame(dir, 90f), r * 0.8f, r * 0.25f, -60f, 95f, 0.18f, 0.22f, 0.05f, c, 0.55f, 0.06f, 0f, 0f, 0f, 0f));
                return;
            }
            // A pattern's x is the roll, y the start angle and z the end angle.
            Vector3 p = comboPatterns[Mathf.Abs(index) % comboPatterns.Length];
            SpawnOnBlast(Make(center, Frame(dir, p.x), r, r * 0.3f, p.y, p.z, 0.14f * ease, 0.18f * ease, 0f, c, 1f, 0.06f, 55f, 0.25f, 4.5f, 2.2f));
        }

        /// <summary>A counter slash just behind the body's core, swept across the facing direction.</summary>
        public static void ForCounter(CharacterBody body, Vector3 dir)
        {
            if (!body)
            {
                return;
            }
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            }
            dir.Normalize();
            Vector3 center = body.corePosition - dir * 0.4f;
            SpawnFacing(Make(center, Frame(dir, 0f), 3.6f, 1.2f, 90f, -90f, 0.10f, 0.22f, 0f, TrunksBlue, 1f, 0.1f, 70f, 0.3f, 6f, 3.5f));
        }

        /// <summary>One blow of the barrage: an expanding cut across the plane, faceted per blow so the flurry
        /// reads as distinct slashes rather than one repeated motion.</summary>
        public static void ForBarrage(CharacterBody body, Vector3 targetPos, int blow, float radius)
        {
            if (!body)
            {
                return;
            }
            Vector3 axis = targetPos - body.corePosition;
            if (axis.sqrMagnitude < 0.01f)
            {
                axis = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            }
            axis.Normalize();
            float roll = barrageRolls[Mathf.Abs(blow) % barrageRolls.Length];
            // Odd blows sweep in the opposite direction.
            bool reverse = (blow & 1) == 1;
            float r = Mathf.Max(0.5f, radius);
            SpawnOnBlast(Make(targetPos, Frame(axis, roll), r, r * 0.30f, reverse ? -75f : 75f, reverse ? 75f : -75f, 0.10f, 0.14f, 0f, TrunksBlue, 1f, 0.05f, 50f, 0.2f, 4f, 2f));
        }

        /// <summary>The barrage's closing X cut: two opposing sweeps across a fresh plane.</summary>
        public static void ForBarrageFinisher(CharacterBody body, Vector3 targetPos, float radius)
        {
            if (!body)
            {
                return;
            }
            Vector3 axis = targetPos - body.corePosition;
            if (axis.sqrMagnitude < 0.01f)
            {
                axis = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            }
            axis.Normalize();
            float r = Mathf.Max(0.5f, radius);
            SpawnOnBlast(Make(targetPos, Frame(axis, 45f), r, r * 0.35f, 85f, -85f, 0.13f, 0.30f, 0f, TrunksBlue, 1f, 0.05f, 90f, 0.35f, 8f, 5f));
            // The second cut is rolled 90° from the first and starts 0.08 s later.
            SpawnOnBlast(Make(targetPos, Frame(axis, -45f), r * 0.96f, r * 0.35f, -85f, 85f, 0.13f, 0.30f, 0.08f, TrunksBlue, 1f, 0.05f, 90f, 0.35f, 8f, 5f));
        }

        /// <summary>The rush slash: two crossing cuts, or the giant slash when <paramref name="giantSlash"/> is set.</summary>
        public static void ForRush(CharacterBody body, Vector3 center, Vector3 dir, bool giantSlash, float radius)
        {
            if (!body)
            {
                return;
            }
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            }
            dir.Normalize();
            if (giantSlash)
            {
                Giant(center, dir, TrunksBlue, radius);
                return;
            }
            float r = Mathf.Max(0.5f, radius);
            SpawnOnBlast(Make(center, Frame(dir, 20f), r, r * 0.35f, 85f, -85f, 0.12f, 0.24f, 0f, TrunksBlue, 1f, 0.05f, 80f, 0.3f, 7f, 4f));
            SpawnOnBlast(Make(center, Frame(dir, -150f), r * 0.95f, r * 0.3f, 85f, -85f, 0.12f, 0.24f, 0.08f, TrunksBlue, 1f, 0.05f, 80f, 0.3f, 7f, 4f));
        }

        /// <summary>The giant slash: one broad arc that ends on the ground with an explosion, plus a paler inner
        /// trail and a faint crest sharing its plane.</summary>
        public static void Giant(Vector3 origin, Vector3 dir, Color color, float radius)
        {
            // The giant slash aims along the horizontal part of dir. Straight up or down falls
            // back to world forward.
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude < 0.01f)
            {
                flat = Vector3.forward;
            }
            flat.Normalize();
            float r = Mathf.Max(1f, radius);
            Arc arc = FaceCameraAboutPivot(Make(origin, Frame(flat, 90f), r, r * 0.19f, 105f, -30f, 0.22f, 0.55f, 0f, color, 1f, 0.05f, 220f, r * 0.06f, r * 2f, 12f), GiantViewTilt);
            // Trail and crest reuse the tilted arc's pivot and rotation, so all three share one
            // plane.
            Arc trail = Make(arc.pivot, arc.rotation, r * 0.7f, r * 0.11f, 100f, -25f, 0.20f, 0.45f, 0.03f, Color.Lerp(color, Color.white, 0.4f), 0.8f, 0.05f, 0f, 0f, 0f, 0f);
            Arc crest = Make(arc.pivot, arc.rotation, r, r * 0.13f, 100f, -25f, 0.24f, 0.50f, 0.07f, color, 0.45f, 0f, 0f, 0f, 0f, 0f);
            // The explosion is only added when the arc is cut short at the ground.
            if (GroundEndDeg(arc, out arc.endDeg))
            {
                arc.impactScale = 3f;
            }
            // Trail and crest are grounded separately because their radii differ.
            GroundEndDeg(trail, out trail.endDeg);
            GroundEndDeg(crest, out crest.endDeg);
            Spawn(arc, giantArc: true);
            Spawn(trail, giantArc: true);
            Spawn(crest, giantArc: true);
        }

        /// <summary>Finds the angle along the arc at which it meets the ground below, refining the estimate with a
        /// second probe, and clamps it into the arc's range. False when no ground is found.</summary>
        private static bool GroundEndDeg(Arc a, out float endDeg)
        {
            endDeg = a.endDeg;
            Vector3 side = a.rotation * Vector3.right;
            Vector3 dir = a.rotation * Vector3.forward;
            // The first probe sits just past the centerline. The second probe starts from the
            // angle the first hit produced.
            float deg = -6f;
            bool grounded = false;
            for (int i = 0; i < 2; i++)
            {
                float rad = deg * Mathf.Deg2Rad;
                // This uses the same angle convention as the mesh: 0° is local +Z and positive
                // angles lean toward local +X.
                Vector3 p = a.pivot + (dir * Mathf.Cos(rad) + side * Mathf.Sin(rad)) * a.radius;
                // The ray starts half a radius above pivot height and runs 1.5 radii, so it
                // reaches ground down to one radius below the pivot.
                Vector3 from = new Vector3(p.x, a.pivot.y + a.radius * 0.5f, p.z);
                if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, a.radius * 1.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // A miss on the first probe returns false with the end unchanged. A miss on
                    // the second probe keeps the first probe's angle.
                    break;
                }
                // The probe height gives the angle because the swing frames used here put local +X
                // on the world vertical, so height above the pivot is sin(deg) times the radius.
                // The clamp keeps the angle between -30° and about 37°. For example, ground 0.25
                // radius below the pivot gives asin(-0.25), about -14.5°.
                deg = Mathf.Asin(Mathf.Clamp((hit.point.y - a.pivot.y) / a.radius, -0.5f, 0.6f)) * Mathf.Rad2Deg;
                grounded = true;
            }
            if (grounded)
            {
                // Keeps the grounded end inside the arc and at least 30° short of the start. For
                // the giant arc (105° to -30°) that is the range -30° to 75°.
                endDeg = Mathf.Clamp(deg, a.endDeg, a.startDeg - 30f);
            }
            return grounded;
        }

        /// <summary>A swing plane looking along <paramref name="forward"/>, rolled by <paramref name="roll"/> degrees
        /// about it.</summary>
        public static Quaternion Frame(Vector3 forward, float roll)
        {
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            // A near-vertical forward would make LookRotation with world up degenerate, so world
            // forward serves as up instead.
            Vector3 up = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(forward, up) * Quaternion.Euler(0f, 0f, roll);
        }

        public static Arc Make(Vector3 pivot, Quaternion rotation, float radius, float thickness, float startDeg, float endDeg, float sweep, float fade, float delay, Color color, float alpha, float grow, float sparkRate, float sparkSize, float lightRange, float lightIntensity)
        {
            return new Arc
            {
                pivot = pivot,
                rotation = rotation,
                radius = radius,
                thickness = thickness,
                startDeg = startDeg,
                endDeg = endDeg,
                sweep = Mathf.Max(0.03f, sweep),
                fade = Mathf.Max(0.03f, fade),
                delay = delay,
                color = color,
                alpha = alpha,
                grow = grow,
                sparkRate = sparkRate,
                sparkSize = sparkSize,
                lightRange = lightRange,
                lightIntensity = lightIntensity
            };
        }

        /// <summary>Freed small slashes are reused from a pool.</summary>
        private static SwordSlashVisual Get(bool giantArc)
        {
            // Giant slashes are never pooled.
            if (!giantArc)
            {
                while (pool.Count > 0)
                {
                    SwordSlashVisual reused = pool.Pop();
                    // A pooled slash whose object was destroyed compares false through Unity's
                    // null check and is discarded.
                    if (reused)
                    {
                        reused.gameObject.SetActive(true);
                        return reused;
                    }
                }
            }
            GameObject go = new GameObject(giantArc ? "DBZSwordSlashGiant" : "DBZSwordSlash");
            SwordSlashVisual slash = go.AddComponent<SwordSlashVisual>();
            slash.Build(giantArc);
            return slash;
        }

        private void Build(bool giantArc)
        {
            giant = giantArc;
            segments = giant ? GiantSegments : NormalSegments;
            // Each of segments+1 ring points has an inner and outer vertex per layer. With 28
            // segments that is 58 per layer and 174 in total; giant arcs get 114 and 342.
            int perLayer = 2 * (segments + 1);
            verts = new Vector3[perLayer * Layers];
            colors = new Color[verts.Length];
            uvs = new Vector2[verts.Length];
            mesh = new Mesh { name = "DBZSwordSlashMesh" };
            mesh.MarkDynamic();
            // The vertex arrays must be assigned before SetTriangles, which rejects indices beyond
            // the current vertex count.
            mesh.vertices = verts;
            mesh.colors = colors;
            mesh.uv = uvs;
            // One submesh per layer: halo, body and edge.
            mesh.subMeshCount = Layers;
            for (int layer = 0; layer < Layers; layer++)
            {
                // Each segment is a quad of two triangles. Culling is turned off in the materials,
                // so either face shows.
                int[] tris = new int[segments * 6];
                int baseIndex = layer * perLayer;
                for (int i = 0; i < segments; i++)
                {
                    int a = baseIndex + 2 * i;
                    int b = a + 1;
                    int d = a + 2;
                    int e = a + 3;
                    int t = i * 6;
                    tris[t] = a;
                    tris[t + 1] = d;
                    tris[t + 2] = b;
                    tris[t + 3] = b;
                    tris[t + 4] = d;
                    tris[t + 5] = e;
                }
                mesh.SetTriangles(tris, layer);
            }
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            meshRenderer = gameObject.AddComponent<MeshRenderer>();
            SlashMaterials(out Material halo, out Material edge);
            // Material order matches the submesh order. The body and edge share the bright
            // material.
            meshRenderer.sharedMaterials = new[] { halo, edge, edge };
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            meshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            sparks = GohanEffects.CreateParticles(transform, "Glints", GohanEffects.GlowMaterial, Color.white, 0f, 0.3f, 0.3f, 0f, 0.01f, true, ParticleSystemShapeType.Sphere, 0f);
            ParticleSystem.MainModule main = sparks.main;
            main.maxParticles = giant ? 300 : 40;
            glow = GohanEffects.CreateLight(transform, Color.white, 4f, 0f);
        }

        /// <summary>A soft glow material for the halo and a white line material for the body and edge, both
        /// rendered double-sided.</summary>
        private static void SlashMaterials(out Material halo, out Material bright)
        {
            // Shared across all slashes so the materials are created only once.
            if (!haloMaterial)
            {
                haloMaterial = DoubleSided(GohanEffects.GlowMaterial);
            }
            if (!brightMaterial)
            {
                brightMaterial = DoubleSided(GohanEffects.GlowLineMaterial(Color.white));
            }
            halo = haloMaterial;
            bright = brightMaterial;
        }

        private static Material DoubleSided(Material source)
        {
            // A missing source is passed through as is.
            if (!source)
            {
                return source;
            }
            // Copied so the shared source material is left untouched. A _Cull value of 0 is
            // CullMode.Off.
            Material copy = new Material(source) { name = source.name + " (SlashCullOff)" };
            if (copy.HasProperty("_Cull"))
            {
                copy.SetFloat("_Cull", 0f);
            }
            return copy;
        }

        private void Setup(Arc settings)
        {
            arc = settings;
            // A negative age holds the arc hidden until its delay has passed. Negative delays
            // count as zero.
            age = -Mathf.Max(0f, arc.delay);
            sparkAccum = 0f;
            impactDone = false;
            edgeColor = Color.Lerp(arc.color, Color.white, 0.7f);
            haloColor = arc.color;
            transform.SetPositionAndRotation(arc.pivot, arc.rotation);
            // Hidden until the first Update rebuilds the mesh, so a reused slash never shows its
            // previous swing's vertices.
            meshRenderer.enabled = false;
            glow.enabled = false;
            glow.color = arc.color;
            glow.range = Mathf.Max(0.1f, arc.lightRange);
            // Clearing first drops glints left over from the previous use before emitting again.
            sparks.Clear(true);
            sparks.Play(true);
        }

        private void Release()
        {
            // Giant slashes and anything past 24 pooled instances are destroyed instead of kept.
            if (giant || pool.Count >= PoolCap)
            {
                Destroy(gameObject);
                return;
            }
            sparks.Clear(true);
            // Deactivating stops Update until the slash is taken from the pool again.
            gameObject.SetActive(false);
            pool.Push(this);
        }

        /// <summary>
        /// A Mesh created in code is not freed along with its GameObject.
        /// </summary>
        private void OnDestroy()
        {
            if (mesh)
            {
                Destroy(mesh);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age < 0f)
            {
                return;
            }
            float total = arc.sweep + arc.fade;
            if (age >= total)
            {
                meshRenderer.enabled = false;
                glow.enabled = false;
                // The extra 0.4 s outlasts the longest glint lifetime (0.15 + 0.2 = 0.35 s), so
                // sparks finish before the object is pooled or destroyed.
                if (age >= total + 0.4f)
                {
                    Release();
                }
                return;
            }
            float headT = Mathf.Clamp01(age / arc.sweep);
            // Ease-out: the edge races out first and decelerates as it approaches the end.
            float head = 1f - (1f - headT) * (1f - headT) * (1f - headT);
            // The tail starts at 30% of the sweep and reaches the end exactly when the fade
            // finishes. With sweep 0.14 and fade 0.18, it moves from 0.042 s to 0.32 s, and
            // squaring it makes it start slowly.
            float tail = Mathf.Clamp01((age - arc.sweep * 0.3f) / (arc.sweep * 0.7f + arc.fade));
            float tailE = tail * tail;
            // fadeT runs 0 to 1 over the fade, and opacity falls with its square from alpha to 0.
            // Make keeps fade at least 0.03 s, so this never divides by zero.
            float fadeT = age > arc.sweep ? (age - arc.sweep) / arc.fade : 0f;
            float settle = (1f - fadeT * fadeT) * arc.alpha;
            // The radius grows from radius*(1-grow) to radius over the draw, then by another
            // grow/4 while fading. Radius 3 with grow 0.06 gives 2.82, then 3, then 3.045.
            float R = arc.radius * (1f + arc.grow * (head - 1f) + arc.grow * 0.25f * fadeT);
            float th = arc.thickness * (1f - 0.5f * fadeT);
            float headDeg = Mathf.Lerp(arc.startDeg, arc.endDeg, head);
            float tailDeg = Mathf.Lerp(arc.startDeg, arc.endDeg, tailE);
            float h0 = headDeg * Mathf.Deg2Rad;
            float t0 = tailDeg * Mathf.Deg2Rad;
            // Skips drawing when head and tail coincide, as at age 0 or once both reach the end,
            // or when the slash has fully faded.
            if (Mathf.Abs(h0 - t0) < 0.01f || settle <= 0.001f)
            {
                meshRenderer.enabled = false;
                glow.enabled = false;
                return;
            }
            int perLayer = 2 * (segments + 1);
            Color bodyColor = arc.color;
            for (int i = 0; i <= segments; i++)
            {
                float u = i / (float)segments;
                float ang = Mathf.Lerp(t0, h0, u);
                float sin = Mathf.Sin(ang);
                float cos = Mathf.Cos(ang);
                // Crescent envelope: thickest in the middle, thinning toward both ends.
                float env = Mathf.Sin(Mathf.PI * Mathf.Pow(u, 1.4f));
                // Smoothstep fade-in at the tail end, reaching full strength from u ≈ 0.45 onward.
                float tip = Mathf.Clamp01(u * 2.2f);
                float k = tip * tip * (3f - 2f * tip) * settle;
                float h = th * env;
                int p = 2 * i;
                // Three layers: a wide faint halo, the body, and a thin bright edge.
                Put(p, sin, cos, R - 1.5f * h - 0.05f * th, R + 0.45f * h, haloColor, k * 0.4f);
                Put(perLayer + p, sin, cos, R - h, R, bodyColor, k * 0.85f, 0f, 0.5f);
                Put(2 * perLayer + p, sin, cos, R - 0.22f * h - 0.015f * th, R + 0.1f * h + 0.015f * th, edgeColor, k);
            }
            mesh.vertices = verts;
            mesh.colors = colors;
            mesh.uv = uvs;
            mesh.RecalculateBounds();
            meshRenderer.enabled = true;

            float headRad = headDeg * Mathf.Deg2Rad;
            float hs = Mathf.Sin(headRad);
            float hc = Mathf.Cos(headRad);
            Vector3 headLocal = new Vector3(hs * R, 0f, hc * R);
            Vector3 head3 = transform.TransformPoint(headLocal);
            if (arc.lightRange > 0f)
            {
                glow.enabled = true;
                glow.transform.position = giant ? head3 + Vector3.up * 1.5f : head3;
                glow.intensity = arc.lightIntensity * settle;
            }
            // Fires once, on the first frame the head has reached the end of the sweep.
            if (arc.impactScale > 0f && !impactDone && headT >= 1f)
            {
                impactDone = true;
                GohanEffects.Spawn(GohanEffects.BigExplosion, head3, Quaternion.identity, arc.impactScale);
            }
            if (age < arc.sweep && arc.sparkRate > 0f)
            {
                // The accumulator carries fractional glints across frames. At 55 glints/s and 60
                // fps it adds about 0.92 per frame.
                sparkAccum += arc.sparkRate * Time.deltaTime;
                if (sparkAccum >= 1f)
                {
                    // Flips the tangent so glints fly in the swing's direction whether the angle
                    // increases or decreases.
                    float crawl = arc.endDeg >= arc.startDeg ? 1f : -1f;
                    Vector3 tangent = transform.TransformDirection(new Vector3(hc, 0f, -hs) * crawl);
                    Vector3 radial = transform.TransformDirection(new Vector3(hs, 0f, hc));
                    float spray = giant ? GiantViewTilt : 9f;
                    var eb = new ParticleSystem.EmitParams { applyShapeToPosition = false, startColor = edgeColor };
                    while (sparkAccum >= 1f)
                    {
                        sparkAccum -= 1f;
                        eb.position = head3 - radial * (Random.value * th * 0.6f);
                        // Glints fly forward along the swing with some outward scatter.
                        Vector3 vel = (tangent * (0.6f + Random.value * 0.6f) + radial * (Random.value * 0.4f) + Random.insideUnitSphere * 0.3f) * spray;
                        // Giant glints aimed downward are bounced upward at half speed.
                        if (giant && vel.y < 0f)
                        {
                            vel.y *= -0.5f;
                        }
                        eb.velocity = vel;
                        eb.startSize = arc.sparkSize * (0.5f + Random.value * 0.5f);
                        eb.startLifetime = 0.15f + Random.value * 0.2f;
                        sparks.Emit(eb, 1);
                    }
                }
            }
        }

        /// <summary>Writes one ring point's pair: flat vertices lying on the slash plane, one premultiplied color,
        /// and UVs across the band.</summary>
        private void Put(int i, float sin, float cos, float rIn, float rOut, Color c, float k, float vIn = 0f, float vOut = 1f)
        {
            // Clamped so a wide halo cannot cross the pivot and fold onto the opposite side of the
            // circle.
            if (rIn < 0f)
            {
                rIn = 0f;
            }
            verts[i] = new Vector3(sin * rIn, 0f, cos * rIn);
            verts[i + 1] = new Vector3(sin * rOut, 0f, cos * rOut);
            // Colors are premultiplied: RGB is scaled by the strength and alpha equals it.
            Color v = new Color(c.r * k, c.g * k, c.b * k, k);
            colors[i] = v;
            colors[i + 1] = v;
            uvs[i] = new Vector2(0.5f, vIn);
            uvs[i + 1] = new Vector2(0.5f, vOut);
        }
    }
}
