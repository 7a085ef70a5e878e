using System;
using System.Collections.Generic;
using GohanMod.Modules;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Rendering;

namespace GohanMod.Effects
{
    /// <summary>
    /// The full-body energy shield burst. The burst POPS in fast and HOLDS its shape while the guard is up,
    /// so it reads as a shield swallowing the body - a translucent, flickering shell with a bright energy rim
    /// and a halo of sparks - rather than a pulsing blob. Every hit on the body ripples it and throws sparks
    /// off the nearest rim; popping it rains color shards + a burst of light.
    /// </summary>
    public class KiShieldVisual : MonoBehaviour
    {
        /// <summary>
        /// Built once and shared by every shield; the unit radius is scaled per shield through the
        /// shell's localScale.
        /// </summary>
        private static Mesh sphereMesh;
        /// <summary>
        /// Keyed by exact color value, so two slightly different tints each build their own
        /// material.
        /// </summary>
        private static readonly Dictionary<Color, Material> shellMaterials = new Dictionary<Color, Material>();
        private static readonly Dictionary<Material, Material> loopLineMaterials = new Dictionary<Material, Material>();
        private static readonly int TintId = Shader.PropertyToID("_TintColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static Texture2D ramp;

        private RoR2.CharacterBody body;
        private GameObject bodyObject;
        private Color color;
        private float radius;

        private Transform shell;
        private MeshRenderer shellRenderer;
        private MaterialPropertyBlock block;
        private bool hasTint;
        private bool hasColor;

        private Transform rimRoot;
        private LineRenderer rimGlow;
        private LineRenderer rimCore;

        private ParticleSystem surface;
        private ParticleSystem hitSparks;
        private ParticleSystem hitGlow;
        private ParticleSystem shards;
        private ParticleSystem popGlow;
        private Light glowLight;

        private float age;
        private float flash;
        private float popAge;
        /// <summary>
        /// Starting at negative infinity lets the very first hit pass the cooldown.
        /// </summary>
        private float lastHitFlashTime = float.NegativeInfinity;
        private bool popping;

        // Track teleports - a body can move without firing OnSetPosition, so the dome is re-centred each
        // frame on the body. A step smaller than the dome rides in steadily; a clean jump is too far for
        // that, so it is marked by a vanish flash at the old spot and another where the body lands.
        private const int RimPoints = 64;
        private const float PopTime = 0.2f;
        private const float GrowTime = 0.2f;
        private const float ZipStartDistance = 2f;
        private const float ZipSettleStep = 0.05f;
        private const float ZipMaxTime = 0.15f;
        private const float AnchorDriftSpeed = 12f;
        private const float FlashCooldown = 0.08f;
        private const float BigHitFraction = 0.05f;
        private Vector3 anchor;
        private Vector3 prevCenter;
        private bool zipping;
        private float zipTime;

        /// <summary>
        /// Covers a body with the shield. A positive radius uses that size directly; zero or less derives
        /// one from the body. Returns null for a missing body or outside a game (batch mode).
        /// </summary>
        public static KiShieldVisual Create(RoR2.CharacterBody body, Color color, float radius = 0f)
        {
            if (!body || Application.isBatchMode) return null;
            GameObject host = new GameObject("DBZKiShield");
            KiShieldVisual visual = host.AddComponent<KiShieldVisual>();
            // Any radius of zero or less, including the default, falls through to the body-derived
            // size.
            visual.Build(body, color, radius > 0f ? radius : RadiusFor(body));
            return visual;
        }

        /// <summary>
        /// An instant-transmission style pop-out at a point, for a snapped-away body with no shield to
        /// fizzle. Same burst as a zip between tracked positions.
        /// </summary>
        public static void VanishPuff(Vector3 position, Color color, float scale = 1f)
        {
            KiVanishPuff.Spawn(position, color, scale);
        }

        /// <summary>The body's rough sphere radius - a little over its own size, clamped.</summary>
        private static float RadiusFor(RoR2.CharacterBody body)
        {
            float torso = Mathf.Max(body.radius, body.bestFitRadius);
            // A torso of 2 gives 2.3. A torso of 0.5 gives 0.575, which is clamped up to 1.1.
            // Anything past about 3.9 caps at 4.5.
            return Mathf.Clamp(torso * 1.15f, 1.1f, 4.5f);
        }

        /// <summary>
        /// Once the body is destroyed this falls back to the shield's own position, so the pop
        /// happens where the shield last stood.
        /// </summary>
        private Vector3 Center => body ? body.corePosition : transform.position;

        // ------------------------------------------------------------------ build

        private void Build(RoR2.CharacterBody owner, Color tint, float r)
        {
            body = owner;
            bodyObject = owner.gameObject;
            color = tint;
            radius = r;

            // Anchor and previous center start on the body, so the first frame sees no movement
            // and cannot trigger a zip.
            transform.position = anchor = prevCenter = Center;
            // 0.3 is the same start value the grow-in lerp uses, so the first drawn frame matches
            // it.
            transform.localScale = Vector3.one * 0.3f;

            Color rim = Color.Lerp(color, Color.white, 0.5f);

            // The shell: a sealed low-poly sphere with a shader that's white-hot at the rim tangent and clear
            // through the middle - a clean uniform film, never a wobbly blob - shimmered faintly over time.
            GameObject shellObject = new GameObject("Shell");
            shell = shellObject.transform;
            shell.SetParent(transform, false);
            shell.localScale = Vector3.one * radius;
            shellObject.AddComponent<MeshFilter>().sharedMesh = SphereMesh();
            shellRenderer = shellObject.AddComponent<MeshRenderer>();
            shellRenderer.sharedMaterial = ShellMaterial(color);
            shellRenderer.shadowCastingMode = ShadowCastingMode.Off;
            shellRenderer.receiveShadows = false;
            // Checked once here because the film can be any of several materials, and Apply only
            // writes properties that exist.
            hasTint = shellRenderer.sharedMaterial.HasProperty(TintId);
            hasColor = shellRenderer.sharedMaterial.HasProperty(ColorId);
            // Per-renderer overrides leave the cached shared material untouched for other shields
            // of the same color.
            block = new MaterialPropertyBlock();

            rimRoot = new GameObject("Rim").transform;
            rimRoot.SetParent(transform, false);
            rimGlow = Rim("RimGlow", LoopLineMaterial(GohanEffects.GlowLineMaterial(color)), color, 0.35f);
            rimCore = Rim("RimCore", LoopLineMaterial(GohanEffects.BeamCoreMaterial), rim, 0.07f);

            // A sparse, slow shell of glow motes - a held shield reads sparkly, not busy.
            surface = GohanEffects.CreateParticles(transform, "Surface", GohanEffects.GlowMaterial, rim,
                45f, 0.3f, 0.45f, 0f, radius, world: false);
            ParticleSystem.ShapeModule surfaceShape = surface.shape;
            surfaceShape.radiusThickness = 0f; // surface only

            hitGlow = GohanEffects.CreateParticles(transform, "HitGlow", GohanEffects.GlowMaterial, rim,
                0f, radius * 1.1f, 0.22f, 0f, 0.05f, world: true);
            hitSparks = GohanEffects.CreateParticles(transform, "HitSparks", GohanEffects.GlowMaterial, rim,
                0f, 0.22f, 0.3f, 7f, 0.2f, world: true);
            Stretch(hitSparks, 0.05f, 1.5f);

            shards = GohanEffects.CreateParticles(transform, "Shards", GohanEffects.GlowMaterial, rim,
                0f, 0.4f, 0.45f, 16f, radius, world: true);
            ParticleSystem.ShapeModule shardsShape = shards.shape;
            shardsShape.radiusThickness = 0f; // fly off the whole surface, not just the rim
            ParticleSystem.MainModule shardsMain = shards.main;
            shardsMain.gravityModifier = 0.6f; // halos drift more than they drop - never a pixel shower
            Stretch(shards, 0.04f, 2f);

            popGlow = GohanEffects.CreateParticles(transform, "PopGlow", GohanEffects.GlowMaterial, color,
                0f, radius * 3.2f, 0.25f, 0f, 0.05f, world: true);

            glowLight = GohanEffects.CreateLight(transform, color, intensity: 2f, range: radius * 4f + 3f);

            flash = 0.8f; // a soft power-up puff as the shield snaps into existence
            Vector3 center = transform.position;
            // At build time the parent scale is still 0.3, so these sparks start at 0.3 of the
            // full radius.
            float shellWorldRadius = radius * transform.localScale.x;
            // Scales with size: a 1.1 radius gives 11 sparks, 4.5 gives 45.
            int sparkCount = Mathf.RoundToInt(10f * radius);
            for (int i = 0; i < sparkCount; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                hitSparks.Emit(new ParticleSystem.EmitParams
                {
                    position = center + dir * shellWorldRadius,
                    velocity = dir * UnityEngine.Random.Range(4f, 7f),
                    applyShapeToPosition = false,
                }, 1);
            }
        }

        private LineRenderer Rim(string name, Material mat, Color c, float width)
        {
            GameObject lineHost = new GameObject(name);
            lineHost.transform.SetParent(rimRoot, false);
            LineRenderer line = lineHost.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = RimPoints;
            for (int i = 0; i < RimPoints; i++)
            {
                float angle = i * Mathf.PI * 2f / RimPoints;
                // Points sit at the shell's radius under the same parent scale, so the ring stays
                // on the shell's edge as it grows.
                line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f));
            }
            line.sharedMaterial = mat; // the same shape beams draw with - a solid glowing ring
            line.startColor = line.endColor = c;
            line.startWidth = line.endWidth = width;
            line.numCornerVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private static void Stretch(ParticleSystem ps, float velocityScale, float lengthScale)
        {
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = velocityScale;
            renderer.lengthScale = lengthScale;
        }

