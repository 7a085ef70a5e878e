/*
 * Fires a one-shot beam skill. OnEnter starts the beam at the hand and raycasts up to 300 m
 * against world geometry to find its end. Sounds, pose, shake and the beam visual run on every
 * instance; only the authority pushes the body back and fires a bullet attack along the beam and a
 * blast at its end. Update narrows the beam to zero width over the 0.7 s duration, FixedUpdate
 * returns to the main state once that time has passed, and OnExit fades the visual and schedules
 * release of the override layer.
 */
using EntityStates;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;
using RoR2;
using UnityEngine;

namespace GohanMod.States
{
    public class FireBeastCannon : BaseSkillState
    {
        public const float Damage = 60f, ExplosionDamage = 20f;
        private const float Duration = 0.7f, BeamRadius = 2f, ExplosionRadius = 10f;

        private DBZBeamVisual beam;
        private Vector3 start, end;
        private bool hitWall;

        public override void OnEnter()
        {
            base.OnEnter();
            GohanController gohan = GetComponent<GohanController>();
            Ray aim = GetAimRay();
            // Falls back to the aim origin when the body has no GohanController.
            start = gohan ? gohan.GetHandPosition(true, aim) : aim.origin;

            float range = 300f;
            // Only world geometry stops the beam. With no hit, the end sits 300 m along the aim,
            // and the explosion below still fires there.
            hitWall = Physics.Raycast(aim, out var hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (hitWall) range = hit.distance;
            end = aim.GetPoint(range);
            RoR2.Util.PlaySound("Play_huntress_R_snipe_shoot", gameObject);
            RoR2.Util.PlaySound("Play_loader_R_shock", gameObject);
            // T_ hold the Gesture-override blend through the channel.
            Anim.Pose(this, "T_GohanBeastCannon_F", null, "Gesture, Override");

            beam = DBZBeamVisual.Create(new Color(1f, 0.35f, 0.75f), DBZBeamVisual.WidthForHitRadius(BeamRadius, DBZBeamStyle.Kamehameha, true), true, DBZBeamStyle.Kamehameha);
            beam.SetPoints(start, end, hitWall);
            GohanStateUtil.Shake(start, 2.5f, 0.8f, 25f);
            GohanEffects.FlashOverlay(GetModelTransform(), 0.5f);

            // Everything above runs on every instance; force and damage are applied only on the
            // authority.
            if (!isAuthority) return;
            // Recoil of 2500 force opposite the aim direction.
            if (characterMotor) characterMotor.ApplyForce(-aim.direction * 2500f, true, false);

            // Beam hit: chunky sparks.
            BulletAttack beamAttack = new BulletAttack
            {
                owner = gameObject, weapon = gameObject, origin = start, aimVector = (end - start).normalized,
                bulletCount = 1, damage = damageStat * Damage, force = 4000f, hitEffectPrefab = GohanEffects.HeavyImpact,
                isCrit = RollCrit(), procCoefficient = 1f, radius = BeamRadius, maxDistance = Vector3.Distance(start, end) + 1f,
                smartCollision = true, stopperMask = LayerIndex.world.mask, falloffModel = BulletAttack.FalloffModel.None,
                damageType = new DamageTypeCombo(DamageType.BypassArmor | DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Special)
            };
            // maxDistance reaches 1 m past the end. With a damageStat of 12, the beam deals 720
            // and the blast up to 240, and a target near the end can take both.
            beamAttack.Fire();
            HitboxDebug.Bullet(start, (end - start).normalized, Vector3.Distance(start, end) + 1f, BeamRadius, LayerIndex.world.mask);

            // Impact ring shows the full 10 m explosion, not the 2 m beam.
            HitboxDebug.Sphere(end, ExplosionRadius);
            new BlastAttack
            {
                attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(),
                baseDamage = damageStat * ExplosionDamage, baseForce = 3000f, position = end, radius = ExplosionRadius,
                procCoefficient = 1f, falloffModel = BlastAttack.FalloffModel.SweetSpot, crit = RollCrit(),
                damageType = DamageTypeCombo.GenericSpecial, attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
            // Big Explosion at the impact.
            GohanEffects.Spawn(GohanEffects.BigExplosion, end, Quaternion.identity, ExplosionRadius, true);
        }

        public override void Update()
        {
            base.Update();
            if (beam)
            {
                beam.SetPoints(start, end, hitWall);
                // The width scale is 1 at entry, 0.5 at an age of 0.35 s, and clamped to 0 from
                // 0.7 s on.
                beam.SetWidthScale(Mathf.Clamp01(1f - age / Duration));
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (beam) beam.FadeOut(0.1f);
            beam = null;
            Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override", Anim.Release);
            base.OnExit();
        }

        /// <summary>
        /// Death priority stops other states from interrupting the 0.7 s cast.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
