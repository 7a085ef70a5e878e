using System.Collections.Generic;
using GohanMod.Modules;
using RoR2.Projectile;
using UnityEngine;

namespace GohanMod.Effects
{
    /// <summary>
    /// Ball-like replacement ghost for a Ki projectile. Reads top-down: a bright
    /// core in a translucent halo, streaked back along the direction of travel.
    ///
    /// Every glow layer is its own particle system over the one shared glow
    /// material, the wisps are a separate emitter, and the size comes from the
    /// sprite layers while the transform stays at 1x.
    ///
    /// Ghosts are templates, kept as children of an inactive root.
    /// </summary>
    public static class KiOrb
    {
        /// <summary>Rapid emitters (handgun, flurry).</summary>
        public const float Small = 0.5f;
        /// <summary>Ordinary bolts.</summary>
        public const float Medium = 0.7f;
        /// <summary>Slow specials.</summary>
        public const float Large = 1.4f;

        /// <summary>Core pop lifetime.</summary>
        private const float BodyLifetime = 0.5f;
        /// <summary>Core pop emission rate.</summary>
        private const float BodyRate = 14f;
        /// <summary>The core pops render at this share of the ball's colour, not full, so the overlapping additive layers do not blow out.</summary>
        private const float BodyAlpha = 0.4f;

        /// <summary>Every distinct template, keyed by colour, size, impact radius and tones.</summary>
        private static readonly Dictionary<string, GameObject> ghosts = new Dictionary<string, GameObject>();
        private static GameObject templateRoot;