        // ------------------------------------------------------------------ hits

        private void OnEnable() { GlobalEventManager.onClientDamageNotified += OnClientDamage; }
        private void OnDisable() { GlobalEventManager.onClientDamageNotified -= OnClientDamage; }

        private void OnClientDamage(DamageDealtMessage msg)
        {
            // Only hits on this body count, and none once the shield is popping.
            if (popping || msg == null || !bodyObject || msg.victim != bodyObject) return;
            if (msg.damage <= 0f) return;
            // Rapid small hits are throttled, while a hit worth a fair slice of the body's health
            // always lands so the big pulses stay readable.
            bool bigHit = body && msg.damage > body.maxHealth * BigHitFraction;
            if (!bigHit && Time.time - lastHitFlashTime < FlashCooldown) return;
            lastHitFlashTime = Time.time;
            Flash(msg.position, 1f);
        }

        /// <summary>A jolt with no hit to react to, sparking off a random spot on the rim.</summary>
        public void Flash()
        {
            Flash(Center + UnityEngine.Random.onUnitSphere * radius, 1f);
        }

        /// <summary>A jolt toward the hit - the shell flares and snaps back, and a burst of sparks flicks off
        /// the nearest rim. The flare is a Max, never an add, so pulses don't pile up.</summary>
        public void Flash(Vector3 hitPosition, float strength)
        {
            if (popping) return;
            // Strength is clamped to 0..2, so flash never exceeds 2 from this path.
            flash = Mathf.Max(flash, Mathf.Clamp(strength, 0f, 2f));

            Vector3 center = Center;
            Vector3 dir = hitPosition - center;
            // A hit at the exact center has no direction, so a random one stands in rather than
            // normalizing a zero vector.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : UnityEngine.Random.onUnitSphere;
            // Uses the parent's current scale as well, so sparks land on the visible surface even
            // mid-grow.
            Vector3 onSurface = center + dir * radius * transform.localScale.x;
            hitGlow.Emit(new ParticleSystem.EmitParams { position = onSurface, applyShapeToPosition = false }, 1);
            for (int i = 0; i < 10; i++)
            {
                Vector3 spark = (dir + UnityEngine.Random.insideUnitSphere * 0.6f).normalized;
                hitSparks.Emit(new ParticleSystem.EmitParams
                {
                    position = onSurface,
                    velocity = spark * UnityEngine.Random.Range(4f, 7f),
                    applyShapeToPosition = false,
                }, 1);
            }
        }

