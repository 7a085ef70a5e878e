// Stand-in for the game's character body: base and level stats, buffs (plain and timed), the stat recalculation with its hook, and the body's parts.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // What the content helper's stat hook adds; RecalculateStats applies it.
    public class StatHookModifiers
    {
        public float damageMultAdd;
        public float armorAdd;
        public float regenMultAdd;
        public float attackSpeedMultAdd;
        public float moveSpeedMultAdd;
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            IgnoreFallDamage = 1 << 0,
            ImmuneToExecutes = 1 << 4,
        }

        private struct TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
        }

        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;
        public static event Action<CharacterBody, StatHookModifiers> onStandInStatHook;
        public event Action<GenericSkill> onSkillActivatedServer;
        public event Action<GenericSkill> onSkillActivatedAuthority;

        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        public BodyFlags bodyFlags;
        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isChampion;
        public Transform coreTransform;
        public Transform aimOriginTransform;
        public float sprintingSpeedMultiplier = 1.45f;

        public float baseMaxHealth = 100f;
        public float baseRegen = 1f;
        public float baseMaxShield;
        public float baseMoveSpeed = 7f;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f;
        public float baseDamage = 12f;
        public float baseAttackSpeed = 1f;
        public float baseCrit = 1f;
        public float baseArmor;
        public int baseJumpCount = 1;
        public float levelMaxHealth = 30f;
        public float levelRegen = 0.2f;
        public float levelMaxShield;
        public float levelMoveSpeed;
        public float levelJumpPower;
        public float levelDamage = 2.4f;
        public float levelAttackSpeed;
        public float levelCrit;
        public float levelArmor;

        public float level { get; set; } = 1f;
        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }

        public CharacterMaster master { get; internal set; }
        public Inventory inventory => master ? master.inventory : null;
        [NonSerialized]
        private HealthComponent _healthComponent;
        [NonSerialized]
        private CharacterMotor _characterMotor;
        [NonSerialized]
        private CharacterDirection _characterDirection;
        [NonSerialized]
        private InputBankTest _inputBank;
        [NonSerialized]
        private SkillLocator _skillLocator;
        [NonSerialized]
        private ModelLocator _modelLocator;
        [NonSerialized]
        private TeamComponent _teamComponent;
        [NonSerialized]
        private Rigidbody _rigidbody;

        // The body's parts, looked up on first use (parts added later are still found).
        public HealthComponent healthComponent => _healthComponent ? _healthComponent : (_healthComponent = GetComponent<HealthComponent>());
        public CharacterMotor characterMotor => _characterMotor ? _characterMotor : (_characterMotor = GetComponent<CharacterMotor>());
        public CharacterDirection characterDirection => _characterDirection ? _characterDirection : (_characterDirection = GetComponent<CharacterDirection>());
        public InputBankTest inputBank => _inputBank ? _inputBank : (_inputBank = GetComponent<InputBankTest>());
        public SkillLocator skillLocator => _skillLocator ? _skillLocator : (_skillLocator = GetComponent<SkillLocator>());
        public ModelLocator modelLocator => _modelLocator ? _modelLocator : (_modelLocator = GetComponent<ModelLocator>());
        public TeamComponent teamComponent => _teamComponent ? _teamComponent : (_teamComponent = GetComponent<TeamComponent>());
        public Rigidbody rigidbody => _rigidbody ? _rigidbody : (_rigidbody = GetComponent<Rigidbody>());
        public VehicleSeat currentVehicle { get; internal set; }

        public float outOfCombatStopwatch { get; private set; } = 100f;
        public bool outOfCombat => outOfCombatStopwatch >= 5f;
        public float aimTimer { get; private set; }
        public bool shouldAim => aimTimer > 0f && !isSprinting;

        private int[] buffs = new int[0];
        private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        private bool statsDirty = true;
        private bool _isSprinting;

        public bool isSprinting
        {
            get => _isSprinting;
            set
            {
                if (_isSprinting == value) return;
                _isSprinting = value;
                statsDirty = true;
            }
        }

        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        /// <summary>
        /// Always true here; the game asks Util.HasEffectiveAuthority about the body's network
        /// identity, so a client gets false for bodies it doesn't own.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        /// <summary>
        /// Always false here, whereas in the game a body whose master is a boss reports true.
        /// </summary>
        public bool isBoss => false;

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        public Vector3 footPosition
        {
            get
            {
                CapsuleCollider capsule = GetComponent<CapsuleCollider>();
                if (!capsule) return transform.position;
                return transform.position + capsule.center - Vector3.up * (capsule.height * 0.5f * transform.lossyScale.y);
            }
        }

        public float radius
        {
            get
            {
                CapsuleCollider capsule = GetComponent<CapsuleCollider>();
                return capsule ? capsule.radius : 1f;
            }
        }

        public float bestFitRadius
        {
            get
            {
                CapsuleCollider capsule = GetComponent<CapsuleCollider>();
                return capsule ? Mathf.Max(capsule.radius, capsule.height * 0.5f) : 1f;
            }
        }

        private void OnEnable()
        {
            if (!instances.Contains(this)) instances.Add(this);
        }

        private void OnDisable()
        {
            instances.Remove(this);
        }

        private void Start()
        {
            RecalculateStats();
            if (healthComponent && NetworkServer.active)
            {
                healthComponent.Networkhealth = maxHealth;
                healthComponent.Networkshield = maxShield;
            }
            onBodyStartGlobal?.Invoke(this);
        }

        private void OnDestroy()
        {
            instances.Remove(this);
            onBodyDestroyGlobal?.Invoke(this);
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            outOfCombatStopwatch += dt;
            if (aimTimer > 0f) aimTimer -= dt;
            UpdateTimedBuffs(dt);
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty()
        {
            statsDirty = true;
        }

        public void RecalculateStats()
        {
            statsDirty = false;
            float levelBonus = level - 1f;
            var mods = new StatHookModifiers();
            onStandInStatHook?.Invoke(this, mods);

            int boostHp = inventory ? inventory.GetItemCount(RoR2Content.Items.BoostHp) : 0;
            float oldMaxHealth = maxHealth;
            float oldMaxShield = maxShield;
            maxHealth = (baseMaxHealth + levelMaxHealth * levelBonus) * (1f + boostHp * 0.1f);
            maxShield = baseMaxShield + levelMaxShield * levelBonus;
            regen = (baseRegen + levelRegen * levelBonus) * (1f + mods.regenMultAdd);

            float moveMult = 1f + mods.moveSpeedMultAdd;
            if (HasBuff(RoR2Content.Buffs.CloakSpeed)) moveMult += 0.4f;
            float moveReduce = 1f;
            if (HasBuff(RoR2Content.Buffs.Slow60)) moveReduce += 0.6f;
            if (HasBuff(RoR2Content.Buffs.Weak)) moveReduce += 0.4f;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * levelBonus) * moveMult / moveReduce;
            if (isSprinting) moveSpeed *= sprintingSpeedMultiplier;
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * levelBonus;
            maxJumpCount = baseJumpCount;

            float damageMult = 1f + mods.damageMultAdd;
            if (HasBuff(RoR2Content.Buffs.Weak)) damageMult *= 0.6f;
            damage = (baseDamage + levelDamage * levelBonus) * damageMult;
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * levelBonus) * (1f + mods.attackSpeedMultAdd);
            crit = baseCrit + levelCrit * levelBonus;
            armor = baseArmor + levelArmor * levelBonus + mods.armorAdd - (HasBuff(RoR2Content.Buffs.Weak) ? 30f : 0f);

            // A higher maximum raises current health by the same amount, as the game does.
            if (healthComponent && healthComponent.alive && oldMaxHealth > 0f)
            {
                if (maxHealth > oldMaxHealth) healthComponent.Networkhealth = healthComponent.health + (maxHealth - oldMaxHealth);
                else if (healthComponent.health > maxHealth) healthComponent.Networkhealth = maxHealth;
                if (maxShield > oldMaxShield) healthComponent.Networkshield = healthComponent.shield + (maxShield - oldMaxShield);
                else if (healthComponent.shield > maxShield) healthComponent.Networkshield = maxShield;
            }
        }

        // Buffs.
        private void EnsureBuffArray(int index)
        {
            if (index < buffs.Length) return;
            int size = Mathf.Max(index + 1, BuffCatalog.buffCount);
            Array.Resize(ref buffs, size);
        }

        public int GetBuffCount(BuffIndex buffIndex)
        {
            int i = (int)buffIndex;
            return i >= 0 && i < buffs.Length ? buffs[i] : 0;
        }

        public int GetBuffCount(BuffDef buffDef)
        {
            return buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        }

        public bool HasBuff(BuffIndex buffIndex)
        {
            return GetBuffCount(buffIndex) > 0;
        }

        public bool HasBuff(BuffDef buffDef)
        {
            return buffDef && HasBuff(buffDef.buffIndex);
        }

        public void SetBuffCount(BuffIndex buffIndex, int newCount)
        {
            // No server check here: in the game the buff-changing methods work only on the server
            // and log a warning elsewhere, while here any caller changes the counts.
            int i = (int)buffIndex;
            if (i < 0) return;
            EnsureBuffArray(i);
            BuffDef def = BuffCatalog.GetBuffDef(buffIndex);
            if (def && !def.canStack) newCount = Mathf.Min(newCount, 1);
            newCount = Mathf.Max(0, newCount);
            if (buffs[i] == newCount) return;
            buffs[i] = newCount;
            statsDirty = true;
        }

        public void AddBuff(BuffIndex buffIndex)
        {
            SetBuffCount(buffIndex, GetBuffCount(buffIndex) + 1);
        }

        public void AddBuff(BuffDef buffDef)
        {
            if (buffDef) AddBuff(buffDef.buffIndex);
        }

        public void RemoveBuff(BuffIndex buffIndex)
        {
            SetBuffCount(buffIndex, GetBuffCount(buffIndex) - 1);
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (buffDef) RemoveBuff(buffDef.buffIndex);
        }

        // A stackable buff gets one more stack with its own timer; a single buff has its timer raised to the duration.
        public void AddTimedBuff(BuffIndex buffIndex, float duration)
        {
            if ((int)buffIndex < 0) return;
            BuffDef def = BuffCatalog.GetBuffDef(buffIndex);
            if (def && !def.canStack)
            {
                for (int i = 0; i < timedBuffs.Count; i++)
                {
                    if (timedBuffs[i].buffIndex != buffIndex) continue;
                    TimedBuff t = timedBuffs[i];
                    t.timer = Mathf.Max(t.timer, duration);
                    timedBuffs[i] = t;
                    if (!HasBuff(buffIndex)) AddBuff(buffIndex);
                    return;
                }
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffIndex, timer = duration });
            AddBuff(buffIndex);
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (buffDef) AddTimedBuff(buffDef.buffIndex, duration);
        }

        public void ClearTimedBuffs(BuffIndex buffIndex)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (timedBuffs[i].buffIndex != buffIndex) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(buffIndex);
            }
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            if (buffDef) ClearTimedBuffs(buffDef.buffIndex);
        }

        private void UpdateTimedBuffs(float dt)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer > 0f)
                {
                    timedBuffs[i] = t;
                    continue;
                }
                timedBuffs.RemoveAt(i);
                RemoveBuff(t.buffIndex);
            }
        }

        // Combat, aim and skills.
        public bool RollCrit()
        {
            return Util.CheckRoll(crit, master);
        }

        public void SetAimTimer(float duration)
        {
            aimTimer = duration;
        }

        public void OnSkillActivated(GenericSkill skill)
        {
            if (skill && skill.isCombatSkill) outOfCombatStopwatch = 0f;
            onSkillActivatedAuthority?.Invoke(skill);
            if (NetworkServer.active) onSkillActivatedServer?.Invoke(skill);
        }

        internal void StandInOnTakeDamage(DamageReport report)
        {
            outOfCombatStopwatch = 0f;
        }

        internal void StandInOnDealtDamage()
        {
            outOfCombatStopwatch = 0f;
        }
    }

    // A seat a body can ride in (none in the stand-in game's flows, but the plug-in ejects from it).
    public class VehicleSeat : MonoBehaviour
    {
        public CharacterBody currentPassengerBody { get; private set; }
        public Transform exitPosition;

        public void EjectPassenger(GameObject bodyObject)
        {
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            if (!body || body != currentPassengerBody) return;
            body.currentVehicle = null;
            currentPassengerBody = null;
            if (exitPosition) TeleportHelper.TeleportBody(body, exitPosition.position);
        }
    }
}
