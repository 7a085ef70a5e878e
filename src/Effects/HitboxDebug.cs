/*
 * Every public draw call checks Enabled, fetches a pooled HitboxWire from Get with a color and a
 * lifetime, and runs the drawing inside Safe. The first exception in any draw is logged once and
 * switches the ShowHitboxes entry off. HitboxDebugProjectile takes a following wire when its
 * projectile is enabled and hands it back when the projectile is disabled. Each HitboxWire either
 * redraws its collider every LateUpdate or ages and fades toward its life. Release then
 * deactivates it and pushes it on a shared stack, which holds at most 64 wires.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GohanMod.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace GohanMod.Effects
{
    // The hitbox overlay: blasts, arcs, and bullet casts are drawn at the geometry they use, on top of the
    // map, for a short lifetime. Projectiles wear a HitboxWire that follows their collider and retires with
    // the object.
    public static class HitboxDebug
    {
        // One drawn cast stays on screen this long.
        public const float Life = 0.4f;
        /// <summary>
        /// Default colors: Sphere and Arc use BlastColor, Capsule and Bullet default to
        /// BulletColor, and projectile followers use ProjectileColor.
        /// </summary>
        public static readonly Color BlastColor = new Color(1f, 0.3f, 0.2f);
        public static readonly Color BulletColor = new Color(0.25f, 0.9f, 1f);
        public static readonly Color ProjectileColor = new Color(0.65f, 1f, 0.25f);
        // Off while a reel is being recorded, unless hitboxes are explicitly asked for.
        static readonly bool reelOff = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBZ_REEL"))
            && Environment.GetEnvironmentVariable("DBZ_HITBOXES") != "1";

        /// <summary>
        /// Set on the first failure and never reset here, so later failures are not logged again.
        /// </summary>
        static bool warned;
        /// <summary>
        /// Wraps each draw so a rendering exception cannot escape into the gameplay code that asked
        /// for the overlay.
        /// </summary>
        static void Safe(Action draw)
        {
            try { draw(); }
            catch (Exception e)
            {
                if (!warned)
                {
                    warned = true;
                    GohanPlugin.Log?.LogWarning("[DBZ] Show Hitboxes drawing failed (disabled for this session): " + e.Message);
                }
                // Turning the entry off makes Enabled false, so every later draw call returns
                // before reaching Safe until the entry is switched back on.
                var on = GohanConfig.ShowHitboxes;
                if (on != null) on.Value = false;
            }
        }

        public static bool Enabled
        {
            // The entry can be null before the config is bound; it then reads as disabled.
            get { var on = GohanConfig.ShowHitboxes; return !reelOff && on != null && on.Value; }
        }

        public static void Sphere(Vector3 center, float radius) { Sphere(center, radius, BlastColor, Life); }
        public static void Sphere(Vector3 center, float radius, Color color, float life)
        {
            // A zero or negative radius draws nothing.
            if (!Enabled || radius <= 0f) return;
            Safe(() => HitboxWire.Get(color, life).DrawSphere(center, radius));
        }

        public static void Capsule(Vector3 start, Vector3 end, float radius) { Capsule(start, end, radius, BulletColor, Life); }
        public static void Capsule(Vector3 start, Vector3 end, float radius, Color color, float life)
        {
            if (!Enabled) return;
            // The radius is floored at 0.05, so a zero-radius bullet still shows as a thin visible
            // tube.
            Safe(() => HitboxWire.Get(color, life).DrawCapsule(start, end, Mathf.Max(0.05f, radius)));
        }

        // Wedge arc, up/down-symmetric like OverlapSphereDamageInfo.
        public static void Arc(Vector3 center, Vector3 forward, Vector3 up, float radius, float angle, float halfHeight)
        {
            if (!Enabled || radius <= 0f) return;
            Safe(() => HitboxWire.Get(BlastColor, Life).DrawArc(center, forward, up, radius, angle, halfHeight));
        }

        // One bullet sweep, cut short where the first stopper is hit.
        public static void Bullet(Vector3 origin, Vector3 direction, float maxDistance, float radius, int stopperMask)
        {
            if (!Enabled) return;
            // A zero direction has no heading to normalize, so the sweep is skipped.
            if (direction.sqrMagnitude < 1e-6f) return;
            direction.Normalize();
            float reach = maxDistance;
            // This is a thin ray against non-trigger colliders on the stopper mask, not a sphere
            // cast. For example, with maxDistance 100 and a wall at 12, the capsule drawn is 12
            // long.
            if (Physics.Raycast(origin, direction, out var stopper, maxDistance, stopperMask,
                    QueryTriggerInteraction.Ignore))
                reach = stopper.distance;
            Capsule(origin, origin + direction * reach, radius);
        }

        // Adds the overlay follower to a projectile prefab, once.
        public static void AttachToProjectile(GameObject projectilePrefab)
        {
            // The component check keeps repeated calls from stacking duplicate followers on one
            // prefab.
            if (projectilePrefab && !projectilePrefab.GetComponent<HitboxDebugProjectile>())
                projectilePrefab.AddComponent<HitboxDebugProjectile>();
        }
    }

    // Sits on each pooled projectile. Follows the projectile's collider, preferring a non-trigger one, and
    // releases the wire when the object goes inactive.
    public class HitboxDebugProjectile : MonoBehaviour
    {
        HitboxWire wire;
        Collider tracked;

        void OnEnable()
        {
            // Enabled is read only here, so a pooled projectile that is already active gets no
            // wire until its next enable.
            if (!HitboxDebug.Enabled) return;
            Collider col = null;                      // a solid collider first, any collider otherwise
            foreach (var c in GetComponentsInChildren<Collider>())
                if (!c.isTrigger) { col = c; break; }
            if (!col) col = GetComponentInChildren<Collider>();
            if (!col) return;
            tracked = col;
            // A life of -1 means no timeout, because LateUpdate does not age a wire while it is
            // following.
            wire = HitboxWire.Get(HitboxDebug.ProjectileColor, -1f);
            wire.Follow(col);
        }

        void OnDisable()
        {
            // Draw the blast sphere the projectile leaves behind, once, right before the wire retires.
            if (HitboxDebug.Enabled && gameObject.scene.isLoaded
                && TryGetComponent<ProjectileImpactExplosion>(out var explosion))
                HitboxDebug.Sphere(transform.position, explosion.blastRadius);
            // LateUpdate may already have released this wire and Get may have handed it to another
            // caller. Checking Follows(tracked) keeps this object from releasing a wire it no
            // longer owns.
            if (wire && wire.Follows(tracked)) wire.Release();
            wire = null; tracked = null;
        }
    }

    // A reusable wireframe on a pooled hidden GameObject: up to 6 LineRenderers drawn in world space,
    // redrawn wherever its collider is each LateUpdate while following. Releases itself back to the pool
    // when the collider deactivates or its life runs out.
    public class HitboxWire : MonoBehaviour
    {
        /// <summary>
        /// A sphere uses 3 of the 6 lines, while a capsule or an arc uses all 6. Segments is the
        /// point count of each ring.
        /// </summary>
        const int Segments = 32, MaxLines = 6, PoolCap = 64;
        const float Width = 0.05f;
        static readonly Stack<HitboxWire> pool = new Stack<HitboxWire>();
        static Transform root;
        static Material material;

        /// <summary>
        /// ring is one scratch buffer shared by every SetRing and SetArc call. Only the first
        /// positionCount entries are read from it.
        /// </summary>
        readonly LineRenderer[] lines = new LineRenderer[MaxLines];
        readonly Vector3[] ring = new Vector3[Segments];
        Color color;
        float life, age;
        Collider follow;
        bool following;

        // Pooled wires that were destroyed meanwhile are skipped.
        public static HitboxWire Get(Color color, float life)
        {
            HitboxWire wire = null;
            while (pool.Count > 0 && !wire) wire = pool.Pop();
            if (!wire)
            {
                if (!root)
                {
                    var rootGo = new GameObject("GohanHitboxDebug");
                    // DontDestroyOnLoad keeps the root and its pooled wires alive across scene
                    // loads.
                    UnityEngine.Object.DontDestroyOnLoad(rootGo);
                    root = rootGo.transform;
                }
                var go = new GameObject("HitboxWire");
                go.transform.SetParent(root, false);
                wire = go.AddComponent<HitboxWire>();
                wire.Build();
            }
            // Every field is reset so a reused wire carries no collider, age or follow flag from
            // its previous use.
            wire.color = color;
            wire.life = life;
            wire.age = 0f;
            wire.follow = null;
            wire.following = false;
            wire.gameObject.SetActive(true);
            return wire;
        }

        // The stock unlit color pass, drawn on top so a shot is visible through the map;
        // Sprites/Default is the fallback.
        static Material Material
        {
            get
            {
                // The material is built once and cached; each LineRenderer shares it.
                if (material) return material;
                Shader shader = null;
                foreach (var name in new[] { "Hidden/Internal-Colored", "Sprites/Default" })
                {
                    try { shader = Shader.Find(name); } catch { shader = null; }
                    if (shader) break;
                }
                if (shader)
                {
                    material = new Material(shader) { name = "GohanHitboxWire" };
                    // ZTest Always together with render queue 4000 makes the lines draw over map
                    // geometry.
                    if (material.HasProperty("_ZTest"))
                        material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                    material.renderQueue = 4000;
                }
                else material = GohanMod.Modules.GohanEffects.BeamCoreMaterial;
                return material;
            }
        }

        void Build()
        {
            for (int i = 0; i < MaxLines; i++)
            {
                var lineGo = new GameObject("Line" + i);
                lineGo.transform.SetParent(transform, false);
                var lr = lineGo.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.sharedMaterial = Material;
                lr.widthMultiplier = Width;
                lr.numCapVertices = 0;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                // Lines start disabled; each Draw method enables only the lines it sets.
                lr.enabled = false;
                lines[i] = lr;
            }
        }

        // Tracks one collider until the wire is released or the collider's GameObject deactivates.
        public void Follow(Collider col)
        {
            follow = col;
            following = true;
            // Drawing at once shows the wire on the same frame instead of waiting for the first
            // LateUpdate.
            DrawCollider();
        }

        // True when this wire is still drawing `col`.
        public bool Follows(Collider col) { return following && col && follow == col; }

        // Retire now and return to the pool, or be destroyed when the pool is full.
        public void Release()
        {
            // This guard makes Release idempotent: a second call on an already inactive or
            // destroyed wire returns, so a wire is never pushed twice.
            if (!this || !gameObject.activeSelf) return;
            following = false;
            follow = null;
            for (int i = 0; i < MaxLines; i++) if (lines[i]) lines[i].enabled = false;
            gameObject.SetActive(false);
            // Wires beyond the 64-wire cap are destroyed instead of pooled.
            if (pool.Count < PoolCap) pool.Push(this);
            else UnityEngine.Object.Destroy(gameObject);
        }

        void LateUpdate()
        {
            if (following)
            {
                // A destroyed or deactivated collider ends the follow straight away.
                if (!follow || !follow.gameObject.activeInHierarchy) { Release(); return; }
                DrawCollider();
            }
            else
            {
                age += Time.deltaTime;
                if (age >= life) { Release(); return; }
                // Fade over the last 30% of the life.
                float k = Mathf.Clamp01((life - age) / (life * 0.3f));
                Tint(k);
            }
        }

        void Tint(float k)
        {
            // Only alpha is scaled, and only on enabled lines, so unused lines stay hidden.
            var c = new Color(color.r, color.g, color.b, color.a * k);
            for (int i = 0; i < MaxLines; i++)
                if (lines[i] && lines[i].enabled) { lines[i].startColor = c; lines[i].endColor = c; }
        }

        void DrawCollider()
        {
            var t = follow.transform;
            Vector3 s = t.lossyScale;
            // The largest absolute axis scale is used, which matches how Unity scales a sphere
            // collider's radius.
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            switch (follow)
            {
                case SphereCollider sc:
                    DrawSphere(t.TransformPoint(sc.center), sc.radius * scale);
                    break;
                case CapsuleCollider cc:
                {
                    // Unity's capsule direction is 0, 1 or 2 for the local X, Y or Z axis.
                    var axis = cc.direction == 0 ? Vector3.right : cc.direction == 1 ? Vector3.up : Vector3.forward;
                    float radius = cc.radius * scale;
                    // half is the distance from the center to each hemisphere center. For example,
                    // height 2, radius 0.5 and scale 1 give 0.5; it is clamped to 0 when the
                    // radius exceeds half the height.
                    float half = Mathf.Max(0f, cc.height * 0.5f * scale - radius);
                    var center = t.TransformPoint(cc.center);
                    var a = t.TransformDirection(axis).normalized;
                    DrawCapsule(center - a * half, center + a * half, radius);
                    break;
                }
                default:
                {
                    // Box or mesh collider: a sphere around its bounds.
                    var b = follow.bounds;
                    // The extents magnitude is half the bounds diagonal, so the sphere encloses
                    // the whole box.
                    DrawSphere(b.center, b.extents.magnitude);
                    break;
                }
            }
            Tint(1f);
        }

        public void DrawSphere(Vector3 center, float radius)
        {
            SetRing(0, center, Vector3.right, Vector3.up, radius);
            SetRing(1, center, Vector3.right, Vector3.forward, radius);
            SetRing(2, center, Vector3.up, Vector3.forward, radius);
            for (int i = 3; i < MaxLines; i++) lines[i].enabled = false;
            Tint(1f);
        }

        public void DrawCapsule(Vector3 start, Vector3 end, float radius)
        {
            var axis = end - start;
            // When both ends coincide, forward is used as the axis so the rings still have an
            // orientation.
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.forward;
            axis.Normalize();
            // For a near-vertical axis the reference becomes forward, which keeps the cross
            // product from collapsing to zero.
            var side = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.95f ? Vector3.forward : Vector3.up).normalized;
            var up = Vector3.Cross(axis, side);
            SetRing(0, start, side, up, radius);
            SetRing(1, end, side, up, radius);
            // The hemispherical caps are not drawn. The capsule shows as two end rings joined by
            // four lengthwise lines at ±side and ±up.
            SetLine(2, start + side * radius, end + side * radius);
            SetLine(3, start - side * radius, end - side * radius);
            SetLine(4, start + up * radius, end + up * radius);
            SetLine(5, start - up * radius, end - up * radius);
            Tint(1f);
        }

        // Wedge-sector arc, centered and up/down-symmetric like OverlapSphereDamageInfo: the closed sector
        // at the center, the outer arc at each cutoff height, and vertical edges between them.
        public void DrawArc(Vector3 center, Vector3 forward, Vector3 up, float radius, float angle, float halfHeight)
        {
            up = up.sqrMagnitude > 1e-6f ? up.normalized : Vector3.up;
            forward = Vector3.ProjectOnPlane(forward, up);
            if (forward.sqrMagnitude < 1e-6f) forward = Vector3.ProjectOnPlane(Vector3.forward, up);
            forward.Normalize();
            // The angle is clamped to 1..360 and split across both sides of forward. For example,
            // 90 gives a sweep from -45 to +45 degrees.
            float half = Mathf.Clamp(angle, 1f, 360f) * 0.5f;
            // low and high are the two edge radii, used below for the vertical edges at each end
            // of the arc.
            var low = Quaternion.AngleAxis(-half, up) * forward * radius;
            var high = Quaternion.AngleAxis(half, up) * forward * radius;
            SetArc(0, center, forward, up, radius, half, true);
            // The upper and lower arcs are open curves with no center spoke.
            SetArc(1, center + up * halfHeight, forward, up, radius, half, false);
            SetArc(2, center - up * halfHeight, forward, up, radius, half, false);
            SetLine(3, center + low + up * halfHeight, center + low - up * halfHeight);
            SetLine(4, center + high + up * halfHeight, center + high - up * halfHeight);
            SetLine(5, center + forward * radius + up * halfHeight, center + forward * radius - up * halfHeight);
            Tint(1f);
        }

        void SetArc(int index, Vector3 center, Vector3 forward, Vector3 up,
                    float radius, float half, bool closed)
        {
            var lr = lines[index];
            // With 32 segments a closed sector stores the center plus 31 arc points. loop then
            // joins the last point back to the center.
            int count = closed ? Segments - 1 : Segments;   // a closed sector spends one point on the center
            int n = 0;
            if (closed) ring[n++] = center;
            for (int i = 0; i < count; i++)
            {
                // The count > 1 check avoids dividing by zero. The points are spaced evenly from
                // -half to +half, both ends included.
                float degrees = Mathf.Lerp(-half, half, count > 1 ? i / (float)(count - 1) : 0.5f);
                ring[n++] = center + Quaternion.AngleAxis(degrees, up) * forward * radius;
            }
            lr.loop = closed;
            lr.positionCount = n;
            lr.SetPositions(ring);
            lr.enabled = true;
        }

        void SetRing(int index, Vector3 center, Vector3 a, Vector3 b, float radius)
        {
            var lr = lines[index];
            for (int i = 0; i < Segments; i++)
            {
                // The 32 points are spaced 2π/32 apart, and loop = true draws the closing segment
                // from the last point back to the first.
                float t = i * Mathf.PI * 2f / Segments;
                ring[i] = center + (a * Mathf.Cos(t) + b * Mathf.Sin(t)) * radius;
            }
            lr.loop = true;
            lr.positionCount = Segments;
            lr.SetPositions(ring);
            lr.enabled = true;
        }

        void SetLine(int index, Vector3 a, Vector3 b)
        {
            var lr = lines[index];
            lr.loop = false;
            lr.positionCount = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.enabled = true;
        }
    }
}
