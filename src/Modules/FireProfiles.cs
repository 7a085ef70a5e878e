/*
 * Piccolo's Demon Wave channels a beam through the shared beam base state. Once the profile's
 * duration has elapsed, it sets off one explosion where the beam's stored aim line first strikes
 * world geometry, or at the end of its charge-scaled reach if nothing is struck. Afterimage adds
 * no behaviour of its own and only points the shared teleport strike at Piccolo's profile.
 * TechniqueAnims.Apply writes a charge animation name and a fire animation name onto each static
 * technique profile. Because it assigns shared static fields, those names are in place only after
 * Apply has run. Every name follows the pattern T_ plus a key plus _C for the charge or _F for the
 * release.
 */
using GohanMod.Components;
using GohanMod.States;
using static GohanMod.States.Beams;
using RoR2;
using UnityEngine;

namespace GohanMod.Modules
{
    // ----------------------- Piccolo charged techniques + Afterimage move -----------------------

    /// <summary>Demon Wave: a charged channeled beam, then a blast erupts where the beam lands.</summary>
    public class PiccoloFireDemonWave : FireBeamBase
    {
        /// <summary>
        /// Hands the base beam state Piccolo's Demon Wave profile. The eruption below also reads
        /// duration, range and source from this same profile, so editing it changes both the beam
        /// and the blast's timing and reach.
        /// </summary>
        protected override BeamProfile Profile => PiccoloFighter.DemonWave;
        /// <summary>
        /// Aim direction captured on entry. The eruption uses it instead of the live aim, so the
        /// blast lands along the line the beam was cast on even if the player has turned since.
        /// </summary>
        private Vector3 aimDirection;
        /// <summary>
        /// Latch that allows one eruption per state instance. It is never reset, and it is only set
        /// on the authority path.
        /// </summary>
        private bool erupted;

        /// <summary>
        /// Runs the base entry first, then records the aim direction used later by the eruption.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            aimDirection = GetAimRay().direction;
        }

        /// <summary>
        /// Advances the base beam each physics step, then checks whether the eruption is due.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // There are three early exits: a blast has already fired, the instance lacks authority
            // (such instances never erupt, so only the authority side spawns the blast), or the
            // state has not yet lived for Profile.duration seconds. With a duration of 2, the
            // first fixed update at or after age 2 triggers it.
            if (erupted || !isAuthority || fixedAge < Profile.duration) return;
            // Set before the blast is spawned, so every later tick returns at the guard above.
            erupted = true;

            // Detonate where the beam path meets the world, or at its full reach.
            Ray aim = GetAimRay();
            // Keeps the current ray origin but swaps in the direction stored at entry. Assigning
            // through Unity's Ray.direction normalises the vector.
            aim.direction = aimDirection;
            GohanController ctrl = GetComponent<GohanController>();
            // The start point is the hands position from the controller when one is present.
            // Without a controller, it falls back to one unit ahead of the ray origin along the
            // stored direction.
            Vector3 origin = ctrl ? ctrl.GetHandsPosition(aim) : aim.origin + aimDirection;

            // Reach grows by 30 units per step of charge multiplier above 1. With Profile.range 60
            // and chargeMult 1.5, reach is 60 + 30 × 0.5 = 75. A multiplier of exactly 1 gives
            // Profile.range, and one below 1 shortens it.
            float reach = Profile.range + 30f * (chargeMult - 1f);
            // Default detonation point at full reach, kept when the raycast below finds nothing.
            Vector3 end = origin + aimDirection * reach;
            // The cast tests only the world layer mask and ignores trigger colliders. Characters
            // and trigger volumes on the path therefore do not stop it; only level geometry within
            // reach does.
            if (Physics.Raycast(origin, aimDirection, out RaycastHit hit, reach, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
            {
                end = hit.point;
            }

            // Shake at the detonation point with the fixed values passed here, issued just before
            // the blast.
            GohanStateUtil.Shake(end, 1.2f, 0.5f, 25f);
            // Spawns the eruption at the chosen point using Piccolo's Demon Wave blast radius and
            // blast settings, the beam profile's source and the big explosion effect. The other
            // literal arguments are fixed here and do not scale with charge.
            Moves.Blast(this, characterBody, end, PiccoloFighter.DemonWaveBlastRadius, PiccoloFighter.DemonWaveBlast, 2000f, Profile.source, true, default, 1f,
                GohanEffects.BigExplosion, 8f);
        }
    }

