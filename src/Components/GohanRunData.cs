/*
 * Stores one master's run progress: a level and leftover XP for each of 10 forms, Zenkai stacks,
 * and deaths with how many have been turned into Zenkai. Get attaches the component on first use,
 * and the controller reads and writes these fields on the server.
 */
using UnityEngine;
using RoR2;
using System;
using GohanMod.Modules;

namespace GohanMod.Components
{
    public class GohanRunData : MonoBehaviour
    {
        // a fresh run has form 0 unlocked and nothing else
        private static int[] NewLevels()
        {
            return new int[] { 1, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
        }

        public int zenkai;
        public int deaths;
        public int deathsConsumed;
        /// <summary>
        /// Form 0 starts at level 1; a level of 0 means the form has never been used.
        /// </summary>
        public readonly int[] level = NewLevels();
        public readonly float[] xp = new float[10];

        public static GohanRunData Get(CharacterMaster master)
        {
            if (!master) return null;
            var d = master.GetComponent<GohanRunData>();
            if (!d) d = master.gameObject.AddComponent<GohanRunData>();
            return d;
        }

        /// <summary>
        /// Clamps the form index, adds the XP and carries any overflow through several levels,
        /// capped at 99. If level 1 needed 100 and level 2 needed 150, adding 260 gives level 3
        /// with 10 left and returns 2.
        /// </summary>
        public int AddXp(int form, float amount)
        {
            int f = Mathf.Clamp(form, 0, level.Length - 1);
            if (level[f] <= 0) level[f] = 1;
            xp[f] += amount;
            int leveled = 0;
            float needed = GohanKi.XpForNextLevel(level[f]);
            while (xp[f] >= needed && level[f] < 99)
            {
                xp[f] -= needed;
                level[f]++;
                leveled++;
                needed = GohanKi.XpForNextLevel(level[f]);
            }
            return leveled;
        }

        public float Progress(int form)
        {
            int f = Mathf.Clamp(form, 0, level.Length - 1);
            // Fraction of the way to the next level, clamped to 0..1; a level of 0 is priced as
            // level 1.
            return Mathf.Clamp01(xp[f] / GohanKi.XpForNextLevel(Mathf.Max(1, level[f])));
        }
    }
}