        // ------------------------------------------------------------------ pop

        /// <summary>Shatters the shield - color shards, a burst of light, and the shell gone.</summary>
        public void Pop()
        {
            // Pop can be reached from LateUpdate and from callers, and only the first call counts.
            if (popping) return;
            // A body that just snapped away finishes its teleport here, so the shards burst where it is.
            if (body) TrackTeleport(Center, 0f, final: true);
            popping = true;
            popAge = 0f;

            ParticleSystem.EmissionModule emission = surface.emission;
            emission.enabled = false;
            // Snaps onto the body so the shards burst where it is now, not where the last frame
            // left the shield.
            transform.position = Center;

            // A 1.1 radius throws 20 shards, 4.5 throws 81.
            shards.Emit(Mathf.RoundToInt(18f * radius));
            popGlow.Emit(1);
            hitSparks.Emit(12);
            flash = 1.5f;

            // 0.8 s outlasts both the 0.2 s shell fade and the 0.35 s light fade.
            Destroy(gameObject, 0.8f);
        }

        // ------------------------------------------------------------------ teleport tracking

        /// <summary>
        /// Marks a body that jumped from one spot to another without a frame of travel in between. Small
        /// steps ride in frame to frame; a clean jump puffs at the old spot, and once the body has gone
        /// still (or the zip runs out of time) it puffs again where the body rests. dt is 0 for a final
        /// placement that must not chase anything.
        /// </summary>
        private void TrackTeleport(Vector3 center, float dt, bool final)
        {
            Vector3 move = center - prevCenter;
            prevCenter = center;

            Vector3 toBody = center - anchor;
            // Horizontal distance only, so jumping or falling straight down never counts as a
            // teleport.
            toBody.y = 0f;
            if (!zipping)
            {
                if (toBody.sqrMagnitude > ZipStartDistance * ZipStartDistance)
                {
                    // Vanish puff at the old anchor. radius / 1.6 maps 1.1 to about 0.69 and 4.5
                    // to about 2.81.
                    KiVanishPuff.Spawn(anchor, color, radius / 1.6f);
                    flash = Mathf.Max(flash, 1.2f);
                    zipping = true;
                    zipTime = 0f;
                }
                else
                {
                    // Step-sized movement is ridden in: the anchor only follows a body moving slower
                    // than the drift speed.
                    Vector3 drift = move;
                    drift.y = 0f;
                    // At 60 fps this is about 0.2 units per frame. Faster movement leaves the
                    // anchor behind until the body is 2 units clear and a zip starts.
                    float catchUp = AnchorDriftSpeed * dt;
                    if (drift.sqrMagnitude <= catchUp * catchUp)
                        anchor = center;
                    return;
                }
            }
            else
            {
                zipTime += dt;
            }

            // zipTime > 0 keeps the frame that starts a zip from also ending it. Only a final call
            // can puff twice at once.
            bool settled = zipTime > 0f && move.sqrMagnitude < ZipSettleStep * ZipSettleStep;
            if (final || settled || zipTime >= ZipMaxTime)
            {
                KiVanishPuff.Spawn(center, color, radius / 1.6f);
                flash = Mathf.Max(flash, 1.2f);
                zipping = false;
                anchor = center;
            }
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            age += dt;
            // Drains 4 per second: a flash of 1 is gone in 0.25 s, a flash of 2 in 0.5 s.
            flash = Mathf.Max(0f, flash - dt * 4f);

            if (!popping)
            {
                // A vanished body pops the shield rather than leaving it floating.
                if (!body || !bodyObject)
                {
                    Pop();
                    return;
                }

                Vector3 center = Center;
                TrackTeleport(center, dt, final: false);
                transform.position = center;

                // Burst in: a back-out pop in the first instant, then a hold at full size.
                float grow = Mathf.Clamp01(age / GrowTime) - 1f;
                // An ease-out-back curve: 0 at the start and 1 at GrowTime. At half of GrowTime it
                // overshoots to about 1.088, giving a scale of about 1.06.
                float popBack = 1f + 2.70158f * grow * grow * grow + 1.70158f * grow * grow;
                float wiggle = 1f + Mathf.Sin(age * 9f) * 0.025f + flash * 0.06f;
                // Unclamped so the overshoot above 1 actually swells the shield past full size.
                transform.localScale = Vector3.one * Mathf.LerpUnclamped(0.3f, 1f, popBack) * wiggle;

                float shimmer = 0.55f + Mathf.Sin(age * 9f) * 0.1f + flash * 0.9f;
                Apply(shellAlpha: shimmer, rimScale: 1f + flash * 1.2f);
                if (glowLight) glowLight.intensity = 2f + Mathf.Sin(age * 9f) * 0.4f + flash * 6f;
            }
            else
            {
                popAge += dt;
                float t = Mathf.Clamp01(popAge / PopTime);
                // Swells from 1 to 1.4 over PopTime while fading.
                transform.localScale = Vector3.one * (1f + t * 0.4f);
                float fade = 1f - t;
                // At the end of PopTime both values reach 0, which hides the shell and turns the
                // rim off.
                Apply((0.6f + flash) * fade, (1f + flash) * fade);
                if (shellRenderer) shellRenderer.enabled = fade > 0f;
                // Light drops from 9 to 0 over 0.35 s, outlasting the shell fade.
                if (glowLight) glowLight.intensity = 9f * (1f - Mathf.Clamp01(popAge / 0.35f));
            }

            FaceCamera();
        }

