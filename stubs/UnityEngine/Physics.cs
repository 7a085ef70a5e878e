// Stand-in for the engine's physics: queries over the active colliders as plain spheres, capsules and boxes; bodies are plain data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum CollisionDetectionMode
    {
        /// <summary>
        /// Only Discrete exists here; Unity's enum also has the continuous detection modes.
        /// </summary>
        Discrete
    }

    [Serializable]
    public struct LayerMask
    {
        private static readonly string[] s_Names = new string[32];

        static LayerMask()
        {
            // Fixed indices for the engine's built-in layers and the game's named layers.
            string[] table =
            {
                "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
                "Ragdoll", "Debris", "Collide With Characters Only", "World", "CameraCollision", "Projectile", "Pickups", "Entity Precise",
                "Fake Actor", "Noclip", "Entity", "BakeOnly", "ManualRender", "ProjectileWorldOnly", "TriggerZone", "PostProcess",
                "Projectile Character Only", "SurfaceNormal", "UI World Space", "PlayerLocal", "", "", "", ""
            };
            // Layer names come from this fixed table; Unity reads them from the project's tag and
            // layer settings, so a name changed there does not show here.
            Array.Copy(table, s_Names, 32);
        }

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] ?? "" : "";

        public override string ToString() => m_Mask.ToString();
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public class Collider : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger;

        /// <summary>
        /// A collider type without its own override, including a plain Collider, counts as a single
        /// point at its transform in every query; in Unity each collider type is tested with its
        /// real shape.
        /// </summary>
        internal virtual Shape WorldShape() => Shape.Sphere(transform.position, 0f);

        /// <summary>
        /// This always gives the shape's box; Unity gives an empty box while the collider is
        /// disabled or its object is inactive.
        /// </summary>
        public Bounds bounds => WorldShape().Bounds();

        public Vector3 ClosestPoint(Vector3 position) => WorldShape().Closest(position);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override Shape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            float k = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            return Shape.Sphere(transform.TransformPoint(center), radius * k);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;

        // 0 = X, 1 = Y, 2 = Z (local axis).
        public int direction = 1;

        internal override Shape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = Mathf.Abs(s[direction]);
            float across = direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)) : direction == 2 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)) : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            float r = radius * across;
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 w = transform.rotation * axis;
            return Shape.Capsule(c - w * half, c + w * half, r);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Shape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            Vector3 h = Vector3.Scale(size * 0.5f, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            return Shape.Box(transform.TransformPoint(center), transform.rotation, h);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1f;
        public bool useGravity = true;
        public bool isKinematic;
        public CollisionDetectionMode collisionDetectionMode;

        /// <summary>
        /// Reads and writes go straight to the transform; in Unity a position set on the body
        /// reaches the transform only after the next physics step.
        /// </summary>
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        // ---- the colliders a query sees ----

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (GameObject go in Engine.s_Objects.ToArray())
            {
                if (go.m_Destroyed || (layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_Components)
                {
                    if (c is Collider col && !col.m_Destroyed && col.enabled && (triggers || !col.isTrigger))
                    {
                        yield return col;
                    }
                }
            }
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, bool reportInitialOverlap)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f)
            {
                return hits;
            }
            if (float.IsInfinity(maxDistance) || maxDistance > 1e7f)
            {
                maxDistance = 1e7f;
            }
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (c.WorldShape().Cast(origin, dir, radius, maxDistance, reportInitialOverlap, out float t, out Vector3 n, out Vector3 p))
                {
                    hits.Add(new RaycastHit { m_Collider = c, distance = t, normal = n, point = p });
                }
            }
            // Hits are sorted nearest first, and RaycastAll and SphereCastAll pass this order on;
            // Unity promises no order for the arrays those calls return.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // ---- raycasts ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => Cast(origin, direction, 0f, maxDistance, layerMask, q, false).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) => First(Cast(origin, direction, 0f, maxDistance, layerMask, q, false), out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0f, maxDistance, layerMask, q, false).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Linecast(start, end, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) => Raycast(start, end - start, (end - start).magnitude, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction q) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);

        // ---- sphere casts ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(Cast(origin, direction, radius, maxDistance, layerMask, q, false), out hitInfo);

        /// <summary>
        /// Colliders that already overlap the sphere at the origin come back at distance 0, with
        /// the normal pointing against the sweep and, in this stub, the closest point on the
        /// collider as the hit point; Unity gives the zero vector as the point for such hits.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, radius, maxDistance, layerMask, q, true).ToArray();

        // ---- overlaps ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Candidates(layerMask, q).Where(c => c.WorldShape().DistanceToPoint(position) <= radius).ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Candidates(layerMask, q).Where(c => c.WorldShape().DistanceToSegment(point0, point1) <= radius).ToArray();
        }
    }

    // A collider's shape in world space: a sphere, a capsule (segment a-b with radius) or an oriented box.
    internal struct Shape
    {
        public enum Kind
        {
            Sphere,
            Capsule,
            Box
        }

        public Kind kind;
        public Vector3 a;
        public Vector3 b;
        public float r;
        public Quaternion rot;
        public Vector3 half;

        public static Shape Sphere(Vector3 c, float r) => new Shape { kind = Kind.Sphere, a = c, b = c, r = r };

        public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { kind = Kind.Capsule, a = a, b = b, r = r };

        public static Shape Box(Vector3 c, Quaternion rot, Vector3 half) => new Shape { kind = Kind.Box, a = c, rot = rot, half = half };

        public Bounds Bounds()
        {
            if (kind == Kind.Box)
            {
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 axis = rot * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
                    e += new Vector3(Math.Abs(axis.x), Math.Abs(axis.y), Math.Abs(axis.z)) * half[i];
                }
                return new Bounds(a, e * 2f);
            }
            var bo = new Bounds(a, Vector3.one * (2f * r));
            bo.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bo;
        }

        private static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float d = Vector3.Dot(ab, ab);
            float t = d < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / d);
            return a + ab * t;
        }

        private Vector3 BoxClosest(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(rot) * (p - a);
            q = new Vector3(Mathf.Clamp(q.x, -half.x, half.x), Mathf.Clamp(q.y, -half.y, half.y), Mathf.Clamp(q.z, -half.z, half.z));
            return a + rot * q;
        }

        public Vector3 Closest(Vector3 p)
        {
            if (kind == Kind.Box)
            {
                return BoxClosest(p);
            }
            Vector3 c = ClosestOnSegment(p, a, b);
            Vector3 d = p - c;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }

        public float DistanceToPoint(Vector3 p)
        {
            if (kind == Kind.Box)
            {
                return (p - BoxClosest(p)).magnitude;
            }
            return Math.Max(0f, (p - ClosestOnSegment(p, a, b)).magnitude - r);
        }

        public float DistanceToSegment(Vector3 p0, Vector3 p1)
        {
            if (kind == Kind.Box)
            {
                // Distance to a convex set is convex along the segment: ternary search.
                float lo = 0f;
                float hi = 1f;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f;
                    float m2 = hi - (hi - lo) / 3f;
                    if (DistanceToPoint(Vector3.Lerp(p0, p1, m1)) <= DistanceToPoint(Vector3.Lerp(p0, p1, m2)))
                    {
                        hi = m2;
                    }
                    else
                    {
                        lo = m1;
                    }
                }
                return DistanceToPoint(Vector3.Lerp(p0, p1, (lo + hi) * 0.5f));
            }
            return Math.Max(0f, SegmentSegment(p0, p1, a, b) - r);
        }

        private static float SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 rr = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, rr);
            float s;
            float t;
            if (a <= 1e-12f && e <= 1e-12f)
            {
                return rr.magnitude;
            }
            if (a <= 1e-12f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, rr);
                if (e <= 1e-12f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float bb = Vector3.Dot(d1, d2);
                    float denom = a * e - bb * bb;
                    s = denom != 0f ? Mathf.Clamp01((bb * f - c * e) / denom) : 0f;
                    t = (bb * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((bb - c) / a);
                    }
                }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).magnitude;
        }

        // Sweeps a sphere of radius rad (0 = ray) from o along unit dir. A start inside the shape is skipped,
        // or reported at distance 0 when initialOverlap is set (as the engine's sweep-all queries do).
        public bool Cast(Vector3 o, Vector3 dir, float rad, float maxDist, bool initialOverlap, out float t, out Vector3 n, out Vector3 p)
        {
            t = 0f;
            n = -dir;
            p = o;
            if (DistanceToPoint(o) <= rad)
            {
                if (!initialOverlap || rad <= 0f && kind != Kind.Box)
                {
                    return false;
                }
                n = -dir;
                p = Closest(o);
                return true;
            }
            bool hit;
            if (kind == Kind.Box)
            {
                hit = CastBox(o, dir, rad, out t, out n);
            }
            else
            {
                hit = CastCapsule(o, dir, a, b, r + rad, out t, out n);
            }
            if (!hit || t < 0f || t > maxDist)
            {
                return false;
            }
            p = o + dir * t - n * rad;
            return true;
        }

        private bool CastBox(Vector3 o, Vector3 dir, float rad, out float t, out Vector3 n)
        {
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (o - a);
            Vector3 ld = inv * dir;
            Vector3 h = half + Vector3.one * rad;
            float tmin = float.NegativeInfinity;
            float tmax = float.PositiveInfinity;
            int axis = 0;
            float sign = -1f;
            t = 0f;
            n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-9f)
                {
                    if (lo[i] < -h[i] || lo[i] > h[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-h[i] - lo[i]) / ld[i];
                float t2 = (h[i] - lo[i]) / ld[i];
                float s = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    s = 1f;
                }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                    sign = s;
                }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax)
                {
                    return false;
                }
            }
            if (tmin < 0f)
            {
                return false;
            }
            t = tmin;
            Vector3 ln = Vector3.zero;
            ln[axis] = sign;
            n = rot * ln;
            return true;
        }

        private static bool CastCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float R, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity;
            n = -d;
            Vector3 ba = b - a;
            Vector3 oa = o - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-10f)
            {
                float bard = Vector3.Dot(ba, d);
                float baoa = Vector3.Dot(ba, oa);
                float rdoa = Vector3.Dot(d, oa);
                float oaoa = Vector3.Dot(oa, oa);
                float qa = baba - bard * bard;
                float qb = baba * rdoa - baoa * bard;
                float qc = baba * oaoa - baoa * baoa - R * R * baba;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-10f && disc >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / qa;
                    float y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba)
                    {
                        t = tc;
                        n = (oa + d * tc - ba * (y / baba)).normalized;
                    }
                }
            }
            foreach (Vector3 c in new[] { a, b })
            {
                Vector3 oc = o - c;
                float hb = Vector3.Dot(oc, d);
                float cc = Vector3.Dot(oc, oc) - R * R;
                float disc = hb * hb - cc;
                if (disc < 0f)
                {
                    continue;
                }
                float ts = -hb - (float)Math.Sqrt(disc);
                if (ts >= 0f && ts < t)
                {
                    t = ts;
                    n = (o + d * ts - c).normalized;
                }
            }
            return !float.IsPositiveInfinity(t);
        }
    }
}
