/*
 * The Final Flash fire state takes all its beam values from VegetaFighter.FinalFlash.
 */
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
    public class VegetaFireFinalFlash : FireBeamBase
    {
        protected override BeamProfile Profile => VegetaFighter.FinalFlash;
    }
}