        private void Apply(float shellAlpha, float rimScale)
        {
            // Flash brightens by up to 4x at flash 2. This also scales alpha, so alpha is set
            // after.
            Color shellColor = color * (1f + flash * 1.5f);
            shellColor.a = Mathf.Clamp01(shellAlpha);
            // Reads the block first so values set elsewhere on it are kept.
            shellRenderer.GetPropertyBlock(block);
            if (hasTint) block.SetColor(TintId, shellColor);
            if (hasColor) block.SetColor(ColorId, shellColor);
            shellRenderer.SetPropertyBlock(block);

            // Below 0.01 the rim is switched off rather than drawn as a hairline.
            bool rimOn = rimScale > 0.01f;
            rimGlow.enabled = rimCore.enabled = rimOn;
            if (!rimOn) return;
            rimGlow.widthMultiplier = rimScale;
            rimCore.widthMultiplier = rimScale;
        }

        /// <summary>
        /// The rim is a ring drawn flat in its own plane, then turned to face the camera, so it reads as a
        /// clean sphere silhouette from any angle.
        /// </summary>
        private void FaceCamera()
        {
            Camera cam = SceneCamera();
            if (!cam) return;
            Vector3 toCamera = cam.transform.position - transform.position;
            // LookRotation needs a non-zero direction, so a camera sitting on the center is
            // skipped.
            if (toCamera.sqrMagnitude < 0.0001f) return;
            // The ring lies in its local XY plane; pointing local forward away from the camera
            // turns that plane to face it.
            rimRoot.rotation = Quaternion.LookRotation(-toCamera, cam.transform.up);
            // Pulled 0.02 toward the camera so the ring sits just ahead of the shell's edge rather
            // than level with it.
            rimRoot.position = transform.position + toCamera.normalized * 0.02f;
        }

