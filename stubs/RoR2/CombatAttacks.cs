// Stand-in for the game's attacks (blast, bullet, overlap) and target search: plain geometry over the enabled hurt boxes, real damage.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// This enum lacks the game's AlwaysHitSelf value, so an attacker never hits itself here.
    /// </summary>
    public enum AttackerFiltering
    {
        Default,
        NeverHitSelf,
    }

    // The shared rules the attacks use to pick which hurt boxes may be hit.
    internal static class AttackRules
    {
        public static bool MayHit(HurtBox hurtBox, GameObject attacker, TeamIndex team, AttackerFiltering filtering)
        {
            if (!hurtBox || !hurtBox.isActiveAndEnabled) return false;
            HealthComponent health = hurtBox.healthComponent;
            if (!health || !health.alive) return false;
            bool self = attacker && health.gameObject == attacker;
            if (self)
            {
                if (filtering == AttackerFiltering.NeverHitSelf || filtering == AttackerFiltering.Default) return false;
                return true;
            }
            // Blasts also pass through the direct-hit team check here, while the game's blast
            // attacks use the splash check.
            return FriendlyFireManager.ShouldDirectHitProceed(health, team);
        }

        public static TeamIndex TeamOf(GameObject go)
        {
            TeamComponent team = go ? go.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }

        // Distance from a point to a segment's nearest point.
        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-8f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
            return a + ab * t;
        }

        // The point of a hurt box nearest to a segment, found by alternating closest-point steps.
        public static Vector3 NearestToSegment(HurtBox hurtBox, Vector3 a, Vector3 b, out Vector3 onSegment)
        {
            Vector3 p = hurtBox.center;
            onSegment = ClosestOnSegment(a, b, p);
            for (int i = 0; i < 4; i++)
            {
                p = hurtBox.ClosestPoint(onSegment);
                onSegment = ClosestOnSegment(a, b, p);
            }
            return p;
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel
        {
            None,
            Linear,
            SweetSpot
        }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 hitNormal;
            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public EffectIndex impactEffect = EffectIndex.Invalid;
        public Func<HurtBox, bool> filterCallback;

        public float FalloffFactor(float distance)
        {
            float t = radius > 0f ? Mathf.Clamp01(distance / radius) : 0f;
            switch (falloffModel)
            {
                case FalloffModel.Linear:
                    return 1f - t * 0.75f;
                case FalloffModel.SweetSpot:
                    return t < 0.25f ? 1f : 0.5f;
                default:
                    return 1f;
            }
        }

        // Hits each health component within the radius once, through its nearest hurt box.
        public Result Fire()
        {
            var best = new Dictionary<HealthComponent, HitPoint>();
            float radiusSqr = radius * radius;
            foreach (HurtBox hurtBox in HurtBox.readOnlyEnabledList.ToArray())
            {
                if (!AttackRules.MayHit(hurtBox, attacker, teamIndex, attackerFiltering)) continue;
                Vector3 point = hurtBox.ClosestPoint(position);
                float distanceSqr = (point - position).sqrMagnitude;
                if (distanceSqr > radiusSqr) continue;
                Vector3 normal = point - position;
                var hit = new HitPoint
                {
                    hurtBox = hurtBox,
                    hitPosition = point,
                    hitNormal = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.up,
                    distanceSqr = distanceSqr
                };
                if (filterCallback != null && !filterCallback(hurtBox)) continue;
                HealthComponent health = hurtBox.healthComponent;
                if (best.TryGetValue(health, out HitPoint old) && old.distanceSqr <= distanceSqr) continue;
                best[health] = hit;
            }
            HitPoint[] hits = best.Values.OrderBy(h => h.distanceSqr).ToArray();
            foreach (HitPoint hit in hits)
            {
                HealthComponent health = hit.hurtBox.healthComponent;
                if (!health) continue;
                float factor = FalloffFactor(Mathf.Sqrt(hit.distanceSqr));
                Vector3 force = hit.hitNormal * baseForce * factor + bonusForce;
                var damageInfo = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * factor,
                    crit = crit,
                    force = force,
                    position = hit.hitPosition,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                    procChainMask = procChainMask
                };
                if (impactEffect != EffectIndex.Invalid)
                    EffectManager.SpawnEffect(impactEffect, new EffectData { origin = hit.hitPosition, rotation = Util.QuaternionSafeLookRotation(-hit.hitNormal) }, true);
                health.TakeDamage(damageInfo);
            }
            return new Result { hitCount = hits.Length, hitPoints = hits };
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel
        {
            None,
            DefaultBullet,
            Buckshot
        }

        public struct BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public Vector3 surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);
        public delegate void ModifyOutgoingDamageCallback(BulletAttack bulletAttack, ref BulletHit hitInfo, DamageInfo damageInfo);

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float maxDistance = 200f;
        public float radius;
        public float damage = 1f;
        public float force;
        public bool isCrit;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public GameObject hitEffectPrefab;
        public LayerMask stopperMask = LayerIndex.CommonMasks.bullet;
        public LayerMask hitMask = LayerIndex.CommonMasks.bullet;
        public uint bulletCount = 1;
        public float minSpread;
        public float maxSpread;
        public float spreadPitchScale = 1f;
        public float spreadYawScale = 1f;
        public bool smartCollision;
        /// <summary>
        /// Nothing here reads this field, while the game's bullets use it for trajectory aim
        /// assist.
        /// </summary>
        public bool allowTrajectoryAimAssist = true;
        public HitCallback hitCallback = DefaultHitCallback;
        public ModifyOutgoingDamageCallback modifyOutgoingDamageCallback;

        public static float FalloffFactor(FalloffModel model, float distance)
        {
            switch (model)
            {
                case FalloffModel.DefaultBullet:
                    return 0.5f + Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, distance)) * 0.5f;
                case FalloffModel.Buckshot:
                    return 0.25f + Mathf.Clamp01(Mathf.InverseLerp(25f, 7f, distance)) * 0.75f;
                default:
                    return 1f;
            }
        }

        // Deals the bullet's damage to a hurt box that may be hit; true when the hit collider stops the bullet.
        public static bool DefaultHitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            HurtBox hurtBox = hitInfo.hitHurtBox;
            if (hurtBox && hurtBox.healthComponent)
            {
                TeamIndex team = AttackRules.TeamOf(bulletAttack.owner);
                if (AttackRules.MayHit(hurtBox, bulletAttack.owner, team, AttackerFiltering.NeverHitSelf))
                {
                    var damageInfo = new DamageInfo
                    {
                        attacker = bulletAttack.owner,
                        inflictor = bulletAttack.weapon,
                        damage = bulletAttack.damage * FalloffFactor(bulletAttack.falloffModel, hitInfo.distance),
                        crit = bulletAttack.isCrit,
                        force = hitInfo.direction * bulletAttack.force,
                        position = hitInfo.point,
                        procCoefficient = bulletAttack.procCoefficient,
                        damageType = bulletAttack.damageType,
                        damageColorIndex = bulletAttack.damageColorIndex,
                        procChainMask = bulletAttack.procChainMask
                    };
                    bulletAttack.modifyOutgoingDamageCallback?.Invoke(bulletAttack, ref hitInfo, damageInfo);
                    hurtBox.healthComponent.TakeDamage(damageInfo);
                }
            }
            if (bulletAttack.hitEffectPrefab)
                EffectManager.SimpleImpactEffect(bulletAttack.hitEffectPrefab, hitInfo.point, hitInfo.surfaceNormal, false);
            GameObject hitObject = hitInfo.collider ? hitInfo.collider.gameObject : hurtBox ? hurtBox.gameObject : null;
            return hitObject && (bulletAttack.stopperMask.value & (1 << hitObject.layer)) != 0;
        }

        public void Fire()
        {
            for (uint i = 0; i < bulletCount; i++)
            {
                Vector3 direction = Util.ApplySpread(aimVector, minSpread, maxSpread, spreadYawScale, spreadPitchScale);
                FireSingle(direction);
            }
        }

        // Walks the ray: the hurt boxes within the radius of it and the first world collider, nearest first.
        // With smartCollision the world is met by the thin ray, so a wide bullet isn't stopped by ground it grazes.
        private void FireSingle(Vector3 direction)
        {
            if (direction.sqrMagnitude < 1e-8f) return;
            direction = direction.normalized;
            var hits = new List<BulletHit>();
            float worldDistance = maxDistance;
            int worldMask = hitMask.value & ~LayerIndex.entityPrecise.mask.value;
            if (worldMask != 0)
            {
                bool worldHit = radius > 0f && !smartCollision
                    ? Physics.SphereCast(origin, radius, direction, out RaycastHit rayHit, maxDistance, worldMask, QueryTriggerInteraction.Ignore)
                    : Physics.Raycast(origin, direction, out rayHit, maxDistance, worldMask, QueryTriggerInteraction.Ignore);
                if (worldHit && !(owner && rayHit.collider && rayHit.collider.transform.IsChildOf(owner.transform)))
                {
                    worldDistance = rayHit.distance;
                    hits.Add(new BulletHit
                    {
                        direction = direction,
                        point = rayHit.point,
                        surfaceNormal = rayHit.normal,
                        distance = rayHit.distance,
                        collider = rayHit.collider
                    });
                }
            }
            if ((hitMask.value & LayerIndex.entityPrecise.mask.value) != 0)
            {
                Vector3 end = origin + direction * worldDistance;
                var seen = new Dictionary<HealthComponent, int>();
                foreach (HurtBox hurtBox in HurtBox.readOnlyEnabledList.ToArray())
                {
                    if (!hurtBox || !hurtBox.healthComponent) continue;
                    if (owner && hurtBox.healthComponent.gameObject == owner) continue;
                    Vector3 point = AttackRules.NearestToSegment(hurtBox, origin, end, out Vector3 onRay);
                    if ((point - onRay).magnitude > Mathf.Max(radius, 0.01f)) continue;
                    float distance = Vector3.Dot(onRay - origin, direction);
                    var hit = new BulletHit
                    {
                        direction = direction,
                        point = point,
                        surfaceNormal = (onRay - point).sqrMagnitude > 1e-8f ? (onRay - point).normalized : -direction,
                        distance = distance,
                        collider = hurtBox.collider,
                        hitHurtBox = hurtBox,
                        entityObject = hurtBox.healthComponent.gameObject
                    };
                    if (seen.TryGetValue(hurtBox.healthComponent, out int index))
                    {
                        if (hits[index].distance > distance) hits[index] = hit;
                        continue;
                    }
                    seen[hurtBox.healthComponent] = hits.Count;
                    hits.Add(hit);
                }
            }
            HitCallback callback = hitCallback ?? DefaultHitCallback;
            foreach (BulletHit found in hits.OrderBy(h => h.distance).ToArray())
            {
                BulletHit hit = found;
                if (callback(this, ref hit)) break;
            }
        }
    }

    public class BullseyeSearch
    {
        /// <summary>
        /// This enum lacks the game's None mode, so the candidates here always come back sorted.
        /// </summary>
        public enum SortMode
        {
            Distance,
            Angle,
            DistanceAndAngle
        }

        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float minAngleFilter;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public SortMode sortMode = SortMode.Distance;
        private List<HurtBox> candidates = new List<HurtBox>();

        // Collects the bullseye hurt boxes that pass the team, distance, angle and sight filters, sorted.
        public void RefreshCandidates()
        {
            var found = new List<(HurtBox box, float distance, float dot)>();
            Vector3 direction = searchDirection.sqrMagnitude > 1e-8f ? searchDirection.normalized : Vector3.zero;
            float minDot = direction == Vector3.zero ? -2f : Mathf.Cos(Mathf.Clamp(maxAngleFilter, 0f, 180f) * Mathf.Deg2Rad);
            float maxDot = direction == Vector3.zero ? 2f : Mathf.Cos(Mathf.Clamp(minAngleFilter, 0f, 180f) * Mathf.Deg2Rad);
            foreach (HurtBox hurtBox in HurtBox.readOnlyEnabledList)
            {
                if (!hurtBox || !hurtBox.isBullseye || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) continue;
                if (!teamMaskFilter.HasTeam(hurtBox.teamIndex)) continue;
                Vector3 to = hurtBox.center - searchOrigin;
                float distance = to.magnitude;
                if (distance < minDistanceFilter || distance > maxDistanceFilter) continue;
                float dot = direction == Vector3.zero || distance < 1e-4f ? 1f : Vector3.Dot(to / distance, direction);
                if (dot < minDot - 1e-5f || dot > maxDot + 1e-5f) continue;
                if (filterByLoS && distance > 1e-4f && Physics.Raycast(searchOrigin, to / distance, out RaycastHit blocker, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                found.Add((hurtBox, distance, dot));
            }
            switch (sortMode)
            {
                case SortMode.Distance:
                    found = found.OrderBy(f => f.distance).ToList();
                    break;
                case SortMode.Angle:
                    found = found.OrderByDescending(f => f.dot).ToList();
                    break;
                case SortMode.DistanceAndAngle:
                    found = found.OrderBy(f => f.distance * (2f - f.dot)).ToList();
                    break;
            }
            candidates = found.Select(f => f.box).ToList();
            if (filterByDistinctEntity)
                candidates = candidates.GroupBy(c => c.healthComponent).Select(g => g.First()).ToList();
        }

        public void FilterOutGameObject(GameObject gameObject)
        {
            candidates.RemoveAll(c => !c || c.healthComponent && c.healthComponent.gameObject == gameObject);
        }

        public IEnumerable<HurtBox> GetResults()
        {
            return candidates.ToArray();
        }
    }
}