        public static GameObject Ghost(Color color, float size, float impactRadius = 0f,
            Color? core = null, Color? halo = null, Color? rim = null)
        {
            if (!GohanEffects.GlowMaterial || !GohanEffects.BeamCoreMaterial)
            {
                return null;            // no custom assets: keep the stock projectile ghost
            }
            // Installed on the first template build, so scene-change recycling is in place before
            // any burst exists.
            KiOrbPuff.EnsureHooks();
            // Clamp before building the key, so every out-of-range size maps to the same template
            // as its clamped value and the packed size stays below 24 bits.
            size = Mathf.Clamp(size, 0.2f, 4f);
            impactRadius = Mathf.Max(0f, impactRadius);
            // The key is the packed colour and size, then the impact radius in whole centimetres,
            // then the tone suffix; a radius of 1.234 and 1.238 both give 123 and share a
            // template. Colour alpha is not part of the key.
            string key = Key(color, size) + "_" + Mathf.RoundToInt(impactRadius * 100f) + ToneKey(core, halo, rim);
            // A template destroyed by Unity compares false here, so it is rebuilt rather than
            // returned.
            if (ghosts.TryGetValue(key, out GameObject cached) && cached)
            {
                return cached;
            }
            if (!templateRoot)
            {
                templateRoot = new GameObject("GohanKiOrbTemplates");
                // Inactive, so the template's own KiOrbGhost and particle systems do not run. The
                // ghost's own active flag stays true, so an unparented copy of it runs.
                templateRoot.SetActive(false);
                // Kept across scene loads so the cached templates stay valid.
                Object.DontDestroyOnLoad(templateRoot);
            }

            var ghost = new GameObject($"GohanKiOrbGhost_{ColorUtility.ToHtmlStringRGB(color)}_{size:0.00}_{impactRadius:0.0}{ToneKey(core, halo, rim)}");
            ghost.transform.SetParent(templateRoot.transform, false);

            var pgc = ghost.AddComponent<ProjectileGhostController>();
            if (pgc.ParentProjectileDestroyedEvent == null)
            {
                pgc.ParentProjectileDestroyedEvent = new UnityEngine.Events.UnityEvent();
            }
            var vfxAttr = ghost.AddComponent<RoR2.VFXAttributes>();
            vfxAttr.vfxPriority = RoR2.VFXAttributes.VFXPriority.Always;
            vfxAttr.vfxIntensity = RoR2.VFXAttributes.VFXIntensity.Low;

            Color coreTone = core ?? Color.Lerp(color, Color.white, 0.85f);
            Color rimTone = rim ?? Color.Lerp(color, Color.white, 0.35f);
            Color haloTone = halo ?? color;
            // The halo alpha is always 0.75, whatever the colour passed in. BodyAlpha then scales
            // it to 0.3.
            haloTone.a = 0.75f;

            // One transform holds every sprite layer, so the whole ball pulses as a
            // unit. Halo first (biggest quad), core last (smallest, on top).
            var body = new GameObject("Body").transform;
            body.SetParent(ghost.transform, false);
            BodyLayer(body, "Halo", haloTone, size * 2.6f);
            BodyLayer(body, "Rim", rimTone, size * 1.5f);
            BodyLayer(body, "Core", coreTone, size * 0.85f);
            var wisps = GohanEffects.CreateParticles(ghost.transform, "Wisps",
                GohanEffects.GlowMaterial, halo.HasValue ? Color.Lerp(haloTone, rimTone, 0.5f) : rimTone,
                0f, size * 0.45f, 0.12f, size * 0.6f, size * 0.3f);
            var wispsMain = wisps.main;
            wispsMain.maxParticles = 96;
            var wispsEmission = wisps.emission;
            // Wisps come only from EmitWisps, by distance travelled.
            wispsEmission.rateOverTime = 0f;    // emitted in a trail, not continuously

            // Streaks use the glow-line material, falling back to the plain glow.
            Material streakMat = GohanEffects.GlowLineMaterial(color);
            if (!streakMat)
            {
                streakMat = GohanEffects.GlowMaterial;
            }
            var trail = Streak(ghost.transform, "Trail", streakMat, color, size * 1.1f);
            var trailCore = Streak(ghost.transform, "TrailCore", GohanEffects.BeamCoreMaterial, coreTone, size * 0.35f);

            // A bright bolt lights its surroundings.
            Light orbLight = GohanEffects.CreateLight(ghost.transform, color,
                3f + size * 6f, 3f + size * 2f);
            vfxAttr.optionalLights = new[] { orbLight };

            var kiGhost = ghost.AddComponent<KiOrbGhost>();
            kiGhost.color = color;
            kiGhost.size = size;
            kiGhost.impactRadius = impactRadius;
            kiGhost.body = body;
            kiGhost.trail = trail;
            kiGhost.trailCore = trailCore;
            kiGhost.orbLight = orbLight;
            // Kept so the pulse and OnEnable scale from the light's built intensity.
            kiGhost.baseIntensity = orbLight.intensity;
            // Includes inactive children, so OnEnable can restart every layer and the wisps.
            kiGhost.systems = ghost.GetComponentsInChildren<ParticleSystem>(true);
            kiGhost.wisps = wisps;
            // Larger balls shed fewer wisps: size 0.5 gives 3 per metre, size 1.4 gives about
            // 1.07.
            kiGhost.wispsPerMetre = 1.5f / size;

            ghosts[key] = ghost;
            return ghost;
        }