        // The gameplay camera, not just the first enabled Camera in the scene.
        private static Camera SceneCamera()
        {
            var controllers = CameraRigController.readOnlyInstancesList;
            for (int i = 0; i < controllers.Count; i++)
            {
                CameraRigController rig = controllers[i];
                if (rig && rig.sceneCam) return rig.sceneCam;
            }
            // Camera.main can be null too; FaceCamera then skips the turn.
            return Camera.main;
        }

        // ------------------------------------------------------------------ shared assets

        // A line drawn as a closed loop shows a seam where its texture runs out. So the ring (and the
        // ring of a vanish puff) uses a copy of the source material with the texture held constant
        // along the line, which leaves nothing to break at the seam.
        internal static Material LoopLineMaterial(Material source)
        {
            if (!source) return source;
            Material loop;
            // A cached copy that Unity has destroyed fails the truth test and is rebuilt.
            if (loopLineMaterials.TryGetValue(source, out loop) && loop) return loop;

            loop = new Material(source) { name = source.name + " (Loop)" };
            if (loop.HasProperty(MainTexId))
            {
                // A zero U scale makes every point along the line sample the same column, here u =
                // 0.5.
                loop.SetTextureScale(MainTexId, new Vector2(0f, 1f));  // no variation along the line
                loop.SetTextureOffset(MainTexId, new Vector2(0.5f, 0f)); // sample the middle of the texture
            }
            loopLineMaterials[source] = loop;
            return loop;
        }

