using System.Linq;
using EntityStates;
using GohanMod.Effects;
using GohanMod.Modules;
using RoR2;
using UnityEngine;

namespace GohanMod.States
{
    // A finger laser's shared path: the aim assist, the muzzle-anchored beam or
    // pressure ring, the bullet attack that deals the damage, and the debug hitbox.
    public static class Lasers
    {
        // Keeps the aim if it already lands on a hurtbox; otherwise bends it toward the
        // enemy closest in angle within the cone.
        public static Ray Assist(CharacterBody body, Ray aim, float cone, float range)
        {
            // Without a body or team there is no enemy set to search, so the aim is returned
            // unchanged.
            if (!body || !body.teamComponent)
                return aim;
            // A shot that already connects with a hurtbox is not bent toward some other target.
            if (Util.CharacterRaycast(body.gameObject, aim, out var hit, range, LayerIndex.CommonMasks.bullet,
                    QueryTriggerInteraction.Ignore)
                && hit.collider && hit.collider.GetComponent<HurtBox>())
                return aim;
            var search = new BullseyeSearch
            {
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxAngleFilter = cone,
                maxDistanceFilter = range,
                teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),
                filterByLoS = true,
                sortMode = BullseyeSearch.SortMode.Angle
            };
            search.RefreshCandidates();
            // Filtering has to come after RefreshCandidates, which rebuilds the candidate list.
            search.FilterOutGameObject(body.gameObject);
            // Results are sorted by angle, so the first is the enemy nearest the crosshair; an
            // empty search yields null.
            var target = search.GetResults().FirstOrDefault();
            if (!target)
                return aim;
            var toTarget = target.transform.position - aim.origin;
            // A target within 0.1 units of the origin gives no usable direction, so the aim stays
            // as it was.
            return toTarget.sqrMagnitude > 0.01f ? new Ray(aim.origin, toTarget.normalized) : aim;
        }

        // Every caller plays the visuals; only the authority also fires the bullet attack.
        // A twin spec splits into two half-damage lines spaced around the aim.
        public static void Fire(BaseState s, CharacterBody body, Vector3 muzzle, Ray aim, LaserSpec spec,
            float damageCoefficient, DamageSource source, bool authority, bool crit)
        {
            if (spec.twin)
            {
                // Muzzle and aim origin are shifted by the same offset, so each line's visual and
                // its hit path stay parallel and paired.
                var sep = Anchors.EyeHalfSpacing(body, aim, spec.width);
                var line = spec.TwinLine();
                // Each half carries half the coefficient, so the pair totals one line: a
                // coefficient of 4 becomes two lines of 2.
                Fire(s, body, muzzle - sep, new Ray(aim.origin - sep, aim.direction), line,
                    damageCoefficient * 0.5f, source, authority, crit);
                Fire(s, body, muzzle + sep, new Ray(aim.origin + sep, aim.direction), line,
                    damageCoefficient * 0.5f, source, authority, crit);
                return;
            }
            // A piercing laser stops only at world geometry and passes through bodies. The same
            // mask clips the visual and stops the bullet, so the beam ends where the damage does.
            int mask = spec.pierce ? (int)LayerIndex.world.mask : (int)LayerIndex.CommonMasks.bullet;
            var end = aim.GetPoint(spec.range);
            if (Physics.Raycast(aim, out var hit, spec.range, mask, QueryTriggerInteraction.Ignore))
                end = hit.point;
            float reach = 0f;
            if (spec.ring)
            {
                reach = RingStop(body, aim, spec);
                // A rim colour with zero alpha counts as unset and falls back to the main colour.
                PressureRingVisual.Spawn(muzzle, aim.GetPoint(reach), spec.radius,
                    spec.rim.a > 0f ? spec.rim : spec.color);
            }
            else
                FingerLaserVisual.Spawn(muzzle, end, spec.color, spec.width, spec.core, spec.rim);
            // Visuals play on every peer. Only the authority deals damage, so each hit lands once.
            if (!authority || !body)
                return;
            new BulletAttack
            {
                // Damage scales with the body's damage stat: body damage 12 at coefficient 3 deals
                // 36.
                owner = body.gameObject, weapon = body.gameObject, origin = aim.origin, aimVector = aim.direction,
                minSpread = 0f, maxSpread = 0f, bulletCount = 1, damage = body.damage * damageCoefficient,
                force = spec.force, falloffModel = BulletAttack.FalloffModel.None, maxDistance = spec.range,
                radius = spec.radius, isCrit = crit, procCoefficient = spec.procCoefficient,
                smartCollision = true, stopperMask = mask, hitMask = LayerIndex.CommonMasks.bullet,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source)
            }.Fire();
            // The debug hitbox is drawn only where the damage was actually fired.
            if (spec.ring)
                HitboxDebug.Capsule(aim.origin, aim.GetPoint(reach), spec.radius);
            else
                HitboxDebug.Bullet(aim.origin, aim.direction, spec.range, spec.radius, mask);
        }

        // How far along the aim a pressure ring stops: at the nearest wall, or earlier at
        // the nearest enemy hurtbox swept by the ring's radius, unless the spec pierces.
        static float RingStop(CharacterBody body, Ray aim, LaserSpec spec)
        {
            float max = spec.range;
            if (Physics.Raycast(aim, out var hit, spec.range, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
                max = hit.distance;
            // A piercing ring runs on to the wall or full range.
            if (spec.pierce)
                return max;
            var attacker = body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            foreach (var h in Physics.SphereCastAll(aim.origin, spec.radius, aim.direction, max,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                var hb = h.collider ? h.collider.GetComponent<HurtBox>() : null;
                // The caster's own health component and same-team hurtboxes never stop the ring.
                if (hb && hb.healthComponent
                    && (!body || hb.healthComponent != body.healthComponent)
                    && hb.teamIndex != attacker && h.distance < max)
                    max = h.distance;
            }
            // The ring always travels at least 1 unit, so an enemy 0.3 units away still gets a
            // ring of length 1.
            return Mathf.Max(max, 1f);
        }
    }
}
