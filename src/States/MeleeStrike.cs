/*
 * Runs one step of a melee combo as an entity state. OnEnter sets the step's timing from attack
 * speed, picks animation, sound and an optional staff step, and on authority locks a target and
 * lunges; OnEnter sets staff and airborne before FindTarget and Lunge, which read them.
 * FixedUpdate extends the staff prop and stretches an arm just before contact, then at hitTime
 * calls Strike once. Strike either fires a sphere BlastAttack or hands off to StaffStrike, and in
 * both cases only authority deals damage while cosmetics play everywhere. The step index travels
 * as a byte so remote copies run the same step, and StaffStep holds the per-step staff geometry.
 */
using UnityEngine;
using RoR2;
using EntityStates;
using System.Linq;
using GohanMod.Modules;
using GohanMod.Components;
using GohanMod.Effects;

namespace GohanMod.States
{
    // staff/sword archetypes. a StaffStep overrides the circle with a real instrument — thrust reach,
    // slam wave, spin sweep, blade arc.

    public class MeleeStrike : BaseSkillState
    {
        /// <summary>
        /// The finisher is found by comparing with Profile.steps - 1 (see IsFinisher), and the
        /// value is sent over the network as a single byte.
        /// </summary>
        public int index;                    // 0..5; 5 is finisher
        public const int Steps = 6;
        public const float Damage = 2.8f;    // brawler punch
        public const float FinisherDamage = 4.2f;
        public virtual MeleeProfile Profile => MeleeProfile.Gohan;
        /// <summary>
        /// hitTime is a fraction of duration, so both shrink together as attack speed rises.
        /// </summary>
        float duration, hitTime;
        /// <summary>
        /// hasHit makes the strike fire only once and relaxes the interrupt priority after contact;
        /// airborne is read again in Lunge, StrikeDirection and OnExit.
        /// </summary>
        bool hasHit, connected, airborne;
        /// <summary>
        /// Only authority assigns this, so on other copies it stays null and StrikeDirection falls
        /// back to aim or facing.
        /// </summary>
        HurtBox target;                   // locked when we started
        /// <summary>
        /// heldPose and fullBody decide which animator layers OnExit releases; extended and
        /// stretched latch their one-time effects in FixedUpdate.
        /// </summary>
        bool heldPose, fullBody, extended, stretched;
        StaffStep staff;                // null = circle sweep

        /// <summary>
        /// With a six-step profile, index 5 is the finisher and indices 0 to 4 are ordinary steps.
        /// </summary>
        private bool IsFinisher => index == Profile.steps - 1;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = IntervalFor(attackSpeedStat);
            // For example, a finisher with a duration of 0.5 lands at 0.2 seconds, and a normal
            // step lands at 0.175 seconds.
            hitTime = duration * (IsFinisher ? 0.4f : 0.35f);
            // This is set before FindTarget runs, because the search distance grows with
            // staff.reach.
            staff = Profile.StaffFor(index);
            // aerial attacks hang in place
            airborne = characterMotor && !characterMotor.isGrounded;
            if (airborne) GohanStateUtil.AntiGravity(characterMotor, true);
            GohanStateUtil.SetGuard(this, 75);   // guard while swinging

            // When Pick returns null, the fallback is the sword swing sound or the configured
            // punch swing.
            Util.PlaySound(MeleeProfile.Pick(Profile.stepSounds, Profile.finisherSound, index, IsFinisher)
                           ?? (Profile.sword ? "Play_merc_sword_swing" : GohanConfig.SoundPunchSwing.Value), gameObject);

            if (Profile.prop != null) HeldProp.For(gameObject).Show(Profile.prop, duration + 0.4f);
            if (Profile.sword) DrawnSword.Draw(GetModelTransform(), duration + 0.35f);
            // weapon profiles override the anim table; finisher beats step
            string animState = MeleeProfile.Pick(Profile.stepAnims, Profile.finisherAnim, index, IsFinisher)
                               ?? (IsFinisher || index % 3 == 2 ? "SwingFistHook"
                                   : index % 3 == 0 ? "SwingFistRight" : "SwingFistLeft");
            // Any state outside the SwingFist family is treated as a held pose on the override
            // layer.
            heldPose  = !animState.StartsWith("SwingFist", System.StringComparison.Ordinal);
            fullBody  = animState.StartsWith("Melee_", System.StringComparison.Ordinal)
                        || animState.StartsWith("Sword_", System.StringComparison.Ordinal);

