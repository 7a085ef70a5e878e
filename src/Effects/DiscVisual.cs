/*
 * Builds and animates an energy saw-disc effect from code alone: procedural meshes for the toothed
 * ring and core, line renderers for the rim, particles, a light and a trail. Static factories
 * either register a projectile prefab whose ghost carries this component, or create live discs. A
 * live disc follows a character, held over the hand or centred on the body, until Throw switches
 * it to straight-line flight. Each frame Update advances spin, growth, movement and the dismissal
 * fade, then ApplySize pushes the resulting size into every renderer. Meshes, outline points,
 * materials, prefabs and the sound bank load are shared statically and built once on first use.
 */
using System.Collections.Generic;
using HG;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using GohanMod.Components;
using GohanMod.Modules;

namespace GohanMod.Effects
{
    /// <summary>The colour of each disc tier.</summary>
    public static class DiscColors
    {
        /// <summary>
        /// Tier tints; the material caches below key on these exact Color values, so each tier gets
        /// its own materials.
        /// </summary>
        public static readonly Color Krillin = new Color(1f, 0.93f, 0.45f);
        public static readonly Color Frieza = new Color(1f, 0.32f, 0.86f);
        public static readonly Color Cell = new Color(0.78f, 1f, 0.3f);
        public static readonly Color Hakai = new Color(0.62f, 0.3f, 1f);
    }

    /// <summary>
    /// The Destructo Disk as seen: a spinning saw-ring of 20 teeth around a glowing core,
    /// with rim glow lines, sparks, a halo, a light and a flight trail. It is held over the
    /// hand, placed around the body, or thrown in free flight, and fades out when dismissed
    /// or when its owner is gone.
    /// </summary>
    public class DiscVisual : MonoBehaviour
    {
        /// <summary>
        /// Ghost is the default value of the mode field, and GhostPrefab never sets mode, so its
        /// discs stay in Ghost mode. Overhead and Around follow an owner in LateUpdate. Free moves
        /// by velocity until its life runs out.
        /// </summary>
        public enum Mode { Ghost, Overhead, Around, Free }

        /// <summary>
        /// Serialized so the values set by Build are copied along when the host is cloned into a
        /// ghost prefab; unserialized fields such as mode fall back to their defaults in the clone.
        /// </summary>
        [SerializeField]
        Color color = DiscColors.Krillin;
        [SerializeField]
        float diameter = 1.3f;
        /// <summary>Degrees/second about the local up axis — fast enough to read as blades.</summary>
        [SerializeField]
        float spinSpeed = 1500f;

        /// <summary>
        /// Spin is the rotation pivot and body sits under it carrying the scale, while the rim
        /// lines sit directly under spin and get their size through scaled point positions instead.
        /// </summary>
        [SerializeField]
        Transform spin;        // rotates about local up (the face normal)
        [SerializeField]
        Transform body;        // scales with growth/size
        [SerializeField]
        LineRenderer rimGlow;  // wide glow line around the rim
        [SerializeField]
        LineRenderer rimEdge;  // thin bright line along the teeth
        [SerializeField]
        TrailRenderer trail;   // flight tail
        [SerializeField]
        Light glow;
        [SerializeField]
        ParticleSystem sparks;
        [SerializeField]
        ParticleSystem halo;   // soft aura over the whole disc
        [SerializeField]
        GameObject core;
        /// <summary>
        /// Marks projectile ghosts, which reset their age and growth on every OnEnable.
        /// </summary>
        [SerializeField]
        bool isGhost;

        /// <summary>
        /// Outline holds two points per tooth, which is why rimPoints has 40 entries.
        /// </summary>
        const int Teeth = 20;                 // # of large teeth
        const float RootRadius = 0.42f;       // radius of the root between teeth
        /// <summary>
        /// RingInner is smaller than CoreRadius, so the core plate overlaps the inner 0.05 of the
        /// tooth band.
        /// </summary>
        const float RingInner = 0.29f;        // inner radius of the toothed ring
        const float CoreRadius = 0.34f;       // the bright glowing plate's outer radius
        /// <summary>
        /// Sound events are posted on the disc's own GameObject, so they travel with it and are
        /// stopped through StopSounds.
        /// </summary>
        const string LoopSound = "Play_item_use_sawmerang_fly_loop";
        const string LoopStop = "Stop_item_use_sawmerang_fly_loop";
        const string ChargeSound = "Play_item_use_sawmerang_chargeup";
        const string ChargeStop = "Stop_item_use_sawmerang_chargeup";
        const string ThrowSound = "Play_item_use_sawmerang_throw";
        /// <summary>Maximum spin advance per frame.</summary>
        const float MaxSpinStep = 6f;
        /// <summary>
        /// Point count of the glow circle and of the rimGlow line; glowPoints must match it.
        /// </summary>
        const int GlowSegments = 48;
        const float GlowRadius = 0.47f;

