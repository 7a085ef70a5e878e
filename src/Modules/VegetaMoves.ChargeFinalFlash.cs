using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.States;

namespace GohanMod.Modules
{
    /// <summary>
    /// Final Flash charge: uses the Final Flash profile and hands the
    /// charge over to the fire state on release.
    /// </summary>
    public class VegetaChargeFinalFlash : ChargeBeamBase
    {
        protected override BeamProfile Profile => VegetaFighter.FinalFlash;
        /// <summary>
        /// cm is the charge multiplier reached at release. It is passed unchanged to the fire
        /// state, which reads the same Final Flash profile.
        /// </summary>
        protected override EntityStates.EntityState CreateFireState(float cm)
            => new VegetaFireFinalFlash { chargeMult = cm };
        public override void OnEnter()
        {
            base.OnEnter();
            // This runs after base.OnEnter, so the base charge setup is done first. The popup uses
            // the beam profile's colour.
            KiHudBar.PopupIfLocal(characterBody, "Final Flash!", Profile.color);
        }
    }
}
