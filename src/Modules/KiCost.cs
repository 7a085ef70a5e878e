namespace GohanMod.Modules
{
    using BepInEx.Configuration;
    using GohanMod.Components;
    using R2API;
    using RoR2;
    using RoR2.Skills;
    using UnityEngine;
    using UnityEngine.Networking;

    // Ki cost rules: cooldown reduction lowers costs, and extra skill charges add to max Ki.
    public static class KiCost
    {
        /// <summary>
        /// Returns the cooldownScale of the slot whose Ki skill uses this exact config entry; the
        /// entries are compared as references. For example, a scale of 0.75 turns a cost of 20 into
        /// 15. With no body or no skill locator the scale is 1, which means full cost.
        /// </summary>
        public static float SlotScale(CharacterBody body, ConfigEntry<float> entry)
        {
            if (!body || !body.skillLocator) return 1f;
            SkillLocator sl = body.skillLocator;
            GenericSkill[] slots = { sl.primary, sl.secondary, sl.utility, sl.special };
            foreach (GenericSkill slot in slots)
            {
                if (!slot) continue;
                IKiSkill kiSkill = slot.skillDef as IKiSkill;
                if (kiSkill != null && kiSkill.KiCostEntry == entry) return slot.cooldownScale;
            }
            // Costs not tied to an equipped slot fall back to the special slot's scale.
            return body.skillLocator.special ? body.skillLocator.special.cooldownScale : 1f;
        }

        public static float For(CharacterBody body, ConfigEntry<float> entry)
        {
            // A null, zero or negative configured cost means the skill is free.
            if (entry == null || entry.Value <= 0f) return 0f;
            // The floor of 1 keeps a paid skill from becoming free under heavy reduction: 1 × 0.5
            // = 0.5 becomes 1.
            float cost = Mathf.Max(1f, entry.Value * SlotScale(body, entry));
            // A skill can never cost more than the whole bar.
            return body ? Mathf.Min(cost, GohanKi.GetMax(body)) : cost;
        }

        public static bool CanAfford(CharacterBody body, ConfigEntry<float> entry)
        {
            if (!body) return false;
            // Ki up to just under one point short of the cost still counts as enough, so 14.2 Ki
            // (read as 14, since the Ki buff holds whole points) affords a cost of 15.
            return GohanBuffs.GetKi(body) + 1f >= For(body, entry);
        }

        public static void SpendServer(CharacterBody body, ConfigEntry<float> entry)
        {
            // Only the server changes Ki. On clients this does nothing.
            if (!NetworkServer.active || !body) return;
            GohanController gc = body.GetComponent<GohanController>();
            if (gc) gc.AddKiServer(-For(body, entry));
        }

        public static void DrainServer(CharacterBody body, ConfigEntry<float> slotEntry, float perSecond, float dt)
        {
            if (!NetworkServer.active || !body) return;
            GohanController gc = body.GetComponent<GohanController>();
            // Drain uses the same slot scale, but with no floor or cap. For example, 10 per second
            // × 0.5 × 0.02 s takes 0.1 Ki.
            if (gc) gc.AddKiServer(-perSecond * SlotScale(body, slotEntry) * dt);
        }
    }

    // A skill that spends Ki to use. Its Ki cost scales with cooldown reduction.
    public class KiSkillDef : SkillDef, IKiSkill
    {
        public ConfigEntry<float> kiCost;
        public ConfigEntry<float> KiCostEntry { get { return kiCost; } }

        /// <summary>
        /// The Ki check sits in both CanExecute and IsReady, so an unaffordable skill both shows as
        /// not ready and refuses to fire.
        /// </summary>
        public override bool CanExecute(GenericSkill skillSlot)
        {
            return base.CanExecute(skillSlot) && KiCost.CanAfford(skillSlot.characterBody, kiCost);
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            return base.IsReady(skillSlot) && KiCost.CanAfford(skillSlot.characterBody, kiCost);
        }
    }
    // Melee: each swing runs the next step of the punch combo, and the next swing waits out an
    // attack-speed-scaled interval.
    public class MeleeSkillDef : SkillDef
    {
        private class Data : BaseSkillInstanceData
        {
            public float readyAt;                     // next strike allowed at Time.fixedTime
            public int combo;                         // next step of the rotating punch chain
            public float lastPunch = -99f;            // when the last punch state ran (combo reset)
        }

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            return new Data();
        }

        public override bool IsReady(GenericSkill skillSlot)
        {
            if (!base.IsReady(skillSlot)) return false;
            Data data = skillSlot.skillInstanceData as Data;
            // A slot without instance data is never held back by the interval.
            return data == null || Time.fixedTime >= data.readyAt;
        }

        protected override EntityStates.EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityStates.EntityState state = base.InstantiateNextState(skillSlot);
            Data data = skillSlot.skillInstanceData as Data;
            if (data != null)
            {
                States.MeleeStrike strike = state as States.MeleeStrike;
                if (strike != null)
                {
                    // A gap of more than 1 second since the last punch restarts the chain at its
                    // first step.
                    if (Time.fixedTime - data.lastPunch > 1f) data.combo = 0;
                    strike.index = data.combo;                                // each punch runs its own attack state
                    // Wraps back to the start after the last step. Profile.steps must be positive,
                    // or the modulo throws.
                    data.combo = (data.combo + 1) % strike.Profile.steps;
                    data.lastPunch = Time.fixedTime;
                    float attackSpeed = skillSlot.characterBody ? skillSlot.characterBody.attackSpeed : 1f;
                    // The interval is fixed when the state is created. Attack speed gained or lost
                    // mid-swing does not shorten it.
                    data.readyAt = Time.fixedTime + strike.IntervalFor(attackSpeed);
                }
            }
            return state;
        }
    }
}
