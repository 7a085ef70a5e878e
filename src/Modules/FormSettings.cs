using BepInEx.Configuration;
using UnityEngine;

namespace GohanMod.Modules
{
    /// <summary>
    /// One form of a fighter. GohanConfig.BaseForm and BindForm fill the look and the config
    /// entries; the fighters then set the extras. Base forms have no config entries.
    /// </summary>
    public class FormSettings
    {
        public int index;
        public string displayName;
        public string group;                // the model swap's form group, e.g. "Form_SSJ"
        public Color auraColor;
        public Color sparkColor;
        public bool sparks;                 // lightning arcs in the aura
        public float auraScale = 1f;

        public ConfigEntry<float> kiDrain;
        public ConfigEntry<float> damage;
        public ConfigEntry<float> armor;
        public ConfigEntry<float> regen;
        public ConfigEntry<float> attackSpeed;
        public ConfigEntry<float> moveSpeed;
        public ConfigEntry<float> chargeRate;
        public ConfigEntry<float> xpCost;
        public ConfigEntry<int> unlockMastery;

        public UltimateDef ultimate;
        public int rig;                     // which imported avatar the form uses
        public float beamScale = 1f;
        // Chance on a 0 to 100 scale that a hit arcs lightning, its damage as a fraction of the
        // hit, and how many times it bounces.
        public float lightningChance;
        public float lightningDamage;
        public int lightningBounces;
        public float runArmGuard;           // weight of the ArmGuard layer while running
        public bool flyUpright;             // fast flight keeps the upright pose

        /// <summary>How fast beams charge in this form; 1 without a config entry.</summary>
        public float ChargeRate => chargeRate != null ? chargeRate.Value : 1f;
        /// <summary>Divides the mastery XP earned in this form; 1 without a config entry.</summary>
        public float XpCost => xpCost != null ? xpCost.Value : 1f;
        public bool IsBase => index == 0;
    }
}
