/*
 * Defines the tuning profiles for four shared beams and pairs each with a charge state and a fire
 * state, plus a charged "demon wave" of marching punches and a set of static helpers. Each charge
 * state (built on ChargeBeamBase) hands its charge multiplier to the fire state it creates through
 * CreateFireState, and both states of a pair read the same profile object, so editing a profile
 * retunes both halves of the move. BindCosts must run at startup before any charge state reads a
 * profile, because that is where the four shared profiles get their Ki costs. The demon wave's
 * fire state resolves every burst itself, and the helpers handle camera shake, the guard buff,
 * ref-counted gravity and flight, and attack-speed animation scaling.
 */
using EntityStates;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States
{
    /// <summary>Tunable profiles for every beam; edit here to retune a whole move.</summary>
    public static class Beams
    {
        // Ki costs are bound from config in BindCosts
        public static readonly BeamProfile Kamehameha = new BeamProfile
        {
            color = new Color(0.30f, 0.72f, 1f), minCharge = 0.75f,
            drainBase = 15f, drainAdd = 30f, cost = null,
            dps = 18f, dpsPerCharge = 14f, duration = 2.0f, range = 80f, radius = 1.6f,
            ballSize = 0.9f, visualWidth = 2.6f,
            chargeSound = "Play_golem_laser_charge", stopChargeSound = "Stop_golem_laser_charge"
        };
        /// <summary>
        /// Sets its loop sounds to null and tags damage as Secondary; the other profiles here leave
        /// the source at the BeamProfile default.
        /// </summary>
        public static readonly BeamProfile Masenko = new BeamProfile
        {
            color = new Color(1f, 0.82f, 0.18f), minCharge = 0.6f,
            autoFire = true, chargeLocked = true,
            dps = 18.5f, duration = 1.0f, range = 70f, radius = 1f,
            ballSize = 0.55f, visualWidth = 1.5f,
            originAnchor = Anchor.Overhead,
            fireSound = "Play_mage_m2_shoot", loopSound = null, stopLoopSound = null, source = DamageSource.Secondary
        };
        /// <summary>
        /// Compared with Masenko, it trades dps (15.5 vs 18.5) for a longer duration (1.6 vs 1.0),
        /// about double the range, a wider radius, and guard values on both phases.
        /// </summary>
        public static readonly BeamProfile SuperMasenko = new BeamProfile
        {
            color = new Color(1f, 0.85f, 0.25f), minCharge = 0.3f,
            autoFire = true, chargeLocked = true,
            dps = 15.5f, duration = 1.6f, range = 150f, radius = 1.8f,
            ballSize = 0.8f, visualWidth = 2.6f,
            originAnchor = Anchor.Overhead,
            chargeGuard = 100, fireGuard = 100
        };
        /// <summary>
        /// Needs a full charge (minCharge 1) and has the largest damage, duration, range and radius
        /// of the four shared profiles.
        /// </summary>
        public static readonly BeamProfile FatherSon = new BeamProfile
        {
            color = new Color(0.35f, 0.8f, 1f), minCharge = 1f,
            autoFire = true, chargeLocked = true,
            dps = 24f, duration = 3.0f, range = 200f, radius = 3f,
            ballSize = 1.3f, visualWidth = 4.5f,
            chargeGuard = 150, fireGuard = 150,
            chargeSound = "Play_golem_laser_charge", stopChargeSound = "Stop_golem_laser_charge"
        };

        /// <summary>Startup: apply the config-table Ki costs.</summary>
        public static void BindCosts()
        {
            // These profiles are static and shared, so assigning here changes every state that
            // later reads them.
            Kamehameha.cost = GohanConfig.CostKamehameha;
            Masenko.cost = GohanConfig.CostMasenko;
            SuperMasenko.cost = GohanConfig.CostUltSuperMasenko;
            FatherSon.cost = GohanConfig.CostUltFatherSon;
        }
    }

    /// <summary>
    /// Hands the charge multiplier to FireKamehameha through chargeMult; both states use the
    /// Kamehameha profile.
    /// </summary>
    public class ChargeKamehameha : ChargeBeamBase
    {
        public const float Dps = 12f;

        protected override BeamProfile Profile => Beams.Kamehameha;
        protected override EntityState CreateFireState(float cm) => new FireKamehameha { chargeMult = cm };
    }

    public class FireKamehameha : FireBeamBase
    {
        protected override BeamProfile Profile => Beams.Kamehameha;
    }

    public class ChargeMasenko : ChargeBeamBase
    {
        protected override BeamProfile Profile => Beams.Masenko;
        protected override EntityState CreateFireState(float cm) => new FireMasenko { chargeMult = cm };
    }

    public class FireMasenko : FireBeamBase
    {
        protected override BeamProfile Profile => Beams.Masenko;
    }

    public class ChargeSuperMasenko : ChargeBeamBase
    {
        protected override BeamProfile Profile => Beams.SuperMasenko;
        protected override EntityState CreateFireState(float cm) => new FireSuperMasenko { chargeMult = cm };
    }

    public class FireSuperMasenko : FireBeamBase
    {
        protected override BeamProfile Profile => Beams.SuperMasenko;
    }

    public class ChargeFatherSon : ChargeBeamBase
    {
        protected override BeamProfile Profile => Beams.FatherSon;
        protected override EntityState CreateFireState(float cm) => new FireFatherSon { chargeMult = cm };

        /// <summary>
        /// Runs the base charge setup first, then shows a popup in the profile's color.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            KiHudBar.PopupIfLocal(characterBody, "Father-Son Kamehameha!", Beams.FatherSon.color);
        }
    }

    public class FireFatherSon : FireBeamBase
    {
        protected override BeamProfile Profile => Beams.FatherSon;
    }

    /// <summary>Charged demon wave: a line of punches marching forward from the caster.</summary>
    public class ChargeDemonWave : ChargeBeamBase
    {
        /// <summary>
        /// Kept private rather than in Beams, so BindCosts never touches it.
        /// </summary>
        private static readonly BeamProfile profile = new BeamProfile
        {
            color = new Color(1f, 0.55f, 0.2f), minCharge = 0.5f,
            drainBase = 10f, drainAdd = 20f, ballSize = 0.7f
        };
        /// <summary>
        /// Reassigns the cost from config on every read, so the current config value is always the
        /// one returned.
        /// </summary>
        protected override BeamProfile Profile { get { profile.cost = GohanConfig.CostDemonWave; return profile; } }
        protected override EntityState CreateFireState(float cm) => new FireDemonWave { chargeMult = cm };
    }

    /// <summary>
    /// Fires the whole demon wave inside this one state: a row of blasts moving away from the
    /// caster along the aim captured on entry.
    /// </summary>
    public class FireDemonWave : BaseSkillState
    {
        /// <summary>
        /// Set by ChargeDemonWave and carried to other instances through OnSerialize/OnDeserialize,
        /// so every instance computes the same burst count and size.
        /// </summary>
        public float chargeMult = 1f;
        public const float DamagePerBurst = 4f;

        private int bursts;
        private int fired;
        private float timer;
        private Vector3 origin;
        private Vector3 direction;

        public override void OnEnter()
        {
            base.OnEnter();
            Ray ray = GetAimRay();
            origin = ray.origin;
            direction = ray.direction;
            // Adds two bursts per full charge multiplier above 1, clamped to 3–9; e.g. chargeMult
            // 1 gives 3, 2.2 gives 3 + floor(2.4) = 5, and 4 gives 9 (3 + 6). Values below 1 clamp
            // to 3.
            bursts = Mathf.Clamp(3 + Mathf.FloorToInt((chargeMult - 1f) * 2f), 3, 9);
            PlayCrossfade("Gesture, Additive", "SwingFistRight", "SwingFist.playbackRate", 0.3f, 0.05f);
            PlayCrossfade("Gesture, Override", "SwingFistRight", "SwingFist.playbackRate", 0.3f, 0.05f);
            RoR2.Util.PlaySound("Play_loader_R_shock", gameObject);
            // Pushes the caster back 1000 against the aim direction, applied only where the state
            // has authority.
            if (isAuthority && characterMotor)
            {
                characterMotor.ApplyForce(-direction * 1000f, true, false);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The timer starts at 0, so the first burst fires on the first tick and each later one
            // follows after 0.07 s; nine bursts span 8 × 0.07 = 0.56 s.
            timer -= GetDeltaTime();
            // the whole wave resolves in this one state
            if (fired < bursts && timer <= 0f)
            {
                timer = 0.07f;
                Burst(fired);
                fired++;
            }
            // The state ends only after every burst has fired and at least 0.35 s have passed, and
            // only the authority switches states.
            if (isAuthority && fired >= bursts && fixedAge > 0.35f)
            {
                outer.SetNextStateToMain();
            }
        }

        private void Burst(int i)
        {
            // punches marching away from the caster; stopped by world geometry
            float d = 4f + i * 4.5f;
            float size = 4f + chargeMult;
            Vector3 point = origin + direction * d;
            // A world hit cuts the burst short and pulls it 0.5 back toward the caster, so the
            // blast sits in front of the wall rather than inside it.
            if (Physics.Raycast(origin, direction, out RaycastHit hit, d, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point - direction * 0.5f;
            }
            // Only the authority spawns effects and damage; transmit: true sends the effect to
            // other clients.
            if (!isAuthority)
            {
                return;
            }
            // The last burst uses the big explosion; all earlier bursts use the beam impact
            // effect.
            GohanEffects.Spawn(i == bursts - 1
                ? GohanEffects.BigExplosion : GohanEffects.BeamImpact,
                point, Quaternion.identity, size, transmit: true);
            GohanStateUtil.Shake(point, 0.3f, 0.25f);
            Effects.HitboxDebug.Sphere(point, size);
            // punches are tagged as Special damage
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = damageStat * (DamagePerBurst + 2f * (chargeMult - 1f)),
                baseForce = 1000f,
                bonusForce = direction * 500f,
                position = point,
                radius = size,
                procCoefficient = 0.7f,
                falloffModel = BlastAttack.FalloffModel.None,
                crit = RollCrit(),
                damageType = new DamageTypeCombo(DamageType.Stun1s, default, DamageSource.Special),
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

        /// <summary>
        /// Writes chargeMult after the base data; OnDeserialize reads it back in the same order.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(chargeMult);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            chargeMult = reader.ReadSingle();
        }
    }
    /// <summary>
    /// Static helpers shared by the move states.
    /// </summary>
    public static class GohanStateUtil
    {
        /// <summary>Screen shake around a point (60m radius, decaying over its duration).</summary>
        public static void Shake(Vector3 position, float amplitude, float duration, float frequency = 25f)
        {
            // Nothing is created when camera shake is disabled in config or the amplitude is zero
            // or negative.
            if (!GohanConfig.CameraShake.Value || amplitude <= 0f)
            {
                return;
            }
            // A temporary object carries the ShakeEmitter and is destroyed 0.5 s after the shake's
            // duration.
            GameObject go = new GameObject("GohanShake") { transform = { position = position } };
            ShakeEmitter es = go.AddComponent<ShakeEmitter>();
            es.duration = duration;
            es.radius = 60f;
            es.scaleShakeRadiusWithLocalScale = false;
            es.amplitudeTimeDecay = true;
            es.wave = new Wave { amplitude = amplitude, frequency = frequency };
            Object.Destroy(go, duration + 0.5f);
        }

        /// <summary>
        /// Set the guard buff count for a state's machine (server). Each machine records
        /// its own value; the body holds the highest value among them.
        /// </summary>
        public static void SetGuard(EntityState state, int armor)
        {
            // Runs only on the server, and only once the guard buff definition exists and the
            // state is attached to a machine.
            if (!NetworkServer.active || state == null || !state.outer || !GohanBuffs.Guard)
            {
                return;
            }
            CharacterBody body = state.outer.commonComponents.characterBody;
            if (!body)
            {
                return;
            }
            // Negative requests are treated as 0.
            int want = Mathf.Max(0, armor);
            Components.GohanController ctrl = body.GetComponent<Components.GohanController>();
            if (ctrl)
            {
                // Records this machine's value under its customName (null becomes ""), then takes
                // the maximum across all machines. Clearing one machine to 0 therefore leaves the
                // buff at whatever another machine still holds. Without a controller, the body
                // simply gets this value.
                ctrl.guardByMachine[state.outer.customName ?? ""] = want;
                foreach (int held in ctrl.guardByMachine.Values)
                {
                    want = Mathf.Max(want, held);   // several machines may hold guard at once
                }
            }
            // Writes only on change, so repeated calls with the same value do nothing.
            if (body.GetBuffCount(GohanBuffs.Guard) != want)
            {
                body.SetBuffCount(GohanBuffs.Guard.buffIndex, want);
            }
        }

        /// <summary>
        /// Hold anti-gravity for a move's duration (ref-counted so overlapping moves don't
        /// fight over it: the last release drops regular gravity again).
        /// </summary>
        public static void AntiGravity(CharacterMotor motor, bool on)
        {
            if (!motor)
            {
                return;
            }
            // The parameters are read, changed and written back as a whole; each call with on=true
            // must be paired with exactly one call with on=false.
            CharacterGravityParameters g = motor.gravityParameters;
            // For example, two overlapping moves raise the count to 2, and the first release
            // brings it to 1, so anti-gravity stays until the second release.
            g.channeledAntiGravityGranterCount += on ? 1 : -1;
            motor.gravityParameters = g;
        }

        /// <summary>Hold free flight for a move's duration (ref-counted like AntiGravity).</summary>
        public static void Flying(CharacterMotor motor, bool on)
        {
            if (!motor)
            {
                return;
            }
            CharacterFlightParameters f = motor.flightParameters;
            f.channeledFlightGranterCount += on ? 1 : -1;
            motor.flightParameters = f;
        }

        /// <summary>Animation speed from attack speed at half rate, capped at 3x.</summary>
        public static float SpeedScale(float attackSpeed, float animMult = 1f)
        {
            // Half of each attack-speed point above 1 is added, then the result is multiplied by
            // animMult and capped at 3. Attack speed 2 gives 1.5, and attack speed 5 gives 3.0
            // (the cap).
            return Mathf.Min(3f, (1f + (attackSpeed - 1f) * 0.5f) * animMult);
        }
    }
}