        /// <summary>Auto-dismiss holds shorter than this stay silent.</summary>
        const float QuietHoldBelow = 0.2f;

        /// <summary>
        /// Per-instance buffers for the scaled rim positions; their lengths must equal Teeth * 2
        /// and GlowSegments, because ApplySize copies the whole static arrays into them.
        /// </summary>
        readonly Vector3[] rimPoints = new Vector3[40];
        readonly Vector3[] glowPoints = new Vector3[48];

        Mode mode;
        CharacterBody owner;
        GohanController gohan;
        /// <summary>
        /// age counts seconds since creation or since a ghost was re-enabled; life is the age at
        /// which a thrown disc is destroyed.
        /// </summary>
        float age;
        float life;
        float growth = 1f;      // live scale multiplier (grow-in, size-up, flicker)
        /// <summary>
        /// Starting at -1 guarantees the first ApplySize sees a size change.
        /// </summary>
        float shownSize = -1f;
        float dismissT;
        float dismissAt = -1f;  // age at which the disc dismisses itself, if positive
        float spinAngle;
        /// <summary>
        /// World units per second, used only in Free mode.
        /// </summary>
        Vector3 velocity;
        /// <summary>
        /// looping and charging record which sounds were started, so StopSounds posts each stop
        /// event only for a sound that is running.
        /// </summary>
        bool looping;
        bool charging;
        bool dismissing;
        /// <summary>
        /// Set in OnEnable so the trail reset and loop start happen in the next Update.
        /// </summary>
        bool pendingGhostStart;
        /// <summary>
        /// Quiet discs never start the charge sound or the flight loop while held.
        /// </summary>
        bool quiet;
        /// <summary>
        /// Seconds to grow from the starting growth to full; zero disables the grow-in.
        /// </summary>
        float growTime;

        const string BankName = "use_sawmerang";
        /// <summary>
        /// Bank load state is shared by all discs, and bankAttempts caps load tries at three.
        /// </summary>
        static bool bankLoaded;
        static bool bankPreloadHooked;
        static int bankAttempts;
        /// <summary>
        /// Lazily built unit-size geometry shared by all discs; per-instance copies are scaled in
        /// ApplySize.
        /// </summary>
        static Vector3[] outline;
        static Vector3[] glowCircle;
        static Mesh coreMesh;
        static Mesh ringMesh;
        /// <summary>
        /// Prefab caches keyed by name only, so a second call with the same name returns the first
        /// result whatever colour, speed or size it passes.
        /// </summary>
        static readonly Dictionary<string, GameObject> projectiles = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, GameObject> ghosts = new Dictionary<string, GameObject>();
        /// <summary>
        /// Material caches keyed by exact colour; a lerped tint such as the rim edge colour gets
        /// its own entry.
        /// </summary>
        static readonly Dictionary<Color, Material> rimMats = new Dictionary<Color, Material>();
        static readonly Dictionary<Color, Material> ringMats = new Dictionary<Color, Material>();
        static readonly Dictionary<Color, Material> coreMats = new Dictionary<Color, Material>();

        // ============================================================ factories

        /// <summary>
        /// A cached projectile per <paramref name="name"/>: a clone of the ki blast with the given
        /// speed, blast radius and hit radius, drawing a disc ghost.
        /// </summary>
        public static GameObject Projectile(string name, Color color, float speed = 90f, float blastRadius = 4f, float diameter = 1.3f)
        {
            GameObject cached;
            // The && cached test uses Unity's destroyed-object check, so a destroyed cached prefab
            // is rebuilt rather than returned.
            if (projectiles.TryGetValue(name, out cached) && cached) return cached;
            // Without the base ki blast there is nothing to clone and the caller gets null.
            if (!GohanProjectiles.KiBlast) return null;
            // Queues the bank load for RoR2Application.onLoad; ghosts also call EnsureBank when
            // they start.
            HookBankPreload();

            var go = PrefabAPI.InstantiateClone(GohanProjectiles.KiBlast, name + "Projectile", true);
            var simple = go.GetComponent<ProjectileSimple>();
            // Each component is adjusted only if the clone has it; a missing one leaves the ki
            // blast's value.
            if (simple) simple.desiredForwardSpeed = speed;
            var explosion = go.GetComponent<ProjectileImpactExplosion>();
            if (explosion) explosion.blastRadius = blastRadius;

            // The hit radius is half the diameter, so a 1.3 disc hits within 0.65 of its centre.
            GohanProjectiles.SetHitRadius(go, diameter * 0.5f);
            HitboxDebug.AttachToProjectile(go);

            var controller = go.GetComponent<ProjectileController>();
            if (controller)
            {
                // The ghost is cached under the same name, so projectile and ghost are built and
                // reused as a pair.
                controller.ghostPrefab = GhostPrefab(name, color, diameter);
                controller.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
            }
            // The prefab is cached only after all setup, so the cache never holds a
            // half-configured entry.
            ContentAddition.AddProjectile(go);
            projectiles[name] = go;
            return go;
        }

