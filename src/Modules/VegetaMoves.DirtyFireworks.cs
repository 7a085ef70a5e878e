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
    /// Dirty Fireworks: charge the bomb, then hand over to the throw on release.
    /// </summary>
    public class VegetaChargeDirtyFireworks : ChargeBomb
    {
        protected override BombProfile Profile => VegetaFighter.DirtyFireworks;
        /// <summary>
        /// Each release creates a new throw state. Charge and throw both read DirtyFireworks, so
        /// editing that one profile keeps them in step.
        /// </summary>
        protected override ThrowBomb CreateThrow() => new VegetaThrowDirtyFireworks();
    }

    /// <summary>
    /// Dirty Fireworks: the released throw, driven by the same profile.
    /// </summary>
    public class VegetaThrowDirtyFireworks : ThrowBomb
    {
        protected override BombProfile Profile => VegetaFighter.DirtyFireworks;
    }
}
