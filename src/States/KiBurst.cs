/*
 * Runs a stationary area burst. On entry it pays the cost, sets guard and poses, and can grow a
 * sphere through the wind-up. Once fixedAge reaches windup it fires a single time: it picks
 * visuals from the profile flags, deals the blast on the authority, and on the server applies
 * stun, projectile erasure, self health cost and blind. After windup plus recover, the authority
 * returns to the main state.
 */
using GohanMod.Effects;
using GohanMod.Modules;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States
{
    // Big ki burst around Gohan: guard frames, a planted wind-up, AoE, then the move's status effect.
    public abstract class KiBurst : EntityStates.BaseSkillState
    {
        /// <summary>
        /// Makes the firing step run once, even though the wind-up check stays true on every later
        /// tick.
        /// </summary>
        private bool fired;

        // Rising sphere around Gohan while the wind-up plays.
        private GameObject growSphere;

        protected abstract BurstProfile Profile { get; }

        public override void OnEnter()
        {
            base.OnEnter();
            KiCost.SpendServer(base.characterBody, Profile.cost());
            GohanStateUtil.SetGuard(this, Profile.guard);
            if (Profile.announce)
            {
                Moves.Popup(base.characterBody, Profile.name + "!", Profile.color);
            }
            Anim.Pose(this, Profile.chargeAnim, "PowerUpPose", "Gesture, Override");
            Util.PlaySound("Play_loader_R_activate", base.gameObject);
            if (Profile.windupGrow > 0f)
            {
                this.growSphere = BurstFx.CreateGrowSphere(Profile.coreColor ?? Profile.color);
            }
        }

        public override void Update()
        {
            base.Update();
            if (this.growSphere)
            {
                // Growth progress is age over windup, so 0.25 s into a 0.5 s wind-up gives 0.5;
                // the 0.05 floor avoids dividing by zero.
                BurstFx.UpdateGrowSphere(this.growSphere, this.characterBody.corePosition,
                    Profile.windupGrow, this.age / Mathf.Max(0.05f, Profile.windup));
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Velocity is zeroed on every tick of the state, recovery included.
            if (characterMotor) characterMotor.velocity = Vector3.zero; // planted through the wind-up
            if (!this.fired && base.fixedAge >= Profile.windup)
            {
                this.fired = true;
                if (this.growSphere)
                {
                    Destroy(this.growSphere);
                }
                if (!string.IsNullOrEmpty(Profile.fireAnim))
                {
                    Anim.Pose(this, Profile.fireAnim, null, "Gesture, Override");
                }
                // Visuals take the first matching case: flashOnly, then a tint or core colour,
                // then the default burst.
                if (Profile.flashOnly)
                {
                    BurstFx.WhiteFlash(characterBody, Profile.radius, Profile.blindRadius);
                }
                else if (Profile.tintEffects || Profile.coreColor.HasValue)
                {
                    BurstFx.TintedPuffs(characterBody, Profile.radius, Profile.color, Profile.coreColor);
                }
                else
                {
                    GohanEffects.Spawn(GohanEffects.TransformBurst, base.characterBody.footPosition, Quaternion.identity, Profile.radius);
                    GohanEffects.Spawn(GohanEffects.BigExplosion, base.characterBody.corePosition, Quaternion.identity, Profile.radius * 0.6f);
                }
                if (Profile.shockwave)
                {
                    GohanMod.Effects.Shockwave.PowerBurst(characterBody.footPosition, Profile.radius, Profile.color, 0.6f, characterBody.corePosition);
                }
                Util.PlaySound("Play_loader_R_shock", base.gameObject);
                GohanStateUtil.Shake(characterBody.corePosition, 1.5f, 0.5f, 25f);
                if (base.isAuthority)
                {
                    // Blast applies stun only for a stun with no duration; a timed stun goes
                    // through ReleaseServer instead. Upward force is 0.4 × knockback, so a
                    // knockback of 2000 lifts with 800.
                    Moves.Blast(this, base.characterBody, base.characterBody.corePosition, Profile.radius,
                        Profile.damage, Profile.knockback, Profile.source, Profile.stun && Profile.stunDuration <= 0f,
                        Vector3.up * Profile.knockback * 0.4f, 1f, null, 1f);
                }
                if (NetworkServer.active)
                {
                    // The timed stun duration is passed only when there is no blind profile;
                    // otherwise 0 is passed.
                    BurstFx.ReleaseServer(base.characterBody, Profile.radius, Profile.stun && Profile.blind == null ? Profile.stunDuration : 0f, Profile.eraseProjectiles, Profile.selfHealthCostFraction);
                }
                if (NetworkServer.active && Profile.blind != null)
                {
                    BurstFx.BlindServer(base.characterBody, Profile.radius, Profile.blind);
                }
            }
            // The end is measured from entry, so recover is the time after firing, not a separate
            // timer.
            if (base.isAuthority && base.fixedAge >= Profile.windup + Profile.recover)
            {
                base.outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (this.growSphere)
            {
                Destroy(this.growSphere); // ended before firing – just drop the core
            }
            Anim.ReleaseLater(base.GetModelAnimator(), "Gesture, Override", Anim.Release);
            GohanStateUtil.SetGuard(this, 0);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only Death-priority states can interrupt the burst.
            return InterruptPriority.Death;
        }
    }
}
