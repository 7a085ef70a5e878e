using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace GohanMod.Components
{
    // Swept projectile hits. LightningOrb's exact mechanism (per-frame SphereCastAll between
    // last and current position) as a reusable add-on: right after motion has been applied to
    // the Rigidbody, look for a hurtbox along the frame's travel and, if one is crossed, snap
    // the body to the first crossing point and run the normal impact path. Catches everything
    // that discrete per-frame collision passes miss when the projectile moves far per fixed
    // step (ki volleys, seeking ki at full boost, kamehameha lead). The sweep only fires on
    // actual travel.
    [RequireComponent(typeof(ProjectileController))]
    public class ProjectileSweep : MonoBehaviour
    {
        /// <summary>
        /// The sweep is off only when both variables are set.
        /// </summary>
        private static readonly bool AuditOff = System.Environment.GetEnvironmentVariable("DBZ_AUTOTEST") != null && System.Environment.GetEnvironmentVariable("DBZ_NOSWEEP") != null;
        private ProjectileController controller;
        private TeamFilter team;
        private Rigidbody body;
        /// <summary>
        /// Default radius with no solid sphere collider; otherwise scaled by the largest axis, e.g.
        /// 0.5 at scale (1,2,1) gives 1.0.
        /// </summary>
        private float radius = 0.3f;
        private bool impacted;

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            team = GetComponent<TeamFilter>();
            body = GetComponent<Rigidbody>();
            foreach (var sc in GetComponents<SphereCollider>())
                if (!sc.isTrigger) { radius = sc.radius * Mathf.Max(transform.lossyScale.x, Mathf.Max(transform.lossyScale.y, transform.lossyScale.z)); break; }
        }

        private void FixedUpdate()
        {
            // impacted makes this run once per projectile.
            if (impacted || AuditOff || !body || !controller || !controller.CanProcessCollisionEvents()) return;
            Vector3 vel = body.velocity;
            // Travel over the next fixed step: speed 100 at 0.02 s is 2 units.
            float dist = vel.magnitude * Time.fixedDeltaTime;
            if (dist < 0.0001f) return;

            Vector3 dir = vel / vel.magnitude;
            Vector3 currentPosition = body.position;
            RaycastHit hit = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit crossing in Physics.SphereCastAll(currentPosition, radius, dir, dist, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                var hurtBox = crossing.collider ? crossing.collider.GetComponent<HurtBox>() : null;
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) continue;
                if (team && hurtBox.teamIndex == team.teamIndex) continue;
                if (controller.owner && hurtBox.healthComponent.gameObject == controller.owner) continue;
                // Keeps the nearest valid crossing, since SphereCastAll results are unordered.
                if (!found || crossing.distance < hit.distance) { hit = crossing; found = true; }
            }
            if (!found) return;

            impacted = true;
            // Distance 0 means overlap at the cast start, where Unity gives no real point or
            // normal; use the collider's closest point and the reversed travel direction instead.
            Vector3 exactHitPoint = hit.distance > 0f ? hit.point : hit.collider.ClosestPoint(currentPosition);
            // Centre of the sphere where it first touches the hurtbox.
            Vector3 impactPosition = currentPosition + dir * hit.distance;
            body.position = impactPosition;
            transform.position = impactPosition;
            controller.PerformImpact(new ProjectileImpactInfo
            {
                collider = hit.collider,
                estimatedPointOfImpact = exactHitPoint,
                estimatedImpactNormal = hit.distance > 0f ? hit.normal : -dir
            });
        }
    }
}
