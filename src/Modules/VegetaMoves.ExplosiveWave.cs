using EntityStates;
using RoR2;
using UnityEngine;
using GohanMod.States;

namespace GohanMod.Modules
{
    /// <summary>Explosive Wave: a ki burst driven by the Explosive Wave profile.</summary>
    public class VegetaExplosiveWave : KiBurst
    {
        /// <summary>
        /// All tuning comes from the ExplosiveWave profile; nothing is set here.
        /// </summary>
        protected override BurstProfile Profile => VegetaFighter.ExplosiveWave;
    }
}
