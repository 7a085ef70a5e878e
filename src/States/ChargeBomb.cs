/*
 * Charges a ki ball that follows Gohan's aim and grows with charge, then hands off to a throw
 * state that sends it to the point where the aim ray meets something. ChargeBomb decides on the
 * authority when to fire, and passes its charge fraction and current ball position to the
 * ThrowBomb its subclass creates. ThrowBomb fixes the end point on the authority and serializes
 * fraction, start, end and any mark target, so every machine launches the same throw. Without a
 * mark profile, each machine spawns its own BombFlight ball, and only the authority's copy deals
 * the blast damage when it lands.
 */
using System.Linq;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States
{
    // Tuning for a charged, thrown ki bomb.
    public class BombProfile : MoveProfile
    {
        public bool overhead;
        public bool autoRelease;
        public Anchor ballAnchor;
        public MarkProfile mark;
        /// <summary>
        /// minCharge is compared against time spent in the state (fixedAge), while maxCharge is
        /// compared against accumulated charge, which grows at the fighter's charge rate.
        /// </summary>
        public float minCharge = 1f;
        public float maxCharge = 3f;
        public float drainPerSecond = 10f;
        public float damage = 12f;
        /// <summary>
        /// Damage multiplier at zero charge; ThrowBomb lerps it up to 1 at full charge, and lerps
        /// the blast radius from 45% to 100% of radius.
        /// </summary>
        public float minDamageFraction = 0.4f;
        public float radius = 12f;
        public float ballSize = 2.5f;
        public float speed = 45f;
    }

    // Hold-to-charge ball. Releasing past the minimum – or running out of Ki – throws whatever is charged.
    public abstract class ChargeBomb : EntityStates.BaseSkillState
    {
        /// <summary>
        /// Visual only: it is created on entry and destroyed on exit, and never passed to the
        /// throw, which spawns its own ball.
        /// </summary>
        private GameObject ball;
        private GohanController gohan;
        protected float charge;

        protected abstract BombProfile Profile { get; }

        protected abstract ThrowBomb CreateThrow();

        public override void OnEnter()
        {
            base.OnEnter();
            this.gohan = base.GetComponent<GohanController>();
            // The flat cost is paid once on entry; FixedUpdate then drains more per second while
            // the key is held.
            KiCost.SpendServer(base.characterBody, Profile.cost());
            GohanStateUtil.SetGuard(this, Profile.guard);
            if (Profile.announce)
            {
                Moves.Popup(base.characterBody, Profile.name + "!", Profile.color);
            }
            Anim.Pose(this, Profile.chargeAnim, Profile.overhead ? "PowerUpPose" : "KameCharge", "Gesture, Override");
            Util.PlaySound("Play_mage_m2_charge", base.gameObject);
            this.ball = GohanEffects.CreateKiBall(null, Profile.color, 0.4f);
            // Slows walking to 40% while charging; OnExit restores 1.
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = 0.4f;
        }

        private Vector3 BallPosition()
        {
            Ray aim = base.GetAimRay();
            // A custom anchor puts the ball at that point, pushed out by 0.3 of the current ball
            // scale, upward for Overhead and along the aim otherwise; at full charge with ballSize
            // 2.5 that is 0.75 units.
            if (Profile.ballAnchor != Anchor.Default && gohan)
            {
                return Anchors.Position(gohan, Profile.ballAnchor, aim)
                    + (Profile.ballAnchor == Anchor.Overhead ? Vector3.up : aim.direction) * (0.3f * Mathf.Lerp(0.4f, Profile.ballSize, Fraction));
            }
            // Overhead without an anchor rises as it charges: ballSize 2.5 at full charge gives
            // 1.8 + 1.5 = 3.3 units above corePosition.
            if (Profile.overhead)
            {
                return base.characterBody.corePosition + Vector3.up * (1.8f + Profile.ballSize * 0.6f * Fraction);
            }
            // Without a GohanController the ball sits one unit along the aim ray.
            return gohan ? gohan.GetHandsPosition(aim) : aim.origin + aim.direction;
        }

        /// <summary>
        /// With maxCharge 3 and charge 1.5 this is 0.5; the 0.1 floor keeps a zero maxCharge from
        /// dividing by zero, and clamping to 1 stops charge beyond maxCharge from growing the ball
        /// further.
        /// </summary>
        private float Fraction => Mathf.Clamp01(this.charge / Mathf.Max(0.1f, Profile.maxCharge));

        public override void Update()
        {
            base.Update();
            // CreateKiBall may return no object, in which case there is nothing to move.
            if (!this.ball) return;
            this.ball.transform.position = BallPosition();
            // Scale runs from 0.4 to ballSize, so a fraction of 0.5 with ballSize 2.5 gives 1.45.
            this.ball.transform.localScale = Vector3.one * Mathf.Lerp(0.4f, Profile.ballSize, Fraction);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            base.characterBody.SetAimTimer(2f);
            float dt = base.GetDeltaTime();
            this.charge += dt * Fighters.ChargeRate(base.characterBody);
            bool autoSlot = !base.activatorSkillSlot; // started without a skill slot – no drain, throws once full
            // Ki drains only for slot-started charges, at drainPerSecond over this tick's delta
            // time.
            if (!autoSlot) KiCost.DrainServer(base.characterBody, Profile.cost(), Profile.drainPerSecond, dt);
            // While airborne and falling faster than 1 unit per second, the fall is capped at -1
            // so the charge floats down; horizontal velocity is kept.
            if (base.characterMotor && !base.characterMotor.isGrounded && base.characterMotor.velocity.y < -1f)
            {
                base.characterMotor.velocity = new Vector3(base.characterMotor.velocity.x, -1f, base.characterMotor.velocity.z);
            }
            // Only the authority decides when to throw; the next state reaches other machines
            // through serialization.
            if (!base.isAuthority) return;
            // pastMin counts elapsed time, not charge, so a slow charge rate still allows a
            // release after minCharge seconds.
            bool pastMin = base.fixedAge >= Profile.minCharge;
            bool full = this.charge >= Profile.maxCharge;
            // Running out of Ki forces a throw even before minCharge, but only after the first 0.2
            // seconds of the state.
            bool kiOut = !autoSlot && GohanBuffs.GetKi(base.characterBody) <= 0 && base.fixedAge > 0.2f;
            // A slot-started charge fires when the key is released, or when full if autoRelease is
            // set; an auto-started one waits until it is full.
            bool shouldFire = autoSlot ? full : !base.IsKeyDownAuthority() || (Profile.autoRelease && full);
            if (pastMin && shouldFire || kiOut)
            {
                ThrowBomb nextState = CreateThrow();
                // Fraction and start are copied, so the throw begins where the ball was and scales
                // with the charge reached.
                nextState.fraction = Fraction;
                nextState.start = BallPosition();
                base.outer.SetNextState(nextState);
            }
        }

        public override void OnExit()
        {
            // This removes only the charging visual; the throw makes its own ball.
            if (this.ball) Destroy(this.ball);
            Anim.ReleaseLater(base.GetModelAnimator(), "Gesture, Override", Anim.Release);
            // This undoes the walk slow and the guard set on entry, whether the state threw or was
            // interrupted.
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = 1f;
            GohanStateUtil.SetGuard(this, 0);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    // Throws the bomb along the aim line, then it burst-explodes there (or launches a mark blast when the
    // move marks a foe). Charged shots hit harder and bigger.
    public abstract class ThrowBomb : EntityStates.BaseSkillState
    {
        /// <summary>
        /// Stays at 1 (full power) if a ThrowBomb is entered without a charge state setting it.
        /// </summary>
        public float fraction = 1f;

        // Length of the throw before returning to the main state.
        public const float ThrowDuration = 0.3f;
        /// <summary>
        /// Zero means unset, and OnEnter then starts the throw two units along the aim.
        /// </summary>
        public Vector3 start;
        private Vector3 end;
        /// <summary>
        /// The foe picked for a mark blast on the authority, sent to other machines as a reference.
        /// </summary>
        private HurtBoxReference markTarget;

        protected abstract BombProfile Profile { get; }

        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authority reads the aim and casts the ray; other machines get end, start
            // and markTarget from OnDeserialize.
            if (base.isAuthority)
            {
                Ray aim = base.GetAimRay();
                // The throw reaches the mark profile's range, or 120 units without one, and is
                // shortened to the first thing the ray hits; a wall 40 units away puts end at 40.
                float range = Profile.mark != null ? Profile.mark.range : 120f;
                if (Util.CharacterRaycast(base.gameObject, aim, out RaycastHit hit, range, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
                {
                    range = hit.distance;
                }
                this.end = aim.GetPoint(range);
                if (this.start == Vector3.zero) this.start = aim.origin + aim.direction * 2f;
                if (Profile.mark != null)
                {
                    // Takes the first target MarkBlast finds, which may be none.
                    this.markTarget = HurtBoxReference.FromHurtBox(MarkBlast.FindTargets(base.characterBody, aim, Profile.mark).FirstOrDefault());
                }
            }
            if (!string.IsNullOrEmpty(Profile.fireAnim))
            {
                Anim.Pose(this, Profile.fireAnim, null, "Gesture, Override");
            }
            else
            {
                PlayAnimation("Grapple", "FireHookIntro");
            }
            Util.PlaySound("Play_mage_m2_shoot", base.gameObject);
            // With radius 12, minDamageFraction 0.4 and fraction 0.5, radius is lerp(5.4, 12) =
            // 8.7 and damage is 12 × 0.7 = 8.4.
            float radius = Mathf.Lerp(Profile.radius * 0.45f, Profile.radius, this.fraction);
            float damage = Profile.damage * Mathf.Lerp(Profile.minDamageFraction, 1f, this.fraction);
            if (Profile.mark != null)
            {
                HurtBox mark = this.markTarget.ResolveHurtBox();
                // If the mark cannot be resolved, null is passed as the target list; the size
                // scale is radius over Profile.radius, with the divisor floored at 0.01 to avoid
                // dividing by zero.
                MarkBlast.Launch(base.characterBody, mark ? new[] { mark } : null,
                    this.end, Profile.mark, radius, damage, radius / Mathf.Max(0.01f, Profile.radius), true);
            }
            else
            {
                // Each machine launches its own ball, and only the authority's copy is told to
                // deal damage. Flight time is distance over speed with a floor of 0.15 s, so 60
                // units at speed 45 takes about 1.33 s.
                BombFlight.Launch(base.characterBody, base.isAuthority, this.start, this.end, Mathf.Max(0.15f, Vector3.Distance(this.start, this.end) / Profile.speed), Profile.color,
                    Mathf.Lerp(0.4f, Profile.ballSize, this.fraction), radius, damage, this.fraction, Profile.source);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The state ends after 0.3 s however long the flight lasts; the ball is a separate
            // object and keeps flying.
            if (base.isAuthority && base.fixedAge >= ThrowDuration)
            {
                base.outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            PlayAnimation("Grapple", "FireHookExit");
            // The gesture layer is released only if this move posed it with a custom charge or
            // fire animation.
            if (!string.IsNullOrEmpty(Profile.chargeAnim) || !string.IsNullOrEmpty(Profile.fireAnim))
            {
                Anim.ReleaseLater(base.GetModelAnimator(), "Gesture, Override", Anim.Release);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        /// <summary>
        /// Fields are written and read in the same order; the mark target is included only when the
        /// profile has a mark, and both sides check this against the same Profile.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(this.fraction); writer.Write(this.start); writer.Write(this.end);
            if (Profile.mark != null) writer.Write(this.markTarget);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            this.fraction = reader.ReadSingle(); this.start = reader.ReadVector3(); this.end = reader.ReadVector3();
            if (Profile.mark != null) this.markTarget = reader.ReadHurtBoxReference();
        }
    }

    // Client ball flying the throw; when it lands it spawns an explosion and (on the thrower's
    // machine) the damage around the impact point.
    public class BombFlight : MonoBehaviour
    {
        private CharacterBody owner;
        /// <summary>
        /// True only for the copy launched by the authority.
        /// </summary>
        private bool dealsDamage;
        private Vector3 start;
        private Vector3 end;
        private float flight;
        private float age;
        private float radius;
        private float coefficient;
        private float fraction;
        private DamageSource source;
        private Color color;

        public static void Launch(CharacterBody owner, bool dealsDamage, Vector3 start, Vector3 end, float flight, Color color,
            float size, float radius, float coefficient, float fraction, DamageSource source)
        {
            // If no ki ball can be made, an empty object still carries the flight, so the
            // explosion and damage still happen.
            GameObject ballObject = GohanEffects.CreateKiBall(null, color, 1f);
            if (!ballObject) ballObject = new GameObject("DBZThrownBall");
            ballObject.transform.localScale = Vector3.one * size;
            ballObject.transform.position = start;
            BombFlight bomb = ballObject.AddComponent<BombFlight>();
            bomb.owner = owner;
            bomb.dealsDamage = dealsDamage;
            bomb.start = start;
            bomb.end = end;
            bomb.flight = flight;
            bomb.radius = radius;
            bomb.coefficient = coefficient;
            bomb.fraction = fraction;
            bomb.source = source;
            bomb.color = color;
        }

        private void Update()
        {
            // Position moves from start to end by age over flight, clamped so the ball stops at
            // end instead of overshooting.
            transform.position = Vector3.Lerp(this.start, this.end, Mathf.Clamp01(this.age / this.flight));
        }

        private void FixedUpdate()
        {
            // Age advances in fixed steps; the landing below runs once, because the object is
            // destroyed at the end of it.
            this.age += Time.fixedDeltaTime;
            if (this.age < this.flight) return;
            // Effect sizes follow the blast radius but are capped at 7 and 6.
            GohanEffects.Spawn(GohanEffects.BigExplosion, this.end, Quaternion.identity, Mathf.Min(this.radius, 7f));
            GohanEffects.Spawn(GohanEffects.TransformBurst, this.end, Quaternion.identity, Mathf.Min(this.radius, 6f));
            GohanMod.Effects.Shockwave.PowerBurst(this.end, this.radius, this.color, 0.7f, this.end);
            if (this.owner) Util.PlaySound("Play_loader_R_shock", this.owner.gameObject);
            // Shake strength scales with charge: a fraction of 0.5 gives 1.65.
            GohanStateUtil.Shake(this.end, Mathf.Lerp(0.8f, 2.5f, this.fraction), 0.7f, 25f);
            // Damage needs the authority-launched copy, a live owner and effective authority over
            // the owner's object, so the blast is dealt once.
            if (this.dealsDamage && this.owner && Util.HasEffectiveAuthority(this.owner.gameObject))
            {
                Moves.Blast(null, this.owner, this.end, this.radius, this.coefficient, 2500f, this.source, true, Vector3.up * 800f, 1f, null, 1f);
            }
            Destroy(gameObject);
        }
    }
}