    /// <summary>Afterimage: the shared teleport strike using Piccolo's Afterimage profile.</summary>
    public class PiccoloAfterimage : TeleportStrike
    {
        /// <summary>
        /// Only the profile differs from the shared teleport strike. Its charge and fire animation
        /// names are assigned further down in Apply.
        /// </summary>
        protected override TeleportProfile Profile => PiccoloFighter.Afterimage;
    }

    // ----------------------- Per-technique charge/fire animation assignment -----------------------

    /// <summary>Gives every charged technique its own cast animations: <c>chargeAnim</c> for the
    /// charge and <c>fireAnim</c> for the release.</summary>
    public static class TechniqueAnims
    {
        /// <summary>
        /// Each line sets one profile's charge name, then its fire name. Calling Apply again
        /// assigns the same strings, so repeat calls leave the result unchanged. A profile left out
        /// of this list keeps whatever names it already had.
        /// </summary>
        public static void Apply()
        {
            // ------------------------------- Goku -------------------------------
            GokuFighter.Blast.chargeAnim = "T_GokuKiBlast_C";                 GokuFighter.Blast.fireAnim = "T_GokuKiBlast_F";
            GokuFighter.MeteorCrash.chargeAnim = "T_GokuMeteorCrash_C";       GokuFighter.MeteorCrash.fireAnim = "T_GokuMeteorCrash_F";
            GokuFighter.InstantTransmission.chargeAnim = "T_GokuInstantTransmission_C";
            GokuFighter.InstantTransmission.fireAnim = "T_GokuInstantTransmission_F";
            // Here the word Charge sits inside the key itself, so both the charge and the fire
            // names carry it. Only the _C or _F suffix marks the phase.
            GokuFighter.Kamehameha.chargeAnim = "T_GokuChargeKamehameha_C";   GokuFighter.Kamehameha.fireAnim = "T_GokuChargeKamehameha_F";
            GokuFighter.SpiritBomb.chargeAnim = "T_GokuChargeSpiritBomb_C";   GokuFighter.SpiritBomb.fireAnim = "T_GokuChargeSpiritBomb_F";
            GokuFighter.SuperKamehameha.chargeAnim = "T_GokuChargeSuperKame_C";
            GokuFighter.SuperKamehameha.fireAnim = "T_GokuChargeSuperKame_F";
            GokuFighter.DragonFist.chargeAnim = "T_GokuDragonFist_C";         GokuFighter.DragonFist.fireAnim = "T_GokuDragonFist_F";
            GokuFighter.GodKamehameha.chargeAnim = "T_GokuChargeGodKame_C";
            GokuFighter.GodKamehameha.fireAnim = "T_GokuChargeGodKame_F";
            GokuFighter.KaiokenKamehameha.chargeAnim = "T_GokuChargeKaiokenKame_C";
            GokuFighter.KaiokenKamehameha.fireAnim = "T_GokuChargeKaiokenKame_F";
            GokuFighter.GodlyDisplay.chargeAnim = "T_GokuGodlyDisplay_C";
            GokuFighter.GodlyDisplay.fireAnim = "T_GokuGodlyDisplay_F";

            // ------------------------------ Vegeta ------------------------------
            VegetaFighter.EnergyBlast.chargeAnim = "T_VegetaEnergyBlast_C";   VegetaFighter.EnergyBlast.fireAnim = "T_VegetaEnergyBlast_F";
            // DoubleAxeHandle uses the Sledgehammer key, so its animations cannot be found by
            // searching for the field name.
            VegetaFighter.DoubleAxeHandle.chargeAnim = "T_VegetaSledgehammer_C";
            VegetaFighter.DoubleAxeHandle.fireAnim = "T_VegetaSledgehammer_F";
            VegetaFighter.GalickGun.chargeAnim = "T_VegetaChargeGalickGun_C";
            VegetaFighter.GalickGun.fireAnim = "T_VegetaChargeGalickGun_F";
            VegetaFighter.FinalShine.chargeAnim = "T_VegetaFinalShine_C";     VegetaFighter.FinalShine.fireAnim = "T_VegetaFinalShine_F";
            VegetaFighter.BigBang.chargeAnim = "T_VegetaChargeBigBang_C";     VegetaFighter.BigBang.fireAnim = "T_VegetaChargeBigBang_F";
            VegetaFighter.FinalFlash.chargeAnim = "T_VegetaChargeFinalFlash_C";
            VegetaFighter.FinalFlash.fireAnim = "T_VegetaChargeFinalFlash_F";
            VegetaFighter.FinalExplosion.chargeAnim = "T_VegetaFinalExplosion_C";
            VegetaFighter.FinalExplosion.fireAnim = "T_VegetaFinalExplosion_F";
            VegetaFighter.GodGalick.chargeAnim = "T_VegetaChargeGodGalick_C";
            VegetaFighter.GodGalick.fireAnim = "T_VegetaChargeGodGalick_F";
            VegetaFighter.NiagaraPummel.chargeAnim = "T_VegetaNiagaraPummel_C";
            VegetaFighter.NiagaraPummel.fireAnim = "T_VegetaNiagaraPummel_F";
            VegetaFighter.SpiritFission.chargeAnim = "T_VegetaSpiritFission_C";
            VegetaFighter.SpiritFission.fireAnim = "T_VegetaSpiritFission_F";
            // UltraEgo's key adds Barrage, another case where the key differs from the field name.
            VegetaFighter.UltraEgo.chargeAnim = "T_VegetaUltraEgoBarrage_C";
            VegetaFighter.UltraEgo.fireAnim = "T_VegetaUltraEgoBarrage_F";

            // ------------------------------ Trunks ------------------------------
            TrunksFighter.ShiningSword.chargeAnim = "T_TrunksShiningSword_C";
            TrunksFighter.ShiningSword.fireAnim = "T_TrunksShiningSword_F";
            TrunksFighter.BurningAttack.chargeAnim = "T_TrunksChargeBurningAttack_C";
            TrunksFighter.BurningAttack.fireAnim = "T_TrunksChargeBurningAttack_F";
            TrunksFighter.ChangeFuture.chargeAnim = "T_TrunksChangeFuture_C";
            TrunksFighter.ChangeFuture.fireAnim = "T_TrunksChangeFuture_F";
            TrunksFighter.SwordSlash.chargeAnim = "T_TrunksSwordSlash_C";     TrunksFighter.SwordSlash.fireAnim = "T_TrunksSwordSlash_F";

            // ------------------------------ Piccolo ------------------------------
            PiccoloFighter.Grenade.chargeAnim = "T_PiccoloLightGrenade_C";    PiccoloFighter.Grenade.fireAnim = "T_PiccoloLightGrenade_F";
            PiccoloFighter.MouthWave.chargeAnim = "T_PiccoloMouthWave_C";     PiccoloFighter.MouthWave.fireAnim = "T_PiccoloMouthWave_F";
            // These two names reach PiccoloFireDemonWave through its Profile property.
            PiccoloFighter.DemonWave.chargeAnim = "T_PiccoloDemonWave_C";     PiccoloFighter.DemonWave.fireAnim = "T_PiccoloDemonWave_F";
            PiccoloFighter.BeamCannon.chargeAnim = "T_PiccoloBeamCannon_C";   PiccoloFighter.BeamCannon.fireAnim = "T_PiccoloBeamCannon_F";
            PiccoloFighter.Hellzone.chargeAnim = "T_PiccoloHellzone_C";       PiccoloFighter.Hellzone.fireAnim = "T_PiccoloHellzone_F";
            PiccoloFighter.SuperExplosiveWave.chargeAnim = "T_PiccoloSuperExplosiveWave_C";
            PiccoloFighter.SuperExplosiveWave.fireAnim = "T_PiccoloSuperExplosiveWave_F";
            PiccoloFighter.FullPowerCannon.chargeAnim = "T_PiccoloFullPowerCannon_C";
            PiccoloFighter.FullPowerCannon.fireAnim = "T_PiccoloFullPowerCannon_F";
            PiccoloFighter.GiantForm.chargeAnim = "T_PiccoloGiantForm_C";     PiccoloFighter.GiantForm.fireAnim = "T_PiccoloGiantForm_F";

            // -------------------------------- Cell --------------------------------
            CellFighter.DeathBeam.chargeAnim = "T_CellKiBlast_C";             CellFighter.DeathBeam.fireAnim = "T_CellKiBlast_F";
            CellFighter.PerfectShot.chargeAnim = "T_CellChargePerfectShot_C"; CellFighter.PerfectShot.fireAnim = "T_CellChargePerfectShot_F";
            CellFighter.InstantTransmission.chargeAnim = "T_CellInstantTransmission_C";
            CellFighter.InstantTransmission.fireAnim = "T_CellInstantTransmission_F";
            CellFighter.SolarKamehameha.chargeAnim = "T_CellChargeSolarKame_C";
            CellFighter.SolarKamehameha.fireAnim = "T_CellChargeSolarKame_F";
            CellFighter.SelfDestruct.chargeAnim = "T_CellSelfDestruct_C";
            CellFighter.SelfDestruct.fireAnim = "T_CellSelfDestruct_F";
            CellFighter.PerfectAttack.chargeAnim = "T_CellPerfectAttack_C";   CellFighter.PerfectAttack.fireAnim = "T_CellPerfectAttack_F";
            CellFighter.GoldenKamehameha.chargeAnim = "T_CellChargeGoldenKame_C";
            CellFighter.GoldenKamehameha.fireAnim = "T_CellChargeGoldenKame_F";

            // -------------------------------- Broly --------------------------------
            BrolyFighter.Blast.chargeAnim = "T_BrolyKiBlast_C";               BrolyFighter.Blast.fireAnim = "T_BrolyKiBlast_F";
            BrolyFighter.Flurry.chargeAnim = "T_BrolyFlurry_C";               BrolyFighter.Flurry.fireAnim = "T_BrolyFlurry_F";
            BrolyFighter.Charge.chargeAnim = "T_BrolyCharge_C";               BrolyFighter.Charge.fireAnim = "T_BrolyCharge_F";
            BrolyFighter.Cannon.chargeAnim = "T_BrolyChargeCannon_C";         BrolyFighter.Cannon.fireAnim = "T_BrolyChargeCannon_F";
            BrolyFighter.Geyser.chargeAnim = "T_BrolyChargeGeyser_C";         BrolyFighter.Geyser.fireAnim = "T_BrolyChargeGeyser_F";
            BrolyFighter.RageRoar.chargeAnim = "T_BrolyRageRoar_C";           BrolyFighter.RageRoar.fireAnim = "T_BrolyRageRoar_F";
            BrolyFighter.Meteor.chargeAnim = "T_BrolyChargeMeteor_C";         BrolyFighter.Meteor.fireAnim = "T_BrolyChargeMeteor_F";
            BrolyFighter.Rampage.chargeAnim = "T_BrolyRampage_C";             BrolyFighter.Rampage.fireAnim = "T_BrolyRampage_F";
            BrolyFighter.Omega.chargeAnim = "T_BrolyChargeOmega_C";           BrolyFighter.Omega.fireAnim = "T_BrolyChargeOmega_F";
            // GiganticClaw uses the RampageBarrage key, which is distinct from the Rampage key
            // assigned two lines above.
            BrolyFighter.GiganticClaw.chargeAnim = "T_BrolyRampageBarrage_C";
            BrolyFighter.GiganticClaw.fireAnim = "T_BrolyRampageBarrage_F";

            // -------------------------------- Jiren --------------------------------
            JirenFighter.KiWave.chargeAnim = "T_JirenKiWave_C";               JirenFighter.KiWave.fireAnim = "T_JirenKiWave_F";
            JirenFighter.PowerImpact.chargeAnim = "T_JirenPowerImpact_C";     JirenFighter.PowerImpact.fireAnim = "T_JirenPowerImpact_F";
            JirenFighter.BlindingSpeed.chargeAnim = "T_JirenBlindingSpeed_C";
            JirenFighter.BlindingSpeed.fireAnim = "T_JirenBlindingSpeed_F";
            JirenFighter.Kiai.chargeAnim = "T_JirenKiai_C";                   JirenFighter.Kiai.fireAnim = "T_JirenKiai_F";
            JirenFighter.GiganticPowerImpact.chargeAnim = "T_JirenGiganticPowerImpact_C";
            JirenFighter.GiganticPowerImpact.fireAnim = "T_JirenGiganticPowerImpact_F";
            JirenFighter.PressurePunch.chargeAnim = "T_JirenPressurePunch_C";
            JirenFighter.PressurePunch.fireAnim = "T_JirenPressurePunch_F";
            JirenFighter.PressureBarrage.chargeAnim = "T_JirenPressureBarrage_C";
            JirenFighter.PressureBarrage.fireAnim = "T_JirenPressureBarrage_F";
            JirenFighter.MightyExplosiveWave.chargeAnim = "T_JirenMightyExplosiveWave_C";
            JirenFighter.MightyExplosiveWave.fireAnim = "T_JirenMightyExplosiveWave_F";
            JirenFighter.RelentlessBarrage.chargeAnim = "T_JirenRelentlessBarrage_C";
            JirenFighter.RelentlessBarrage.fireAnim = "T_JirenRelentlessBarrage_F";

            // -------------------------------- Frieza --------------------------------
            FriezaFighter.DeathBeam.chargeAnim = "T_FriezaDeathBeam_C";       FriezaFighter.DeathBeam.fireAnim = "T_FriezaDeathBeam_F";
            FriezaFighter.FingerFlurry.chargeAnim = "T_FriezaFingerFlurry_C"; FriezaFighter.FingerFlurry.fireAnim = "T_FriezaFingerFlurry_F";
            FriezaFighter.InstantMovement.chargeAnim = "T_FriezaInstantMovement_C";
            FriezaFighter.InstantMovement.fireAnim = "T_FriezaInstantMovement_F";
            FriezaFighter.DeathBall.chargeAnim = "T_FriezaChargeDeathBall_C"; FriezaFighter.DeathBall.fireAnim = "T_FriezaChargeDeathBall_F";
            FriezaFighter.DeathStorm.chargeAnim = "T_FriezaDeathStorm_C";     FriezaFighter.DeathStorm.fireAnim = "T_FriezaDeathStorm_F";
            FriezaFighter.Supernova.chargeAnim = "T_FriezaChargeSupernova_C"; FriezaFighter.Supernova.fireAnim = "T_FriezaChargeSupernova_F";
            FriezaFighter.GoldenDash.chargeAnim = "T_FriezaGoldenDash_C";     FriezaFighter.GoldenDash.fireAnim = "T_FriezaGoldenDash_F";
            FriezaFighter.DeathChaser.chargeAnim = "T_FriezaDeathChaser_C";   FriezaFighter.DeathChaser.fireAnim = "T_FriezaDeathChaser_F";
            FriezaFighter.DeathWave.chargeAnim = "T_FriezaChargeDeathWave_C"; FriezaFighter.DeathWave.fireAnim = "T_FriezaChargeDeathWave_F";
            FriezaFighter.HornCharge.chargeAnim = "T_FriezaHornCharge_C";     FriezaFighter.HornCharge.fireAnim = "T_FriezaHornCharge_F";
            FriezaFighter.DeathBeamVolley.chargeAnim = "T_FriezaDeathBeamVolley_C";
            FriezaFighter.DeathBeamVolley.fireAnim = "T_FriezaDeathBeamVolley_F";
            FriezaFighter.Psychokinesis.chargeAnim = "T_FriezaPsychokinesis_C";
            FriezaFighter.Psychokinesis.fireAnim = "T_FriezaPsychokinesis_F";
            FriezaFighter.BlackDeathBeam.chargeAnim = "T_FriezaBlackDeathBeam_C";
            FriezaFighter.BlackDeathBeam.fireAnim = "T_FriezaBlackDeathBeam_F";
            FriezaFighter.DeathSaucer.chargeAnim = "T_FriezaDeathSaucer_C";   FriezaFighter.DeathSaucer.fireAnim = "T_FriezaDeathSaucer_F";

            // -------------------------------- Beerus --------------------------------
            BeerusFighter.HakaiShot.chargeAnim = "T_BeerusHakaiShot_C";       BeerusFighter.HakaiShot.fireAnim = "T_BeerusHakaiShot_F";
            BeerusFighter.HakaiRain.chargeAnim = "T_BeerusHakaiRain_C";       BeerusFighter.HakaiRain.fireAnim = "T_BeerusHakaiRain_F";
            BeerusFighter.DivineStep.chargeAnim = "T_BeerusDivineStep_C";     BeerusFighter.DivineStep.fireAnim = "T_BeerusDivineStep_F";
            BeerusFighter.Hakai.chargeAnim = "T_BeerusHakai_C";               BeerusFighter.Hakai.fireAnim = "T_BeerusHakai_F";
            BeerusFighter.HakaiBurst.chargeAnim = "T_BeerusHakaiBurst_C";     BeerusFighter.HakaiBurst.fireAnim = "T_BeerusHakaiBurst_F";
            BeerusFighter.Judgment.chargeAnim = "T_BeerusChargeJudgment_C";   BeerusFighter.Judgment.fireAnim = "T_BeerusChargeJudgment_F";
            BeerusFighter.GodsWrath.chargeAnim = "T_BeerusGodsWrath_C";       BeerusFighter.GodsWrath.fireAnim = "T_BeerusGodsWrath_F";
            // SphereOfDestruction uses the shortened ChargeSphere key.
            BeerusFighter.SphereOfDestruction.chargeAnim = "T_BeerusChargeSphere_C";
            BeerusFighter.SphereOfDestruction.fireAnim = "T_BeerusChargeSphere_F";
            BeerusFighter.ClashOfGods.chargeAnim = "T_BeerusClashOfGods_C";   BeerusFighter.ClashOfGods.fireAnim = "T_BeerusClashOfGods_F";
            BeerusFighter.EffortlessTakedown.chargeAnim = "T_BeerusEffortlessTakedown_C";
            BeerusFighter.EffortlessTakedown.fireAnim = "T_BeerusEffortlessTakedown_F";
            BeerusFighter.HakaiField.chargeAnim = "T_BeerusHakaiField_C";     BeerusFighter.HakaiField.fireAnim = "T_BeerusHakaiField_F";

            // --------------------------- Gohan + further techniques ---------------------------
            Masenko.chargeAnim = "T_ChargeMasenko_C";                    Masenko.fireAnim = "T_ChargeMasenko_F";
            Kamehameha.chargeAnim = "T_ChargeKamehameha_C";              Kamehameha.fireAnim = "T_ChargeKamehameha_F";
            // KiBlastProfile.Gohan likewise has keys with no character prefix.
            KiBlastProfile.Gohan.chargeAnim = "T_KiBlast_C";             KiBlastProfile.Gohan.fireAnim = "T_KiBlast_F";
            SuperMasenko.chargeAnim = "T_ChargeSuperMasenko_C";          SuperMasenko.fireAnim = "T_ChargeSuperMasenko_F";
            FatherSon.chargeAnim = "T_ChargeFatherSon_C";                FatherSon.fireAnim = "T_ChargeFatherSon_F";
            GohanFighter.RageCharge.chargeAnim = "T_GohanRageCharge_C";  GohanFighter.RageCharge.fireAnim = "T_GohanRageCharge_F";
            // This key contains Fire, so even the charge name reads FireSuperKame. The suffix
            // alone still decides the phase.
            GohanFighter.SuperKamehameha.chargeAnim = "T_GohanFireSuperKame_C";
            GohanFighter.SuperKamehameha.fireAnim = "T_GohanFireSuperKame_F";
            // The Goku, Vegeta, Trunks, Piccolo and Cell profiles in this block are further
            // techniques, none of them assigned earlier, so nothing here overwrites an earlier
            // pair.
            GokuFighter.InstantKamehameha.chargeAnim = "T_GokuChargeInstantKame_C";
            GokuFighter.InstantKamehameha.fireAnim = "T_GokuChargeInstantKame_F";
            GokuFighter.MeteorCombination.chargeAnim = "T_GokuMeteorCombination_C";
            GokuFighter.MeteorCombination.fireAnim = "T_GokuMeteorCombination_F";
            GokuFighter.GodFist.chargeAnim = "T_GokuGodFist_C";          GokuFighter.GodFist.fireAnim = "T_GokuGodFist_F";
            GokuFighter.SolarFlare.chargeAnim = "T_GokuSolarFlare_C";    GokuFighter.SolarFlare.fireAnim = "T_GokuSolarFlare_F";
            VegetaFighter.ExplosiveWave.chargeAnim = "T_VegetaExplosiveWave_C";
            VegetaFighter.ExplosiveWave.fireAnim = "T_VegetaExplosiveWave_F";
            VegetaFighter.DirtyFireworks.chargeAnim = "T_VegetaChargeDirtyFireworks_C";
            VegetaFighter.DirtyFireworks.fireAnim = "T_VegetaChargeDirtyFireworks_F";
            TrunksFighter.Masenko.chargeAnim = "T_TrunksChargeMasenko_C";
            TrunksFighter.Masenko.fireAnim = "T_TrunksChargeMasenko_F";
            TrunksFighter.FinishBuster.chargeAnim = "T_TrunksChargeFinishBuster_C";
            TrunksFighter.FinishBuster.fireAnim = "T_TrunksChargeFinishBuster_F";
            TrunksFighter.HeatDome.chargeAnim = "T_TrunksHeatDome_C";    TrunksFighter.HeatDome.fireAnim = "T_TrunksHeatDome_F";
            TrunksFighter.BusterCannon.chargeAnim = "T_TrunksChargeBusterCannon_C";
            TrunksFighter.BusterCannon.fireAnim = "T_TrunksChargeBusterCannon_F";
            PiccoloFighter.EyeLaser.chargeAnim = "T_PiccoloEyeLaser_C";  PiccoloFighter.EyeLaser.fireAnim = "T_PiccoloEyeLaser_F";
            // These names reach PiccoloAfterimage through its Profile property.
            PiccoloFighter.Afterimage.chargeAnim = "T_PiccoloAfterimage_C";
            PiccoloFighter.Afterimage.fireAnim = "T_PiccoloAfterimage_F";
            CellFighter.DeathSaucer.chargeAnim = "T_CellDeathSaucer_C";  CellFighter.DeathSaucer.fireAnim = "T_CellDeathSaucer_F";
            CellFighter.TailAbsorption.chargeAnim = "T_CellTailAbsorption_C";
            CellFighter.TailAbsorption.fireAnim = "T_CellTailAbsorption_F";
            // CellFighter.Kamehameha is a separate profile from the unqualified Kamehameha at the
            // head of this block and from GokuFighter.Kamehameha, and each has its own key.
            CellFighter.Kamehameha.chargeAnim = "T_CellChargeKamehameha_C";
            CellFighter.Kamehameha.fireAnim = "T_CellChargeKamehameha_F";
            CellFighter.MassAbsorption.chargeAnim = "T_CellMassAbsorption_C";
            CellFighter.MassAbsorption.fireAnim = "T_CellMassAbsorption_F";
            CellFighter.SpecialBeamCannon.chargeAnim = "T_CellSpecialBeamCannon_C";
            CellFighter.SpecialBeamCannon.fireAnim = "T_CellSpecialBeamCannon_F";
            GohanFighter.SuperDragonFlight.chargeAnim = "T_GohanSuperDragonFlight_C";
            GohanFighter.SuperDragonFlight.fireAnim = "T_GohanSuperDragonFlight_F";
            // Final assignment in Apply. A new technique needs its own pair added here or in its
            // character's block, or it keeps its existing names.
            GohanFighter.Masendan.chargeAnim = "T_GohanChargeMasendan_C";
            GohanFighter.Masendan.fireAnim = "T_GohanChargeMasendan_F";
        }
    }
}
