using EntityStates;
using RoR2;
using UnityEngine;
using GohanMod.States;

namespace GohanMod.Modules
{
    /// <summary>Heavy Kick: a melee strike driven by the Heavy Kick profile.</summary>
    public class VegetaHeavyKick : MeleeStrike
    {
        /// <summary>
        /// This is public because an override must keep the base's access, and MeleeStrike declares
        /// Profile public.
        /// </summary>
        public override MeleeProfile Profile => VegetaFighter.HeavyKick;
    }
}
