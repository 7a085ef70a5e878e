/*
 * Fires a straight beam along the aim that damages everything within its radius until it reaches
 * terrain, with an optional explosion at the far end. A non-chargeable beam pays, winds up and
 * fires in one state. A chargeable one first holds after the wind-up while a charge fraction
 * builds, then enters a fresh state of the same concrete type with releasedCharge set. That value
 * is serialized so all machines fire at the same strength, and the new state skips cost, guard and
 * ball and fires at once. The firing state lingers 0.45 s before returning to main.
 */
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
// Abstract piercing-beam state: ball, optional charge, beam along the aim ray, optional
// explosion at the end point.
namespace GohanMod.States
{
    // Tuning for a piercing beam.
    public class PierceProfile : MoveProfile
    {
        public float explosion;
        public bool spiral;
        public Anchor originAnchor;
        public float maxCharge;
        public float damageMax;
        public float radiusMax;
        public float drainPerSecond;
        public float windup = 0.6f;
        public float damage = 12f;
        public float radius = 1.2f;
        public float range = 250f;
        public float explosionRadius = 8f;
        public float width = 1.2f;
    }

    public abstract class PiercingBeam : EntityStates.BaseSkillState
    {
        // Charge fraction handed to the firing state; below zero while still charging.
        public float releasedCharge = -1f;
        private bool fired;
        private GameObject ball;
        private GohanMod.Effects.DBZBeamVisual beam;
        private Vector3 start;
        private Vector3 end;
        private bool hitWall;
        private GohanController gohan;
        private float fireAt;
        protected abstract PierceProfile Profile { get; }
        /// <summary>
        /// Any positive maxCharge makes the beam chargeable; damageMax, radiusMax and
        /// drainPerSecond only matter then.
        /// </summary>
        private bool Chargeable => Profile.maxCharge > 0f;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(this.releasedCharge);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            this.releasedCharge = reader.ReadSingle();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            this.gohan = base.GetComponent<GohanController>();
            if (this.releasedCharge >= 0f) // charged by holding the skill – already paid, already aimed
            {
                // fireAt 0 makes the first FixedUpdate fire; no guard is set here, and the
                // charging state reset it to 0 when it exited.
                this.fireAt = 0f;
                StartAimMode(2f, false);
                return;
            }
            // Otherwise the beam fires, or starts charging, after windup seconds.
            this.fireAt = Profile.windup;
            KiCost.SpendServer(base.characterBody, Profile.cost());
            GohanStateUtil.SetGuard(this, Profile.guard);
            if (Profile.announce)
            {
                Moves.Popup(base.characterBody, Profile.name + "!", Profile.color);
            }
            if (!string.IsNullOrEmpty(Profile.chargeAnim))
            {
                Anim.Pose(this, Profile.chargeAnim, null, "Gesture, Override");
            }
            else
            {
                // The fallback punch animation is stretched to last windup plus 0.2 s.
                PlayCrossfade("Gesture, Override", "SwingFistRight", "SwingFist.playbackRate", Profile.windup + 0.2f, 0.05f);
            }
            Util.PlaySound("Play_loader_shift_activate", base.gameObject);
            this.ball = GohanEffects.CreateKiBall(null, Profile.color, 0.35f);
            StartAimMode(2f, false);
        }

