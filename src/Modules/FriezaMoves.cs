/*
 * Maps each Frieza move onto a shared generic state by overriding its Profile property with a
 * static profile from FriezaFighter, and the base classes supply the behavior. Charge states also
 * create their follow-up throw or fire state, so each charge and its release read the same
 * profile. Two states add their own logic: the Death Saucer shows a disc visual scaled to attack
 * speed, and the Death Wave charge forces its own release.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.States;
using R2API;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Playables;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UIElements;

namespace GohanMod.Modules
{
    /// <summary>
    /// CreateThrow hands back the matching throw state, so the charge and its release both read the
    /// Death Ball profile.
    /// </summary>
    public class FriezaChargeDeathBall : ChargeBomb
    {
        protected override BombProfile Profile => FriezaFighter.DeathBall;
        protected override ThrowBomb CreateThrow() { return new FriezaThrowDeathBall(); }
    }

    public class FriezaThrowDeathBall : ThrowBomb
    {
        protected override BombProfile Profile => FriezaFighter.DeathBall;
    }

    public class FriezaDeathStorm : KiBurst
    {
        protected override BurstProfile Profile => FriezaFighter.DeathStorm;
    }

    public class FriezaHeelKick : MeleeStrike
    {
        public override MeleeProfile Profile => FriezaFighter.HeelKick;
    }

    public class FriezaDeathSaucer : KiBlast
    {
        public override KiBlastProfile Profile => FriezaFighter.DeathSaucer;

        public override void OnEnter()
        {
            base.OnEnter();
            // The base duration is divided by attack speed capped at 8, then scaled by 0.21: a
            // base duration of 1 at attack speed 2 gives 0.5 * 0.21 = 0.105. At attack speed 10
            // the cap gives 1 / 8 * 0.21 = 0.02625, which the Mathf.Max on the next line raises to
            // 0.06.
            float fireTime = Profile.baseDuration / Mathf.Min(8f, attackSpeedStat) * 0.21f;
            DiscVisual.Hold(characterBody, DiscColors.Frieza, FriezaFighter.SaucerDiameter, 0f, Mathf.Max(0.06f, fireTime));
        }
    }

    public class FriezaDeathChaser : RushStrike
    {
        protected override RushProfile Profile => FriezaFighter.DeathChaser;
    }

    public class FriezaChargeDeathWave : ChargeBeamBase
    {
        protected override BeamProfile Profile => FriezaFighter.DeathWave;
        /// <summary>
        /// The current charge multiplier is copied into the new fire state, which is how charge
        /// time reaches the beam.
        /// </summary>
        protected override EntityState CreateFireState(float cm) => new FriezaFireDeathWave { chargeMult = cm };
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority issues the transition. Once fixedAge reaches DeathWaveMaxCharge
            // the beam fires with whatever chargeMult has built up, so holding longer never delays
            // the release.
            if (isAuthority && fixedAge >= FriezaFighter.DeathWaveMaxCharge) outer.SetNextState(CreateFireState(chargeMult));
        }
    }

    public class FriezaFireDeathWave : FireBeamBase
    {
        protected override BeamProfile Profile => FriezaFighter.DeathWave;
    }

    public class FriezaHornCharge : RushStrike
    {
        protected override RushProfile Profile => FriezaFighter.HornCharge;
    }

    public class FriezaDeathBeamVolley : FireVolley
    {
        protected override VolleyProfile Profile => FriezaFighter.DeathBeamVolley;
    }

    public class FriezaPsychokinesis : MarkDetonate
    {
        protected override MarkProfile Profile => FriezaFighter.Psychokinesis;
    }

    public class FriezaChargeSupernova : ChargeBomb
    {
        protected override BombProfile Profile => FriezaFighter.Supernova;
        /// <summary>
        /// Pairs the Supernova charge with its own throw state, as with the Death Ball.
        /// </summary>
        protected override ThrowBomb CreateThrow() { return new FriezaThrowSupernova(); }
    }

    public class FriezaThrowSupernova : ThrowBomb
    {
        protected override BombProfile Profile => FriezaFighter.Supernova;
    }

    public class FriezaGoldenDash : RushStrike
    {
        protected override RushProfile Profile => FriezaFighter.GoldenDash;
    }

    public class FriezaBlackDeathBeam : PiercingBeam
    {
        protected override PierceProfile Profile => FriezaFighter.BlackDeathBeam;
    }
}
