/*
 * Builds the Ki Blast projectile at load time by cloning a base-game mage bolt. It retunes the
 * clone's damage type, speed, lifetime, blast, collider and ghost, adds mild homing, and registers
 * the result as content. If neither base prefab loads, Init returns early, KiBlast stays null and
 * nothing is registered. SetHoming, SetHitRadius and Tint are public, so other projectiles can be
 * configured the same way.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using R2API;

namespace GohanMod.Modules
{
    /// <summary>Ki Blast, cloned from a base-game bolt prefab and tinted gold.</summary>
    public static class GohanProjectiles
    {
        /// <summary>
        /// Null until Init succeeds.
        /// </summary>
        public static GameObject KiBlast;
        // Mild homing for Ki Blast: search cone (degrees), search range and turn rate.
        public const float MildCone = 15f;
        /// <summary>
        /// Passed to SetHoming as the finder's lookRange; the turn rate below becomes the steering
        /// rotationSpeed.
        /// </summary>
        public const float MildRange = 80f;
        public const float MildTurn = 100f;

        public static void Init()
        {
            // The firebolt prefab is used when the lightning bolt load returns null.
            GameObject kiBlastBase = GohanAssets.Load<GameObject>("RoR2/Base/Mage/MageLightningboltBasic.prefab")
                ?? GohanAssets.Load<GameObject>("RoR2/Base/Mage/MageFireboltBasic.prefab");
            if (!kiBlastBase)
            {
                GohanPlugin.Log.LogError("[Gohan] No base projectile found for Ki Blast; Ki Volley will be disabled.");
                return;
            }
            // Registered for networking, since the projectile exists during play.
            KiBlast = PrefabAPI.InstantiateClone(kiBlastBase, "GohanKiBlastProjectile", true);
            var dmg = KiBlast.GetComponent<ProjectileDamage>();
            // Replaces whatever damage type the base bolt carried.
            if (dmg) dmg.damageType = DamageType.Generic;
            var simple = KiBlast.GetComponent<ProjectileSimple>();
            if (simple)
            {
                simple.desiredForwardSpeed = 110f;
                // At 110 units per second for 3 seconds, the bolt travels at most about 330 units.
                simple.lifetime = 3f;
            }
            var explosion = KiBlast.GetComponent<ProjectileImpactExplosion>();
            if (explosion)
            {
                explosion.blastRadius = 3.5f;
                explosion.blastDamageCoefficient = 1f;
                GameObject impact = GohanAssets.Load<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFX.prefab");
                // Falls back to the mod's punch impact effect when the base-game impact effect
                // can't be loaded.
                if (!impact) impact = GohanEffects.PunchImpact;
                if (impact) explosion.impactEffect = impact;
            }
            var kiController = KiBlast.GetComponent<RoR2.Projectile.ProjectileController>();
            GameObject baseGhost = kiController ? kiController.ghostPrefab : null;
            // A base ghost is still required: it is the source for the tinted fallback below.
            if (!baseGhost) baseGhost = GohanAssets.Load<GameObject>("RoR2/Base/Mage/MageLightningboltGhost.prefab");
            if (kiController && baseGhost)
            {
                // The custom orb ghost is preferred; a tinted clone of the base ghost is used only
                // if it returns nothing.
                var ghost = GohanMod.Effects.KiOrb.Ghost(new Color(1f, 0.92f, 0.45f), 0.7f, 3.5f);
                if (!ghost)
                {
                    ghost = PrefabAPI.InstantiateClone(baseGhost, "GohanKiBlastGhost", false);
                    TintGhost(ghost, new Color(1f, 0.92f, 0.45f));
                }
                kiController.ghostPrefab = ghost;
                kiController.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
            }
            SetHitRadius(KiBlast, 0.35f); // tight ball so an aimed shot reads close to its tracer
            // Added only if the base prefab doesn't already have one.
            if (!KiBlast.GetComponent<GohanMod.Components.ProjectileSweep>())
                KiBlast.AddComponent<GohanMod.Components.ProjectileSweep>();
            SetHoming(KiBlast, MildCone, MildRange, MildTurn);
            GohanMod.Effects.HitboxDebug.AttachToProjectile(KiBlast);
            DebugTools.ImpactProbe.Attach(KiBlast);
            // The description line is logged only while the probe is active.
            if (DebugTools.ImpactProbe.Active)
                GohanPlugin.Log.LogInfo($"[DBZ] projectile {DebugTools.ImpactProbe.Describe(KiBlast)} (source {kiBlastBase.name}: {DebugTools.ImpactProbe.Describe(kiBlastBase)})");
            ContentAddition.AddProjectile(KiBlast);
        }

        /// <summary>
        /// Gives a projectile target-seeking: a directional target finder with the given cone and
        /// range, plus steering at the given turn rate. cone &lt;= 0 strips them all.
        /// </summary>
        public static void SetHoming(GameObject projectile, float cone, float range, float turnRate)
        {
            // Null projectiles are ignored.
            if (!projectile) return;
            // A cone of zero or less removes the steering and target-finder components, but keeps
            // any ProjectileTargetComponent and the updateAfterFiring setting.
            if (cone <= 0f)
            {
                foreach (var steer in projectile.GetComponents<ProjectileSteerTowardTarget>())
                    Object.DestroyImmediate(steer);
                foreach (var finder in projectile.GetComponents<ProjectileDirectionalTargetFinder>())
                    Object.DestroyImmediate(finder);
                return;
            }
            var simple = projectile.GetComponent<ProjectileSimple>();
            // Lets ProjectileSimple keep updating its velocity after firing, which the steering
            // depends on.
            if (simple) simple.updateAfterFiring = true;
            if (!projectile.GetComponent<ProjectileTargetComponent>())
                projectile.AddComponent<ProjectileTargetComponent>();
            // Existing components are reused, so calling this again only retunes them.
            var targetFinder = projectile.GetComponent<ProjectileDirectionalTargetFinder>()
                ?? projectile.AddComponent<ProjectileDirectionalTargetFinder>();
            targetFinder.lookRange = range;
            targetFinder.lookCone = cone;
            // Searches every 0.1 s while there is no target, needs line of sight, and can drop a
            // target it loses.
            targetFinder.targetSearchInterval = 0.1f;
            targetFinder.onlySearchIfNoTarget = true;
            targetFinder.allowTargetLoss = true;
            targetFinder.testLoS = true;
            {
                var steer = projectile.GetComponent<ProjectileSteerTowardTarget>()
                    ?? projectile.AddComponent<ProjectileSteerTowardTarget>();
                steer.rotationSpeed = turnRate;
                steer.yAxisOnly = false;
            }
        }

        /// <summary>
        /// Sets the hit radius of a projectile's solid sphere or capsule colliders.
        /// </summary>
        public static void SetHitRadius(GameObject projectile, float radius)
        {
            // Null projectiles and non-positive radii are ignored.
            if (!projectile || radius <= 0f) return;
            bool found = false;
            foreach (var col in projectile.GetComponents<Collider>())
            {
                // Trigger colliders are left alone; only solid sphere and capsule colliders are
                // resized.
                if (col.isTrigger) continue;
                if (col is SphereCollider sphere) { sphere.radius = radius; found = true; }
                else if (col is CapsuleCollider capsule) { capsule.radius = radius; capsule.height = Mathf.Max(capsule.height, radius * 2f); found = true; }
            }
            // Warns when no collider was resized.
            if (!found)
                GohanPlugin.Log.LogWarning($"[Gohan] {projectile.name}: no sphere/capsule collider to size for hitbox parity.");
        }

        /// <summary>Recolors a projectile ghost.</summary>
        public static void Tint(GameObject ghost, Color color) => TintGhost(ghost, color);

        /// <summary>Recolors a projectile ghost: particle start colors, trail colors, lights, and
        /// the tint color of copies of its renderers' materials.</summary>
        static void TintGhost(GameObject ghost, Color color)
        {
            // Inactive children are included, so the tint applies to every part of the ghost.
            foreach (var ps in ghost.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = color;
            }
            foreach (var tr in ghost.GetComponentsInChildren<TrailRenderer>(true))
            {
                tr.startColor = color;
                // Trails fade from the tint to full transparency.
                tr.endColor = new Color(color.r, color.g, color.b, 0f);
            }
            foreach (var lt in ghost.GetComponentsInChildren<Light>(true))
                lt.color = color;
            foreach (var rend in ghost.GetComponentsInChildren<Renderer>(true))
            {
                var mats = rend.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Empty material slots are kept as they are.
                    if (!mats[i]) continue;
                    // Each material is copied before tinting, so the source ghost's shared
                    // materials stay unchanged.
                    var m = new Material(mats[i]);
                    if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", color);
                    mats[i] = m;
                }
                // The array must be assigned back for the copies to take effect.
                rend.sharedMaterials = mats;
            }
        }
    }
}
