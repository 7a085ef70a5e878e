using RoR2;
using UnityEngine;

namespace GohanMod.Modules
{
    // Ki and mastery rules. Everything here reads buffs and config only, so the HUD can call it
    // on clients and get the server's numbers.
    public static class GohanKi
    {
        /// <summary>
        /// Max ki added by each skill charge beyond the skill's own (Backup Magazine and the like).
        /// </summary>
        public const float KiPerExtraCharge = 10f;

        /// <summary>
        /// BaseMaxKi, plus MaxKiPerBaseMastery for every Base mastery level above 1, plus
        /// KiPerExtraCharge for every extra skill charge. Defaults 100 and 20: Base level 3 with
        /// one extra charge gives 100 + 40 + 10 = 150.
        /// </summary>
        public static float GetMax(CharacterBody body)
        {
            float max = GohanConfig.BaseMaxKi.Value;
            if (!body) return max;
            max += GohanConfig.MaxKiPerBaseMastery.Value * Mathf.Max(0, MasteryLevel(body, 0) - 1);
            return max + KiPerExtraCharge * ExtraCharges(body);
        }

        private static int ExtraCharges(CharacterBody body)
        {
            SkillLocator sl = body.skillLocator;
            if (!sl) return 0;
            int extra = 0;
            foreach (GenericSkill slot in new[] { sl.primary, sl.secondary, sl.utility, sl.special })
                if (slot && slot.skillDef) extra += Mathf.Max(0, slot.maxStock - slot.skillDef.baseMaxStock);
            return extra;
        }

        /// <summary>
        /// Ki per second: KiRegen, plus KiRegenPerLevelUp per mastery level gained this run, plus
        /// KiRegenPerCharacterLevel per character level above 1, plus PurityKiRegen per Purity.
        /// </summary>
        public static float Regen(CharacterBody body)
        {
            float regen = GohanConfig.KiRegen.Value;
            if (!body) return regen;
            // A form's first level comes with entering it; only the levels above it were gained.
            int gained = 0;
            for (int i = 0; i < FormSlots; i++) gained += Mathf.Max(0, MasteryLevel(body, i) - 1);
            regen += GohanConfig.KiRegenPerLevelUp.Value * gained;
            regen += GohanConfig.KiRegenPerCharacterLevel.Value * Mathf.Max(0f, body.level - 1f);
            int purity = body.inventory ? body.inventory.GetItemCount(RoR2Content.Items.LunarBadLuck) : 0;
            return regen + GohanConfig.PurityKiRegen.Value * purity;
        }

        /// <summary>
        /// Ki per second the form drains: its Ki Drain, 5% less per mastery level above 1 (never
        /// below 0). Form 0 drains nothing.
        /// </summary>
        public static float FormDrain(CharacterBody body, int form)
        {
            if (form <= 0) return 0f;
            FormSettings settings = Fighters.Get(body)?.Form(form);
            if (settings == null || settings.kiDrain == null) return 0f;
            return settings.kiDrain.Value * Mathf.Max(0f, 1f - 0.05f * Levels(body, form));
        }

        /// <summary>
        /// Multiplier on a form's bonuses: 2% more per mastery level above 1, so level 6 gives 1.1.
        /// </summary>
        public static float BonusScale(CharacterBody body, int form)
        {
            return 1f + 0.02f * Levels(body, form);
        }

        private static int Levels(CharacterBody body, int form) => Mathf.Max(0, MasteryLevel(body, form) - 1);

        private static int FormSlots => GohanBuffs.Mastery != null ? GohanBuffs.Mastery.Length : 0;

        /// <summary>The form's mastery level, 0 until the form is first entered.</summary>
        public static int MasteryLevel(CharacterBody body, int form)
        {
            if (!body || form < 0 || form >= FormSlots || !GohanBuffs.Mastery[form]) return 0;
            return body.GetBuffCount(GohanBuffs.Mastery[form]);
        }

        /// <summary>The mastery levels of every form added up; the unlock thresholds compare to this.</summary>
        public static int TotalMastery(CharacterBody body)
        {
            int total = 0;
            for (int i = 0; i < FormSlots; i++) total += MasteryLevel(body, i);
            return total;
        }

        /// <summary>
        /// Form 0 is always unlocked, and every form with UnlockAllForms; otherwise a form unlocks
        /// once total mastery reaches its Unlock At Total Mastery.
        /// </summary>
        public static bool IsUnlocked(CharacterBody body, int form)
        {
            if (form <= 0 || GohanConfig.UnlockAllForms.Value) return true;
            FighterDef def = Fighters.Get(body);
            if (def == null || def.forms == null || form >= def.forms.Length) return false;
            var entry = def.forms[form].unlockMastery;
            return entry == null || TotalMastery(body) >= entry.Value;
        }

        /// <summary>
        /// XP from a level to the next: 100 at level 1, 50 more for each level after (level 5 needs
        /// 300). Levels below 1 count as 1, so it is always positive.
        /// </summary>
        public static float XpForNextLevel(int level)
        {
            return 100f + 50f * (Mathf.Max(1, level) - 1);
        }
    }
}
