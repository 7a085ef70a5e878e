using R2API;
using RoR2;
using UnityEngine;

namespace GohanMod.Modules
{
    // The buffs that carry the fighters' state. The server sets their stack counts and every peer
    // reads them, so clients see the same ki, form and mastery as the server.
    public static class GohanBuffs
    {
        /// <summary>Stacks = the body's current ki points.</summary>
        public static BuffDef Ki;
        /// <summary>Stacks = Zenkai boosts gained this run.</summary>
        public static BuffDef Zenkai;
        /// <summary>Stacks = flat armor from guarding moves.</summary>
        public static BuffDef Guard;
        /// <summary>Stacks = 0 to 100, the current form's XP progress in percent.</summary>
        public static BuffDef XpProgress;
        /// <summary>One per form slot of GohanRunData; stacks = that form's mastery level.</summary>
        public static BuffDef[] Mastery;

        public static void Init()
        {
            // Bookkeeping buffs are hidden: the ki HUD shows them instead of the buff bar.
            Ki = Make("bdDBZKi", GohanAssets.IconKamehameha, new Color(0.55f, 0.8f, 1f), true);
            Zenkai = Make("bdDBZZenkai", GohanAssets.IconBuffBeast, new Color(1f, 0.55f, 0.3f), false);
            Guard = Make("bdDBZGuard", GohanAssets.IconPassive, new Color(0.8f, 0.88f, 1f), false);
            XpProgress = Make("bdDBZXpProgress", GohanAssets.IconPassive, Color.white, true);
            // Ten slots, matching GohanRunData's level and xp arrays.
            Mastery = new BuffDef[10];
            for (int i = 0; i < Mastery.Length; i++)
                Mastery[i] = Make("bdDBZMastery" + i, GohanAssets.IconPassive, Color.white, true);
        }

        /// <summary>
        /// Fills def.formBuffs with one registered buff per form. Index 0 stays null: holding no
        /// form buff means the base form. A null icon means the shared ultimate buff icon.
        /// </summary>
        public static void InitForms(FighterDef def, Sprite icon)
        {
            if (def == null || def.forms == null) return;
            def.formBuffs = new BuffDef[def.forms.Length];
            for (int i = 1; i < def.forms.Length; i++)
            {
                var form = def.forms[i];
                // A form buff is held or not, so it never stacks.
                def.formBuffs[i] = Make("bdDBZ" + def.key + "Form" + i, icon ? icon : GohanAssets.IconBuffUltimate,
                    form != null ? form.auraColor : Color.white, false, false);
            }
        }

        /// <summary>
        /// The index of the form whose buff the body holds; 0 for the base form, for no body and
        /// for bodies that aren't fighters.
        /// </summary>
        public static int GetForm(CharacterBody body)
        {
            var def = Fighters.Get(body);
            if (def == null || def.formBuffs == null) return 0;
            for (int i = 1; i < def.formBuffs.Length; i++)
                if (def.formBuffs[i] && body.HasBuff(def.formBuffs[i])) return i;
            return 0;
        }

        public static int GetKi(CharacterBody body)
        {
            return body && Ki ? body.GetBuffCount(Ki) : 0;
        }

        private static BuffDef Make(string name, Sprite icon, Color color, bool hidden, bool stacks = true)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.iconSprite = icon;
            buff.buffColor = color;
            buff.canStack = stacks;
            buff.isDebuff = false;
            buff.isHidden = hidden;
            ContentAddition.AddBuffDef(buff);
            return buff;
        }
    }
}
