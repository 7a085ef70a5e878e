/*
 * Holds the tuning of a gliding rush move on top of the shared move settings; it has no logic, so
 * behaviour depends on whichever state reads these fields.
 */
using EntityStates;
using EntityStates.Merc;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using EntityStates.GoldGat;
using EntityStates.Huntress;
using GohanMod.DebugTools;
using System;

namespace GohanMod.States
{
    // Tuning for a gliding rush move.
    public class RushProfile : MoveProfile
    {
        /// <summary>
        /// Fields without an initializer start at zero, false or null, so colours such as
        /// impactColor default to fully transparent black and impactEffect to no effect.
        /// </summary>
        public float range = 20f, speed = 70f, damage = 4f, radius = 4.5f, launch = 1500f;
        public float stopPast = 3f;
        public float slam;
        public int hits = 1;
        public float recover = 0.25f;
        public float impactShake = 1f;
        public Func<GameObject> impactEffect;
        public float impactEffectScale;
        public bool impactRing;
        public Color impactColor, impactAccent;
        public Color shellColor;
        public float shellRadius;
        public Color trailColor, trailColor2;
        //Endpoint detonation (0 = none).
        public float endRadius, endDamage, minEndRadius, minEndDamage;
        public Color auraColor, auraAccent;
        public bool passThrough;
        public float hitInterval;
        public string staggerSound;
        public int slash;
        public float lifesteal, kiOnHit;
        //Hold-then-release moves: wind-up and charge limits.
        public float windup;
        public float maxCharge;
    }
}
