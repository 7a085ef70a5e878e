// Stand-in for the game's entity states: the state base classes, the character main state (movement, jumps, skill buttons) and the state machine that runs them.
using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain,
        Stun,
        Frozen,
        Vehicle,
        Death
    }

    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField]
        private string _typeName;

        public SerializableEntityStateType(Type stateType)
        {
            _typeName = null;
            this.stateType = stateType;
        }

        public Type stateType
        {
            get
            {
                if (string.IsNullOrEmpty(_typeName)) return null;
                Type t = Type.GetType(_typeName);
                return t != null && typeof(EntityState).IsAssignableFrom(t) ? t : null;
            }
            set
            {
                _typeName = value != null && typeof(EntityState).IsAssignableFrom(value) ? value.AssemblyQualifiedName : null;
            }
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        public float age { get; protected set; }
        public float fixedAge { get; protected set; }

        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        protected bool isAuthority => outer && outer.isAuthority;
        protected CharacterBody characterBody => outer ? outer.commonComponents.characterBody : null;
        protected CharacterMotor characterMotor => outer ? outer.commonComponents.characterMotor : null;
        protected CharacterDirection characterDirection => outer ? outer.commonComponents.characterDirection : null;
        protected ModelLocator modelLocator => outer ? outer.commonComponents.modelLocator : null;
        protected InputBankTest inputBank => outer ? outer.commonComponents.inputBank : null;
        protected HealthComponent healthComponent => outer ? outer.commonComponents.healthComponent : null;
        protected SkillLocator skillLocator => outer ? outer.commonComponents.skillLocator : null;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void ModifyNextState(EntityState nextState)
        {
        }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }

        public virtual void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }

        public virtual InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Any;
        }

        public virtual void OnSerialize(NetworkWriter writer)
        {
        }

        public virtual void OnDeserialize(NetworkReader reader)
        {
        }

        // The step a state advances by: the fixed step inside FixedUpdate, the frame time otherwise.
        protected float GetDeltaTime()
        {
            return Time.inFixedTimeStep ? Time.fixedDeltaTime : Time.deltaTime;
        }

        protected T GetComponent<T>() where T : Component
        {
            return outer ? outer.GetComponent<T>() : null;
        }

        protected static void Destroy(UnityEngine.Object obj)
        {
            UnityEngine.Object.Destroy(obj);
        }

        protected Transform GetModelTransform()
        {
            ModelLocator locator = modelLocator;
            return locator ? locator.modelTransform : null;
        }

        protected Animator GetModelAnimator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        protected TeamIndex GetTeam()
        {
            return TeamComponent.GetObjectTeam(gameObject);
        }

        // Animation on the model's animator: the state is kept by the plain animator, nothing plays.
        protected void PlayAnimation(string layerName, string animationStateName)
        {
            Animator animator = GetModelAnimator();
            if (animator) PlayAnimationOnAnimator(animator, layerName, animationStateName);
        }

        protected static void PlayAnimationOnAnimator(Animator modelAnimator, string layerName, string animationStateName)
        {
            int layer = modelAnimator.GetLayerIndex(layerName);
            if (layer < 0) layer = 0;
            modelAnimator.Play(animationStateName, layer);
        }

        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration)
        {
            Animator animator = GetModelAnimator();
            if (!animator) return;
            int layer = animator.GetLayerIndex(layerName);
            if (layer < 0) layer = 0;
            animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, layer);
        }

        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
        {
            Animator animator = GetModelAnimator();
            if (!animator) return;
            if (!string.IsNullOrEmpty(playbackRateParam)) animator.SetFloat(playbackRateParam, duration > 0f ? 1f / duration : 1f);
            int layer = animator.GetLayerIndex(layerName);
            if (layer < 0) layer = 0;
            animator.CrossFadeInFixedTime(animationStateName, crossfadeDuration, layer);
        }
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;
        protected float damageStat;
        protected float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            attackSpeedStat = body.attackSpeed;
            damageStat = body.damage;
            moveSpeedStat = body.moveSpeed;
        }

        protected Ray GetAimRay()
        {
            if (inputBank) return new Ray(inputBank.aimOrigin, inputBank.aimDirection);
            return new Ray(transform.position, transform.forward);
        }

        protected bool RollCrit()
        {
            return characterBody && characterBody.RollCrit();
        }

        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            StartAimMode(GetAimRay(), duration, snap);
        }

        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection && aimRay.direction != Vector3.zero)
            {
                if (snap) characterDirection.forward = aimRay.direction;
                else characterDirection.moveVector = aimRay.direction;
            }
            if (characterBody) characterBody.SetAimTimer(duration);
        }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        protected bool IsKeyDownAuthority()
        {
            return IsKeyDown(skillLocator, inputBank, activatorSkillSlot);
        }

        public static bool IsKeyDown(SkillLocator locator, InputBankTest bank, GenericSkill slot)
        {
            if (!locator || !bank || !slot) return false;
            switch (locator.FindSkillSlot(slot))
            {
                case SkillSlot.Primary: return bank.skill1.down;
                case SkillSlot.Secondary: return bank.skill2.down;
                case SkillSlot.Utility: return bank.skill3.down;
                case SkillSlot.Special: return bank.skill4.down;
                default: return false;
            }
        }
    }

    public class Idle : EntityState
    {
    }

    public class Uninitialized : EntityState
    {
    }

    // A survivor's entry at spawn: hands the body over to its main state on the first step.
    public class SpawnTeleporterState : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            outer.SetNextStateToMain();
        }
    }

    // Holds the body still for the stun's length, then goes back to main.
    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;

        public float timeRemaining => Mathf.Max(0f, stunDuration - fixedAge);

        public void ExtendStun(float extra)
        {
            if (extra > 0f) stunDuration += extra;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Frozen;
        }
    }

    public class BaseCharacterMain : BaseState
    {
        protected Vector3 moveVector;
        protected Vector3 aimDirection;

        public override void OnEnter()
        {
            base.OnEnter();
            if (inputBank) aimDirection = inputBank.aimDirection;
        }

        public override void OnExit()
        {
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            base.OnExit();
        }
    }

    // Each fixed step: read the input bank, move and face, jump, and run the skill buttons.
    public class GenericCharacterMain : BaseCharacterMain
    {
        protected bool jumpInputReceived;
        protected bool sprintInputReceived;
        protected bool skill1InputReceived;
        protected bool skill2InputReceived;
        protected bool skill3InputReceived;
        protected bool skill4InputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        public virtual void GatherInputs()
        {
            if (!isAuthority || !inputBank) return;
            moveVector = inputBank.moveVector;
            aimDirection = inputBank.aimDirection;
            jumpInputReceived = inputBank.jump.justPressed;
            sprintInputReceived |= inputBank.sprint.down;
            skill1InputReceived = inputBank.skill1.down;
            skill2InputReceived = inputBank.skill2.down;
            skill3InputReceived = inputBank.skill3.down;
            skill4InputReceived = inputBank.skill4.down;
        }

        public virtual void HandleMovements()
        {
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (characterDirection)
            {
                bool aiming = characterBody && characterBody.shouldAim;
                characterDirection.moveVector = aiming ? aimDirection : moveVector;
            }
            ProcessJump();
        }

        public virtual void ProcessJump()
        {
            if (!jumpInputReceived || !characterBody || !characterMotor) return;
            jumpInputReceived = false;
            if (characterMotor.jumpCount >= characterBody.maxJumpCount) return;
            ApplyJumpVelocity(characterMotor, characterBody, 1f, 1f);
            characterMotor.jumpCount++;
        }

        public static void ApplyJumpVelocity(CharacterMotor characterMotor, CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault = false)
        {
            Vector3 v = characterMotor.moveDirection * characterBody.moveSpeed * horizontalBonus;
            v.y = characterBody.jumpPower * verticalBonus;
            if (vault) characterMotor.velocity = v;
            else characterMotor.velocity = new Vector3(
                characterMotor.moveDirection.sqrMagnitude > 0f ? v.x : characterMotor.velocity.x,
                v.y,
                characterMotor.moveDirection.sqrMagnitude > 0f ? v.z : characterMotor.velocity.z);
            characterMotor.Motor.ForceUnground();
        }

        public virtual void PerformInputs()
        {
            if (!isAuthority) return;
            if (skillLocator && inputBank)
            {
                HandleSkill(skillLocator.primary, inputBank.skill1, skill1InputReceived);
                HandleSkill(skillLocator.secondary, inputBank.skill2, skill2InputReceived);
                HandleSkill(skillLocator.utility, inputBank.skill3, skill3InputReceived);
                HandleSkill(skillLocator.special, inputBank.skill4, skill4InputReceived);
            }
            if (sprintInputReceived && characterBody && moveVector.sqrMagnitude > 0.01f) characterBody.isSprinting = true;
            if (characterBody && characterBody.isSprinting && moveVector.sqrMagnitude < 0.01f) characterBody.isSprinting = false;
            sprintInputReceived = false;
            jumpInputReceived = false;
        }

        protected void HandleSkill(GenericSkill skill, InputBankTest.ButtonState button, bool inputReceived)
        {
            if (!skill || !inputReceived) return;
            if (skill.mustKeyPress && !button.justPressed) return;
            skill.ExecuteIfReady();
        }
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public struct CommonComponentCache
        {
            public readonly Transform transform;
            public readonly CharacterBody characterBody;
            public readonly CharacterMotor characterMotor;
            public readonly CharacterDirection characterDirection;
            public readonly ModelLocator modelLocator;
            public readonly InputBankTest inputBank;
            public readonly HealthComponent healthComponent;
            public readonly SkillLocator skillLocator;

            public CommonComponentCache(GameObject gameObject)
            {
                transform = gameObject.transform;
                characterBody = gameObject.GetComponent<CharacterBody>();
                characterMotor = gameObject.GetComponent<CharacterMotor>();
                characterDirection = gameObject.GetComponent<CharacterDirection>();
                modelLocator = gameObject.GetComponent<ModelLocator>();
                inputBank = gameObject.GetComponent<InputBankTest>();
                healthComponent = gameObject.GetComponent<HealthComponent>();
                skillLocator = gameObject.GetComponent<SkillLocator>();
            }
        }

        public string customName;
        public EntityStates.SerializableEntityStateType initialStateType;
        public EntityStates.SerializableEntityStateType mainStateType;
        [NonSerialized]
        private CommonComponentCache _commonComponents;
        [NonSerialized]
        private bool cached;

        public CommonComponentCache commonComponents
        {
            get
            {
                if (!cached)
                {
                    _commonComponents = new CommonComponentCache(gameObject);
                    cached = true;
                }
                return _commonComponents;
            }
        }

        [NonSerialized]
        private EntityStates.EntityState nextState;
        [NonSerialized]
        private bool started;

        [field: NonSerialized]
        public EntityStates.EntityState state { get; private set; }
        /// <summary>
        /// Fixed to true in this stub, so every machine and its states act as authority and read
        /// input; in the game this follows the object's network authority.
        /// </summary>
        public bool isAuthority => true;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        private void Awake()
        {
            cached = false;
            state = new EntityStates.Uninitialized { outer = this };
        }

        private void Start()
        {
            started = true;
            if (nextState == null && state is EntityStates.Uninitialized)
                SetState(Instantiate(initialStateType) ?? new EntityStates.Idle());
        }

        private static EntityStates.EntityState Instantiate(EntityStates.SerializableEntityStateType type)
        {
            return EntityStateCatalog.InstantiateState(type.stateType);
        }

        public void SetState(EntityStates.EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            state?.ModifyNextState(newState);
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityStates.EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            SetNextState(Instantiate(mainStateType) ?? new EntityStates.Idle());
        }

        public bool CanInterruptState(EntityStates.InterruptPriority interruptPriority)
        {
            EntityStates.EntityState current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityStates.EntityState newNextState, EntityStates.InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState()
        {
            return nextState != null;
        }

        private void FixedUpdate()
        {
            if (!started) return;
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update()
        {
            if (!started) return;
            if (nextState != null) SetState(nextState);
            state?.Update();
        }

        private void OnDestroy()
        {
            if (state != null && !(state is EntityStates.Uninitialized)) state.OnExit();
            state = null;
        }
    }
}
