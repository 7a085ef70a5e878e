using EntityStates;
using GohanMod.Components;
using GohanMod.Modules;
using RoR2;
using UnityEngine;

namespace GohanMod.States
{
    /// <summary>
    /// Charges for 1.5 s, then the authority moves to FireBeastCannon. Only Death priority
    /// interrupts it.
    /// </summary>
    public class ChargeBeastCannon : BaseSkillState
    {
        const float ChargeTime = 1.5f;
        GameObject ball;
        GohanController gohan;

        public override void OnEnter()
        {
            base.OnEnter();
            gohan = GetComponent<GohanController>();
            KiCost.SpendServer(characterBody, GohanConfig.CostUltBeamCannon);
            // The guard value set here is reset to 0 in OnExit.
            GohanStateUtil.SetGuard(this, 200);
            Util.PlaySound("Play_loader_shift_activate", gameObject);
            KiHudBar.PopupIfLocal(characterBody, "Special Beam Cannon!", new Color(1f, 0.25f, 0.35f));

            // Bola de energía desde que levanta la pose: lee como SU cañón, no
            // como un prop flotando a medio segundo de empezar.
            ball = GohanEffects.CreateKiBall(null, new Color(1f, 0.35f, 0.75f), 0.5f);

            // Movement drops to 30% while charging and is restored to full in OnExit.
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = 0.3f;
            Anim.Pose(this, "T_GohanBeastCannon_C", null, "Gesture, Override");
        }

        public override void Update()
        {
            base.Update();
            if (!ball) return;
            var aim = GetAimRay();
            ball.transform.position = gohan ? gohan.GetHandPosition(right: true, aim) : aim.origin + aim.direction;
            // La bola CRECE con la carga — difusa y tenue al principio, plena al
            // disparar: lee la carga de un vistazo, como la vara.
            ball.transform.localScale = Vector3.one * (0.5f + age / ChargeTime);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            characterBody.SetAimTimer(2f);
            if (isAuthority && fixedAge >= ChargeTime)
                outer.SetNextState(new FireBeastCannon());
        }

        public override void OnExit()
        {
            // The ball is destroyed on every exit, whether or not the charge finished.
            if (ball) Destroy(ball);
            Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override", Anim.Release);
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = 1f;
            GohanStateUtil.SetGuard(this, 0);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
