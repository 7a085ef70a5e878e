/*
 * Runs a held guard. On entry it spends the cost, sets guard armor, plays the guard pose, and can
 * build a shield bubble and a hand glow. While held it stops horizontal drift and rising, erases
 * nearby enemy projectiles on the server, and ends on release after 0.2 s or after 3 s. A hit
 * reported through OnHitServer inside the window triggers one counter, chosen by counterMode, and
 * raises onCounterServer. Counters emit GuardCounterFx messages, and OnGuardFxClient is the
 * client-side hook that flashes the shield and plays the counter pose.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States
{
    // Every guard: hold it, and a hit landing inside the window triggers a counter.
    // Subclasses supply timing, cost, guard armor and the counter through the profile.
    public abstract class GuardCounter : BaseSkillState
    {
        protected abstract GuardProfile Profile { get; }

        /// <summary>
        /// Exposes the protected profile to code outside the state hierarchy.
        /// </summary>
        public GuardProfile PublicProfile { get { return Profile; } }

        // Fires on the server when a guard actually counters a hit.
        public static event Action<GuardCounter, CharacterBody> onCounterServer;

        /// <summary>
        /// bubbleColor is nullable; without it, bubble, burst and erase effects use the main color.
        /// </summary>
        Color BubbleColor { get { return Profile.bubbleColor ?? Profile.color; } }

        /// <summary>
        /// Targets at or below this mass get the full pull; heavier ones get a proportionally
        /// smaller push, so mass 600 gets half.
        /// </summary>
        private const float MaxPullMass = 300f;

        /// <summary>
        /// Set by the first counter, so one guard counters at most once.
        /// </summary>
        bool countered;
        KiShieldVisual shield;
        GameObject handGlow;
        GohanController gohan;
        float counterPoseTimer;
        float eraseDrawTimer;

        public override void OnEnter()
        {
            base.OnEnter();
            // cost is invoked here, so its value is read at entry time.
            KiCost.SpendServer(characterBody, Profile.cost());
            GohanStateUtil.SetGuard(this, Profile.guardArmor);
            PlayGuardPose();
            Util.PlaySound("Play_loader_shift_activate", gameObject);
            // A bubbleRadius of zero or less falls back to the erase radius.
            if (Profile.bubble)
                shield = KiShieldVisual.Create(characterBody, BubbleColor,
                    Profile.bubbleRadius > 0f ? Profile.bubbleRadius : Profile.eraseRadius);
            // The glow is skipped in batch mode; the controller is fetched only here, and
            // HandPosition copes without one.
            if (Profile.handGlow > 0f && !Application.isBatchMode)
            {
                gohan = GetComponent<GohanController>();
                handGlow = GohanEffects.CreateKiBall(null, Profile.color, Profile.handGlow);
                handGlow.transform.position = HandPosition();
            }
        }

        // Called on the server when a hit lands during the guard.
        public virtual void OnHitServer(CharacterBody attacker)
        {
            // Ignores further hits once countered, as well as missing attackers and hits that
            // CanCounter rejects.
            if (countered || !attacker || !CanCounter(attacker))
                return;
            countered = true;
            CounterServer(attacker);
            // The event is copied to a local before the null check and the call.
            var handler = onCounterServer;
            if (handler != null)
                handler(this, attacker);
        }

        protected virtual bool CanCounter(CharacterBody attacker)
        {
            // By default, a counter is allowed only within the first window seconds of the guard.
            return fixedAge <= Profile.window;
        }

        // Optional color burst, then the counter attack and its sound.
        protected virtual void CounterServer(CharacterBody attacker)
        {
            // The counter pose plays with the first cue below. With a color burst the burst
            // carries the cue and the attack goes without it.
            bool cue = !string.IsNullOrEmpty(Profile.counterAnim);
            if (Profile.counterBurstColor.HasValue)
            {
                GuardCounterFx.Send(characterBody, GuardCounterFx.Kind.ColorBurst,
                    characterBody.corePosition, characterBody.corePosition,
                    Profile.counterBurstColor.Value, Profile.counterBurstRadius, cue);
                cue = false;
            }
            // Any mode not listed, including teleport, falls through to CounterTeleport.
            switch (Profile.counterMode)
            {
                case CounterMode.BurstInPlace: CounterBurst(attacker, cue); break;
                case CounterMode.FireAtAttacker: CounterFire(attacker, cue); break;
                case CounterMode.Grab: CounterGrab(attacker, cue); break;
                default: CounterTeleport(attacker, cue); break;
            }
            Util.PlaySound("Play_loader_R_shock", gameObject);
        }

        // Punch into the attacker and vanish behind them.
        protected virtual void CounterTeleport(CharacterBody attacker, bool cue)
        {
            Vector3 from = characterBody.corePosition;
            Vector3 toward = attacker.corePosition - characterBody.corePosition;
            toward.y = 0f;
            // Lands 2 m past the attacker on the far side, level with them: a guard at (0,0,0) and
            // an attacker at (3,5,4) give (4.2,5,5.6). Overlapping bodies use world forward
            // instead.
            Vector3 behind = attacker.corePosition +
                (toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward) * 2f;

            // The teleport happens before the blast, which is centered on the attacker, and half a
            // second of hidden invincibility covers the move.
            TeleportHelper.TeleportBody(characterBody, behind, false);
            characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.5f);
            Moves.Blast(this, characterBody, attacker.corePosition, Profile.counterRadius, Profile.counterDamage,
                1500f, DamageSource.Utility, true, Vector3.up * 600f, 1f, GohanEffects.HeavyImpact, 3f);
            // Only cue the flash when there is no bubble already marking the guard's start.
            if (!Profile.bubble)
                GuardCounterFx.Send(characterBody, GuardCounterFx.Kind.Vanish, behind, from, Profile.color,
                    1f, cue);
            else if (cue)
                GuardCounterFx.Send(characterBody, GuardCounterFx.Kind.AnimOnly, attacker.corePosition, from,
                    Profile.color, 0f, true);
        }

        // Erupt upward without moving.
        protected virtual void CounterBurst(CharacterBody attacker, bool cue)
        {
            Vector3 origin = characterBody.corePosition;
            characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.5f);
            Moves.Blast(this, characterBody, origin, Profile.counterRadius, Profile.counterDamage,
                2500f, DamageSource.Utility, true, Vector3.up * 600f, 1f, null, 1f);
            GuardCounterFx.Send(characterBody, GuardCounterFx.Kind.Burst, origin,
                characterBody.footPosition, BubbleColor, Profile.counterRadius, cue);
        }

        // One reflected beam down the attacker's line.
        protected virtual void CounterFire(CharacterBody attacker, bool cue)
        {
            // Without a counterLaser, the beam uses this default: 60 m range, radius 1, no pierce.
            LaserSpec spec = Profile.counterLaser ?? new LaserSpec
            {
                color = Profile.color, width = 0.3f, radius = 1f, range = 60f, pierce = false, force = 1500f
            };
            Vector3 origin = characterBody.inputBank
                ? characterBody.inputBank.aimOrigin : characterBody.corePosition;
            Vector3 toward = attacker.corePosition - origin;
            Vector3 direction = toward.sqrMagnitude > 0.01f ? toward.normalized : characterBody.transform.forward;
            // Reach covers at least the spec range and always extends 2 m past the attacker.
            float reach = Mathf.Max(spec.range, toward.magnitude + 2f);
            // Piercing shots stop only on world geometry; non-piercing shots use the common bullet
            // mask as their stoppers.
            int mask = (int)(spec.pierce ? LayerIndex.world.mask : LayerIndex.CommonMasks.bullet);
            // The visual end is the full reach for piercing shots and the attacker's center
            // otherwise, then pulled in to any wall on the way; the non-piercing raycast only
            // checks up to the attacker.
            Vector3 end = spec.pierce ? origin + direction * reach : attacker.corePosition;
            if (Physics.Raycast(origin, direction, out RaycastHit hit,
                spec.pierce ? reach : toward.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                end = hit.point;

            characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.5f);
            var bullet = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = origin,
                aimVector = direction,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = damageStat * Profile.counterDamage,
                force = spec.force,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = reach,
                radius = spec.radius,
                isCrit = RollCrit(),
                procCoefficient = spec.procCoefficient,
                smartCollision = true,
                stopperMask = (LayerMask)mask,
                hitMask = LayerIndex.CommonMasks.bullet,
                damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic,
                    DamageSource.Utility),
            };
            bullet.Fire();
            // Ring specs draw a pressure ring at the end point, in rim color when its alpha is
            // above zero; other specs draw a laser line of the spec's width.
            if (spec.ring)
            {
                HitboxDebug.Capsule(origin, end, spec.radius);
                GuardCounterFx.Send(characterBody, GuardCounterFx.Kind.PressureRing, end, origin,
                    spec.rim.a > 0f ? spec.rim : spec.color, spec.radius, cue);
            }
            else
            {
                HitboxDebug.Bullet(origin, direction, reach, spec.radius, mask);
                GuardCounterFx.Send(characterBody, GuardCounterFx.Kind.Laser, end, origin, spec.color,
                    spec.width, cue);
            }
        }

        // Punch back, then throw the attacker to a spot in front.
        protected virtual void CounterGrab(CharacterBody attacker, bool cue)
        {
            Vector3 from = characterBody.corePosition;
            Vector3 target = attacker.corePosition;
            Vector3 towardAttacker = target - from;
            towardAttacker.y = 0f;
            // The throw target is grabStopDistance in front of the guard, toward the attacker on
            // the horizontal plane, or along the body's facing when the two overlap.
            Vector3 land = from + (towardAttacker.sqrMagnitude > 0.01f
                ? towardAttacker.normalized : characterBody.transform.forward) * Profile.grabStopDistance;

            characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.5f);
            // Zero force here, so only the throw below moves the attacker.
            Moves.Blast(this, characterBody, target, Profile.counterRadius, Profile.counterDamage,
                0f, DamageSource.Utility, true, default, 1f, GohanEffects.PunchImpact, 1f);

            // Throw time, stretched if the throw could not be made in time.
            float pullTime = PullServer(attacker, land, Profile.grabPullTime);

            GuardCounterFx.Send(characterBody, GuardCounterFx.Kind.Grab, target, from, Profile.color,
                pullTime, cue);
        }

        // Shove a target to a land spot. The throw travels at no more than 60 m/s.
        protected static float PullServer(CharacterBody target, Vector3 land, float minTime)
        {
            // Off the server, or for dead or health-less targets, nothing is pushed and minTime is
            // returned.
            if (!NetworkServer.active || !target || !target.healthComponent || !target.healthComponent.alive)
                return minTime;

            Vector3 from = target.corePosition;
            Vector3 delta = land - from;
            // Caps travel speed at 60 m/s: 30 m with minTime 0.3 takes 0.5 s, while 10 m keeps 0.3
            // s.
            float pullTime = Mathf.Max(minTime, delta.magnitude / 60f);

            // Launch so it lands on the spot: offset the gravity drop, then match to what the
            // mass can actually be given.
            float mass;
            float gravity;
            var motor = target.characterMotor;
            if (motor)
            {
                mass = motor.mass;
                // Flying or gravity-free motors get no drop compensation.
                gravity = motor.useGravity && !motor.isFlying ? -Physics.gravity.y * motor.gravityScale : 0f;
            }
            else if (target.rigidbody)
            {
                mass = target.rigidbody.mass;
                gravity = target.rigidbody.useGravity ? -Physics.gravity.y : 0f;
            }
            else
            {
                // Targets with neither a motor nor a rigidbody are not pushed, yet the throw time
                // is still returned.
                return pullTime;
            }

            Vector3 push = delta / pullTime;
            // Adds half of g·t so the arc comes back down to the land height: with gravity 20 and
            // 0.5 s, 5 m/s is added upward.
            push.y += 0.5f * gravity * pullTime;
            var force = PhysForceInfo.Create();
            force.force = push * Mathf.Clamp01(MaxPullMass / Mathf.Max(1f, mass));
            force.massIsOne = true;
            // resetVelocity discards the target's existing motion so it does not bend the computed
            // arc.
            force.resetVelocity = true;
            force.ignoreGroundStick = true;
            force.disableAirControlUntilCollision = true;
            target.healthComponent.TakeDamageForce(force);
            return pullTime;
        }

        public virtual void OnGuardFxClient(GuardCounterFx.Kind kind, Vector3 point, bool cue)
        {
            // Every kind but Burst flashes the shield; erase flashes are smaller, 0.6 against 1.5.
            if (shield && kind != GuardCounterFx.Kind.Burst)
                shield.Flash(point, kind == GuardCounterFx.Kind.Erase ? 0.6f : 1.5f);
            // A played counter pose returns to the guard pose 0.45 s later through FixedUpdate.
            if (cue && PlayPose(Profile.counterAnim))
                counterPoseTimer = 0.45f;
        }

        /// <summary>
        /// Server only: destroys each deletable projectile that is within eraseRadius and not on
        /// the guard's team, sending an Erase effect at each one first. Projectiles without a team
        /// filter are erased too.
        /// </summary>
        void EraseProjectilesServer()
        {
            float sqr = Profile.eraseRadius * Profile.eraseRadius;
            Vector3 center = characterBody.corePosition;
            TeamIndex team = GetTeam();
            List<ProjectileController> list = InstanceTracker.GetInstancesList<ProjectileController>();
            for (int i = list.Count - 1; i >= 0; i--)
            {
                ProjectileController projectile = list[i];
                if (!projectile || projectile.cannotBeDeleted)
                    continue;
                if (projectile.teamFilter && projectile.teamFilter.teamIndex == team)
                    continue;
                Vector3 where = projectile.transform.position;
                // Compared squared to skip a square root per projectile.
                if ((where - center).sqrMagnitude > sqr)
                    continue;
                GuardCounterFx.Send(characterBody, GuardCounterFx.Kind.Erase, where, center, BubbleColor,
                    0.6f, false);
                Destroy(projectile.gameObject);
            }
        }

        // The glow follows the guarding hand, or sits just ahead of the aim without a controller.
        Vector3 HandPosition()
        {
            Ray aim = GetAimRay();
            return gohan ? gohan.GetHandPosition(true, aim) : aim.origin + aim.direction * 1.2f;
        }

        bool PlayPose(string pose)
        {
            if (string.IsNullOrEmpty(pose))
                return false;
            Animator animator = GetModelAnimator();
            if (!animator)
                return false;
            int layer = animator.GetLayerIndex("Gesture, Override");
            // The state is looked up by both its short name and its layer-qualified path; a
            // missing layer or state returns false so callers can fall back.
            if (layer < 0 || (!animator.HasState(layer, Animator.StringToHash(pose)) &&
                              !animator.HasState(layer, Animator.StringToHash("Gesture, Override." + pose))))
                return false;
            PlayCrossfade("Gesture, Override", pose, 0.08f);
            return true;
        }

        void PlayGuardPose()
        {
            if (!PlayPose(Profile.guardAnim))
                PlayCrossfade("Gesture, Override", "PowerUpPose", 0.1f);
        }

        public override void Update()
        {
            base.Update();
            if (handGlow)
                handGlow.transform.position = HandPosition();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Hold position: no horizontal drift and no rising, only falling.
            if (characterMotor)
                characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f);

            if (Profile.eraseRadius > 0f)
            {
                // Erasing runs every fixed tick on the server; the debug sphere redraws only every
                // 0.2 s, on the authority or the server.
                if (NetworkServer.active)
                    EraseProjectilesServer();
                eraseDrawTimer -= GetDeltaTime();
                if (eraseDrawTimer <= 0f && (isAuthority || NetworkServer.active))
                {
                    eraseDrawTimer = 0.2f;
                    HitboxDebug.Sphere(characterBody.corePosition, Profile.eraseRadius,
                        HitboxDebug.ProjectileColor, 0.2f);
                }
            }

            // Counts down the counter pose and restores the guard pose once it expires.
            if (counterPoseTimer > 0f && (counterPoseTimer -= GetDeltaTime()) <= 0f)
                PlayGuardPose();

            if (!isAuthority)
                return;
            // Release only counts for skill-activated guards and only after 0.2 s, so a tap still
            // holds the guard that long; the authority ends any guard after 3 s.
            bool released = activatorSkillSlot && !IsKeyDownAuthority() && fixedAge > 0.2f;
            if (released || fixedAge > 3f)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Pops the bubble and clears the reference.
            if (shield)
                shield.Pop();
            shield = null;
            if (handGlow)
                EntityState.Destroy(handGlow);
            Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override", Anim.Release);
            GohanStateUtil.SetGuard(this, 0);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