        /// <summary>A cached ghost prefab per <paramref name="name"/> carrying a disc visual.</summary>
        public static GameObject GhostPrefab(string name, Color color, float diameter = 1.3f)
        {
            GameObject cached;
            if (ghosts.TryGetValue(name, out cached) && cached) return cached;
            // The host starts inactive, so the component's OnEnable does not run while it is
            // assembled.
            var host = new GameObject(name + "DiscGhost");
            host.SetActive(false);
            host.AddComponent<ProjectileGhostController>();
            // Ghosts always spin at 1500 and get growth 0.6 from Build.
            host.AddComponent<DiscVisual>().Build(color, diameter, 1500f, true);
            // The clone becomes the stored prefab and the temporary host is destroyed.
            var ghost = PrefabAPI.InstantiateClone(host, name + "DiscGhost", false);
            ghost.SetActive(true);
            Object.Destroy(host);
            ghosts[name] = ghost;
            return ghost;
        }

        /// <summary>
        /// A disc held above the owner's hand, growing in over <paramref name="growTime"/>;
        /// with a positive <paramref name="autoDismiss"/> it dismisses itself at that age.
        /// </summary>
        public static DiscVisual Hold(CharacterBody body, Color color, float diameter = 1.2f, float growTime = 0.25f, float autoDismiss = -1f)
        {
            // Held discs ask for 1100 degrees per second, but below about 183 fps the 6-degree
            // per-frame cap in Update sets the visible rate.
            var disc = Create(color, diameter, 1100f);
            disc.mode = Mode.Overhead;
            disc.owner = body;
            // Without a GohanController, Place falls back to a point 1.4 above the body's core.
            disc.gohan = body ? body.GetComponent<GohanController>() : null;
            disc.growTime = growTime;
            // Growth starts at 0.15 and Update moves it by 0.85/growTime per second, so it reaches
            // 1 in exactly growTime; with 0.25 it passes the 0.5 loop threshold after about 0.1 s.
            disc.growth = growTime > 0f ? 0.15f : 1f;
            disc.dismissAt = autoDismiss;
            // For example, autoDismiss 0.1 makes the disc quiet, with no charge sound and no
            // flight loop; 0.3 or the default -1 plays both.
            disc.quiet = autoDismiss > 0f && autoDismiss < QuietHoldBelow;
            // Placed right away, so the disc starts at the hand rather than at the world origin.
            disc.Place();
            if (!disc.quiet)
            {
                disc.charging = true;
                Util.PlaySound(ChargeSound, disc.gameObject);
            }
            return disc;
        }

        /// <summary>
        /// A disc centred on the owner's body, without core or halo.
        /// </summary>
        public static DiscVisual Around(CharacterBody body, Color color, float diameter, float growTime = 0.15f)
        {
            // Starting at 0.2, the 0.85/growTime rate reaches full size after about 0.94 of
            // growTime.
            var disc = Create(color, diameter, 900f);
            disc.mode = Mode.Around;
            disc.owner = body;
            disc.growTime = growTime;
            disc.growth = growTime > 0f ? 0.2f : 1f;
            // Only the toothed ring, rim lines, sparks and light remain around the body; no
            // controller is looked up, because Around mode uses the core position directly.
            if (disc.core) disc.core.SetActive(false);
            if (disc.halo) disc.halo.gameObject.SetActive(false);
            disc.Place();
            return disc;
        }

        /// <summary>A free disc thrown from <paramref name="position"/> along <paramref name="direction"/>.</summary>
        public static DiscVisual Spawn(Vector3 position, Vector3 direction, Color color, float diameter, float speed, float lifetime)
        {
            // Throw runs right after Create, so the disc is in Free mode before its first Update
            // and never plays the charge sound.
            var disc = Create(color, diameter, 1500f);
            disc.transform.position = position;
            disc.Throw(direction, speed, lifetime);
            return disc;
        }

        static DiscVisual Create(Color color, float diameter, float spinSpeed)
        {
            EnsureBank();
            var go = new GameObject("DBZDestructoDisc");
            var disc = go.AddComponent<DiscVisual>();
            disc.Build(color, diameter, spinSpeed, false);
            return disc;
        }

        /// <summary>Sets the size as a fraction of full growth.</summary>
        public void SetGrowth(float fraction)
        {
            // Zeroing growTime stops Update's grow-in from overriding the set value; fraction 0.5
            // gives growth 0.575.
            growTime = 0f;
            growth = Mathf.Lerp(0.15f, 1f, Mathf.Clamp01(fraction));
        }

        /// <summary>Changes the drawn diameter.</summary>
        public void SetDiameter(float d)
        {
            // The 0.05 floor keeps the disc from collapsing to nothing; ApplySize picks up the new
            // value on the next Update.
            diameter = Mathf.Max(0.05f, d);
        }

        // ============================================================ behaviour

