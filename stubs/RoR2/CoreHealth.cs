// Stand-in for the game's health: damage with the armor rule, shield, healing, regeneration, death and the stun-on-hurt component.
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct PhysForceInfo
    {
        public Vector3 force;
        public bool massIsOne;
        public bool resetVelocity;
        public bool ignoreGroundStick;
        public bool disableAirControlUntilCollision;

        public static PhysForceInfo Create()
        {
            return new PhysForceInfo();
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public const float critMultiplier = 2f;

        public bool godMode;

        private float _health = 100f;
        private float _shield;
        private bool deathFired;

        public CharacterBody body { get; private set; }
        public float health => _health;
        public float shield => _shield;
        public float fullHealth => body ? body.maxHealth : 100f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => _health > 0f;

        /// <summary>
        /// Plain field access in this stub; in the game the Network-prefixed properties are
        /// networking sync-var setters that also mark the value dirty so it is sent to clients.
        /// </summary>
        public float Networkhealth
        {
            get => _health;
            set => _health = value;
        }

        public float Networkshield
        {
            get => _shield;
            set => _shield = value;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (body) _health = body.baseMaxHealth + body.levelMaxHealth * (body.level - 1f);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !alive || !body) return;
            float regen = body.regen * Time.fixedDeltaTime;
            if (regen > 0f && health < fullHealth) Heal(regen, default(ProcChainMask), false);
        }

        /// <summary>
        /// This stub has no server check; the game's TakeDamage runs only on the server and, when
        /// called on a client, logs a warning and returns.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive || godMode) return;
            DamageType type = damageInfo.damageType.damageType;
            if (body && (body.HasBuff(RoR2Content.Buffs.Immune)
                || (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) && (type & DamageType.BypassBlock) == 0)))
            {
                return;
            }

            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float amount = damageInfo.damage;
            if (damageInfo.crit) amount *= critMultiplier;
            if ((type & DamageType.BypassArmor) == 0 && body)
            {
                float armor = body.armor;
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            amount = Mathf.Max(0f, amount);

            float before = combinedHealth;
            float rest = amount;
            if (_shield > 0f)
            {
                float taken = Mathf.Min(_shield, rest);
                _shield -= taken;
                rest -= taken;
            }
            _health -= rest;
            if ((type & DamageType.NonLethal) != 0 && _health < 1f) _health = Mathf.Min(1f, before);
            if (_health < 0f) _health = 0f;
            float dealt = amount;

            if (damageInfo.force != Vector3.zero) TakeDamageForce(damageInfo.force, false, false);

            var report = new DamageReport(damageInfo, this, dealt);
            if (body) body.StandInOnTakeDamage(report);
            if (attackerBody) attackerBody.StandInOnDealtDamage();
            if ((type & DamageType.Stun1s) != 0)
            {
                SetStateOnHurt setter = GetComponent<SetStateOnHurt>();
                if (setter && setter.canBeStunned) setter.SetStun(1f);
            }
            GlobalEventManager.StandInServerDamageDealt(report);
            GlobalEventManager.StandInClientDamageNotified(new DamageDealtMessage
            {
                victim = gameObject,
                damage = dealt,
                attacker = damageInfo.attacker,
                position = damageInfo.position,
                damageType = damageInfo.damageType
            });
            if (!alive)
            {
                Die(report);
            }
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default(DamageTypeCombo))
        {
            if (!alive) return;
            var info = new DamageInfo
            {
                damage = combinedHealth,
                attacker = killerOverride,
                inflictor = inflictorOverride,
                position = transform.position,
                damageType = damageType,
                procCoefficient = 0f
            };
            float before = combinedHealth;
            _health = 0f;
            _shield = 0f;
            Die(new DamageReport(info, this, before));
        }

        // Death: the global event fires once, the master is told, and the body object goes away at the end of the frame.
        private void Die(DamageReport report)
        {
            if (deathFired) return;
            deathFired = true;
            GlobalEventManager.StandInCharacterDeath(report);
            if (body && body.master) body.master.StandInOnBodyDeath(body);
            // The game does not destroy the body here; its death behaviour plays a death state and
            // removes the body later, while this stub removes it at once.
            Destroy(gameObject);
        }

        /// <summary>
        /// This stub has no server check and ignores nonRegen; the game's Heal runs only on the
        /// server.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = _health;
            _health = Mathf.Min(fullHealth, _health + amount);
            return Mathf.Max(0f, _health - before);
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask)
        {
            return Heal(fraction * fullHealth, procChainMask);
        }

        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            CharacterMotor motor = body ? body.characterMotor : GetComponent<CharacterMotor>();
            if (motor)
            {
                motor.ApplyForce(force, alwaysApply, disableAirControlUntilCollision);
                return;
            }
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb) rb.velocity += force / Mathf.Max(1f, rb.mass);
        }

        public void TakeDamageForce(PhysForceInfo forceInfo)
        {
            CharacterMotor motor = body ? body.characterMotor : GetComponent<CharacterMotor>();
            if (motor)
            {
                motor.ApplyForceImpulse(forceInfo);
                return;
            }
            Rigidbody rb = GetComponent<Rigidbody>();
            if (!rb) return;
            if (forceInfo.resetVelocity) rb.velocity = Vector3.zero;
            rb.velocity += forceInfo.massIsOne ? forceInfo.force : forceInfo.force / Mathf.Max(1f, rb.mass);
        }
    }

    // Puts the body's state machine into a stun when asked (and when hit by a stunning damage type).
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeStunned = true;

        private void Start()
        {
            if (!targetStateMachine) targetStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        public void SetStun(float duration)
        {
            if (!canBeStunned) return;
            if (!targetStateMachine) targetStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (!targetStateMachine) return;
            if (targetStateMachine.state is StunState stun)
            {
                stun.ExtendStun(duration - stun.timeRemaining);
                return;
            }
            targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Pain);
            foreach (EntityStateMachine machine in idleStateMachine)
                if (machine) machine.SetNextState(new Idle());
        }
    }
}
