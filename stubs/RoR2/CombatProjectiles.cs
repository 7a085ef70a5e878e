// Stand-in for the game's projectiles: plain fire, fly, impact and explode, stepped each fixed frame.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public bool useSpeedOverride;
        public float speedOverride;
        public bool useFuseOverride;
        public float fuseOverride;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DamageTypeCombo? damageTypeOverride;
    }

    public class ProjectileManager : MonoBehaviour
    {
        private static ProjectileManager current;

        public static ProjectileManager instance
        {
            get
            {
                if (!current) current = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
                return current;
            }
        }

        private void OnDestroy()
        {
            if (current == this) current = null;
        }

        // Makes the projectile from its prefab and hands it the shot's owner, team, damage and target.
        public GameObject FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return null;
            GameObject projectile = Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = info.owner;
                controller.procChainMask = info.procChainMask;
            }
            TeamFilter teamFilter = projectile.GetComponent<TeamFilter>();
            if (teamFilter)
            {
                TeamComponent ownerTeam = info.owner ? info.owner.GetComponent<TeamComponent>() : null;
                teamFilter.teamIndex = ownerTeam ? ownerTeam.teamIndex : TeamIndex.None;
            }
            ProjectileDamage projectileDamage = projectile.GetComponent<ProjectileDamage>();
            if (projectileDamage)
            {
                projectileDamage.damage = info.damage;
                projectileDamage.force = info.force;
                projectileDamage.crit = info.crit;
                projectileDamage.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue) projectileDamage.damageType = info.damageTypeOverride.Value;
            }
            ProjectileSimple simple = projectile.GetComponent<ProjectileSimple>();
            if (simple && info.useSpeedOverride) simple.desiredForwardSpeed = info.speedOverride;
            ProjectileImpactExplosion explosion = projectile.GetComponent<ProjectileImpactExplosion>();
            if (explosion && info.useFuseOverride) explosion.lifetime = info.fuseOverride;
            ProjectileTargetComponent targetComponent = projectile.GetComponent<ProjectileTargetComponent>();
            if (targetComponent && info.target) targetComponent.target = info.target.transform;
            return projectile;
        }
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
        public Vector3 estimatedImpactNormal;
    }

    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    // Holds the owner and ghost, and finds impacts along the last step's movement (hurt boxes, then world).
    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public AssetReferenceT<GameObject> ghostPrefabAddress;
        public ProjectileGhostController ghost;
        public Transform ghostTransformAnchor;
        public string startSound;
        public bool allowPrediction = true;
        public bool cannotBeDeleted;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public GameObject owner;
        public TeamFilter teamFilter;
        public Rigidbody rigidbody;
        public bool isPrediction;
        private Vector3 lastPosition;
        private bool worldImpacted;
        private readonly HashSet<HealthComponent> impactedHealth = new HashSet<HealthComponent>();

        private void Awake()
        {
            rigidbody = GetComponent<Rigidbody>();
            teamFilter = GetComponent<TeamFilter>();
        }

        private void OnEnable()
        {
            InstanceTracker.Add(this);
            lastPosition = transform.position;
        }

        private void OnDisable()
        {
            InstanceTracker.Remove(this);
        }

        private void Start()
        {
            lastPosition = transform.position;
            if (!string.IsNullOrEmpty(startSound)) Util.PlaySound(startSound, gameObject);
            if (ghostPrefab)
            {
                GameObject ghostObject = Object.Instantiate(ghostPrefab, transform.position, transform.rotation);
                ghost = ghostObject.GetComponent<ProjectileGhostController>();
                if (!ghost) ghost = ghostObject.AddComponent<ProjectileGhostController>();
                ghost.authorityTransform = ghostTransformAnchor ? ghostTransformAnchor : transform;
            }
        }

        public bool CanProcessCollisionEvents()
        {
            return NetworkServer.active || !NetworkClient.active || !isPrediction;
        }

        // Tells every impact behaviour of the projectile about the impact.
        public void PerformImpact(ProjectileImpactInfo impactInfo)
        {
            if (impactInfo.collider)
            {
                HurtBox hurtBox = impactInfo.collider.GetComponent<HurtBox>();
                if (hurtBox && hurtBox.healthComponent) impactedHealth.Add(hurtBox.healthComponent);
            }
            foreach (IProjectileImpactBehavior behaviour in GetComponents<IProjectileImpactBehavior>())
            {
                if (!this) return;
                behaviour.OnProjectileImpact(impactInfo);
            }
        }

        internal float HitRadius()
        {
            float scale = Mathf.Max(transform.lossyScale.x, Mathf.Max(transform.lossyScale.y, transform.lossyScale.z));
            foreach (SphereCollider sphere in GetComponents<SphereCollider>())
                if (!sphere.isTrigger) return sphere.radius * scale;
            foreach (CapsuleCollider capsule in GetComponents<CapsuleCollider>())
                if (!capsule.isTrigger) return capsule.radius * scale;
            return 0.1f;
        }

        /// <summary>
        /// Impacts are found by this sweep each fixed step, unlike the game's controller, which
        /// reports them from the physics engine's collision callbacks.
        /// </summary>
        private void FixedUpdate()
        {
            Vector3 from = lastPosition;
            Vector3 to = transform.position;
            lastPosition = to;
            if (!CanProcessCollisionEvents()) return;
            float radius = HitRadius();
            Vector3 travel = to - from;
            float distance = travel.magnitude;
            Vector3 direction = distance > 1e-5f ? travel / distance : transform.forward;

            // Enemy hurt boxes first: the nearest one touched by the swept sphere.
            HurtBox bestBox = null;
            float bestAlong = float.PositiveInfinity;
            Vector3 bestPoint = to;
            TeamIndex team = teamFilter ? teamFilter.teamIndex : TeamIndex.None;
            foreach (HurtBox hurtBox in HurtBox.readOnlyEnabledList.ToArray())
            {
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) continue;
                if (owner && hurtBox.healthComponent.gameObject == owner) continue;
                if (impactedHealth.Contains(hurtBox.healthComponent)) continue;
                if (team != TeamIndex.None && hurtBox.teamIndex == team) continue;
                Vector3 point = AttackRules.NearestToSegment(hurtBox, from, to, out Vector3 onPath);
                if ((point - onPath).magnitude > radius) continue;
                float along = Vector3.Dot(onPath - from, direction);
                if (along < bestAlong)
                {
                    bestAlong = along;
                    bestBox = hurtBox;
                    bestPoint = point;
                }
            }
            if (bestBox)
            {
                PerformImpact(new ProjectileImpactInfo
                {
                    collider = bestBox.collider,
                    estimatedPointOfImpact = bestPoint,
                    estimatedImpactNormal = -direction
                });
                return;
            }

            if (worldImpacted) return;
            RaycastHit hit = default(RaycastHit);
            bool worldHit = distance > 1e-5f
                && Physics.SphereCast(from, radius, direction, out hit, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (!worldHit)
            {
                Collider[] touching = Physics.OverlapSphere(to, radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                if (touching.Length == 0) return;
                worldImpacted = true;
                PerformImpact(new ProjectileImpactInfo
                {
                    collider = touching[0],
                    estimatedPointOfImpact = touching[0].ClosestPoint(to),
                    estimatedImpactNormal = -direction
                });
                return;
            }
            worldImpacted = true;
            transform.position = from + direction * hit.distance;
            lastPosition = transform.position;
            PerformImpact(new ProjectileImpactInfo
            {
                collider = hit.collider,
                estimatedPointOfImpact = hit.point,
                estimatedImpactNormal = hit.normal
            });
        }

        // Moves the projectile by a velocity: through its rigidbody when it has a dynamic one, else by one step of its transform.
        internal void ApplyVelocity(Vector3 velocity)
        {
            if (rigidbody)
            {
                rigidbody.velocity = velocity;
                if (!rigidbody.isKinematic && StandInPhysics.IntegratesRigidbodies) return;
            }
            transform.position += velocity * Time.fixedDeltaTime;
            if (rigidbody) rigidbody.position = transform.position;
        }
    }

    // Whether the engine stand-in moves dynamic rigidbodies by their velocity itself.
    internal static class StandInPhysics
    {
        public static bool IntegratesRigidbodies = false;
    }

    // Flies forward each fixed step and is destroyed when its lifetime ends.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
        public bool updateAfterFiring;
        public bool enableVelocityOverLifetime;
        public AnimationCurve velocityOverLifetime;
        public bool oscillate;
        public float oscillateMagnitude = 20f;
        public float oscillateSpeed;
        public GameObject lifetimeExpiredEffect;
        public float stopwatch;
        private ProjectileController controller;
        private Rigidbody rigidbody;

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            rigidbody = GetComponent<Rigidbody>();
        }

        private void Start()
        {
            if (rigidbody) rigidbody.velocity = CurrentVelocity(desiredForwardSpeed);
        }

        private Vector3 CurrentVelocity(float speed)
        {
            Vector3 velocity = transform.forward * speed;
            if (oscillate && oscillateSpeed != 0f)
                velocity += transform.right * Mathf.Sin(stopwatch * oscillateSpeed) * oscillateMagnitude;
            return velocity;
        }

        private void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            float speed = desiredForwardSpeed;
            if (enableVelocityOverLifetime && velocityOverLifetime != null && lifetime > 0f)
                speed *= velocityOverLifetime.Evaluate(stopwatch / lifetime);
            // A projectile keeps the velocity its rigidbody holds (which others may set) unless it updates it itself.
            Vector3 velocity = updateAfterFiring || enableVelocityOverLifetime || oscillate || !rigidbody
                ? CurrentVelocity(speed)
                : rigidbody.velocity;
            if (controller) controller.ApplyVelocity(velocity);
            else transform.position += velocity * Time.fixedDeltaTime;
            if (stopwatch >= lifetime && lifetime > 0f)
            {
                if (lifetimeExpiredEffect) EffectManager.SimpleEffect(lifetimeExpiredEffect, transform.position, transform.rotation, true);
                Destroy(gameObject);
            }
        }
    }

    // Explodes on an enemy hit, on the world (as set), after its impact timer, or at the end of its lifetime.
    public class ProjectileImpactExplosion : MonoBehaviour, IProjectileImpactBehavior
    {
        public float blastRadius = 1f;
        public float blastDamageCoefficient = 1f;
        public float blastProcCoefficient = 1f;
        public AttackerFiltering blastAttackerFiltering = AttackerFiltering.Default;
        public Vector3 bonusBlastForce;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public GameObject impactEffect;
        public GameObject explosionEffect;
        public string explosionSoundString;
        public float lifetime = 5f;
        public float lifetimeAfterImpact;
        public bool destroyOnEnemy = true;
        public bool destroyOnWorld;
        public bool impactOnWorld = true;
        public bool timerAfterImpact;
        public bool fireChildren;
        public GameObject childrenProjectilePrefab;
        public int childrenCount;
        public float childrenDamageCoefficient;
        private ProjectileController controller;
        private ProjectileDamage projectileDamage;
        private float stopwatch;
        private float stopwatchAfterImpact;
        private bool hasImpact;
        private bool detonated;

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
        }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (detonated) return;
            HurtBox hurtBox = impactInfo.collider ? impactInfo.collider.GetComponent<HurtBox>() : null;
            if (hurtBox)
            {
                TeamFilter team = controller ? controller.teamFilter : GetComponent<TeamFilter>();
                if (team && hurtBox.healthComponent && !FriendlyFireManager.ShouldDirectHitProceed(hurtBox.healthComponent, team.teamIndex)) return;
                hasImpact = true;
                if (destroyOnEnemy) Detonate();
                return;
            }
            if (!impactOnWorld) return;
            hasImpact = true;
            if (destroyOnWorld) Detonate();
        }

        private void FixedUpdate()
        {
            if (detonated) return;
            stopwatch += Time.fixedDeltaTime;
            if (hasImpact) stopwatchAfterImpact += Time.fixedDeltaTime;
            bool timeUp = lifetime > 0f && stopwatch >= lifetime;
            bool impactTimeUp = timerAfterImpact && hasImpact && stopwatchAfterImpact >= lifetimeAfterImpact;
            if (timeUp || impactTimeUp) Detonate();
        }

        // Fires the blast where the projectile is, spawns its effects and children, and removes it.
        public void Detonate()
        {
            if (detonated) return;
            detonated = true;
            Vector3 position = transform.position;
            if (explosionEffect)
                EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = position, scale = blastRadius }, true);
            if (!string.IsNullOrEmpty(explosionSoundString)) Util.PlaySound(explosionSoundString, gameObject);
            if (NetworkServer.active || !NetworkClient.active)
            {
                GameObject owner = controller ? controller.owner : null;
                TeamFilter team = controller ? controller.teamFilter : GetComponent<TeamFilter>();
                if (blastRadius > 0f)
                {
                    new BlastAttack
                    {
                        attacker = owner,
                        inflictor = gameObject,
                        teamIndex = team ? team.teamIndex : TeamIndex.None,
                        attackerFiltering = blastAttackerFiltering,
                        position = position,
                        radius = blastRadius,
                        falloffModel = falloffModel,
                        baseDamage = projectileDamage ? projectileDamage.damage * blastDamageCoefficient : 0f,
                        baseForce = projectileDamage ? projectileDamage.force * blastDamageCoefficient : 0f,
                        bonusForce = bonusBlastForce,
                        crit = projectileDamage && projectileDamage.crit,
                        damageType = projectileDamage ? projectileDamage.damageType : default(DamageTypeCombo),
                        damageColorIndex = projectileDamage ? projectileDamage.damageColorIndex : DamageColorIndex.Default,
                        procCoefficient = (controller ? controller.procCoefficient : 1f) * blastProcCoefficient,
                        procChainMask = controller ? controller.procChainMask : default(ProcChainMask),
                        impactEffect = impactEffect ? EffectCatalog.FindEffectIndexFromPrefab(impactEffect) : EffectIndex.Invalid
                    }.Fire();
                }
                if (fireChildren && childrenProjectilePrefab && childrenCount > 0)
                {
                    for (int i = 0; i < childrenCount; i++)
                    {
                        ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                        {
                            projectilePrefab = childrenProjectilePrefab,
                            position = position + Vector3.up * 0.5f,
                            rotation = Quaternion.Euler(-45f, 360f * i / childrenCount, 0f),
                            owner = owner,
                            damage = projectileDamage ? projectileDamage.damage * childrenDamageCoefficient : 0f,
                            crit = projectileDamage && projectileDamage.crit,
                            force = projectileDamage ? projectileDamage.force : 0f
                        });
                    }
                }
            }
            Destroy(gameObject);
        }
    }

    // Follows its projectile and removes itself once the projectile is gone.
    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        public Transform predictionTransform;
        public bool inheritScaleFromProjectile;
        public UnityEvent ParentProjectileDestroyedEvent;
        private bool hadAuthority;

        private void Update()
        {
            Follow();
        }

        private void LateUpdate()
        {
            Follow();
        }

        private void Follow()
        {
            Transform source = authorityTransform ? authorityTransform : predictionTransform;
            if (source)
            {
                hadAuthority = true;
                transform.position = source.position;
                transform.rotation = source.rotation;
                if (inheritScaleFromProjectile) transform.localScale = source.localScale;
                return;
            }
            if (!hadAuthority) return;
            hadAuthority = false;
            if (ParentProjectileDestroyedEvent != null) ParentProjectileDestroyedEvent.Invoke();
            else Destroy(gameObject);
        }
    }

    public class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    // Turns the projectile toward its target at a fixed rate.
    public class ProjectileSteerTowardTarget : MonoBehaviour
    {
        public bool yAxisOnly;
        public float rotationSpeed;
        private ProjectileTargetComponent targetComponent;

        private void Start()
        {
            targetComponent = GetComponent<ProjectileTargetComponent>();
        }

        private void FixedUpdate()
        {
            if (!targetComponent || !targetComponent.target) return;
            Vector3 to = targetComponent.target.position - transform.position;
            if (yAxisOnly) to.y = 0f;
            if (to.sqrMagnitude < 1e-6f) return;
            Quaternion wanted = Util.QuaternionSafeLookRotation(to);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, wanted, rotationSpeed * Time.fixedDeltaTime);
        }
    }

    // Looks for an enemy inside a cone ahead of the projectile and hands it to the target component.
    public class ProjectileDirectionalTargetFinder : MonoBehaviour
    {
        public float lookRange = 20f;
        public float lookCone;
        public float targetSearchInterval = 0.1f;
        public bool onlySearchIfNoTarget;
        public bool allowTargetLoss = true;
        public bool testLoS;
        public UnityEvent onNewTargetFound;
        public UnityEvent onTargetLost;
        private ProjectileTargetComponent targetComponent;
        private TeamFilter teamFilter;
        private float searchTimer;
        private bool hadTarget;

        private void Start()
        {
            targetComponent = GetComponent<ProjectileTargetComponent>();
            teamFilter = GetComponent<TeamFilter>();
        }

        private void FixedUpdate()
        {
            if (!targetComponent) return;
            searchTimer -= Time.fixedDeltaTime;
            if (searchTimer > 0f) return;
            searchTimer = targetSearchInterval;
            bool hasTarget = targetComponent.target;
            if (hasTarget && !allowTargetLoss) return;
            if (hasTarget && onlySearchIfNoTarget)
            {
                HurtBox held = targetComponent.target.GetComponent<HurtBox>();
                if (!held || held.healthComponent && held.healthComponent.alive) return;
            }
            var search = new BullseyeSearch
            {
                searchOrigin = transform.position,
                searchDirection = transform.forward,
                maxDistanceFilter = lookRange,
                maxAngleFilter = lookCone,
                teamMaskFilter = TeamMask.GetEnemyTeams(teamFilter ? teamFilter.teamIndex : TeamIndex.None),
                filterByLoS = testLoS,
                sortMode = BullseyeSearch.SortMode.Angle
            };
            search.RefreshCandidates();
            ProjectileController controller = GetComponent<ProjectileController>();
            if (controller && controller.owner) search.FilterOutGameObject(controller.owner);
            HurtBox found = search.GetResults().FirstOrDefault();
            if (found)
            {
                bool isNew = targetComponent.target != found.transform;
                targetComponent.target = found.transform;
                if (isNew) onNewTargetFound?.Invoke();
                hadTarget = true;
            }
            else if (allowTargetLoss && targetComponent.target)
            {
                targetComponent.target = null;
                if (hadTarget) onTargetLost?.Invoke();
                hadTarget = false;
            }
        }
    }
}
