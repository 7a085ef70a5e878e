/*
 * Ties each of Goku's skills to a shared generic skill state by overriding Profile to return the
 * matching GokuFighter setting. Charge states build their paired fire state through
 * CreateFireState or CreateThrow, and the paired state reads the same profile so charge and
 * release use one configuration. Some charge states show a HUD popup on entry. The Instant
 * Kamehameha fire state teleports the body and re-aims before running the shared beam logic.
 */
using EntityStates;
using EntityStates.Merc;
using GohanMod.Components;
using GohanMod.States;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.Modules
{
    // ===================== GOKU ==============================================

    // Instant Transmission (teleport strike).
    public class GokuInstantTransmission : TeleportStrike
    {
        protected override TeleportProfile Profile { get { return GokuFighter.InstantTransmission; } }
    }

    // Kamehameha (charged beam).
    public class GokuChargeKamehameha : ChargeBeamBase
    {
        protected override BeamProfile Profile { get { return GokuFighter.Kamehameha; } }
        /// <summary>
        /// The charge multiplier from the charge state is copied into the fire state's chargeMult,
        /// and both states read GokuFighter.Kamehameha, so charging and firing stay on one profile.
        /// </summary>
        protected override EntityState CreateFireState(float cm) { return new GokuFireKamehameha { chargeMult = cm }; }
    }
    public class GokuFireKamehameha : FireBeamBase
    {
        protected override BeamProfile Profile { get { return GokuFighter.Kamehameha; } }
    }

    // Spirit Bomb (charged, then thrown bomb).
    public class GokuChargeSpiritBomb : ChargeBomb
    {
        protected override BombProfile Profile { get { return GokuFighter.SpiritBomb; } }
        /// <summary>
        /// A fresh throw state is built on each call, and it reads the same SpiritBomb profile as
        /// this charge state.
        /// </summary>
        protected override ThrowBomb CreateThrow() { return new GokuThrowSpiritBomb(); }
    }
    public class GokuThrowSpiritBomb : ThrowBomb
    {
        protected override BombProfile Profile { get { return GokuFighter.SpiritBomb; } }
    }

    // Super Kamehameha.
    public class GokuChargeSuperKame : ChargeBeamBase
    {
        protected override BeamProfile Profile { get { return GokuFighter.SuperKamehameha; } }
        protected override EntityState CreateFireState(float cm) { return new GokuFireSuperKame { chargeMult = cm }; }
        public override void OnEnter()
        {
            base.OnEnter();
            // Runs after base.OnEnter so the base charge setup happens first, and the popup uses
            // the profile's colour so the text matches the beam.
            KiHudBar.PopupIfLocal(characterBody, "Super Kamehameha!", Profile.color);
        }
    }
    public class GokuFireSuperKame : FireBeamBase
    {
        protected override BeamProfile Profile { get { return GokuFighter.SuperKamehameha; } }
    }

    // Meteor Combination (barrage).
    public class GokuMeteorCombination : Barrage
    {
        protected override BarrageProfile Profile { get { return GokuFighter.MeteorCombination; } }
    }

    // Dragon Fist and God Fist (rush strikes).
    public class GokuDragonFist : RushStrike
    {
        protected override RushProfile Profile { get { return GokuFighter.DragonFist; } }
    }
    public class GokuGodFist : RushStrike
    {
        protected override RushProfile Profile { get { return GokuFighter.GodFist; } }
    }

    // God Kamehameha.
    public class GokuChargeGodKame : ChargeBeamBase
    {
        protected override BeamProfile Profile { get { return GokuFighter.GodKamehameha; } }
        protected override EntityState CreateFireState(float cm) { return new GokuFireGodKame { chargeMult = cm }; }
        public override void OnEnter()
        {
            base.OnEnter();
            KiHudBar.PopupIfLocal(characterBody, "God Kamehameha!", Profile.color);
        }
    }
    public class GokuFireGodKame : FireBeamBase
    {
        protected override BeamProfile Profile { get { return GokuFighter.GodKamehameha; } }
    }

    // Kaioken x20 Kamehameha.
    public class GokuChargeKaiokenKame : ChargeBeamBase
    {
        protected override BeamProfile Profile { get { return GokuFighter.KaiokenKamehameha; } }
        protected override EntityState CreateFireState(float cm) { return new GokuFireKaiokenKame { chargeMult = cm }; }
        public override void OnEnter()
        {
            base.OnEnter();
            KiHudBar.PopupIfLocal(characterBody, "Kaioken x20 Kamehameha!", Profile.color);
        }
    }
    public class GokuFireKaiokenKame : FireBeamBase
    {
        protected override BeamProfile Profile { get { return GokuFighter.KaiokenKamehameha; } }
    }

    // Godly Display (teleport strike).
    public class GokuGodlyDisplay : TeleportStrike
    {
        protected override TeleportProfile Profile { get { return GokuFighter.GodlyDisplay; } }
    }

    // Power Pole (melee strike).
    public class GokuPowerPole : MeleeStrike
    {
        public override MeleeProfile Profile { get { return GokuFighter.PowerPole; } }
    }

    // Solar Flare (Ki burst).
    public class GokuSolarFlare : KiBurst
    {
        protected override BurstProfile Profile { get { return GokuFighter.SolarFlare; } }
    }

    // Wild Sense (guard counter).
    public class GokuWildSense : GuardCounter
    {
        protected override GuardProfile Profile { get { return GokuFighter.WildSense; } }
    }

    // Instant Kamehameha (teleport behind the nearest enemy, then fire).
    public class GokuChargeInstantKame : ChargeBeamBase
    {
        protected override BeamProfile Profile { get { return GokuFighter.InstantKamehameha; } }
        protected override EntityState CreateFireState(float cm) { return new GokuFireInstantKame { chargeMult = cm }; }
    }
    public class GokuFireInstantKame : FireBeamBase
    {
        protected override BeamProfile Profile { get { return GokuFighter.InstantKamehameha; } }
        public override void OnEnter()
        {
            // The sound and dash effect play at the current core position before any teleport,
            // marking the spot being left.
            Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
            if (characterBody)
            {
                GohanEffects.Spawn(GohanEffects.DashEffect, characterBody.corePosition, Quaternion.identity, 1f, true);
                // The buff is added only where NetworkServer.active is true; the duration comes
                // from GokuFighter.InstantKameIframes.
                if (NetworkServer.active) characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, GokuFighter.InstantKameIframes);
            }
            // Only the authority instance moves the body and changes aim. Reappear runs before
            // base.OnEnter, so the base beam setup sees the new position and aim direction.
            if (isAuthority && characterBody && inputBank) Reappear();
            base.OnEnter();
        }

        private void Reappear()
        {
            // When no target is found, the method returns, the body stays where it is, and the
            // beam fires along the existing aim.
            HurtBox target = Moves.FindTarget(this, characterBody, GokuFighter.InstantKameReach, 45f);
            if (!target) return;
            Vector3 targetPos = target.transform.position;
            // The target body's foot position is preferred, so the destination sits on the
            // target's ground level. The hurtbox position is the fallback when there is no health
            // component or body.
            Vector3 targetFoot = target.healthComponent && target.healthComponent.body ? target.healthComponent.body.footPosition : targetPos;
            // Zeroing y makes the stand-off horizontal. For a target 10 units east and 3 units up,
            // facing becomes (1,0,0) and the destination is InstantKameStandOff units west of the
            // target's feet.
            Vector3 toTarget = targetPos - characterBody.corePosition; toTarget.y = 0f;
            // When the target is within 0.1 units horizontally, for example straight above, the
            // flattened vector is too short to normalize, so the current facing is used.
            Vector3 facing = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized
                : (characterDirection ? characterDirection.forward : transform.forward);
            Vector3 dest = targetFoot - facing * GokuFighter.InstantKameStandOff;
            // The aim origin's offset from the feet is taken before teleporting, so the muzzle
            // position at the destination can be predicted as dest + muzzle.
            Vector3 muzzle = inputBank.aimOrigin - characterBody.footPosition;
            TeleportHelper.TeleportBody(characterBody, dest, false);
            GohanEffects.Spawn(GohanEffects.DashEffect, dest + Vector3.up, Quaternion.identity, 1f, true);
            // The character is turned to face the target, so the body matches the beam direction
            // after the jump.
            if (characterDirection) characterDirection.forward = facing;
            // Aim is recomputed from the predicted muzzle to the target's hurtbox. When the muzzle
            // already sits on the target, the zero vector is skipped and the old aim is kept.
            Vector3 toDestTarget = targetPos - (dest + muzzle);
            if (toDestTarget.sqrMagnitude > 0.01f) inputBank.aimDirection = toDestTarget.normalized;
        }
    }
}
