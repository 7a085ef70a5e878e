using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using GohanMod.Effects;
using GohanMod.Modules;
using GohanMod.Components;
using BepInEx.Configuration;
using System;

namespace GohanMod.States
{
    /// <summary>
    /// Per-character settings for a Ki blast - projectile, poses, sound, damage, timing, cost,
    /// origin and damage source.
    /// </summary>
    public class KiBlastProfile
    {
        /// <summary>
        /// projectile and cost are delegates, so they are read on each call, not captured when the
        /// profile is constructed.
        /// </summary>
        public System.Func<GameObject> projectile = () => GohanProjectiles.KiBlast;
        public string chargeAnim, fireAnim;
        public string sound = "Play_mage_m1_shoot";
        public float damage = 2.5f;
        public float baseDuration = 0.34f;
        public System.Func<BepInEx.Configuration.ConfigEntry<float>> cost = () => GohanConfig.CostKiBlast;
        public LaserSpec laser;
        public Anchor originAnchor;
        public DamageSource source = DamageSource.Secondary;
        public bool holdToRepeat = true, alternateHands = true;

        /// <summary>The default Ki blast.</summary>
        public static readonly KiBlastProfile Gohan = new KiBlastProfile();
    }
}