        public void Throw(Vector3 direction, float speed, float lifetime)
        {
            // A disc thrown after Hold is still charging, so its charge sound is stopped before
            // the throw sound.
            if (charging)
            {
                Util.PlaySound(ChargeStop, gameObject);
                charging = false;
            }
            Util.PlaySound(ThrowSound, gameObject);
            mode = Mode.Free;
            // Dropping the owner, the quiet flag and auto-dismiss detaches the disc from all
            // held-mode rules.
            owner = null;
            quiet = false;
            dismissAt = -1f;
            growTime = 0f;
            growth = 1f;
            // A near-zero direction falls back to world forward; speed is applied after
            // normalizing, so the direction's length has no effect.
            velocity = (direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward) * speed;
            // The disc faces its horizontal heading and stays level; straight-up or straight-down
            // throws face world forward instead.
            transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(velocity, Vector3.up).sqrMagnitude > 0.01f
                ? Vector3.ProjectOnPlane(velocity, Vector3.up)
                : Vector3.forward, Vector3.up);
            // life is an absolute age at least 0.05 s ahead; age 1.2 with lifetime 0.5 gives life
            // 1.7.
            life = age + Mathf.Max(0.05f, lifetime);
            if (trail)
            {
                // Clearing drops any points recorded while held, so the trail starts at the throw
                // point.
                trail.Clear();
                trail.emitting = true;
            }
            // StartLoop does nothing if the held disc already started the loop.
            StartLoop();
        }

        /// <summary>Fades the disc out in a short flare and destroys it. No-op when already
        /// dismissing.</summary>
        public void Dismiss()
        {
            // The !this test catches a call on a destroyed component.
            if (dismissing || !this) return;
            dismissing = true;
            dismissT = 0f;
            // Sounds stop when the fade begins rather than when the object is destroyed.
            StopSounds();
            // The 10-spark burst is the flare; the shrink itself happens in Update.
            if (sparks) sparks.Emit(10);
        }

