using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using RoR2;
using RoR2.Projectile;

namespace GohanMod.DebugTools
{
    // Attach to a projectile prefab: logs every impact — what the projectile hit and whether
    // that object has a HurtBox — and counts hurtbox hits against world hits.
    public class ImpactProbe : MonoBehaviour, IProjectileImpactBehavior
    {
        /// <summary>
        /// Shared by every probe and never cleared here, so entries and counts build up across all
        /// projectiles for the whole run.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        public static int HurtboxHits, WorldHits;

        /// <summary>
        /// Read on every call; the variable only has to be set, whatever its value.
        /// </summary>
        public static bool Active => System.Environment.GetEnvironmentVariable("DBZ_AUTOTEST") != null;
        public static void Attach(GameObject prefab)
        {
            // Outside autotest runs this does nothing, and a prefab never gets a second probe.
            if (Active && prefab && !prefab.GetComponent<ImpactProbe>()) prefab.AddComponent<ImpactProbe>();
        }

        public void OnProjectileImpact(ProjectileImpactInfo info)
        {
            var col = info.collider;
            // Only a HurtBox on the hit collider itself counts; an impact with no collider is
            // counted as a world hit.
            bool hurt = col && col.GetComponent<HurtBox>();
            if (hurt) HurtboxHits++;
            else WorldHits++;
            string what = !col ? "nothing" : hurt ? "HURTBOX " + col.GetComponent<HurtBox>().healthComponent?.name
                                                  : "world " + col.name + " (" + LayerMask.LayerToName(col.gameObject.layer) + ")";
            // "(Clone)" is stripped so spawned instances log under their prefab's name.
            Log.Add(string.Format("{0} -> {1} at {2}", name.Replace("(Clone)", ""), what, info.estimatedPointOfImpact));
        }

        // The collision setup of a prefab: each collider's shape and size, which layer,
        // whether it's a trigger, and the Rigidbody settings that decide how it hits.
        public static string Describe(GameObject prefab)
        {
            var bits = new List<string>();
            // Inactive children are included, so colliders switched off at spawn still show.
            foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
            {
                string shape = c is SphereCollider s ? $"sphere r{s.radius:0.00}"
                             : c is CapsuleCollider k ? $"capsule r{k.radius:0.00} h{k.height:0.00}" : c.GetType().Name;
                bits.Add(c.name + ":" + shape + (c.isTrigger ? " trigger" : "") + " layer " + LayerMask.LayerToName(c.gameObject.layer));
            }
            var rb = prefab.GetComponent<Rigidbody>();
            return prefab.name + ": layer " + LayerMask.LayerToName(prefab.layer) + ", " + string.Join(", ", bits)
                 + ", rigidbody " + (rb ? $"{rb.collisionDetectionMode}" + (rb.isKinematic ? " kinematic" : "") : "none");
        }
    }
}
