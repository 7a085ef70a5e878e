using GohanMod.Effects;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace GohanMod.States
{
    /// <summary>
    /// Daño común de la vara: cada forma de golpe se resuelve con BlastAttack
    /// o BulletAttack.
    /// </summary>
    public static class StaffHits
    {
        public struct Attack
        {
            public CharacterBody body;
            public float damage;
            public bool crit;
            public DamageTypeCombo damageType;
            public Vector3 bonusForce;
            public GameObject impact;
        }

        /// <summary>Normal al plano del ataque: la proyección de «arriba»
        /// sobre el plano perpendicular a la dirección. Si el ataque mira casi
        /// hacia arriba, «arriba» se proyecta a nada: cae primero al respaldo
        /// y, en última instancia, al eje Z del mundo.</summary>
        public static Vector3 PlaneUp(Vector3 dir, Vector3 fallback)
        {
            // A squared length under 0.01 means the projection is shorter than 0.1. That happens
            // when dir is within about 5.7° of the axis being projected, so the next fallback is
            // tried.
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, dir);
            if (up.sqrMagnitude < 0.01f) up = Vector3.ProjectOnPlane(fallback, dir);
            if (up.sqrMagnitude < 0.01f) up = Vector3.ProjectOnPlane(Vector3.forward, dir);
            return up.normalized;
        }

        /// <summary>Dispara el volumen de un <see cref="StaffStep"/> y reporta si
        /// conectó con algo. barrido→BlastAttack filtrado por arco · golpe→BlastAttack
        /// a lo largo del eje y otro en la punta · disparo→BulletAttack.</summary>
        public static bool Fire(StaffStep s, Attack a, Vector3 origin, Vector3 dir)
        {
            GameObject self = a.body.gameObject;
            switch (s.shape)
            {
                case StaffShape.Sweep:
                {
                    Vector3 up = PlaneUp(dir, a.body.transform.forward);
                    // arc is the full wedge width in degrees. Only half is compared against the
                    // angle from dir, so an arc of 120 accepts up to 60° plus the target's body
                    // allowance.
                    float half = s.arc * 0.5f;
                    HitboxDebug.Arc(origin, dir, up, s.reach, s.arc, s.height);
                    // The sphere of radius reach is the outer bound. The filter trims it to the
                    // wedge, so a target must be inside both.
                    return Blast(a, origin, s.reach, s.force, hc => Valid(hc, self) && InArc(hc, origin, dir, up, half, s.height)).hitCount > 0;
                }
                case StaffShape.Slam:
                {
                    Vector3 tip = origin + dir * s.reach;
                    HitboxDebug.Capsule(origin, tip, s.width, HitboxDebug.BlastColor, HitboxDebug.Life);
                    HitboxDebug.Sphere(tip, s.tipRadius);
                    // This sphere encloses the whole capsule: with reach 4 and width 1, it is
                    // radius 3 around the point 2 m out. The segment filter narrows it. Its base
                    // force is 0, so its push comes only from dir × force plus a.bonusForce.
                    var axis = Blast(a, (origin + tip) * 0.5f, s.reach * 0.5f + s.width,
                        0f, hc => Valid(hc, self) && NearSegment(hc, origin, tip, s.width), dir * s.force);
                    // Quien ya recibió el golpe del eje no lo recibe otra vez en la punta.
                    var struck = new HashSet<HealthComponent>();
                    // The check allows for a result that carries no hit list.
                    if (axis.hitPoints != null)
                        foreach (var hp in axis.hitPoints)
                            if (hp.hurtBox && hp.hurtBox.healthComponent) struck.Add(hp.hurtBox.healthComponent);
                    var cap = Blast(a, tip, s.tipRadius, s.force, hc => Valid(hc, self) && !struck.Contains(hc));
                    // A target counts once, because the tip blast excludes everyone the axis blast
                    // hit.
                    return axis.hitCount + cap.hitCount > 0;
                }
                default: // Shot
                {
                    // The bullet starts half a metre back and its range grows by the same amount.
                    // It still ends at reach past origin (reach 10 gives far 10.5) but catches
                    // bodies overlapping the origin.
                    Vector3 at = origin - dir * 0.5f; // arranca medio metro atrás
                    float far = s.reach + 0.5f;
                    HitboxDebug.Bullet(at, dir, far, s.width, LayerIndex.world.mask);
                    // With no team component the attack fires as Player. Blast uses the same
                    // fallback.
                    TeamIndex team = a.body.teamComponent ? a.body.teamComponent.teamIndex : TeamIndex.Player;
                    bool landed = false;
                    var bullet = new BulletAttack
                    {
                        owner = self, weapon = self,
                        origin = at, aimVector = dir,
                        bulletCount = 1u, maxDistance = far,
                        radius = s.width,
                        damage = a.damage, force = s.force, isCrit = a.crit, procCoefficient = 1f,
                        damageType = a.damageType, hitEffectPrefab = a.impact,
                        smartCollision = true,
                        stopperMask = LayerIndex.world.mask,
                        falloffModel = BulletAttack.FalloffModel.None,
                        allowTrajectoryAimAssist = false,
                        hitCallback = (BulletAttack b, ref BulletAttack.BulletHit hit) =>
                        {
                            var hc = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
                            // landed is set only for living targets other than self that
                            // friendly-fire rules allow. DefaultHitCallback still decides damage
                            // and whether the bullet stops. landed is read as soon as Fire
                            // returns.
                            if (Valid(hc, self) && FriendlyFireManager.ShouldDirectHitProceed(hc, team)) landed = true;
                            return BulletAttack.DefaultHitCallback(b, ref hit);
                        }
                    };
                    bullet.Fire();
                    return landed;
                }
            }
        }

        private static BlastAttack.Result Blast(Attack a, Vector3 pos, float radius, float force,
                                                System.Func<HealthComponent, bool> keep, Vector3? bonus = null)
        {
            return new BlastAttack
            {
                attacker = a.body.gameObject,
                inflictor = a.body.gameObject,
                teamIndex = a.body.teamComponent ? a.body.teamComponent.teamIndex : TeamIndex.Player,
                baseDamage = a.damage,
                baseForce = force,
                bonusForce = (bonus ?? Vector3.zero) + a.bonusForce,
                position = pos,
                radius = radius,
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                crit = a.crit,
                damageType = a.damageType,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                filterCallback = f => keep(f.healthComponent),
                impactEffect = a.impact ? EffectCatalog.FindEffectIndexFromPrefab(a.impact) : EffectIndex.Invalid
            }.Fire();
        }

        // —— geometría ——————————————————————————————————————————————

        private static bool Valid(HealthComponent hc, GameObject self)
            => hc && hc.alive && hc.gameObject != self;

        /// <summary>Centro y grueso del blanco según su cuerpo (mínimo 0,3;
        /// 0,5 si no tiene cuerpo).</summary>
        private static Vector3 Core(HealthComponent hc, out float radius)
        {
            radius = hc.body ? Mathf.Max(0.3f, hc.body.radius) : 0.5f;
            return hc.body ? hc.body.corePosition : hc.transform.position;
        }

        /// <summary>Holgura: el grueso del blanco ensancha la cuña, para que un
        /// cuerpo ancho cuente aunque su núcleo quede algo fuera.</summary>
        private static bool InArc(HealthComponent hc, Vector3 origin, Vector3 dir, Vector3 up,
                                  float halfAngle, float halfHeight)
        {
            Vector3 to = Core(hc, out float R) - origin;
            float h = Vector3.Dot(to, up);
            // The height band is widened by the target's radius, like the wedge.
            if (Mathf.Abs(h) > halfHeight + R) return false;   // fuera de la franja de altura
            Vector3 flat = to - up * h;
            float d = flat.magnitude;
            // Inside R of the origin the angle is unreliable, so the target is accepted. Otherwise
            // the wedge widens by atan2(R, d): with R 1 and d 2 that adds about 26.6°.
            if (d <= R) return true;                           // pegado a ti del todo
            // El ángulo que abre el grueso del blanco a esa distancia (atan2(R, d)).
            return Vector3.Angle(dir, flat) <= halfAngle + Mathf.Atan2(R, d) * Mathf.Rad2Deg;
        }

        /// <summary>Grueso del blanco hasta el segmento ab.</summary>
        private static bool NearSegment(HealthComponent hc, Vector3 a, Vector3 b, float width)
        {
            Vector3 core = Core(hc, out float r);
            Vector3 ab = b - a;
            // t is clamped to [0,1] so the nearest point stays on the segment. A segment shorter
            // than 0.001 collapses to a.
            float t = ab.sqrMagnitude > 1e-6f
                ? Mathf.Clamp01(Vector3.Dot(core - a, ab) / ab.sqrMagnitude) : 0f;
            // Squared distances are compared, so no square root is needed. With width 1 and r 0.5,
            // the core must be within 1.5 m of the segment.
            return (core - (a + ab * t)).sqrMagnitude <= (width + r) * (width + r);
        }
    }
}
