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
    /// <summary>Saiyan Armor: a guard counter driven by the Super Vegeta profile.</summary>
    public class VegetaSaiyanArmor : GuardCounter
    {
        /// <summary>
        /// The counter takes all its tuning from the SuperVegeta profile, so any edit to that
        /// profile changes this move.
        /// </summary>
        protected override GuardProfile Profile => VegetaFighter.SuperVegeta;
    }
}