        /// <summary>
        /// One soft-glow particle layer of the ball. `size` is the sprite's world
        /// size, so the transform stays at 1x.
        /// </summary>
        private static ParticleSystem BodyLayer(Transform parent, string name, Color color, float size)
        {
            // Each layer's particles live one short lifetime at a constant size
            // (SizeOverLifetime off); a colour-over-lifetime fade keeps the pop soft.
            color.a *= BodyAlpha;
            var ps = GohanEffects.CreateParticles(parent, name,
                GohanEffects.GlowMaterial, color,
                BodyRate, size, BodyLifetime, 0f, prewarm: false);
            var main = ps.main;
            main.startSize = size;
            main.startLifetime = BodyLifetime;
            // Prewarm makes each layer start already populated, so the ball is visible on its
            // first frame.
            main.prewarm = true;
            // 14 per second times 0.5 s gives about 7 alive at once. 16 leaves headroom.
            main.maxParticles = 16;
            var sol = ps.sizeOverLifetime;
            sol.enabled = false;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var fade = new Gradient();
            // The alpha ramps in over the first 10% of the lifetime and out over the last 10%.
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f),
                                 new GradientAlphaKey(1f, 0.9f), new GradientAlphaKey(0f, 1f) });
            col.color = fade;
            return ps;
        }

        /// <summary>A streak behind the ball: it fades from a lightened body colour out to the colour and tapers in width.</summary>
        private static LineRenderer Streak(Transform parent, string name, Material mat, Color color, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            // World space, because SetStreak passes world positions for the head and tail.
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.alignment = LineAlignment.View;
            lr.widthMultiplier = width;
            // Point 0 is the head, so the width tapers to nothing at the tail.
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.Lerp(color, Color.white, BodyAlpha), 0f), new GradientColorKey(color, 1f) },
                         new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            lr.colorGradient = grad;
            lr.numCapVertices = 2;
            lr.textureMode = LineTextureMode.Stretch;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // Hidden until the ghost has travelled far enough to draw a streak.
            lr.enabled = false;
            return lr;
        }

        /// <summary>
        /// The size of a Ki attack's ghost from its attack name, since the shared
        /// projectiles know nothing about who fired them.
        /// </summary>
        public static float SizeFor(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return Medium;
            }
            string n = name.ToLowerInvariant();
            // Large names are tested first, so a name matching both lists, such as one with "ball"
            // and "storm", gets Large.
            if (n.Contains("grenade") || n.Contains("ball") || n.Contains("bomb") || n.Contains("wave"))
            {
                return Large;
            }
            // Rapid emitters get the small ghost.
            if (n.Contains("pellet") || n.Contains("flurry") || n.EndsWith("rain") || n.Contains("finger") || n.Contains("deathbeam") || n.Contains("handgun") || n.Contains("storm"))
            {
                return Small;
            }
            return Medium;
        }

        /// <summary>
        /// A disc attack, matched by its name, because the shared projectile
        /// prefabs carry no flag.
        /// </summary>
        public static bool IsDisc(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            string n = name.ToLowerInvariant();
            return n.Contains("saucer") || n.Contains("disc") || n.Contains("disk") || n.Contains("kienzan");
        }

        /// <summary>Tone hexes join the template key.</summary>
        private static string ToneKey(Color? core, Color? halo, Color? rim)
        {
            // The "-" placeholder keeps positions fixed, so a core-only tone and a halo-only tone
            // of the same colour make different keys.
            string Hex(Color? c) => c.HasValue ? ColorUtility.ToHtmlStringRGB(c.Value) : "-";
            // With no tones the suffix is empty and untoned keys are unchanged.
            return core == null && halo == null && rim == null
                ? ""
                : "_" + Hex(core) + Hex(halo) + Hex(rim);
        }

        /// <summary>
        /// Packs red, green and blue into bits 40, 32 and 24, with size in thousandths below them.
        /// Size is clamped to at most 4, so 4000 fits well under 2^24 and never reaches the blue
        /// byte. Size 0.7 gives 700. Colours that round to the same Color32 share a template.
        /// </summary>
        private static long Key(Color c, float size)
        {
            Color32 c32 = c;
            return ((long)c32.r << 40) | ((long)c32.g << 32) | ((long)c32.b << 24) | Mathf.RoundToInt(size * 1000f);
        }
    }

    /// <summary>
    /// Runtime driver for a Ki ghost instance: pulses the ball, draws its streak,
    /// emits wisps along its path and spawns the impact burst when the projectile dies.
    /// </summary>
    public class KiOrbGhost : MonoBehaviour
    {
        public Color color;
        public float size;
        public float impactRadius;
        public Transform body;
        public LineRenderer trail;
        public LineRenderer trailCore;
        public Light orbLight;
        public float baseIntensity;
        public ParticleSystem[] systems;
        public ParticleSystem wisps;
        public float wispsPerMetre = 2f;

        private ProjectileGhostController pgc;
        private UnityEngine.Events.UnityAction onParentDestroyed;
        private bool first;
        private Vector3 lastPos;
        private Vector3 dir;
        private float travelled;
        private float wispDebt;
        private float age;
        private float phase;
        private ParticleSystem.EmitParams emit;

        /// <summary>A move longer than this in one frame is a jump, not travel.</summary>
        private const float TeleportDistance = 30f;
        private const int MaxWispsPerFrame = 12;

        private void Awake()
        {
            pgc = GetComponent<ProjectileGhostController>();
            onParentDestroyed = OnParentDestroyed;
            // Each emitted wisp is offset by the emitter's shape from the path point.
            emit = new ParticleSystem.EmitParams { applyShapeToPosition = true };
            if (pgc)
            {
                if (pgc.ParentProjectileDestroyedEvent == null)
                {
                    pgc.ParentProjectileDestroyedEvent = new UnityEngine.Events.UnityEvent();
                }
                // The same stored delegate is removed in OnDestroy.
                pgc.ParentProjectileDestroyedEvent.AddListener(onParentDestroyed);
            }
        }

        private void OnDestroy()
        {
            if (pgc && pgc.ParentProjectileDestroyedEvent != null)
            {
                pgc.ParentProjectileDestroyedEvent.RemoveListener(onParentDestroyed);
            }
        }

        private void OnEnable()
        {
            // Resets every per-flight field, so a re-enabled instance starts a fresh path with no
            // streak.
            first = true;
            age = 0f;
            travelled = 0f;
            wispDebt = 0f;
            // A random phase keeps bolts fired together from pulsing in step.
            phase = Random.value * 10f;
            if (trail) { trail.enabled = false; }
            if (trailCore) { trailCore.enabled = false; }
            if (systems != null)
            {
                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem s = systems[i];
                    if (!s) continue;
                    // Clearing, then playing, restarts each system, so the prewarmed body layers
                    // fill again instead of carrying old particles.
                    s.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    s.Play(false);
                }
            }
            if (body) body.localScale = Vector3.one;
            if (orbLight) orbLight.intensity = baseIntensity;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // While the game is paused, dt is zero and the pulse and path freeze instead of
            // advancing.
            if (dt <= 0f)
            {
                return;
            }
            age += dt;

            // Visual pulse: a slow breath, a fast shimmer, and a little per-frame
            // irregularity so the ball never settles into a pure sine.
            float t = age + phase;
            float irregular = Mathf.PerlinNoise(t * 18f, phase) - 0.5f;       // ~[-0.5, 0.5]
            // The scale stays roughly between 0.88 and 1.12.
            float pulse = 1f + Mathf.Sin(t * 26f) * 0.07f + irregular * 0.10f;
            // The ball grows from half size to full over the first 0.08 s. At 0.04 s it is 0.75.
            float spawn = age < 0.08f ? Mathf.Lerp(0.5f, 1f, age / 0.08f) : 1f;
            if (body)
            {
                body.localScale = new Vector3(pulse * spawn, pulse * spawn, pulse * spawn);
            }
            if (orbLight)
            {
                orbLight.intensity = baseIntensity * (1f + irregular * 0.5f) * spawn;
            }

            Vector3 pos = transform.position;
            // The first frame has no previous position, so the direction comes from the
            // transform's facing and no streak is drawn yet.
            if (first)
            {
                first = false;
                lastPos = pos;
                dir = transform.forward;
                travelled = 0f;
                return;
            }

            Vector3 delta = pos - lastPos;
            float moved = delta.magnitude;

            // A translation this big in one frame is a jump, not movement: start a
            // fresh path with no trail.
            if (moved > TeleportDistance)
            {
                lastPos = pos;
                travelled = 0f;
                wispDebt = 0f;
                if (trail) { trail.enabled = false; }
                if (trailCore) { trailCore.enabled = false; }
                return;
            }

            // Below this the direction is not recomputed, which avoids dividing by a near-zero
            // length. A stationary ball keeps its last direction.
            if (moved > 0.0001f)
            {
                dir = delta / moved;
                travelled += moved;
                EmitWisps(lastPos, pos, moved);
            }
            lastPos = pos;

            // Streak = the distance actually travelled, capped at four sizes.
            float streak = Mathf.Min(size * 4f, travelled);
            bool draw = streak > size * 0.25f;
            SetStreak(trail, pos, streak, draw);
            SetStreak(trailCore, pos, streak * 0.6f, draw);
        }

        /// <summary>Only flips renderer.enabled on change, then lays the streak back along the travel direction.</summary>
        private void SetStreak(LineRenderer lr, Vector3 head, float len, bool show)
        {
            if (!lr) return;
            if (lr.enabled != show) { lr.enabled = show; }
            if (!show) return;
            lr.SetPosition(0, head);
            lr.SetPosition(1, head - dir * len);
        }

        /// <summary>
        /// A fixed wisp count per metre, spread along the path travelled this frame.
        /// </summary>
        private void EmitWisps(Vector3 from, Vector3 to, float moved)
        {
            if (!wisps)
            {
                return;
            }
            // The fractional remainder carries over between frames. At size 0.5 (3 per metre) and
            // 0.1 m per frame, that is 0.3 per frame, so one wisp about every third or fourth
            // frame.
            wispDebt += moved * wispsPerMetre;
            int n = (int)wispDebt;
            if (n <= 0)
            {
                return;
            }
            // The full count is subtracted before the cap below, so wisps over the cap are
            // dropped, not carried into later frames.
            wispDebt -= n;
            // A framerate spike must not dump a hundred wisps in one frame.
            if (n > MaxWispsPerFrame)
            {
                n = MaxWispsPerFrame;
            }
            for (int i = 0; i < n; i++)
            {
                // Spacing uses (i + 1) / n, so the last wisp lands on the current position and
                // none lands on the previous one, which the last frame already covered.
                emit.position = Vector3.Lerp(from, to, (i + 1f) / n);
                wisps.Emit(emit, 1);
            }
        }

        /// <summary>
        /// The bolt ended: spawn the pooled burst at its position.
        /// </summary>
        private void OnParentDestroyed()
        {
            // No burst is spawned while quitting or while this ghost's scene is unloading.
            if (KiOrbPuff.Quitting || !gameObject.scene.isLoaded)
            {
                return;
            }
            KiOrbPuff.Spawn(transform.position, color, size, impactRadius);
        }
    }

    /// <summary>
    /// The end-of-life burst for a Ki bolt: a bright flash, a soft bloom and a burst
    /// of motes at the impact site. Pooled, because bursts happen often.
    /// </summary>
    public class KiOrbPuff : MonoBehaviour
    {
        private const float Life = 0.5f;
        private const int PoolCap = 24;

        private static readonly Stack<KiOrbPuff> pool = new Stack<KiOrbPuff>();
        private static readonly List<KiOrbPuff> live = new List<KiOrbPuff>();
        private static bool hooked;

        private ParticleSystem flash, bloom, motes;
        private Light flashLight;
        private float age;
        private float peak;

        /// <summary>True once the app is quitting, so no burst is created against a dying Unity.</summary>
        public static bool Quitting { get; private set; }

        /// <summary>
        /// Tracks quitting and recycles every live puff when the active scene changes.
        /// </summary>
        public static void EnsureHooks()
        {
            if (hooked)
            {
                return;
            }
            // Set first, so the handlers are subscribed only once.
            hooked = true;
            Application.quitting += OnQuitting;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        private static void OnQuitting() => Quitting = true;

        private static void OnActiveSceneChanged(UnityEngine.SceneManagement.Scene from, UnityEngine.SceneManagement.Scene to)
        {
            // Recycle does not touch the list, so it is cleared after the loop. Without this,
            // puffs kept across the load would finish their burst in the new scene.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                KiOrbPuff puff = live[i];
                if (puff)
                {
                    puff.Recycle();
                }
            }
            live.Clear();
        }

        /// <param name="blastRadius">
        /// The splash radius of the impact the burst is sized from; 0 means a
        /// direct hit, sized from `size`.
        /// </param>
        public static void Spawn(Vector3 position, Color color, float size, float blastRadius = 0f)
        {
            if (Quitting)
            {
                return;
            }
            EnsureHooks();
            KiOrbPuff puff = null;
            // Skips pooled puffs that Unity has already destroyed.
            while (pool.Count > 0 && !puff)
            {
                puff = pool.Pop();
            }
            if (!puff)
            {
                var go = new GameObject("GohanKiOrbPuff");
                // Kept across scene loads so pooled puffs stay reusable.
                Object.DontDestroyOnLoad(go);
                puff = go.AddComponent<KiOrbPuff>();
                puff.Build();
            }
            puff.transform.position = position;
            puff.gameObject.SetActive(true);
            live.Add(puff);
            puff.Fire(color, size, blastRadius);
        }

        private void Build()
        {
            // The burst is a few particles emitted at once that pop and die on
            // their own lifetime.
            flash = GohanEffects.CreateParticles(transform, "Flash",
                GohanEffects.GlowMaterial, Color.white, 0f, 1f, 0.12f, 0f, prewarm: true);
            bloom = GohanEffects.CreateParticles(transform, "Bloom",
                GohanEffects.GlowMaterial, Color.white, 0f, 1f, 0.30f, 0f, 0.05f, prewarm: true);
            motes = GohanEffects.CreateParticles(transform, "Motes",
                GohanEffects.GlowMaterial, Color.white, 0f, 1f, 0.35f, 1f, 0.10f, prewarm: true);
            var m = motes.main;
            m.maxParticles = 32;
            // The motes' velocity is damped over their lifetime.
            var lvol = motes.limitVelocityOverLifetime;
            lvol.enabled = true;
            lvol.dampen = 0.25f;
            lvol.limit = 0f;

            flashLight = GohanEffects.CreateLight(transform, Color.white, 6f, 0f);
        }

        /// <param name="blastRadius">The splash radius of the impact; 0 = a direct hit.</param>
        private void Fire(Color color, float size, float blastRadius)
        {
            // A direct hit has no blast radius, so it sizes off `size`.
            float radius = blastRadius > 0f ? blastRadius * 2f : size * 4.2f;
            age = 0f;
            var fm = flash.main;
            fm.startColor = Color.Lerp(color, Color.white, 0.80f);
            fm.startSize = new ParticleSystem.MinMaxCurve(size * 2.4f, size * 3f);
            flash.Emit(2);

            var bm = bloom.main;
            bm.startColor = new Color(color.r, color.g, color.b, 0.85f);
            bm.startSize = new ParticleSystem.MinMaxCurve(radius * 0.72f, radius);
            bloom.Emit(3);

            var mm = motes.main;
            mm.startColor = Color.Lerp(color, Color.white, 0.35f);
            mm.startSize = new ParticleSystem.MinMaxCurve(size * 0.20f, size * 0.40f);
            // Blast radius 3 gives mote speeds of 9 to 18. A direct hit at size 0.7 gives 4.2 to
            // 8.4.
            float velocityScale = blastRadius > 0f ? blastRadius : size * 2f;
            mm.startSpeed = new ParticleSystem.MinMaxCurve(velocityScale * 3f, velocityScale * 6f);
            var shape = motes.shape;
            shape.radius = size * 0.3f;
            // Among the presets only Large reaches 1, so Large gets 14 motes and the rest get 9.
            motes.Emit(size >= 1f ? 14 : 9);

            peak = 4f + size * 3f;
            flashLight.color = color;
            // Size 0.7 with no blast gives max(8.9, 4.41) = 8.9.
            flashLight.range = Mathf.Max(4f + size * 7f, radius * 1.5f);
            flashLight.intensity = peak;
        }

        private void Update()
        {
            age += Time.deltaTime;

            // The light decays faster than the sparks, which is what makes it a flash.
            float u = Mathf.Clamp01(1f - age / 0.30f);
            flashLight.intensity = peak * (u * u);

            // The object stays live for the full 0.5 s, after the light has gone dark at 0.3 s.
            if (age < Life)
            {
                return;
            }
            // Removed here because Recycle does not touch the live list.
            live.Remove(this);
            Recycle();
        }

        private void Recycle()
        {
            if (flash)
            {
                flash.Clear(true);
            }
            if (bloom)
            {
                bloom.Clear(true);
            }
            if (motes)
            {
                motes.Clear(true);
            }
            if (flashLight)
            {
                flashLight.intensity = 0f;
            }
            gameObject.SetActive(false);
            // Beyond 24 pooled puffs, extras are destroyed rather than kept.
            if (pool.Count < PoolCap)
            {
                pool.Push(this);
            }
            else
            {
                Object.Destroy(gameObject);
            }
        }
    }
}
