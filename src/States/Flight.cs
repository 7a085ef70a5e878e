/*
 * Holds three player states: a gravity-free flight, a held Ki charge and a short dash. Flight
 * turns held move input into a 3D glide, bent up or down by aim pitch. It asks GohanController to
 * end flying on landing or when Ki runs out. KiCharge holds the body still, raises guard and adds
 * Ki on the server until the key is released. Afterimage spends Ki and pushes the body through
 * rootMotion for a fixed time, either hiding the model behind counters it raises on entry and
 * lowers on exit, or spinning it each frame before rendering.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;

namespace GohanMod.States
{
    /// <summary>
    /// Low-altitude "fly" - gravity is removed and the held move direction glides the body.
    /// Mouse pitch adds a little vertical swing; Space adds up, and the descend key takes him down.
    /// </summary>
    public class Flight : GenericCharacterMain
    {
        /// <summary>
        /// Child object carrying the wisp particles; created in OnEnter and destroyed in OnExit.
        /// </summary>
        GameObject trail;

        public override void OnEnter()
        {
            base.OnEnter();
            // Both switches are cleared again in OnExit, in reverse order; keep them paired.
            GohanStateUtil.AntiGravity(characterMotor, true);
            GohanStateUtil.Flying(characterMotor, true);
            if (characterMotor)
            {
                characterMotor.Motor.ForceUnground();
                var v = characterMotor.velocity;
                // If the motor still reads grounded, lift-off speed is at least 9; in the air only
                // a falling speed is cut to 0. For example, v.y = -12 in the air becomes 0, and
                // v.y = 3 on the ground becomes 9.
                v.y = Mathf.Max(v.y, characterMotor.isGrounded ? 9f : 0f);
                characterMotor.velocity = v;
            }
            // Falls back to the state's own transform when the body has no core transform.
            var root = characterBody.coreTransform ? characterBody.coreTransform : transform;
            trail = new GameObject("GohanFlightTrail");
            trail.transform.SetParent(root, false);
            trail.transform.localPosition = new Vector3(0f, -0.8f, 0f);
            GohanEffects.CreateParticles(trail.transform, "Wisps", GohanEffects.GlowMaterial, new Color(0.8f, 0.9f, 1f, 0.6f), 25f, 0.5f, 0.45f, 0.5f, 0.4f, true);
        }

        public override void HandleMovements()
        {
            // Only the authority rewrites moveVector; base.HandleMovements still runs on every
            // peer.
            if (isAuthority && inputBank)
            {
                Vector3 aim = inputBank.aimDirection;
                Vector3 level = new Vector3(aim.x, 0f, aim.z);
                Vector3 wish = inputBank.moveVector;
                Vector3 flight = wish;
                // Skipped when aiming nearly straight up or down (horizontal length under 0.01);
                // flight then stays the raw move vector.
                if (level.sqrMagnitude > 0.0001f)
                {
                    level.Normalize();
                    float along = Vector3.Dot(wish, level);
                    // Splits input into a part along the flattened aim and a sideways rest; only
                    // the forward part is tilted by pitch.
                    Vector3 across = wish - level * along;
                    // The clamp keeps Asin inside its domain if aim.y drifts just past ±1.
                    float pitchDeg = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;

                    // Looking-down deadzone: nudge the downward end of the pitch angle so
                    // mouse jitter near level (and looking down on the ground) no longer dips us.
                    if (pitchDeg < 0f) pitchDeg = Mathf.Min(0f, pitchDeg + GohanConfig.FlightLookDownDeadzone.Value);

                    // At 30° up with full forward input: level·0.866 + up·0.5, and sideways input
                    // stays flat.
                    flight = (level * Mathf.Cos(pitchDeg * Mathf.Deg2Rad)
                            + Vector3.up * Mathf.Sin(pitchDeg * Mathf.Deg2Rad)) * along + across;
                    // Doubles the climb from pitch, so the 30° example rises at 1.0 instead of
                    // 0.5.
                    flight.y *= 2f;
                }
                float vertical = 0f;
                if (inputBank.jump.down) vertical += 1f;
                // Descend is ignored while GohanController reports input blocked; holding both
                // keys cancels out.
                if (GohanController.Held(GohanConfig.DescendKey) && !GohanController.InputBlocked()) vertical -= 1f;
                flight += Vector3.up * vertical * 1.5f;
                // Caps the length at 1.5 (2.25 is 1.5²). Forward plus Space gives length √3.25 ≈
                // 1.80, which is scaled back to 1.5.
                if (flight.sqrMagnitude > 2.25f) flight = flight.normalized * 1.5f;
                moveVector = flight * GohanConfig.FlightSpeed.Value;
            }
            base.HandleMovements();
            // Out of Ki - no sprint at all.
            if (isAuthority && characterBody.isSprinting && GohanBuffs.GetKi(characterBody) < 1)
                characterBody.isSprinting = false;
        }

        /// <summary>
        /// Left empty so the jump key only climbs through HandleMovements and never fires a ground
        /// jump.
        /// </summary>
        public override void ProcessJump()
        {
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority decides when flight ends.
            if (!isAuthority) return;
            // The 0.25 s grace keeps the body from dropping out on the first ticks, before the
            // lift-off in OnEnter has cleared the ground.
            if (characterMotor && characterMotor.isGrounded && fixedAge > 0.25f)
            {
                GohanController.SetFlying(outer, false);
                return;
            }
            // With no Ki left, drop out of flight, lock it for a while and put the toast up.
            if (fixedAge > 0.3f && GohanBuffs.GetKi(characterBody) <= 0)
            {
                var gc = GetComponent<GohanController>();
                // The lockout is five seconds of Time.time; it is skipped when no controller is
                // found.
                if (gc) gc.flightLockoutUntil = Time.time + 5f;
                KiHudBar.Popup("Out of Ki!", new Color(0.6f, 0.8f, 1f));
                GohanController.SetFlying(outer, false);
            }
        }

        public override void OnExit()
        {
            GohanStateUtil.Flying(characterMotor, false);
            GohanStateUtil.AntiGravity(characterMotor, false);
            if (trail) Destroy(trail);
            base.OnExit();
        }
    }

    /// <summary>
    /// Held still with arms raised, pouring Ki in until the key is released; slower in the air.
    /// </summary>
    public class KiCharge : BaseSkillState
    {
        /// <summary>
        /// Cached once and null-checked on every use.
        /// </summary>
        GohanController gohan;
        /// <summary>
        /// Read only at entry, so landing mid-charge changes neither guard nor rate.
        /// </summary>
        bool airborne;
        /// <summary>
        /// Counts down in Update; it starts at 0, so the first shake fires on the first authority
        /// frame.
        /// </summary>
        float shakeTimer;

        /// <summary>Override to use another charge pose.</summary>
        protected virtual string ChargePose => null;

        public override void OnEnter()
        {
            base.OnEnter();
            gohan = GetComponent<GohanController>();
            airborne = characterMotor && !characterMotor.isGrounded;
            GohanStateUtil.AntiGravity(characterMotor, true);
            // Guard is 50 in the air and 100 on the ground; OnExit sets it back to 0.
            GohanStateUtil.SetGuard(this, airborne ? 50 : 100);
            Util.PlaySound(GohanSounds.ChargeLoop, gameObject);
            // A null ChargePose falls back to the default power-up pose.
            PlayCrossfade("Gesture, Override", ChargePose ?? GohanAnimations.PowerUpPose, 0.15f);
            if (gohan) gohan.SetChargingVisual(true);
        }

        public override void Update()
        {
            base.Update();
            if (gohan) gohan.SetChargingVisual(true);
            shakeTimer -= Time.deltaTime;
            if (shakeTimer <= 0f && isAuthority)
            {
                shakeTimer = 0.5f;
                GohanStateUtil.Shake(characterBody.corePosition, 0.1f, 0.6f, 7f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor)
            {
                // Zeroing both each tick, with gravity off, keeps the body fixed in place.
                characterMotor.velocity = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero;
            }
            if (NetworkServer.active && gohan)
            {
                float max = gohan.MaxKi;
                // Rate is a percent of max Ki per second. With 20% and max 100 that is 20/s, 8/s
                // airborne, and half that above 60 Ki (4/s airborne).
                float rate = GohanConfig.KiChargePercent.Value / 100f * max;
                if (airborne) rate *= 0.4f;
                if (gohan.Ki > max * 0.6f) rate *= 0.5f; // slower in the last stretch
                gohan.AddKiServer(rate * GetDeltaTime());
            }
            // The 0.15 s minimum lets even a tap last a few ticks.
            if (isAuthority && !IsKeyDownAuthority() && fixedAge > 0.15f)
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            Util.PlaySound("Stop_loader_shift_charge_loop", gameObject);
            PlayAnimation("Gesture, Additive", "Empty");
            Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override");
            GohanStateUtil.AntiGravity(characterMotor, false);
            GohanStateUtil.SetGuard(this, 0);
            if (gohan) gohan.SetChargingVisual(false);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => (InterruptPriority)9;
    }

    /// <summary>
    /// A short, invincible dash in a straight line. The model vanishes and leaves afterimages,
    /// or somersaults instead when Somersault is overridden.
    /// </summary>
    public class Afterimage : BaseSkillState
    {
        const float VanishDuration = 0.22f;
        const float FlipDuration = 0.34f;
        /// <summary>
        /// Base dash speed; FixedUpdate scales it so both modes cover the same distance.
        /// </summary>
        const float Speed = 85f;

        Vector3 direction;
        RoR2.CharacterModel characterModel;
        RoR2.HurtBoxGroup hurtboxGroup;
        /// <summary>
        /// Ensures a single mid-dash ghost; the authority spawns it in FixedUpdate, other peers in
        /// OnExit.
        /// </summary>
        bool ghostMid;
        /// <summary>
        /// Set only for the somersault; OnExit uses it to pick its branch.
        /// </summary>
        Transform flipModel;

        /// <summary>Override to flip instead of vanishing.</summary>
        protected virtual bool Somersault => false;

        float Duration => Somersault ? FlipDuration : VanishDuration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Ki is spent at entry in both modes.
            KiCost.SpendServer(characterBody, GohanConfig.CostAfterimage);
            var model = GetModelTransform();
            if (Somersault)
            {
                // The somersault is a visual spin about the model's local X,
                // applied once per frame before rendering.
                Util.PlaySound("Play_commando_shift", gameObject);
                flipModel = model;
                // The handler added here must be removed in OnExit, or it keeps running after the
                // state ends.
                if (flipModel)
                    Application.onBeforeRender += ApplyRoll;
            }
            else
            {
                Util.PlaySound(GohanSounds.Blink, gameObject);
                if (model)
                {
                    characterModel = model.GetComponent<RoR2.CharacterModel>();
                    hurtboxGroup = model.GetComponent<RoR2.HurtBoxGroup>();
                }
                if (model) AfterimageGhost.Spawn(model, AfterimageGhost.ColorFor(characterBody), AfterimageGhost.DefaultLife);
                // Both counters are lowered again in OnExit; they must stay balanced, or the model
                // stays hidden and its hurtboxes stay off.
                if (characterModel) characterModel.invisibilityCount++;
                if (hurtboxGroup) hurtboxGroup.hurtBoxesDeactivatorCounter++;
                GohanEffects.Spawn(GohanEffects.DashEffect, characterBody.corePosition, Quaternion.identity);
            }

            if (isAuthority)
            {
                // Dashes along move input, or along facing when there is none. It is decided on
                // the authority and sent to others by OnSerialize.
                Vector3 d = (inputBank && inputBank.moveVector.sqrMagnitude > 0.01f)
                    ? inputBank.moveVector : characterDirection.forward;
                direction = d.normalized;
                if (characterMotor)
                {
                    characterMotor.Motor.ForceUnground();
                    // Velocity is cleared so the dash comes only from rootMotion.
                    characterMotor.velocity = Vector3.zero;
                }
            }
            if (NetworkServer.active)
                characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, Duration + 0.18f);
        }

        void ApplyRoll()
        {
            if (!flipModel) return;
            // Progress comes from age, so the spin follows render frames; the smoothstep maps
            // t=0.5 to 180° and t=1 to 360°.
            float t = Mathf.Clamp01(age / Duration);
            float angle = 360f * t * t * (3f - 2f * t); // ease in and out
            Quaternion roll = Quaternion.AngleAxis(angle, Vector3.right);
            flipModel.GetPositionAndRotation(out var pivot, out var rot);
            // Pivots 0.9 units up the model's up axis, shifting the position so the spin turns
            // about the body instead of the feet.
            Vector3 body = pivot + rot * Vector3.up * 0.9f; // flip about the body
            Quaternion q = rot * roll;
            flipModel.SetPositionAndRotation(body - q * Vector3.up * 0.9f, q);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!Somersault && isAuthority && !ghostMid && fixedAge >= Duration * 0.5f)
            {
                ghostMid = true; // last mark before he solidifies again
                AfterimageGhost.Spawn(GetModelTransform(), AfterimageGhost.ColorFor(characterBody), 0.3f);
            }
            if (!isAuthority) return;
            if (characterMotor)
                characterMotor.rootMotion += direction * Speed * (VanishDuration / Duration) * moveSpeedStat / 7f * GetDeltaTime();
            // Facing is held on the dash line for the whole move.
            if (characterDirection) characterDirection.forward = direction;
            if (fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // The somersault raised no counters, so it only unhooks the spin and damps velocity.
            if (flipModel)
            {
                Application.onBeforeRender -= ApplyRoll;
                if (characterMotor) characterMotor.velocity *= 0.25f;
                base.OnExit();
                return;
            }
            // Other peers never ran the mid-dash spawn in FixedUpdate, so they place the ghost
            // here.
            if (!isAuthority && !ghostMid)
            {
                ghostMid = true;
                AfterimageGhost.Spawn(GetModelTransform(), AfterimageGhost.ColorFor(characterBody), 0.3f);
            }
            if (characterModel) characterModel.invisibilityCount--;
            if (hurtboxGroup) hurtboxGroup.hurtBoxesDeactivatorCounter--;
            GohanEffects.Spawn(GohanEffects.DashEffect, characterBody.corePosition, Quaternion.identity);
            GohanEffects.FlashOverlay(GetModelTransform(), 0.5f);
            // Keeps a quarter of the leftover velocity so the dash ends without a hard stop.
            if (characterMotor) characterMotor.velocity *= 0.25f;
            base.OnExit();
        }

        /// <summary>
        /// Nothing below death can interrupt the dash.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Replicates the chosen direction; OnDeserialize reads it back in the same order.
            writer.Write(direction);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            direction = reader.ReadVector3();
        }
    }
}