        public override void Update()
        {
            base.Update();
            if (this.ball)
            {
                Ray aim = base.GetAimRay();
                this.ball.transform.position = gohan ? Anchors.Position(gohan, Profile.originAnchor, aim) : aim.origin + aim.direction;
                if (Chargeable && base.age > Profile.windup)
                {
                    // After the wind-up the ball grows from 1 to 2.4 over maxCharge; with
                    // maxCharge 2, one second past windup gives 1.7.
                    this.ball.transform.localScale = Vector3.one * Mathf.Lerp(1f, 2.4f, Mathf.Clamp01((base.age - Profile.windup) / Profile.maxCharge));
                }
            }
            if (this.beam)
            {
                this.beam.SetPoints(this.start, this.end, this.hitWall);
                // The beam thins linearly to nothing 0.5 s after firing, so 0.25 s in it is at
                // half width.
                this.beam.SetWidthScale(Mathf.Clamp01(1f - (base.age - this.fireAt) / 0.5f));
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            base.characterBody.SetAimTimer(2f);
            // Charging runs only in the first instance of a chargeable beam, and always returns,
            // so the firing code below never runs in that instance.
            if (!this.fired && this.releasedCharge < 0f && Chargeable)
            {
                if (base.fixedAge < Profile.windup) return;
                // With windup 0.6 and maxCharge 2, a fixedAge of 1.6 gives a fraction of 0.5.
                float fraction = Mathf.Clamp01((base.fixedAge - Profile.windup) / Profile.maxCharge);
                bool autoSlot = !base.activatorSkillSlot; // started without a skill slot – no drain, fires once full
                if (!autoSlot && Profile.drainPerSecond > 0f) KiCost.DrainServer(base.characterBody, Profile.cost(), Profile.drainPerSecond, base.GetDeltaTime());
                // While charging, falling faster than 1 unit per second is capped at -1.
                if (base.characterMotor && !base.characterMotor.isGrounded && base.characterMotor.velocity.y < -1f)
                {
                    base.characterMotor.velocity = new Vector3(base.characterMotor.velocity.x, -1f, base.characterMotor.velocity.z);
                }
                if (base.isAuthority)
                {
                    bool kiOut = !autoSlot && Profile.drainPerSecond > 0f && GohanBuffs.GetKi(base.characterBody) <= 0f;
                    bool held = !autoSlot && base.IsKeyDownAuthority();
                    // Releases at full charge, when Ki runs out, or when the key is let go; an
                    // auto-started charge has no key, so only full charge releases it.
                    if (fraction >= 1f || kiOut || (!autoSlot && !held))
                    {
                        // The new state is built from the running subclass's type, which therefore
                        // needs a public parameterless constructor.
                        PiercingBeam nextState = (PiercingBeam)System.Activator.CreateInstance(base.GetType());
                        nextState.releasedCharge = fraction;
                        base.outer.SetNextState(nextState);
                    }
                }
                return;
            }
            if (!this.fired && base.fixedAge >= this.fireAt)
            {
                this.fired = true;
                // An uncharged beam has releasedCharge -1, so fraction is 0 and base values apply;
                // with damage 12, damageMax 30 and fraction 0.5, the coefficient is 21.
                float fraction = Mathf.Max(0f, this.releasedCharge);
                float damageCoefficient = Chargeable && Profile.damageMax > 0f ? Mathf.Lerp(Profile.damage, Profile.damageMax, fraction) : Profile.damage;
                // Width also sets the bullet radius; a zero radiusMax keeps the base radius.
                float width = Chargeable && Profile.radiusMax > 0f ? Mathf.Lerp(Profile.radius, Profile.radiusMax, fraction) : Profile.radius;
                if (this.ball)
                {
                    Destroy(this.ball);
                }
                Ray aim = base.GetAimRay();
                this.start = gohan ? Anchors.Position(gohan, Profile.originAnchor, aim) : aim.origin;
                float distance = Profile.range;
                // The cast checks world geometry only, so foes don't cut the beam short; without a
                // hit the end lies at full range.
                this.hitWall = Physics.Raycast(aim, out RaycastHit hit, Profile.range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                if (this.hitWall) distance = hit.distance;
                this.end = aim.GetPoint(distance);
                // The visual style is picked from the profile's name.
                var style = GohanMod.Effects.DBZBeamVisual.StyleFromName(Profile.name);
                this.beam = GohanMod.Effects.DBZBeamVisual.Create(Profile.color, GohanMod.Effects.DBZBeamVisual.WidthForHitRadius(width, style, Profile.spiral), Profile.spiral, style);
                this.beam.SetPoints(this.start, this.end, this.hitWall);
                Util.PlaySound("Play_huntress_R_snipe_shoot", base.gameObject);
                if (!string.IsNullOrEmpty(Profile.fireAnim))
                {
                    Anim.Pose(this, Profile.fireAnim, null, "Gesture, Override");
                }
                else
                {
                    PlayAnimation("Grapple", "FireHookIntro");
                }
                GohanStateUtil.Shake(this.start, 1.2f, 0.4f, 25f);
                // Only the authority fires the bullet and explosion; beam visuals are made on
                // every machine running the state.
                if (base.isAuthority)
                {
                    BulletAttack bulletAttack = new BulletAttack();
                    bulletAttack.owner = base.gameObject;
                    bulletAttack.weapon = base.gameObject;
                    bulletAttack.origin = this.start;
                    bulletAttack.aimVector = (this.end - this.start).normalized;
                    bulletAttack.bulletCount = 1u;
                    bulletAttack.damage = this.damageStat * damageCoefficient;
                    bulletAttack.force = 2500f;
                    bulletAttack.hitEffectPrefab = GohanEffects.HeavyImpact;
                    bulletAttack.isCrit = base.RollCrit();
                    bulletAttack.procCoefficient = 1f;
                    bulletAttack.radius = width;
                    // One unit past the end lets the bullet reach the wall surface, and the
                    // world-only stopper mask ends it at terrain rather than at the first
                    // character.
                    bulletAttack.maxDistance = Vector3.Distance(this.start, this.end) + 1f;
                    bulletAttack.smartCollision = true;
                    bulletAttack.stopperMask = LayerIndex.world.mask;
                    bulletAttack.falloffModel = BulletAttack.FalloffModel.None;
                    // Every hit also stuns for one second.
                    bulletAttack.damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, Profile.source);
                    bulletAttack.Fire();
                    // Draws the same cast shape for debugging.
                    GohanMod.Effects.HitboxDebug.Bullet(this.start, (this.end - this.start).normalized, Vector3.Distance(this.start, this.end) + 1f, width, LayerIndex.world.mask);
                    // The explosion lands at the end point whether the beam hit a wall or ran its
                    // full range.
                    if (Profile.explosion > 0f)
                    {
                        Moves.Blast(this, base.characterBody, this.end, Profile.explosionRadius, Profile.explosion, 2000f, Profile.source,
                            true, default(Vector3), 1f, GohanEffects.BigExplosion, Profile.explosionRadius);
                    }
                }
            }
            // The state holds 0.45 s after firing, before the 0.5 s thinning in Update is done, so
            // OnExit fades what remains.
            if (base.isAuthority && this.fired && base.fixedAge >= this.fireAt + 0.45f)
            {
                base.outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (this.ball) Destroy(this.ball);
            // The remaining beam fades over 0.1 s, and clearing the field stops Update from
            // touching it.
            if (this.beam) this.beam.FadeOut(0.1f);
            this.beam = null;
            PlayAnimation("Grapple", "FireHookExit");
            GohanStateUtil.SetGuard(this, 0);
            Anim.ReleaseLater(base.GetModelAnimator(), "Gesture, Override", Anim.Release);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
