// Stand-in for the game's character movement: a simple motor (velocity, gravity, flight, ground at a world collider below or y = 0) and the facing direction.
using System;
using UnityEngine;

namespace KinematicCharacterController
{
    // The motor underneath the game's character motor; only ungrounding is called.
    public class KinematicCharacterMotor : MonoBehaviour
    {
        /// <summary>
        /// Only the unground deadline is kept here, and this motor neither sweeps for collisions
        /// nor moves the body; the Kinematic Character Controller's motor does both, which
        /// CharacterMotor imitates on its own in this stub.
        /// </summary>
        public float ungroundUntil { get; private set; } = float.NegativeInfinity;

        public void ForceUnground(float time = 0.1f)
        {
            ungroundUntil = Time.fixedTime + time;
        }
    }
}

namespace RoR2
{
    [Serializable]
    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount;
        public int antiGravityNeutralizerCount;
        public int channeledAntiGravityGranterCount;

        public bool CheckShouldUseGravity()
        {
            if (channeledAntiGravityGranterCount > 0) return false;
            return environmentalAntiGravityGranterCount <= 0 || antiGravityNeutralizerCount > 0;
        }
    }

    [Serializable]
    public struct CharacterFlightParameters
    {
        public int channeledFlightGranterCount;

        public bool CheckShouldUseFlight()
        {
            return channeledFlightGranterCount > 0;
        }
    }

    // Each fixed step: steer toward moveDirection at the body's speed, add gravity, move, then settle on the ground.
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public Vector3 moveDirection;
        public Vector3 rootMotion;
        public float mass = 100f;
        public float airControl = 0.25f;
        public float gravityScale = 1f;
        public float walkSpeedPenaltyCoefficient = 1f;
        public bool disableAirControlUntilCollision;
        public int jumpCount;
        public CharacterGravityParameters gravityParameters;
        public CharacterFlightParameters flightParameters;

        private CharacterBody body;
        private KinematicCharacterController.KinematicCharacterMotor motor;

        public bool isGrounded { get; private set; }
        public bool useGravity => gravityParameters.CheckShouldUseGravity();
        public bool isFlying => flightParameters.CheckShouldUseFlight();
        public float walkSpeed => (body ? body.moveSpeed : 7f) * walkSpeedPenaltyCoefficient;
        public float acceleration => body ? body.acceleration : 80f;

        public KinematicCharacterController.KinematicCharacterMotor Motor
        {
            get
            {
                if (!motor) motor = GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
                if (!motor) motor = gameObject.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
                return motor;
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (isGrounded && !alwaysApply && force.y < 0f) force.y = 0f;
            velocity += force / Mathf.Max(1f, mass);
            if (force.y > 0f) Motor.ForceUnground();
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        public void ApplyForceImpulse(in PhysForceInfo forceInfo)
        {
            if (forceInfo.resetVelocity) velocity = Vector3.zero;
            velocity += forceInfo.massIsOne ? forceInfo.force : forceInfo.force / Mathf.Max(1f, mass);
            if (forceInfo.ignoreGroundStick || forceInfo.force.y > 0f) Motor.ForceUnground();
            if (forceInfo.disableAirControlUntilCollision) disableAirControlUntilCollision = true;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            Vector3 target = moveDirection * walkSpeed;
            if (isFlying)
            {
                velocity = Vector3.MoveTowards(velocity, target, acceleration * dt);
            }
            else
            {
                float accel = acceleration * (isGrounded ? 1f : disableAirControlUntilCollision ? 0f : airControl);
                Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
                flat = Vector3.MoveTowards(flat, new Vector3(target.x, 0f, target.z), accel * dt);
                velocity = new Vector3(flat.x, velocity.y, flat.z);
                if (useGravity && !isGrounded) velocity.y += Physics.gravity.y * gravityScale * dt;
            }
            transform.position += velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            SettleOnGround();
        }

        private void SettleOnGround()
        {
            bool unground = motor && Time.fixedTime < motor.ungroundUntil;
            if (unground || velocity.y > 0.01f)
            {
                isGrounded = false;
                return;
            }
            Vector3 center = transform.position;
            Vector3 foot = body ? body.footPosition : center;
            float below = Mathf.Max(0f, center.y - foot.y);
            float groundY;
            if (Physics.Raycast(center, Vector3.down, out RaycastHit hit, below + 0.1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                groundY = hit.point.y;
            else if (foot.y <= 0.05f)
                groundY = 0f;
            else
            {
                isGrounded = false;
                return;
            }
            transform.position += Vector3.up * (groundY - foot.y);
            if (velocity.y < 0f) velocity.y = 0f;
            isGrounded = true;
            jumpCount = 0;
            disableAirControlUntilCollision = false;
        }
    }

    // The body's facing: turns toward moveVector and rotates the model base to match.
    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Animator modelAnimator;
        public float turnSpeed = 720f;
        public Vector3 moveVector;
        private float yaw;
        private bool yawSet;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-6f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                yawSet = true;
                moveVector = Vector3.zero;
                Apply();
            }
        }

        private void Start()
        {
            if (!yawSet)
            {
                Vector3 f = targetTransform ? targetTransform.forward : transform.forward;
                yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
                yawSet = true;
            }
        }

        private void FixedUpdate()
        {
            Vector3 flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude > 1e-4f)
            {
                float wanted = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                yaw = Mathf.MoveTowardsAngle(yaw, wanted, turnSpeed * Time.fixedDeltaTime);
            }
            Apply();
        }

        private void Apply()
        {
            if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }
}
