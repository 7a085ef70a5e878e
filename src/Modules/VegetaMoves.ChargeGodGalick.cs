using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using GohanMod.Effects;
using GohanMod.States;

namespace GohanMod.Modules
{
    /// <summary>
    /// God Galick charge: uses the God Galick profile and hands the
    /// charge over to the fire state on release.
    /// </summary>
    public class VegetaChargeGodGalick : ChargeBeamBase
    {
        protected override BeamProfile Profile => VegetaFighter.GodGalick;
        /// <summary>
        /// The charge multiplier reached at release goes unchanged to the fire state, which reads
        /// the same God Galick profile.
        /// </summary>
        protected override EntityStates.EntityState CreateFireState(float cm)
            => new VegetaFireGodGalick { chargeMult = cm };
    }
}
