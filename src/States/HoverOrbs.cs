/*
 * Builds ki orb projectile prefabs whose motion is driven on the server by HoverOrbProjectile
 * rather than by projectile physics, with the visual carried on a trail-less ghost. Each orb joins
 * a per-owner HoverOrbGroup on its first server tick and takes a slot. Until the group is released
 * it steers toward its slot, which revolves around the group's center (a live target or a fixed
 * anchor). After release, the orbs fly to the center one after another and detonate. Begin
 * configures the group for a volley and Release lets it fire; when the last orb leaves a released
 * group, an optional final blast goes off at the center. LaserSpec is a separate settings object
 * for laser lines.
 */
using System.Collections.Generic;
using System.Linq;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace GohanMod.States
{
    /// <summary>Tuning for a cluster of hovering ki orbs.</summary>
    public class OrbSpec
    {
        /// <summary>
        /// When true, Lock searches for a target to orbit; otherwise the anchor is the aim point.
        /// </summary>
        public bool aroundTarget = true;
        public float range = 60f;
        /// <summary>
        /// sphere selects the dome layout in SlotPoint; false selects flat rings.
        /// </summary>
        public float parkRadius = 6f; public bool sphere = true;
        /// <summary>
        /// Vertical offset added to the group center before slot positions are computed.
        /// </summary>
        public float parkHeight;
        /// <summary>
        /// Degrees per second; SlotPoint converts it to radians.
        /// </summary>
        public float orbitSpeed = 30f;
        /// <summary>
        /// flySpeed caps the parking speed, and release flight uses 1.3× this value; with converge
        /// false, released orbs detonate in place instead of flying in.
        /// </summary>
        public float flySpeed = 45f; public bool converge = true;
        /// <summary>
        /// An orb that reaches this age releases itself even if the group was never released.
        /// </summary>
        public float maxLife = 8f;
        /// <summary>
        /// A proximity of 0 disables the parked enemy check, and a finalBlast of 0 disables the
        /// group's final blast.
        /// </summary>
        public float proximity; public float finalBlast;
        public float size = 0.8f;
        public float blastRadius = 3f;
        public float finalRadius = 8f;
    }

    /// <summary>
    /// Ki orb projectiles whose flight is driven manually on the server; the visual
    /// rides the projectile ghost.
    /// </summary>
    public static class HoverOrbs
    {
        /// <summary>
        /// Indexed by HoverOrbProjectile.specId; each newly built prefab appends its spec.
        /// </summary>
        private static readonly List<OrbSpec> specs = new List<OrbSpec>();
        /// <summary>
        /// Cached by name, so a second call with the same name returns the first prefab and ignores
        /// the new color and spec.
        /// </summary>
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private static GameObject templateRoot;

        public static OrbSpec Spec(int id) => id >= 0 && id < specs.Count ? specs[id] : null;

        /// <summary>Build a ki orb projectile (server ticks the flight; ghost = the orb effect).</summary>
        public static GameObject Prefab(string name, Color color, OrbSpec spec)
        {
            if (prefabs.TryGetValue(name, out GameObject made))
            {
                return made;
            }
            // plain kit orb underneath (collider/visual/no auto-boom); we tick it ourselves
            GameObject go = FighterKit.KiBlastProjectile(name, color, spec.flySpeed, spec.blastRadius, spec.size);
            if (!go)
            {
                return null;
            }
            ProjectileSimple simple = go.GetComponent<ProjectileSimple>();
            if (simple)
            {
                // Both lifetimes sit past maxLife and act only as a backstop; HoverOrbProjectile
                // normally ends the orb first.
                simple.lifetime = spec.maxLife + 6f;    // we normally destroy ourselves earlier
                simple.updateAfterFiring = false;
                simple.enableVelocityOverLifetime = false;
                simple.oscillate = false;
            }
            ProjectileImpactExplosion boom = go.GetComponent<ProjectileImpactExplosion>();
            if (boom)
            {
                boom.lifetime = spec.maxLife + 5f;      // we normally destroy ourselves earlier
                boom.destroyOnEnemy = true;
                boom.destroyOnWorld = false;
                // Contact with world geometry neither detonates nor destroys the orb; contact with
                // an enemy destroys it.
                boom.impactOnWorld = false;
                boom.timerAfterImpact = false;
                boom.falloffModel = BlastAttack.FalloffModel.None;
            }
            GohanProjectiles.SetHoming(go, 0f, 0f, 0f);
            ProjectileController ctrl = go.GetComponent<ProjectileController>();
            Rigidbody rb;
            if (ctrl)
            {
                ctrl.allowPrediction = false;
                GameObject ghost = Ghost(name, color, spec);
                if (ghost)
                {
                    ctrl.ghostPrefab = ghost;
                    ctrl.ghostPrefabAddress = new AssetReferenceT<GameObject>("");    // disable async load
                }
            }
            rb = go.GetComponent<Rigidbody>();
            if (rb)
            {
                // With gravity off, the velocity that SetVelocity assigns each tick is not bent
                // downward.
                rb.useGravity = false;
            }
            specs.Add(spec);
            // Links the projectile to the spec just added at the end of the list.
            go.AddComponent<HoverOrbProjectile>().specId = specs.Count - 1;
            prefabs[name] = go;
            return go;
        }

        /// <summary>The ball's visual, rebuilt without its trails.</summary>
        private static GameObject Ghost(string name, Color color, OrbSpec spec)
        {
            GameObject full = KiOrb.Ghost(color, spec.size, spec.blastRadius);
            if (!full)
            {
                return null;
            }
            // An inactive parent keeps the ghost templates inactive in the hierarchy, and
            // DontDestroyOnLoad keeps them across scene loads.
            if (!templateRoot)
            {
                templateRoot = new GameObject("GohanHoverOrbTemplates");
                templateRoot.SetActive(false);
                Object.DontDestroyOnLoad(templateRoot);
            }
            GameObject ghost = Object.Instantiate(full, templateRoot.transform, false);
            ghost.name = name + "Ghost";
            KiOrbGhost kg = ghost.GetComponent<KiOrbGhost>();
            if (kg)
            {
                if (kg.trail)
                {
                    // Only the instantiated copy loses its trails; the object returned by
                    // KiOrb.Ghost is left as it is.
                    Object.DestroyImmediate(kg.trail.gameObject);
                }
                if (kg.trailCore)
                {
                    Object.DestroyImmediate(kg.trailCore.gameObject);
                }
                kg.trail = null;
                kg.trailCore = null;
            }
            return ghost;
        }

        public static void Lock(CharacterBody body, Ray aim, OrbSpec spec,
                                out HurtBoxReference target, out Vector3 anchor)
        {
            // The target search runs only when aroundTarget is set; a null hurtbox yields an empty
            // reference.
            HurtBox t = spec.aroundTarget ? Moves.FindTarget(null, body, spec.range, 45f) : null;
            target = HurtBoxReference.FromHurtBox(t);
            float dist = spec.range;
            if (Util.CharacterRaycast(body.gameObject, aim, out RaycastHit hit, spec.range,
                LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
            {
                dist = hit.distance;
            }
            // The anchor is the target body's core position (or the hurtbox position if there is
            // no body); without a target it is the first bullet-mask hit along the aim, or the
            // point at full range.
            anchor = t ? (t.healthComponent && t.healthComponent.body
                ? t.healthComponent.body.corePosition : t.transform.position)
                       : aim.GetPoint(dist);
        }

        /// <summary>Start a volley's orb cluster around the target (server).</summary>
        public static void Begin(CharacterBody body, HurtBox target, Vector3 anchor, VolleyProfile profile)
        {
            // Server only; a profile without orbs starts no group.
            if (!NetworkServer.active || !body || profile.orbs == null)
            {
                return;
            }
            HoverOrbGroup.Begin(body, target, anchor, profile);
        }

        /// <summary>Let the current cluster fire. Safe with no cluster pending.</summary>
        public static void Release(CharacterBody body)
        {
            if (!NetworkServer.active || !body)
            {
                return;
            }
            HoverOrbGroup.Release(body.gameObject);
        }

    }

    /// <summary>Server cluster of per-shot orbs; the cluster converges on the target once released.</summary>
    public class HoverOrbGroup
    {
        /// <summary>
        /// One group per owner object, shared by every orb that owner fires.
        /// </summary>
        private static readonly Dictionary<GameObject, HoverOrbGroup> byOwner = new Dictionary<GameObject, HoverOrbGroup>();

        public CharacterBody owner;
        public OrbSpec spec;
        public bool released;
        // damage source of the final blast
        private DamageSource source = DamageSource.Special;
        private bool begun;
        private int slots = 8;
        private HurtBox target;
        private Vector3 anchor;
        private Vector3 lastCenter;
        private int joined;
        private int alive;
        private bool finalDone;
        private float t0;
        private float seed;
        private float createdAt;

        public static void Begin(CharacterBody body, HurtBox target, Vector3 anchor, VolleyProfile profile)
        {
            // Drops entries whose owner object has been destroyed before looking one up.
            foreach (GameObject dead in byOwner.Keys.Where(k => !k).ToList())
            {
                byOwner.Remove(dead);
            }
            // orbs that joined just before Begin keep their group; otherwise start a new one
            if (!byOwner.TryGetValue(body.gameObject, out HoverOrbGroup group) ||
                group.begun || group.released || Time.fixedTime - group.createdAt > 0.5f)
            {
                group = new HoverOrbGroup { createdAt = Time.fixedTime };
                byOwner[body.gameObject] = group;
            }

            group.begun = true;
            group.owner = body;
            group.spec = profile.orbs;
            group.target = target;
            group.anchor = anchor;
            group.lastCenter = anchor;
            group.source = profile.source;
            // The slot count comes from maxShots, with a minimum of 1; SlotPoint spreads the slots
            // around the center by this count.
            group.slots = Mathf.Max(1, profile.maxShots);
            group.t0 = Time.fixedTime;
            // A random starting angle, so consecutive clusters are rotated differently.
            group.seed = UnityEngine.Random.value * Mathf.PI * 2f;
        }

        public static void Release(GameObject owner)
        {
            if (owner && byOwner.TryGetValue(owner, out HoverOrbGroup group))
            {
                group.Release();
            }
        }

        public void Release()
        {
            // Repeated releases do nothing; the first one sets the flag and may trigger the final
            // blast immediately if no orbs are alive.
            if (released) return;
            released = true; CheckFinal();
        }

        public static HoverOrbGroup Join(GameObject ownerObject, HoverOrbProjectile orb, out int slot)
        {
            if (!ownerObject) { slot = 0; return null; }
            // If no group exists or it has already been released, the orb starts a new one
            // anchored 15 units ahead of itself and without a target; a Begin within 0.5 s will
            // adopt it.
            if (!byOwner.TryGetValue(ownerObject, out HoverOrbGroup g) || g.released)
            {
                g = new HoverOrbGroup { createdAt = Time.fixedTime, t0 = Time.fixedTime,
                    seed = UnityEngine.Random.value * 6.28f };
                g.owner = ownerObject.GetComponent<CharacterBody>();
                g.anchor = g.lastCenter = orb.transform.position + orb.transform.forward * 15f;
                byOwner[ownerObject] = g;
            }
            // Orbs of a group that Begin never configured supply the spec themselves.
            if (g.spec == null) g.spec = orb.Spec;
            // joined counts every orb that ever entered and provides slot indices; alive counts
            // the orbs still present.
            slot = g.joined++;
            g.alive++;
            return g;
        }

        public void Leave()
        {
            // Clamped at zero, so an extra Leave cannot drive the count negative.
            alive = Mathf.Max(0, alive - 1);
            CheckFinal();
        }

        private void CheckFinal()
        {
            // The final blast fires at most once: after release, after every orb has left, only if
            // at least one joined, and only with a positive finalBlast and a live owner.
            if (!released || finalDone || alive > 0 || joined == 0 ||
                spec == null || spec.finalBlast <= 0f || !owner) return;
            finalDone = true;
            Vector3 c = Center();
            GohanStateUtil.Shake(c, 1.2f, 0.4f);
            Moves.Blast(null, owner, c, spec.finalRadius, spec.finalBlast, 1500f, source,
                        true, Vector3.up * 600f, 1f, GohanEffects.BigExplosion, spec.finalRadius);
        }

        public Vector3 Center()
        {
            // Follows the target while it is alive; afterwards the center stays at the last known
            // position.
            if (target && target.healthComponent && target.healthComponent.alive)
            {
                lastCenter = target.healthComponent.body
                    ? target.healthComponent.body.corePosition : target.transform.position;
            }
            return lastCenter;
        }

        public Vector3 SlotPoint(int i)
        {
            OrbSpec s = spec;
            // The orbit angle in radians; the default is 30°/s when no spec is set.
            float t = (Time.fixedTime - t0) * (s != null ? s.orbitSpeed : 30f) * Mathf.Deg2Rad;
            float parkRadius = s != null ? s.parkRadius : 6f;
            Vector3 c = Center() + Vector3.up * (s != null ? s.parkHeight : 0f);
            int n = Mathf.Max(1, slots);
            if (s == null || s.sphere)
            {
                // The dome layout spreads slots from height 0.85 down to 0.1 of the radius; for n
                // = 8, slot 0 gets y = 0.85 − 0.75 × 0.0625 ≈ 0.80 and a horizontal radius of √(1
                // − y²) ≈ 0.60.
                float y = Mathf.Lerp(0.85f, 0.1f, (i % n + 0.5f) / n);
                float r = Mathf.Sqrt(1f - y * y);
                float a = seed + i * 2.39996f + t;
                return c + new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r) * parkRadius;
            }
            // Integer division i / n pushes extra slots onto wider rings; with n = 8, slot 9
            // orbits at 1.4 × parkRadius.
            float ring = parkRadius * (1f + 0.4f * (i / n));
            float ang = seed + (i % n) * Mathf.PI * 2f / n + t;
            // Each slot bobs ±0.25 vertically with its own phase.
            float hover = Mathf.Sin((Time.fixedTime - t0) * 2.2f + i * 1.7f) * 0.25f;
            return c + new Vector3(Mathf.Cos(ang) * ring, hover, Mathf.Sin(ang) * ring);
        }
    }

    public class HoverOrbProjectile : MonoBehaviour
    {
        /// <summary>
        /// Stays at −1 unless Prefab set it; with no matching spec, FixedUpdate does nothing.
        /// </summary>
        public int specId = -1;
        private static readonly Color ProximityColor = new Color(1f, 0.85f, 0.25f, 1f);

        private ProjectileController controller;
        private ProjectileImpactExplosion boom;
        private Rigidbody rb;
        private HoverOrbGroup group;
        private int slot;
        private float age;
        private float debugTimer;
        private bool parked;
        private bool released;
        private float releaseAt = -1f;
        private bool done;
        private bool joined;

        public OrbSpec Spec => HoverOrbs.Spec(specId);

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            boom = GetComponent<ProjectileImpactExplosion>();
            rb = GetComponent<Rigidbody>();
        }

        private void FixedUpdate()
        {
            // Motion is simulated only on the server, and a done orb is never touched again.
            if (!NetworkServer.active || done)
            {
                return;
            }
            OrbSpec s = Spec;
            if (s == null)
            {
                return;
            }
            float dt = Time.fixedDeltaTime;
            age += dt;
            if (!joined)
            {
                joined = true;
                // Joins on the first server tick, not in Awake; without an owner there is no
                // group, and the orb detonates.
                group = HoverOrbGroup.Join(controller && controller.owner ? controller.owner : null, this, out slot);
            }
            if (group == null)
            {
                Detonate();
                return;
            }

            Vector3 pos = transform.position;
            // staggered hand-off from the revolving cluster to the straight attack flight
            if (!released && (group.released || age >= s.maxLife))
            {
                released = true;
                // Release is staggered by 0.035 s per slot, capped at slot 12 (0.42 s); slot 5
                // leaves 0.175 s after the release.
                releaseAt = age + Mathf.Min(slot, 12) * 0.035f;
            }
            if (released && age >= releaseAt)
            {
                if (!s.converge)
                {
                    Detonate();
                    return;
                }
                Vector3 d = group.Center() - pos;
                float flyFast = s.flySpeed * 1.3f;
                // The arrival radius includes one tick of travel so the orb cannot overshoot; with
                // size 0.8, flySpeed 45 and a 0.02 s step, it is 0.4 + 0.4 + 1.17 ≈ 1.97.
                if (d.magnitude <= s.size * 0.5f + 0.4f + flyFast * dt)
                {
                    transform.position = group.Center();
                    Detonate();
                    return;
                }
                SetVelocity(d.normalized * flyFast);
                return;
            }

            Vector3 delta = group.SlotPoint(slot) - pos;
            // Steers at 6× the distance to the slot, capped at flySpeed, so the orb slows as it
            // settles.
            SetVelocity(Vector3.ClampMagnitude(delta * 6f, s.flySpeed));
            // The orb counts as parked within 1 unit of its slot or after 1.2 s; the proximity
            // check only runs once parked.
            if (!parked && (delta.sqrMagnitude < 1f || age > 1.2f))
            {
                parked = true;
            }
            if (parked && s.proximity > 0f && EnemyNear(pos, s.proximity))
            {
                Detonate();
            }
        }

        private void SetVelocity(Vector3 v)
        {
            // A kinematic or missing rigidbody is moved by setting the transform directly.
            if (rb && !rb.isKinematic)
            {
                rb.velocity = v;
            }
            else
            {
                transform.position += v * Time.fixedDeltaTime;
            }
            if (v.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.LookRotation(v);
            }
        }

        private bool EnemyNear(Vector3 pos, float radius)
        {
            // Without a team filter, the orb treats teams hostile to Player as enemies.
            TeamMask enemies = TeamMask.GetEnemyTeams(controller && controller.teamFilter
                ? controller.teamFilter.teamIndex : TeamIndex.Player);
            Collider[] hits = Physics.OverlapSphere(pos, radius, LayerIndex.entityPrecise.mask);
            foreach (Collider c in hits)
            {
                HurtBox hb = c.GetComponent<HurtBox>();
                if (hb && hb.healthComponent && hb.healthComponent.alive && enemies.HasTeam(hb.teamIndex))
                {
                    return true;
                }
            }
            return false;
        }

        private void Detonate()
        {
            // Guards against double detonation; without an explosion component the orb is simply
            // destroyed.
            if (done)
            {
                return;
            }
            done = true;
            if (boom)
            {
                boom.Detonate();
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private void Update()
        {
            // The debug sphere is drawn only for orbs with a proximity radius, at most every 0.1
            // s.
            if (!HitboxDebug.Enabled)
            {
                return;
            }
            OrbSpec s = Spec;
            if (s == null || s.proximity <= 0f)
            {
                return;
            }
            debugTimer -= Time.deltaTime;
            if (debugTimer > 0f)
            {
                return;
            }
            debugTimer = 0.1f;
            HitboxDebug.Sphere(transform.position, s.proximity, ProximityColor, 0.12f);
        }

        private void OnDestroy()
        {
            // Leaves the group on the server, except during a scene unload; the field is cleared
            // first so the orb cannot leave twice. Leaving can trigger the final blast.
            if (NetworkServer.active && group != null && gameObject.scene.isLoaded)
            {
                HoverOrbGroup g = group;
                group = null;
                g.Leave();
            }
        }
    }

    public class LaserSpec
    {
        /// <summary>
        /// Cached so every call to TwinLine returns the same clone.
        /// </summary>
        private LaserSpec twinLine;
        public Color core;
        public Color rim;
        public Color color = new Color(1f, 0.16f, 0.35f);
        public bool ring;
        public bool twin;
        public Anchor originAnchor;
        public float width = 0.07f;
        public float radius = 0.25f;
        public float range = 200f;
        public bool pierce = true;
        public float force = 200f;
        public float procCoefficient = 1f;

        internal LaserSpec TwinLine()
        {
            if (twinLine != null)
            {
                return twinLine;
            }
            // The shallow clone has twin cleared and half the proc coefficient; all other settings
            // are shared with the original.
            twinLine = (LaserSpec)MemberwiseClone();
            twinLine.twin = false;
            twinLine.procCoefficient *= 0.5f;
            return twinLine;
        }
    }
}