            if (fullBody)
            {
                // full-body overrides should not keep holding the additive gesture they were used with
                heldPose = false;
                var len = animState.StartsWith("Sword_", System.StringComparison.Ordinal) ? 0.40f : 0.33f;
                // hitTime / len is the playback duration, so the clip is paced to the windup; for
                // example, a hitTime of 0.2 on a Sword_ clip gives 0.5.
                PlayCrossfade("FullBody, Override", animState, "SwingFist.playbackRate", hitTime / len, 0.05f);
                if (animState == "Melee_TailWhip")
                    Components.TailSway.Strike(
                        GetModelTransform(), Components.TailSway.Move.Whip, hitTime, duration + 0.2f);
            }
            // Staff poses are paced so that their ImpactFraction point lines up with hitTime: a
            // hitTime of 0.2 gives a duration of 0.5.
            if (heldPose && staff != null)
                PlayCrossfade("Gesture, Override", animState, "SwingFist.playbackRate", hitTime / StaffStep.ImpactFraction, 0.05f);
            else if (heldPose)
                PlayCrossfade("Gesture, Override", animState, 0.05f);

            // Clamped to between 0.2 and 0.42: a duration of 0.3 gives 0.33, and a duration of 0.1
            // is raised to 0.2.
            var swingLength = Mathf.Clamp(duration * 1.1f, 0.2f, 0.42f);
            if (!heldPose && !fullBody)
                PlayCrossfade("Gesture, Additive", animState, "SwingFist.playbackRate", swingLength, 0.03f);
            if (!heldPose && !fullBody)
                PlayCrossfade("Gesture, Override", animState, "SwingFist.playbackRate", swingLength, 0.03f);

            // authority picks the target and lunges
            if (isAuthority)
            {
                target = FindTarget();
                // Without a target the body turns to face the aim for two seconds instead.
                if (!target) StartAimMode(2f, false);
                Lunge();
            }
        }

        /// <summary>Wind time for an attack speed stat.</summary>
        public float IntervalFor(float attackSpeed)
        {
            var p = Profile;
            // The finisher check wins over the every-third-step rule, so index 2 gets 1.1 times
            // the base interval and index 5 gets finisherInterval.
            float raw = IsFinisher ? p.finisherInterval
                : index % 3 == 2 ? p.baseInterval * 1.1f
                : p.baseInterval;
            // Attack speed is clamped to between 0.5 and 5: a base interval of 0.5 at speed 10
            // gives 0.1, and at speed 0.2 it gives 1.0.
            return raw / Mathf.Clamp(attackSpeed, 0.5f, 5f);
        }

