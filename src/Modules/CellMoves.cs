using EntityStates;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.States;
using RoR2;
using UnityEngine;

namespace GohanMod.Modules
{
    // ---- Death Saucer: the saucer flares, then the volley fires ----
    public class CellDeathSaucer : FireVolley
    {
        private DiscVisual held;
        protected override VolleyProfile Profile => CellFighter.DeathSaucer;

        public override void OnEnter()
        {
            base.OnEnter();
            held = DiscVisual.Hold(characterBody, DiscColors.Cell, CellFighter.SaucerDiameter, 0.2f); // saucer flares before it flies
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            // Volley length shrinks with attack speed, clamped to 0.5–4. For example, 2 shots per
            // second at attack speed 1 gives 0.5 s, and at attack speed 8 (clamped to 4) gives
            // 0.125 s.
            float dur = 1f / (CellFighter.DeathSaucer.shotsPerSecond * Mathf.Clamp(attackSpeedStat, 0.5f, 4f));
            // Only the authority ends the state. The extra 2.5 fixed ticks let the last shot go
            // out before returning to main.
            if (fixedAge >= dur + 2.5f * Time.fixedDeltaTime) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // The flared saucer is dismissed on every exit path. Clearing the field means it is
            // dismissed at most once.
            if (held) held.Dismiss();
            held = null;
            base.OnExit();
        }
    }

    // ---- Tail Absorption: the tail lunges forward and strikes on arrival ----
    public class CellTailAbsorption : RushStrike
    {
        protected override RushProfile Profile => CellFighter.TailAbsorption;

        public override void OnEnter()
        {
            base.OnEnter();
            // The tail reaches ahead during the lunge; it clamps shut on arrival (in OnArrival).
            if (!IsWindup) TailSway.Strike(GetModelTransform(), TailSway.Move.Stab, 0.40f, 0.9f);
        }

        protected override void OnArrival(Vector3 center) => TailSway.ImpactNow(GetModelTransform(), 0.45f);
    }

    // ---- Perfect Barrier: guard and counter ----
    public class CellPerfectBarrier : GuardCounter
    {
        protected override GuardProfile Profile => CellFighter.PerfectBarrier;
    }

    // ---- Special Beam Cannon: a piercing beam ----
    public class CellSpecialBeamCannon : PiercingBeam
    {
        protected override PierceProfile Profile => CellFighter.SpecialBeamCannon;
    }

    // ---- Mass Absorption: drain the area while the tail holds a stab ----
    public class CellMassAbsorption : FieldChannel
    {
        protected override FieldProfile Profile => CellFighter.MassAbsorption;

        public override void OnEnter()
        {
            base.OnEnter();
            Lifesteal.Open(characterBody, CellFighter.AbsorptionHealFraction, 0f);
            // The tail idles in a long drain stab for the whole channel.
            TailSway.Strike(GetModelTransform(), TailSway.Move.Stab, 0.5f, CellFighter.MassAbsorption.duration);
        }

        public override void OnExit()
        {
            // Lifesteal is closed in OnExit, so it ends however the channel stops.
            Lifesteal.Close(characterBody, 0.5f);
            base.OnExit();
        }
    }

    // ---- Perfect Attack: a barrage ----
    public class CellPerfectAttack : Barrage
    {
        protected override BarrageProfile Profile => CellFighter.PerfectAttack;
    }

    // ======== Kamehameha charges ========

    public class CellChargeSolarKame : ChargeBeamBase
    {
        private const float HopSeconds = 1.2f;
        private const float HopSpeed = 7f;

        protected override BeamProfile Profile => CellFighter.SolarKamehameha;
        /// <summary>
        /// The charge multiplier built up here is handed to the fire state that follows.
        /// </summary>
        protected override EntityState CreateFireState(float cm) => new CellFireSolarKame { chargeMult = cm };

        public override void OnEnter()
        {
            base.OnEnter();
            KiHudBar.PopupIfLocal(characterBody, "Solar Kamehameha!", Profile.color);
        }

        /// <summary>
        /// Death priority means nothing short of death cuts the charge off.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

        // During the first moments of the charge Cell is lifted at a small, fixed upward speed.
        // Unground-then-set, so a grounded body leaves the floor.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority drives the motor. After 1.2 s of charge the lift stops and normal
            // motion resumes.
            if (!isAuthority || !characterMotor || fixedAge > HopSeconds) return;
            if (characterMotor.isGrounded) characterMotor.Motor.ForceUnground();
            Vector3 v = characterMotor.velocity;
            // Horizontal velocity is kept and only the vertical part is overwritten, so the rise
            // holds a steady 7 upward each tick instead of accumulating.
            characterMotor.velocity = new Vector3(v.x, HopSpeed, v.z);
        }
    }

    public class CellFireSolarKame : FireBeamBase
    {
        protected override BeamProfile Profile => CellFighter.SolarKamehameha;
        /// <summary>
        /// Death priority keeps the beam firing until it finishes or the fighter dies.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class CellChargeGoldenKame : ChargeBeamBase
    {
        protected override BeamProfile Profile => CellFighter.GoldenKamehameha;
        protected override EntityState CreateFireState(float cm) => new CellFireGoldenKame { chargeMult = cm };

        public override void OnEnter()
        {
            base.OnEnter();
            KiHudBar.PopupIfLocal(characterBody, "Perfect Kamehameha!", Profile.color);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class CellFireGoldenKame : FireBeamBase
    {
        protected override BeamProfile Profile => CellFighter.GoldenKamehameha;
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
