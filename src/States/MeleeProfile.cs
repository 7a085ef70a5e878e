using EntityStates;
using HG;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using GohanMod.Effects;
using GohanMod.Modules;
using GohanMod.Components;

namespace GohanMod.States
{
    /// <summary>
    /// Per-character settings for the melee combo: step count, damage, timing, reach,
    /// animations, sounds and slash colors.
    /// </summary>
    public class MeleeProfile
    {
        public int steps = 6;
        public float damage = 2.8f;
        public float finisherDamage = 4.2f;
        public float baseInterval = 0.4f, finisherInterval = 0.6f;
        public float lungeSpeed = 26f;
        public float radius = 3.6f, finisherRadius = 4.2f;
        public float finisherLaunch;
        public float finisherKnockback = 400f;
        public bool finisherStun = true;
        public bool sword;
        public bool slashArc;           // trail + weapon transform, even without a sword
        public PropSpec prop;           // prop held during custom swings
        public StaffStep[] staffSteps;  // staff steps, cycled per swing
        public float armStretch;        // arm-stretch visual only
        public string[] stepAnims;      // custom animator clips, cycled per swing
        public string finisherAnim;
        public string[] stepSounds;
        public string finisherSound; // combo sounds, one per step
        public string[] stepHitSounds;
        public string finisherHitSound;
        public Color? finisherFlash;  // flash + shake on the finisher hit, skill colors
        public float finisherSpike;   // + Strength for the finisher swing only
        public Color? slashColor;     // per-swing weapon-trail color (null = default)
        public Color? finisherSlashColor;
        public Color?[] formSlashColors; // per-combo-step trail color override (null entries use slashColor)

        /// <summary>
        /// Punch right/left, front kick, elbow, side kick and flying kick; the finisher is the flying kick.
        /// </summary>
        public static readonly MeleeProfile Gohan = new MeleeProfile
        {
            stepAnims = new[]
            {
                "SwingFistRight", "SwingFistLeft", "Melee_FrontKickR",
                "Melee_ElbowL", "Melee_SideKickL", "Melee_FlyingKick"
            },
            finisherAnim = "Melee_FlyingKick"
        };

        /// <summary>
        /// A non-empty finisher value wins on the finisher. Otherwise the list cycles by index, so
        /// index 7 with six entries picks entry 1. An empty entry, a null list or an empty list
        /// gives null.
        /// </summary>
        public static string Pick(string[] list, string finisherValue, int index, bool finisher)
        {
            if (finisher && !string.IsNullOrEmpty(finisherValue)) return finisherValue;
            if (list == null || list.Length == 0) return null;
            string pick = list[Mathf.Abs(index) % list.Length];
            return !string.IsNullOrEmpty(pick) ? pick : null;
        }

        public StaffStep StaffFor(int index)
        {
            // Cycles by index like Pick, and gives null when no staff steps are set.
            return staffSteps != null && staffSteps.Length > 0 ? staffSteps[Mathf.Abs(index) % staffSteps.Length] : null;
        }
    }
}
