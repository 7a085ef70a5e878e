// Stand-in for the game's skills: skill defs, skill slots with stock and recharge, the skill locator and skill families.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class BaseSkillInstanceData
    {
    }

    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool fullRestockOnAssign = true;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public bool resetCooldownTimerOnUse;
        public bool hideCooldown;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            return null;
        }

        public virtual void OnUnassigned(GenericSkill skillSlot)
        {
        }

        public virtual int GetMaxStock(GenericSkill skillSlot)
        {
            return baseMaxStock;
        }

        public virtual float GetRechargeInterval(GenericSkill skillSlot)
        {
            return baseRechargeInterval;
        }

        public virtual int GetRechargeStock(GenericSkill skillSlot)
        {
            return rechargeStock;
        }

        protected bool HasRequiredStockAndDelay(GenericSkill skillSlot)
        {
            return skillSlot.stock >= requiredStock;
        }

        public virtual bool IsReady(GenericSkill skillSlot)
        {
            return HasRequiredStockAndDelay(skillSlot);
        }

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        protected virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = EntityStateCatalog.InstantiateState(activationState.stateType);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (skillSlot.characterBody) skillSlot.characterBody.OnSkillActivated(skillSlot);
        }

        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            if (!beginSkillCooldownOnSkillEnd || skillSlot.stateMachine == null || !skillSlot.IsActivatorState())
                skillSlot.RunRecharge(deltaTime);
            if (canceledFromSprinting && skillSlot.characterBody && skillSlot.characterBody.isSprinting && skillSlot.IsActivatorState())
                skillSlot.stateMachine.SetNextStateToMain();
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;

        public SkillDef defaultSkillDef =>
            variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }

    public static class SkillCatalog
    {
        private static readonly List<SkillDef> defs = new List<SkillDef>();
        private static readonly List<SkillFamily> families = new List<SkillFamily>();

        internal static void StandInBuild(List<SkillDef> skillDefs, List<SkillFamily> skillFamilies)
        {
            defs.Clear();
            families.Clear();
            foreach (SkillDef def in skillDefs)
            {
                if (!def || defs.Contains(def)) continue;
                defs.Add(def);
            }
            foreach (SkillFamily family in skillFamilies)
            {
                if (!family || families.Contains(family)) continue;
                families.Add(family);
            }
        }
    }
}

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    // One skill slot on a body: the family's chosen skill (or an override), its stock and recharge.
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority
        {
            Default,
            Contextual,
        }

        private struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        // Stand-in choice of variant per family before spawning (the character select's loadout): family -> variant index.
        public static readonly Dictionary<SkillFamily, int> StandInVariantChoice = new Dictionary<SkillFamily, int>();

        [SerializeField]
        private SkillFamily _skillFamily;
        public string skillName;

        private readonly List<SkillOverride> overrides = new List<SkillOverride>();
        private SkillDef current;
        private int _stock;
        private bool assigned;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public SkillDef skillDef => current;
        public CharacterBody characterBody { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }
        public BaseSkillInstanceData skillInstanceData { get; set; }
        public float rechargeStopwatch { get; set; }
        public float cooldownScale = 1f;
        public float flatCooldownReduction;
        public int bonusStockFromBody;

        public int stock
        {
            get => _stock;
            set => _stock = value;
        }

        public int maxStock => current ? Mathf.Max(0, current.GetMaxStock(this) + bonusStockFromBody) : 0;
        public float baseRechargeInterval => current ? current.GetRechargeInterval(this) : 0f;
        public float finalRechargeInterval => Mathf.Min(baseRechargeInterval, Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction));
        public bool isCombatSkill => current && current.isCombatSkill;
        public bool mustKeyPress => current && current.mustKeyPress;

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            current = null;
            assigned = false;
            SkillDef chosen = defaultSkillDef;
            if (_skillFamily && StandInVariantChoice.TryGetValue(_skillFamily, out int variant)
                && variant >= 0 && variant < _skillFamily.variants.Length)
                chosen = _skillFamily.variants[variant].skillDef;
            baseSkill = chosen;
            Apply();
        }

        private void Start()
        {
            if (!assigned) Apply();
            else if (current) stateMachine = EntityStateMachine.FindByCustomName(gameObject, current.activationStateMachineName);
        }

        private void OnDestroy()
        {
            if (current && assigned) current.OnUnassigned(this);
        }

        private void Apply()
        {
            SkillDef wanted = baseSkill;
            SkillOverridePriority best = SkillOverridePriority.Default;
            foreach (SkillOverride o in overrides)
            {
                if (o.priority >= best)
                {
                    best = o.priority;
                    wanted = o.skillDef;
                }
            }
            if (assigned && wanted == current) return;
            if (current && assigned) current.OnUnassigned(this);
            current = wanted;
            assigned = true;
            skillInstanceData = null;
            stateMachine = null;
            if (!current) return;
            stateMachine = EntityStateMachine.FindByCustomName(gameObject, current.activationStateMachineName);
            skillInstanceData = current.OnAssigned(this);
            if (current.fullRestockOnAssign) _stock = maxStock;
            else _stock = Mathf.Min(_stock, maxStock);
            rechargeStopwatch = 0f;
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            foreach (SkillOverride o in overrides)
                if (o.source == source && o.skillDef == skillDef && o.priority == priority) return;
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            Apply();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.RemoveAll(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            Apply();
        }

        public bool CanExecute()
        {
            return current && current.CanExecute(this);
        }

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            current.OnExecute(this);
            return true;
        }

        public void DeductStock(int count)
        {
            _stock = Mathf.Max(0, _stock - count);
        }

        public void Reset()
        {
            rechargeStopwatch = 0f;
            _stock = maxStock;
        }

        public void RunRecharge(float dt)
        {
            if (_stock >= maxStock) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch >= finalRechargeInterval)
            {
                rechargeStopwatch -= finalRechargeInterval;
                int add = current ? current.GetRechargeStock(this) : 1;
                _stock = Mathf.Min(maxStock, _stock + add);
                if (_stock >= maxStock) rechargeStopwatch = 0f;
            }
        }

        // Whether the state machine this skill drives is running a state that this skill started.
        public bool IsActivatorState()
        {
            return stateMachine && stateMachine.state is BaseSkillState s && s.activatorSkillSlot == this;
        }

        private void FixedUpdate()
        {
            if (current) current.OnFixedUpdate(this, Time.fixedDeltaTime);
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill) return SkillSlot.None;
            if (skill == primary) return SkillSlot.Primary;
            if (skill == secondary) return SkillSlot.Secondary;
            if (skill == utility) return SkillSlot.Utility;
            if (skill == special) return SkillSlot.Special;
            return SkillSlot.None;
        }
    }
}