        // bullseye over sphere: nearest in the facing cone is what the player sees
        private HurtBox FindTarget()
        {
            var tracker = GetComponent<HuntressTracker>();
            var locked = tracker ? tracker.GetTrackingTarget() : null;
            // A live target from the tracker wins over the cone search.
            if (locked && locked.healthComponent && locked.healthComponent.alive) return locked;

            var aim = GetAimRay();
            var search = new BullseyeSearch
            {
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxDistanceFilter = Mathf.Max(12f, staff != null ? staff.reach : 0f),
                maxAngleFilter = 35f,
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                filterByLoS = true,
                sortMode = BullseyeSearch.SortMode.DistanceAndAngle
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            // Returns null when nothing is in the 35° cone, which sends Lunge down its aim-only
            // branch.
            return search.GetResults().FirstOrDefault();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Starts the extension StaffExtendOut before contact, and only once per step.
            if (staff != null && Profile.prop != null && !extended && fixedAge >= hitTime - StaffExtendOut)
            {
                extended = true;
                var held = HeldProp.For(gameObject);
                held.ExtendTo(staff.ExtendLength, StaffExtendOut,
                              hold: staff.shape == StaffShape.Thrust ? 0.14f : 0.08f, backTime: 0.18f);
                // Thrusts point the prop along the strike line so the haft matches the capsule
                // hit.
                if (staff.shape == StaffShape.Thrust) held.AlignTo(StrikeDirection(true));
            }
            // contact aligns arms toward target
            if (Profile.armStretch > 0 && !stretched && fixedAge >= hitTime - 0.06f)
            {
                stretched = true;
                var model = modelLocator ? modelLocator.modelTransform : null;
                if (model)
                {
                    var s = model.GetComponent<ArmStretch>()
                            ?? model.gameObject.AddComponent<ArmStretch>();
                    bool thrust = staff != null && staff.shape == StaffShape.Thrust;
                    // A non-thrust arm reaches armStretch + 1.2, for example 3.2 when armStretch
                    // is 2.
                    float range = thrust ? staff.reach : Profile.armStretch + 1.2f;   // exaggerated, deliberately
                    var toward = StrikeDirection(thrust);
                    // The reaching arm alternates with the parity of the index: even steps use the
                    // left arm.
                    s.ReachFor(left: index % 2 == 0,
                               worldPoint: characterBody.corePosition + Vector3.up * 0.25f + toward * range,
                               hold: 0.06f, grow: thrust ? 0.12f : 0.06f, recoil: 0.16f);
                }
            }

            // Fires only once per state, even if FixedUpdate runs many ticks past hitTime.
            if (!hasHit && fixedAge >= hitTime)
            {
                hasHit = true;
                if (Profile.prop != null && staff == null)
                    HeldProp.For(gameObject).Extend(IsFinisher ? 1.3f : 1f);
                Strike();
                // don't overshoot through the target
                if (isAuthority && characterMotor)
                    characterMotor.velocity = airborne ? Vector3.zero
                        : new Vector3(0f, characterMotor.velocity.y, 0f);
            }

            // Only authority ends the state; other copies follow the state machine's lead.
            if (!isAuthority) return;
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        // lunge toward the target at the profile's speed: enough to commit,
        // not enough to bounce off a target we're standing in
        void Lunge()
        {
            if (!characterMotor) return;

            Vector3 vel;
            if (target && target.healthComponent && target.healthComponent.alive)
            {
                var toTarget = target.transform.position - characterBody.corePosition;
                if (!airborne) toTarget.y = 0f;
                float dist = toTarget.magnitude;
                var dir = dist > 0.01f ? toTarget / dist : characterDirection.forward;

                // Size estimate: the larger of the body radius and the square root of
                // bestFitRadius, or 1 when there is no body.
                float halves = target.healthComponent.body
                    ? Mathf.Max(target.healthComponent.body.radius,
                                Mathf.Pow(target.healthComponent.body.bestFitRadius, 0.5f))
                    : 1f;
                // The stand-off is never below 3.5: a radius of 1 gives 3.5 and a radius of 2
                // gives 4.5; staff steps stop at 60% of their reach.
                float standOff = Mathf.Max(3.5f, halves + 2.5f);
                if (staff != null) standOff = Mathf.Max(standOff, staff.reach * 0.6f);
                // Beyond the stand-off the lunge runs at full lungeSpeed; inside it the speed is
                // capped at 3.3 so the body stops pushing into the target.
                vel = dir * (dist > standOff ? Profile.lungeSpeed : Mathf.Min(3.3f, Profile.lungeSpeed));
                characterDirection.forward = new Vector3(dir.x, 0f, dir.z).sqrMagnitude > 0.01f
                    ? new Vector3(dir.x, 0f, dir.z).normalized : characterDirection.forward;
            }
            else
            {
                var aim = GetAimRay().direction;
                if (!airborne) aim = new Vector3(aim.x, 0f, aim.z).normalized;
                // With no target, the lunge follows the aim, flattened when grounded, at 14 on the
                // ground and 10 in the air.
                vel = aim * (airborne ? 10f : 14f);
            }
            // Grounded lunges keep the current vertical velocity, so gravity and jumps are not
            // overwritten.
            if (!airborne) vel.y = characterMotor.velocity.y;
            characterMotor.velocity = vel;
        }

        // staff extends just before contact
        float StaffExtendOut => Mathf.Clamp(hitTime * 0.5f, 0.03f, 0.08f);

        // target first, aim when airborne; grounded thrusts follow aim yaw and dip down at most 35°
        Vector3 StrikeDirection(bool thrust)
        {
            var aim = GetAimRay();
            if (target && target.healthComponent && target.healthComponent.alive)
                return (target.transform.position - characterBody.corePosition).normalized;
            if (airborne) return aim.direction;

            var forward = new Vector3(characterDirection.forward.x, 0f, characterDirection.forward.z).normalized;
            if (!thrust) return forward;

            var horizAim = new Vector3(aim.direction.x, 0f, aim.direction.z);
            if (horizAim.sqrMagnitude > 1e-4f) forward = horizAim.normalized;

            const float maxSag = 35f;
            // The aim's elevation in degrees, clamped to between 0 and 35: an aim.y of 0.5 gives
            // 30, and any downward aim gives 0, which leaves the thrust flat.
            float pitchDown = Mathf.Asin(Mathf.Clamp(aim.direction.y, -1f, 1f)) * Mathf.Rad2Deg;
            pitchDown = Mathf.Clamp(pitchDown, 0f, maxSag);

            return Quaternion.AngleAxis(-pitchDown, Vector3.Cross(Vector3.up, forward)) * forward;
        }

        void Strike()
        {
            var dir = StrikeDirection(staff != null && staff.shape == StaffShape.Thrust);
            var p = Profile;
            if (staff != null) { StaffStrike(p, dir); return; }

            // The sphere sits 1.3 units ahead, or 1.6 for the finisher, so the blast centre leads
            // the body.
            var origin = characterBody.corePosition + dir * (IsFinisher ? 1.6f : 1.3f);
            float radius = IsFinisher ? p.finisherRadius : p.radius;

            if (p.slashArc)
                SwordSlashVisual.ForMelee(characterBody, origin, dir, index, IsFinisher, radius,
                                          attackSpeedStat, SlashColor(p));

            // finisher detonation: flash + shockwave fire at contact, not with attack-speed-scaled windup
            if (IsFinisher && !Application.isBatchMode)
            {
                // The Color? is unwrapped only when a flash colour is set; the shockwave falls
                // back to a warm white.
                if (p.finisherFlash is Color flash)
                    KiOrbPuff.Spawn(origin, flash, Mathf.Clamp(radius * 0.3f, 0.8f, 1.6f), radius);
                if (p.finisherSpike > 0f)
                    Shockwave.Ground(origin, radius, p.finisherFlash ?? new Color(1f, 0.93f, 0.8f),
                                     blastCenter: origin);
            }

            // Everything above is cosmetic and runs on every copy; damage is dealt only by
            // authority.
            if (!isAuthority) return;
            HitboxDebug.Sphere(origin, radius);
            var blast = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = damageStat * (IsFinisher ? p.finisherDamage : p.damage),
                baseForce = IsFinisher ? 600f : 200f,
                bonusForce = IsFinisher ? dir * p.finisherKnockback + Vector3.up * (p.finisherLaunch - p.finisherSpike) : Vector3.zero,
                position = origin,
                radius = radius,
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                crit = RollCrit(),
                damageType = new DamageTypeCombo(
                    IsFinisher && p.finisherStun ? DamageType.Stun1s : DamageType.Generic,
                    DamageTypeExtended.Generic,
                    DamageSource.Primary),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                impactEffect = EffectCatalog.FindEffectIndexFromPrefab(IsFinisher
                    ? GohanEffects.HeavyImpact
                    : GohanEffects.PunchImpact)
            };
            var result = blast.Fire();
            // Hit sound and shake play only when the blast reports at least one hit.
            if (result.hitCount > 0)
            {
                connected = true;
                Util.PlaySound(MeleeProfile.Pick(p.stepHitSounds, p.finisherHitSound, index, IsFinisher)
                               ?? (p.sword ? "Play_merc_sword_impact"
                               : IsFinisher ? GohanConfig.SoundPunchHeavy.Value : GohanConfig.SoundPunchHit.Value), gameObject);
                GohanStateUtil.Shake(origin, IsFinisher ? 0.5f : 0.15f, 0.2f, 25f);
            }
        }

        // circle becomes spin, thrust becomes thrust reach, slam becomes ground wave
        void StaffStrike(MeleeProfile p, Vector3 dir)
        {
            var step = staff;
            var body = characterBody.corePosition;

            // everything but the thrust sweeps a slash fan
            if (p.slashArc && step.shape != StaffShape.Thrust)
                SwordSlashVisual.ForMelee(characterBody, body, dir, index, IsFinisher, step.reach,
                                          attackSpeedStat, SlashColor(p));

            // The slam wave is centred at the staff tip, a full reach ahead of the body.
            if (step.shape == StaffShape.Slam)
                Shockwave.Ground(body + dir * step.reach, step.tipRadius,
                    p.finisherFlash ?? new Color(1f, 0.93f, 0.8f), blastCenter: body + dir * step.reach);
            if (!isAuthority) return;

            var origin = body;
            // Thrusts start from the prop's grip when it can be found, otherwise half a unit ahead
            // of the body.
            if (step.shape == StaffShape.Thrust)
            {
                if (p.prop == null || !HeldProp.For(gameObject).TryGetGrip(out origin))
                    origin = body + dir * 0.5f;
            }

            // A positive step damage replaces the profile's damage multiplier; zero means use the
            // profile's value.
            float dmgMul = step.damage > 0 ? step.damage
                         : (IsFinisher ? p.finisherDamage : p.damage);
            bool hit = StaffHits.Fire(step, new StaffHits.Attack
            {
                body = characterBody,
                damage = damageStat * dmgMul,
                crit = RollCrit(),
                damageType = new DamageTypeCombo(
                    IsFinisher && p.finisherStun ? DamageType.Stun1s : DamageType.Generic,
                    DamageTypeExtended.Generic, DamageSource.Primary),
                bonusForce = IsFinisher
                    ? Vector3.up * (p.finisherLaunch - p.finisherSpike)
                    : Vector3.zero,
                impact = IsFinisher ? GohanEffects.HeavyImpact : GohanEffects.PunchImpact
            }, origin, dir);

            if (hit)
            {
                connected = true;
                Util.PlaySound(MeleeProfile.Pick(p.stepHitSounds, p.finisherHitSound, index, IsFinisher)
                               ?? (p.sword ? "Play_merc_sword_impact"
                               : IsFinisher ? GohanConfig.SoundPunchHeavy.Value : GohanConfig.SoundPunchHit.Value),
                           gameObject);
                // The shake is centred at most 3 units along the strike, so long reaches stay near
                // the player.
                GohanStateUtil.Shake(origin + dir * Mathf.Min(step.reach, 3f),
                                     IsFinisher ? 0.5f : 0.2f, 0.2f, 25f);
            }
        }

        Color? SlashColor(MeleeProfile p)
        {
            // Precedence: the finisher colour, then the colour for the current form, then the
            // profile's base slash colour.
            if (IsFinisher && p.finisherSlashColor is { } fin) return fin;
            if (p.formSlashColors is { } map)
            {
                int form = GohanBuffs.GetForm(characterBody);
                // The form index is bounds-checked, so a form with no entry falls through to the
                // base colour.
                if (form >= 0 && form < map.Length && map[form] is { } fc) return fc;
            }
            return p.slashColor;
        }

        public override void OnExit()
        {
            // Releases only the layers this step actually drove, with a short delay so the pose
            // can settle.
            if (heldPose) Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override", 0.1f);
            if (fullBody) Anim.ReleaseLater(GetModelAnimator(), "FullBody, Override", 0.12f);
            // Undoes the anti-gravity set in OnEnter, and guard returns to zero.
            if (airborne) GohanStateUtil.AntiGravity(characterMotor, false);
            GohanStateUtil.SetGuard(this, 0);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
            => hasHit ? InterruptPriority.Any : InterruptPriority.Skill;

        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The index is cast to a byte, so steps are limited to the range 0 to 255.
            writer.Write((byte)index);
        }

        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            index = reader.ReadByte();
        }
    }
    
    /// <summary>
    /// Per-step staff geometry read by MeleeStrike and StaffHits; the shape chooses thrust, slam or
    /// sweep behaviour.
    /// </summary>
    public class StaffStep
    {
        /// <summary>
        /// The fraction of the held staff clip at which impact lands; OnEnter divides hitTime by it
        /// to pace the clip.
        /// </summary>
        public const float ImpactFraction = 0.4f;

        public StaffShape shape;

        public float extendTo;         // local z the haft stretches to; 0 = reach
        /// <summary>
        /// For example, an extendTo of 0 with a reach of 5 extends the haft to 5.
        /// </summary>
        public float ExtendLength => extendTo > 0 ? extendTo : reach;

        public float damage;           // x brawler melee

        public float reach = 5f;       // forward from impact origin
        public float arc = 150f;       // sweep/spin
        public float height = 1.6f;    // thrust, slam
        public float width = 1.2f;     // thrust -> capsule radius

        public float tipRadius = 2.5f; // slam wave

        public float force = 300f;
    }
}
