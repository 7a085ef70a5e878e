/*
 * Holds the tuning that one beam skill reads: ChargeBeamBase uses the charge, drain, guard and
 * ball fields while the key is held, and FireBeamBase uses the range, radius, damage, style, color
 * and sound fields once the beam fires.
 */
using BepInEx.Configuration;
using GohanMod.Effects;
using RoR2;
using UnityEngine;

namespace GohanMod.States
{
    // The numbers behind one beam: charge, fire, look and sound.
    public class BeamProfile
    {
        public string name;
        public string chargeAnim;
        public string fireAnim;
        public Color color;
        public bool autoFire;
        public bool chargeLocked;
        public float drainBase;
        public float drainAdd;
        public ConfigEntry<float> cost;
        public float dps;
        public float dpsPerCharge;
        public bool spiral;
        public DBZBeamStyle beamStyle;
        public string stopChargeSound;
        public Anchor originAnchor;
        /// <summary>
        /// An alpha of zero makes the charge ball fall back to color.
        /// </summary>
        public Color chargeBallColor;
        public Color coreColor;
        public Color rimColor;
        public Color endColor;
        /// <summary>
        /// Above zero, each damage tick is split into side-by-side passes, each this fraction of
        /// the radius wide; zero keeps a single centered shot.
        /// </summary>
        public float flatWave;
        public bool waveSound;
        public float minCharge = 1f;
        public float duration = 1.5f;
        public float range = 60f;
        public float radius = 1.2f;
        public float ballSize = 0.6f;
        public float visualWidth = 1.6f;
        public int chargeGuard = 25;
        public int fireGuard = 50;
        public string chargeSound = "Play_mage_m2_charge";
        public string fireSound = "Play_titanboss_R_laser_shoot";
        public string loopSound = "Play_titanboss_R_laser_loop";
        public string stopLoopSound = "Stop_titanboss_R_laser_loop";
        public DamageSource source = DamageSource.Special;

        /// <summary>
        /// Played together at fire time in place of fireSound and loopSound when waveSound is set.
        /// </summary>
        public static readonly string[] WaveSounds = { "Play_mage_m2_shoot", "Play_loader_R_shock" };
    }
}
