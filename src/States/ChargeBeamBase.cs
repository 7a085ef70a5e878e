/*
 * Runs the charge phase of a beam. On entry it spends the profile's cost, raises guard, poses and
 * spawns a ki ball; then each tick it grows chargeMult, drains upkeep and slows falls. The
 * authority hands off to CreateFireState once minCharge has passed and either autoFire is set, the
 * key is released, or ki runs dry under drain. OnExit removes the ball and undoes the walk
 * penalty, guard and pose.
 */
using EntityStates;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;
using RoR2;
using UnityEngine;

namespace GohanMod.States
{
    // The charge shared by every beam. The numbers live in BeamProfile; this file owns
    // the state machine itself.
    public abstract class ChargeBeamBase : BaseSkillState
    {
        /// <summary>
        /// Starts at 1 and is handed to CreateFireState; it also enlarges the ball by a quarter of
        /// its excess over 1.
        /// </summary>
        protected float chargeMult = 1f;
        GameObject ball;
        GohanController gohan;
        bool readyFeedback;

        // Supplies everything form-specific: animation, sounds, beam shape and cost.
        protected abstract BeamProfile Profile { get; }

        // The state the charge hands over to. Called once, when it is time to fire.
        protected abstract EntityState CreateFireState(float chargeMult);

        public override void OnEnter()
        {
            base.OnEnter();
            gohan = GetComponent<GohanController>();
            KiCost.SpendServer(characterBody, Profile.cost);
            GohanStateUtil.SetGuard(this, Profile.chargeGuard);
            Util.PlaySound(Profile.chargeSound, gameObject);
            Anim.Pose(this, Profile.chargeAnim, "KameCharge", "Gesture, Override");
            ball = GohanEffects.CreateKiBall(null,
                Profile.chargeBallColor.a > 0f ? Profile.chargeBallColor : Profile.color, Profile.ballSize);
            if (characterMotor)
                characterMotor.walkSpeedPenaltyCoefficient = 0.5f;
            StartAimMode(2f, false);
        }

        public override void Update()
        {
            base.Update();
            if (!ball)
                return;
            Ray aim = GetAimRay();
            ball.transform.position = gohan
                ? (Profile.originAnchor != Anchor.Hands
                    ? Anchors.Position(gohan, Profile.originAnchor, aim, true)
                    : gohan.GetHandsPosition(aim))
                : aim.origin + aim.direction;
            // With minCharge 1 and age 0.5, growth is 0.5 and the base scale is 0.675; at
            // chargeMult 2 that becomes 0.675 × 1.25 ≈ 0.84.
            float growth = Mathf.Clamp01(age / Mathf.Max(0.1f, Profile.minCharge));
            ball.transform.localScale = Vector3.one *
                (Mathf.Lerp(0.35f, 1f, growth) * (1f + 0.25f * (chargeMult - 1f)));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            characterBody.SetAimTimer(2f);
            float dt = GetDeltaTime();
            // Grows only after minCharge and never when chargeLocked, so a locked beam's
            // multiplier stays at its starting 1.
            if (!Profile.chargeLocked && fixedAge > Profile.minCharge)
                chargeMult += Fighters.ChargeRate(characterBody) * dt;

            // Charge upkeep, growing with the charge.
            float upkeep = Profile.drainBase + Profile.drainAdd * (chargeMult - 1f);
            // Example: drainBase 2, drainAdd 1 and chargeMult 3 give an upkeep of 4, passed along
            // with this tick's dt; no drain runs without an activating skill slot.
            if (upkeep > 0f && activatorSkillSlot)
                KiCost.DrainServer(characterBody, Profile.cost, upkeep, dt);

            if (fixedAge >= Profile.minCharge && !readyFeedback)
            {
                readyFeedback = true;
                Util.PlaySound("Play_loader_shift_release", gameObject);
            }

            // Slow the fall while charging in the air.
            if (characterMotor && !characterMotor.isGrounded && characterMotor.velocity.y < -2f)
            {
                Vector3 v = characterMotor.velocity;
                v.y = -2f;
                characterMotor.velocity = v;
            }

            // Everything above runs on every copy; only the authority decides when to fire.
            if (!isAuthority)
                return;
            bool pastMin = fixedAge >= Profile.minCharge;
            // Starvation only counts for drained, skill-activated charges past minCharge, so an
            // empty ki bar cannot end the charge before the minimum.
            bool starved = activatorSkillSlot && (Profile.drainBase > 0f || Profile.drainAdd > 0f)
                && pastMin && GohanBuffs.GetKi(characterBody) <= 0;
            if ((pastMin && (Profile.autoFire || !IsKeyDownAuthority())) || starved)
                outer.SetNextState(CreateFireState(chargeMult));
        }

        public override void OnExit()
        {
            if (ball)
                Destroy(ball);
            Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override", Anim.Release);
            this.PlayAnimation("Gesture, Additive", "Empty"); // clear the arms between the two poses
            if (!string.IsNullOrEmpty(Profile.stopChargeSound))
                Util.PlaySound(Profile.stopChargeSound, gameObject);
            if (characterMotor)
                characterMotor.walkSpeedPenaltyCoefficient = 1f;
            // Guard is cleared on exit; the fire state sets its own fireGuard on entry.
            GohanStateUtil.SetGuard(this, 0);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