        void Build(Color c, float d, float spinDegPerSec, bool asGhost)
        {
            // Build creates the whole child hierarchy, so calling it twice on one component would
            // duplicate every child.
            isGhost = asGhost;
            color = c;
            diameter = d;
            spinSpeed = spinDegPerSec;
            // whiteA is 72% of the way to white; the Krillin yellow gives roughly (1, 0.98, 0.85).
            var whiteA = Color.Lerp(c, Color.white, 0.72f);

            // Hierarchy is root (position, light, trail), then Spin (rotation), then Body (scale,
            // meshes, particles), so the light and trail never spin.
            spin = new GameObject("Spin").transform;
            spin.SetParent(transform, false);
            body = new GameObject("Body").transform;
            body.SetParent(spin, false);

            // the bright glowing plate in the centre
            core = AddMesh("Core", CoreMesh, CoreMaterial(whiteA));
            // the ring of teeth
            AddMesh("SawRing", RingMesh, RingMaterial(c));

            // glow lines around the rim
            rimGlow = RimLine("RimGlow", RimMaterial(c), c, GlowSegments);
            // The edge line has 40 points to match the tooth outline, while the glow line uses
            // GlowSegments points for its circle.
            rimEdge = RimLine("RimEdge", RimMaterial(Color.Lerp(c, Color.white, 0.6f)), Color.white, 40);

            sparks = GohanEffects.CreateParticles(body, "RimSparks", GohanEffects.GlowMaterial,
                Color.Lerp(c, Color.white, 0.45f), 45f, 0.07f, 0.22f, 2.5f, 0.5f, true, ParticleSystemShapeType.Circle);
            // Thickness 0 emits only from the circle's edge, and the 90° X rotation lays the
            // emitter circle into the disc's XZ plane.
            var shape = sparks.shape;
            shape.radiusThickness = 0f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            var sparksMain = sparks.main;
            sparksMain.maxParticles = 60;

            var haloPlane = new GameObject("HaloPlane").transform;
            haloPlane.SetParent(body, false);
            // The halo plane is turned 90° on X and its particles render in local alignment, so
            // the aura lies in the disc's plane and spins with it.
            haloPlane.localRotation = Quaternion.Euler(90f, 0f, 0f);
            halo = GohanEffects.CreateParticles(haloPlane, "Halo", GohanEffects.GlowMaterial,
                new Color(c.r, c.g, c.b, 0.18f), 40f, 0.95f, 0.3f, 0f, 0.01f, false);
            var haloMain = halo.main;
            haloMain.maxParticles = 16;
            var haloRenderer = halo.GetComponent<ParticleSystemRenderer>();
            if (haloRenderer) haloRenderer.alignment = ParticleSystemRenderSpace.Local;

            // The light hangs on the root, not on Spin; ApplySize sets its range and Update sets
            // its intensity each frame.
            glow = GohanEffects.CreateLight(transform, c, 4f, 3.5f);

            // flight trail left behind the disc as it flies
            var trailGo = new GameObject("Trail");
            // Rotated -90° about X, the trail's local Z points along the disc's up axis, so with
            // TransformZ alignment the ribbon lies flat in the disc plane.
            trailGo.transform.SetParent(transform, false);
            trailGo.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            trail = trailGo.AddComponent<TrailRenderer>();
            trail.sharedMaterial = RimMaterial(c);
            trail.alignment = LineAlignment.TransformZ;
            // A 0.07 s lifetime with a width tapering from full to zero keeps the tail short.
            trail.time = 0.07f;
            trail.minVertexDistance = 0.15f;
            trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            // white-hot at the disc fading to the colour and clear
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(whiteA, 0f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(0.55f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = grad;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            // Ghosts emit from the start; live discs emit only after Throw.
            trail.emitting = asGhost;

            // Ghosts start at 0.6, and Ghost mode grows them back to 1 at 6 per second, in about
            // 0.07 s.
            growth = asGhost ? 0.6f : growth;
            // force bypasses the small-change check, so every renderer gets its size on creation.
            ApplySize(force: true);
        }

        GameObject AddMesh(string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            // Meshes go under body, so body.localScale sizes them while their vertices stay
            // unit-size.
            go.transform.SetParent(body, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return go;
        }

        LineRenderer RimLine(string name, Material mat, Color c, int points)
        {
            var go = new GameObject(name);
            // Rim lines go under spin, not body, so they rotate with the teeth but are not scaled;
            // ApplySize scales their points and widths instead.
            go.transform.SetParent(spin, false);
            var line = go.AddComponent<LineRenderer>();
            // Local-space points follow the spin transform as it turns.
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = points;
            line.sharedMaterial = mat;
            line.startColor = c;
            line.endColor = c;
            line.numCornerVertices = 0;
            // View alignment keeps the line facing the camera however the disc is tilted.
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        void ApplySize(bool force = false)
        {
            // Diameter 1.3 at growth 1 gives size 1.3, glow width 0.143, edge width 0.0455, trail
            // width 0.325 and light range 6.9.
            float size = diameter * growth;
            // Changes under 0.001 are skipped, so renderers are left alone while the size is
            // steady.
            if (!force && Mathf.Abs(size - shownSize) < 0.001f) return;
            shownSize = size;
            if (body) body.localScale = Vector3.one * size;
            Vector3[] o = Outline;
            for (int i = 0; i < o.Length; i++) rimPoints[i] = o[i] * size;
            Vector3[] g = GlowCircle;
            for (int i = 0; i < g.Length; i++) glowPoints[i] = g[i] * size;
            if (rimGlow)
            {
                rimGlow.SetPositions(glowPoints);
                rimGlow.widthMultiplier = size * 0.11f;
            }
            if (rimEdge)
            {
                rimEdge.SetPositions(rimPoints);
                rimEdge.widthMultiplier = size * 0.035f;
            }
            if (trail) trail.widthMultiplier = size * 0.25f;
            if (glow) glow.range = 3f + size * 3f;
        }

        void OnEnable()
        {
            // pooled ghosts restart small and from age 0 every time they are re-enabled
            if (isGhost)
            {
                // Reuse resets age, which restarts the flicker phase, and growth, so the ghost
                // regrows from 0.6 in Ghost mode.
                age = 0f;
                growth = 0.6f;
                pendingGhostStart = true;
            }
        }

        /// <summary>
        /// Disabling stops any running sounds, including for ghosts that are disabled and reused.
        /// </summary>
        void OnDisable() => StopSounds();

        void Update()
        {
            float dt = Time.deltaTime;
            // A ghost re-enabled since the last frame clears its old trail points, makes sure the
            // bank is loaded and starts its flight loop, once per enable.
            if (pendingGhostStart)
            {
                pendingGhostStart = false;
                if (trail)
                {
                    trail.Clear();
                    trail.emitting = true;
                }
                EnsureBank();
                StartLoop();
            }
            age += dt;
            // At 60 fps, 1500 deg/s would be 25° a frame, so the cap makes the disc turn 6° per
            // frame; the angle wraps into 0–360.
            spinAngle = (spinAngle + Mathf.Min(spinSpeed * dt, MaxSpinStep)) % 360f;
            if (spin) spin.localRotation = Quaternion.Euler(0f, -spinAngle, 0f);

            switch (mode)
            {
                case Mode.Ghost:
                    // Ghosts grow from their reset 0.6 to 1 at 6 per second.
                    growth = Mathf.MoveTowards(growth, 1f, dt * 6f);
                    break;
                case Mode.Free:
                    // Free discs move in a straight line; nothing here tests for hits.
                    transform.position += velocity * dt;
                    // Reaching the lifetime destroys the disc at once, without the dismissal
                    // flare.
                    if (age >= life)
                    {
                        Destroy(gameObject);
                        return;
                    }
                    var remaining = life - age;
                    // The last 0.15 s shrinks the disc linearly, down to a floor of 0.05; with
                    // 0.075 s left growth is 0.5.
                    if (remaining < 0.15f) growth = Mathf.Max(0.05f, remaining / 0.15f);
                    break;
                default:
                    // Held discs grow in over growTime, and losing the owner, for example a
                    // destroyed body, starts a dismissal.
                    if (growTime > 0f)
                        growth = Mathf.MoveTowards(growth, 1f, dt * 0.85f / growTime);
                    if (!owner && !dismissing) Dismiss();   // host gone (died, swapped)
                    break;
            }

            // auto-dismiss age reached
            if (dismissAt > 0f && age >= dismissAt && !dismissing)
                Dismiss();

            // slight size flicker; dismissal fades it out over 80 ms
            float flicker = 1f + Mathf.Sin(age * 47f) * 0.025f;
            // The flicker swings ±2.5% with a period of about 0.13 s; during dismissal it scales
            // down linearly, so 40 ms in gives half size.
            if (dismissing)
            {
                dismissT += dt;
                flicker *= Mathf.Clamp01(1f - dismissT / 0.08f);
                if (dismissT >= 0.08f)
                {
                    Destroy(gameObject);
                    return;
                }
            }
            // Light intensity reaches its full 3.5 once growth passes about 0.71 (1/1.4), so the
            // light dims only while the disc is small.
            if (glow) glow.intensity = 3.5f * flicker * Mathf.Clamp01(growth * 1.4f);
            // The flicker is applied to growth only for ApplySize and then undone, so it never
            // accumulates into the stored growth.
            var grown = growth;
            growth *= flicker;
            ApplySize();
            growth = grown;
        }

        void LateUpdate()
        {
            // follow the owner every frame for the owner-bound modes
            if (mode == Mode.Overhead || mode == Mode.Around) Place();
        }

        void Place()
        {
            // With no owner, the disc keeps its last position until the dismissal in Update
            // destroys it.
            if (!owner) return;
            var root = owner.corePosition;
            Vector3 position;
            if (mode == Mode.Around)
            {
                position = root;
            }
            else
            {
                // GetHandPosition is called with a ray pointing up from the core; without a
                // controller, the point is 1.4 above the core.
                var hand = gohan ? gohan.GetHandPosition(true, new Ray(root, Vector3.up)) : root + Vector3.up * 1.4f;
                // keep the disc at least 1.05 above the body's core
                position = hand + Vector3.up * (0.12f + diameter * growth * 0.08f);
                // The lift above the hand grows with size: diameter 1.2 at growth 1 sits 0.12 +
                // 0.096 = 0.216 above it before the floor clamp.
                var floor = root.y + 1.05f;
                if (position.y < floor) position.y = floor;
            }
            // Identity rotation keeps held discs level in world space whichever way the owner
            // faces.
            transform.SetPositionAndRotation(position, Quaternion.identity);
        }

        void StartLoop()
        {
            // The looping flag makes StartLoop idempotent, so FixedUpdate, Throw and the ghost
            // start can all call it.
            if (looping) return;
            looping = true;
            Util.PlaySound(LoopSound, gameObject);
        }

        void StopSounds()
        {
            // Each flag is cleared before its stop event is posted, so a second call does nothing.
            if (looping)
            {
                looping = false;
                Util.PlaySound(LoopStop, gameObject);
            }
            if (charging)
            {
                charging = false;
                Util.PlaySound(ChargeStop, gameObject);
            }
        }

        /// <summary>
        /// Destruction, whether by lifetime or by fade, also stops the sounds.
        /// </summary>
        void OnDestroy() => StopSounds();

        /// <summary>
        /// Starts the flight loop for held discs once they have grown past half size, unless
        /// they are quiet or dismissing.
        /// </summary>
        void FixedUpdate()
        {
            // Free and Ghost discs start their loop elsewhere, in Throw and in the ghost start.
            if (mode != Mode.Overhead && mode != Mode.Around) return;
            if (!quiet && !looping && !dismissing && growth > 0.5f) StartLoop();
        }

        static void HookBankPreload()
        {
            // Hooks onLoad at most once, and not at all once the bank is loaded.
            if (bankPreloadHooked || bankLoaded) return;
            bankPreloadHooked = true;
            RoR2Application.onLoad += EnsureBank;
        }

        static void EnsureBank()
        {
            // After three failed tries, later calls return without trying or logging again.
            if (bankLoaded || bankAttempts >= 3) return;
            bankAttempts++;
            try
            {
                // AK_BankAlreadyLoaded counts as success, so a bank already loaded elsewhere stops
                // further attempts.
                var result = AkSoundEngine.LoadBank(BankName, out uint _);
                if (result == AKRESULT.AK_Success || result == AKRESULT.AK_BankAlreadyLoaded)
                    bankLoaded = true;
                else
                    GohanPlugin.Log.LogWarning($"[Gohan] Destructo Disk sound bank {BankName}: {result}");
            }
            catch (System.Exception e)
            {
                // Exceptions from the sound engine are logged and count as an attempt rather than
                // reaching the caller.
                GohanPlugin.Log.LogWarning($"[Gohan] Destructo Disk sound bank {BankName}: {e.Message}");
            }
        }

        // ============================================================ meshes/materials

        /// <summary>The rim path: twenty teeth, each a root point at RootRadius followed by a
        /// tip at radius 0.5.</summary>
        static Vector3[] Outline
        {
            get
            {
                // Built once; roots land at even indices and tips at odd ones, which RingMesh
                // relies on for its UVs.
                if (outline != null) return outline;
                outline = new Vector3[Teeth * 2];
                float step = Mathf.PI * 2f / Teeth;
                for (int i = 0; i < Teeth; i++)
                {
                    float rootAngle = i * step;
                    // With 20 teeth each step is 18° and the tip sits 14.4° past its root, leaving
                    // 3.6° to the next root, which slants the teeth.
                    float tipAngle = rootAngle + step * 0.8f;
                    outline[i * 2] = new Vector3(Mathf.Cos(rootAngle) * RootRadius, 0f, Mathf.Sin(rootAngle) * RootRadius);
                    outline[i * 2 + 1] = new Vector3(Mathf.Cos(tipAngle) * 0.5f, 0f, Mathf.Sin(tipAngle) * 0.5f);
                }
                return outline;
            }
        }

        /// <summary>A full circle at the glow radius.</summary>
        static Vector3[] GlowCircle
        {
            get
            {
                // 48 evenly spaced points at radius 0.47, just inside the 0.5 tooth tips.
                if (glowCircle != null) return glowCircle;
                glowCircle = new Vector3[GlowSegments];
                for (int i = 0; i < GlowSegments; i++)
                {
                    float a = i * Mathf.PI * 2f / GlowSegments;
                    glowCircle[i] = new Vector3(Mathf.Cos(a) * GlowRadius, 0f, Mathf.Sin(a) * GlowRadius);
                }
                return glowCircle;
            }
        }

        /// <summary>Tinted glow material for the rim lines and the trail.</summary>
        static Material RimMaterial(Color c)
        {
            // A cached material that was destroyed is rebuilt instead of returned.
            if (rimMats.TryGetValue(c, out var cached) && cached) return cached;
            cached = GohanAssets.TintedMaterial("RoR2/Base/Common/VFX/matGlow1Soft.mat", c, 3.0f);
            // Texture scale 0 on U with offset 0.5 samples a single column at the texture's
            // middle, so the stretched line texture varies only across the line's width.
            if (cached.HasProperty("_MainTex"))
            {
                cached.SetTextureScale("_MainTex", new Vector2(0f, 1f));
                cached.SetTextureOffset("_MainTex", new Vector2(0.5f, 0f));
            }
            rimMats[c] = cached;
            return cached;
        }

        /// <summary>Tinted glow material for the ring of teeth.</summary>
        static Material RingMaterial(Color c)
        {
            if (ringMats.TryGetValue(c, out var cached) && cached) return cached;
            cached = GohanAssets.TintedMaterial("RoR2/Base/Common/VFX/matGlow1Soft.mat", c, 3f);
            ringMats[c] = cached;
            return cached;
        }

        /// <summary>
        /// Build calls this with the whitened tint, and the result is cached per colour like the
        /// ring and rim materials.
        /// </summary>
        static Material CoreMaterial(Color c)
        {
            if (coreMats.TryGetValue(c, out var cached) && cached) return cached;
            cached = GohanAssets.TintedMaterial("RoR2/Base/Common/VFX/matGlow1Soft.mat", c, 2.2f);
            coreMats[c] = cached;
            return cached;
        }

        static Mesh CoreMesh
        {
            get
            {
                // Built once and shared; MeshBuilder.Build uploads it as non-readable.
                if (coreMesh) return coreMesh;
                var b = new MeshBuilder();
                for (int sign = 0; sign < 2; sign++)
                {
                    // Two passes build the top (s = 1) and bottom (s = -1) fans, mirrored across
                    // the disc plane.
                    float s = sign == 0 ? 1f : -1f;
                    var facing = Vector3.up * s;
                    // a fan from a raised white centre out to a slightly translucent edge
                    int center = b.V(new Vector3(0f, 0.04f * s, 0f), new Vector2(0.5f, 0.5f), Color.white);
                    int start = b.Count;
                    for (int i = 0; i < 32; i++)
                    {
                        float at = i * Mathf.PI * 2f / 32f;
                        b.V(new Vector3(Mathf.Cos(at) * CoreRadius, 0.018f * s, Mathf.Sin(at) * CoreRadius),
                            new Vector2(0.5f + Mathf.Cos(at) * 0.16f, 0.5f + Mathf.Sin(at) * 0.16f), new Color(1f, 1f, 1f, 0.85f));
                    }
                    // (i + 1) % 32 closes the fan by joining the last edge vertex to the first.
                    for (int i = 0; i < 32; i++)
                        b.T(center, start + i, start + (i + 1) % 32, facing);
                }
                coreMesh = b.Build("DBZDiscCore");
                return coreMesh;
            }
        }

        /// <summary>The ring of teeth: on both faces a band from the inner ring radius out to
        /// the toothed outline, plus an edge strip joining the two faces along the outline.</summary>
        static Mesh RingMesh
        {
            get
            {
                if (ringMesh) return ringMesh;
                // The ring reuses the 40-point outline, so its vertex and triangle counts follow
                // Teeth.
                var outline = Outline;
                int n = outline.Length;
                var b = new MeshBuilder();
                for (int sign = 0; sign < 2; sign++)
                {
                    float s = sign == 0 ? 1f : -1f;
                    var facing = Vector3.up * s;
                    int inner = b.Count;
                    for (int i = 0; i < n; i++)
                    {
                        // Each inner vertex lies in the same direction as its outline point, at
                        // RingInner, so every band quad joins a root or tip to the inner circle.
                        var dir = new Vector3(outline[i].x, 0f, outline[i].z).normalized;
                        b.V(dir * RingInner + Vector3.up * 0.022f * s, new Vector2(0.5f + dir.x * CoreRadius, 0.5f + dir.z * CoreRadius),
                            new Color(1f, 1f, 1f, 0.5f));
                    }
                    int rim = b.Count;
                    for (int i = 0; i < n; i++)
                    {
                        // tips and roots sample the texture at different radii
                        bool odd = (i & 1) == 1;
                        var dir = new Vector3(outline[i].x, 0f, outline[i].z).normalized;
                        // Odd indices are tips, sampled farther from the texture centre than the
                        // roots.
                        float uvRadius = odd ? 0.12f : 0.04f;
                        b.V(outline[i] + Vector3.up * 0.010f * s, new Vector2(0.5f + dir.x * uvRadius, 0.5f + dir.z * uvRadius),
                            Color.white);
                    }
                    for (int i = 0; i < n; i++)
                    {
                        // Each pair of triangles forms one quad of the band; the modulo wraps the
                        // last quad back to index 0.
                        int j = (i + 1) % n;
                        b.T(inner + i, rim + i, rim + j, facing);
                        b.T(inner + i, rim + j, inner + j, facing);
                    }
                }
                // The edge strip gets its own vertices instead of reusing the face ones, so
                // RecalculateNormals does not average the side normals into the faces.
                int rimBase = b.Count;
                for (int i = 0; i < n; i++)
                    b.V(outline[i] + Vector3.up * 0.010f, new Vector2(0.5f, 0.5f), Color.white);
                int edgeBase = b.Count;
                for (int i = 0; i < n; i++)
                    b.V(outline[i] - Vector3.up * 0.010f, new Vector2(0.5f, 0.5f), Color.white);
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    // The outward facing is the direction of the edge segment's midpoint from the
                    // centre.
                    var facing = ((outline[i] + outline[j]) * 0.5f).normalized;
                    b.T(rimBase + i, edgeBase + i, edgeBase + j, facing);
                    b.T(rimBase + i, edgeBase + j, rimBase + j, facing);
                }
                ringMesh = b.Build("DBZDiscSawRing");
                return ringMesh;
            }
        }

        /// <summary>
        /// Collects vertices, UVs, colours and triangles for the two procedural meshes; T takes
        /// indices returned by V or counted from Count.
        /// </summary>
        sealed class MeshBuilder
        {
            readonly List<Vector3> verts = new List<Vector3>();
            readonly List<Vector2> uvs = new List<Vector2>();
            readonly List<Color> colors = new List<Color>();
            readonly List<int> tris = new List<int>();

            public int Count => verts.Count;

            /// <summary>
            /// Returns the new vertex's index, so callers can record Count as a start and address a
            /// run of vertices by offset.
            /// </summary>
            public int V(Vector3 p, Vector2 uv, Color c)
            {
                verts.Add(p);
                uvs.Add(uv);
                colors.Add(c);
                return verts.Count - 1;
            }

            public void T(int a, int b, int c, Vector3 facing)
            {
                // every triangle faces the caller's normal — winding fixed here so the fans
                // and ring strip can't disagree about which side shows.
                if (Vector3.Dot(Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]), facing) < 0f)
                {
                    // Swapping two indices reverses the winding; triangles whose normal already
                    // points along facing are kept as given.
                    var swap = b;
                    b = c;
                    c = swap;
                }
                tris.Add(a);
                tris.Add(b);
                tris.Add(c);
            }

            public Mesh Build(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(verts);
                mesh.SetUVs(0, uvs);
                mesh.SetColors(colors);
                mesh.SetTriangles(tris, 0);
                // Normals are computed from the final triangles, so they follow the corrected
                // winding.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                // UploadMeshData(true) frees the CPU-side copy, so the mesh cannot be read or
                // edited from script afterwards.
                mesh.UploadMeshData(true);
                return mesh;
            }
        }
    }
}