        // One shell material per energy color, tinted off a translucent shield film - the shield reads
        // as a thin membrane over the body, never a solid slab.
        private static Material ShellMaterial(Color tint)
        {
            Material cached;
            if (shellMaterials.TryGetValue(tint, out cached) && cached) return cached;

            string path = null;
            // The first film that loads wins. If none loads, the soft glow material is used.
            foreach (string candidate in new string[] { "RoR2/Base/GainArmor/matElephantShield.mat", "RoR2/Base/Common/matEnergyShield.mat", "RoR2/Base/Captain/matCaptainBodyArmorShield.mat" })
            {
                if (GohanAssets.Load<Material>(candidate)) { path = candidate; break; }
            }
            cached = GohanAssets.TintedMaterial(
                path ?? "RoR2/Base/Common/VFX/matGlow1Soft.mat", tint);
            // Wire the rim ramp in ourselves, so the rim reads the same whichever film was picked.
            if (cached.HasProperty("_RemapTex")) cached.SetTexture("_RemapTex", Ramp());
            shellMaterials[tint] = cached;
            return cached;
        }

        // A transparent -> white ramp for the rim shader.
        private static Texture2D Ramp()
        {
            if (ramp) return ramp;
            // 64 texels wide, left transparent black to right opaque white.
            ramp = new Texture2D(RimPoints, 1, TextureFormat.RGBA32, mipChain: false);
            ramp.wrapMode = TextureWrapMode.Clamp;
            ramp.filterMode = FilterMode.Bilinear;
            for (int i = 0; i < RimPoints; i++)
            {
                float g = i / (RimPoints - 1f);
                // Alpha rises faster than brightness and is full from about 71% of the way along.
                ramp.SetPixel(i, 0, new Color(g, g, g, Mathf.Clamp01(g * 1.4f)));
            }
            // Frees the CPU copy; the texture is cached, so it is never written again.
            ramp.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return ramp;
        }

        // A closed unit UV sphere built by hand, with outward normals.
        private static Mesh SphereMesh()
        {
            if (sphereMesh) return sphereMesh;

            const int rings = 20;
            const int segments = 32;
            // One extra column repeats the seam so U runs 0 to 1 without wrapping: 21 × 33 = 693
            // vertices and 3840 triangle indices.
            Vector3[] vertices = new Vector3[(rings + 1) * (segments + 1)];
            Vector2[] uvs = new Vector2[vertices.Length];
            Color32[] colors = new Color32[vertices.Length];
            int[] triangles = new int[rings * segments * 6];

            int v = 0;
            for (int ring = 0; ring <= rings; ring++)
            {
                float phi = ring * Mathf.PI / rings;
                float sy = Mathf.Cos(phi); // 1 at the pole, -1 at the other pole
                float sr = Mathf.Sin(phi);
                for (int seg = 0; seg <= segments; seg++)
                {
                    float theta = seg * Mathf.PI * 2f / segments;
                    vertices[v] = new Vector3(Mathf.Cos(theta) * sr, sy, Mathf.Sin(theta) * sr);
                    uvs[v] = new Vector2(seg / (float)segments, 1f - ring / (float)rings);
                    colors[v] = new Color32(255, 255, 255, 255);
                    v++;
                }
            }
            int index = 0;
            for (int ring = 0; ring < rings; ring++)
            {
                for (int seg = 0; seg < segments; seg++)
                {
                    int a = ring * (segments + 1) + seg;
                    int b = a + segments + 1;
                    triangles[index++] = a;
                    triangles[index++] = a + 1;
                    triangles[index++] = b;
                    triangles[index++] = a + 1;
                    triangles[index++] = b + 1;
                    triangles[index++] = b;
                }
            }

            sphereMesh = new Mesh { name = "DBZKiShieldSphere", vertices = vertices, uv = uvs, triangles = triangles };
            sphereMesh.normals = vertices; // a unit sphere's normals are its positions
            sphereMesh.colors32 = colors;
            sphereMesh.RecalculateBounds();
            return sphereMesh;
        }
    }
}
