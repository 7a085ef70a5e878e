using UnityEngine;

namespace GohanMod.States
{
    /// <summary>The blind a profile's area blast applies: stun, weakened and aggro drop.</summary>
    public class BlindSpec
    {
        /// <summary>Stun seconds on ordinary enemies.</summary>
        public float stun = 4f;
        /// <summary>Stun seconds on boss-tier targets.</summary>
        public float bossStun = 1.5f;
        /// <summary>Weakened debuff applied alongside the stun; 0 applies none.</summary>
        public float weakened = 6f;
        /// <summary>Drops the stunned target's aggro on the caster.</summary>
        public bool dropAggro = true;
        /// <summary>Seconds the caster is cloaked.</summary>
        public float casterCloak = 2.5f;
    }

    /// <summary>What a ground blast move carries besides the shared <see cref="MoveProfile"/> settings:
    /// the blast's own damage and knock, the blind, and the look of its effects.</summary>
    public class BurstProfile : MoveProfile
    {
        /// <summary>
        /// Also the blind's radius while blindRadius is left at 0.
        /// </summary>
        public float radius = 12f;
        /// <summary>
        /// Blast damage. The blind pass is configured separately through blind, or through
        /// stunDuration when blind is null.
        /// </summary>
        public float damage = 3f;
        /// <summary>The blast knockback.</summary>
        public float knockback = 1500f;
        /// <summary>Whether the blast stuns.</summary>
        public bool stun = true;
        public float windup = 0.3f;
        public float recover = 0.25f;
        /// <summary>False skips the expanding ring.</summary>
        public bool shockwave = true;
        /// <summary>Whether the effects take this profile's own colour instead of the stock look.</summary>
        public bool tintEffects;
        /// <summary>Overrides the core flash's tint.</summary>
        public Color? coreColor;
        /// <summary>Keep only the core flash.</summary>
        public bool flashOnly;
        /// <summary>The opponents-only blind radius; 0 keeps the blast's own radius.</summary>
        public float blindRadius;
        /// <summary>Seconds of stun when <see cref="blind"/> is null.</summary>
        public float stunDuration;
        /// <summary>Seconds over which the windup orb grows; 0 keeps a fixed orb.</summary>
        public float windupGrow;
        /// <summary>Fraction of the caster's max HP the cast costs; 0 is free.</summary>
        public float selfHealthCostFraction;
        /// <summary>Whether the blast erases enemy projectiles.</summary>
        public bool eraseProjectiles;
        /// <summary>The blind pass; null applies none.</summary>
        public BlindSpec blind;
    }
}
