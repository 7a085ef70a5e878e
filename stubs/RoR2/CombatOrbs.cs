// Stand-in for the game's orbs: plain travel timers ticked by the orb manager, dealing their damage on arrival.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float timeUntilArrival;
        private float durationValue;

        public float duration
        {
            get => durationValue;
            protected set
            {
                durationValue = value;
                timeUntilArrival = value;
            }
        }

        protected float distanceToTarget => target ? Vector3.Distance(target.transform.position, origin) : 0f;

        public virtual void Begin()
        {
            duration = 0f;
        }

        public virtual void OnArrival()
        {
        }
    }

    public class LightningOrb : Orb
    {
        public enum LightningType
        {
            Loader,
        }

        public float speed = 100f;
        public float damageValue;
        public GameObject attacker;
        public GameObject inflictor;
        public int bouncesRemaining;
        public List<HealthComponent> bouncedObjects;
        public TeamIndex teamIndex;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        public float range = 20f;
        public float damageCoefficientPerBounce = 1f;
        public int targetsToFindPerBounce = 1;
        public DamageTypeCombo damageType;
        public LightningType lightningType;
        public bool canBounceOnSameTarget;

        /// <summary>
        /// Only the travel time is set here. The game's LightningOrb also spawns a visual effect
        /// for the orb, which this stub never does.
        /// </summary>
        public override void Begin()
        {
            duration = speed > 0f ? distanceToTarget / speed : 0f;
        }

        public override void OnArrival()
        {
            if (!target) return;
            HealthComponent health = target.healthComponent;
            if (health && health.alive)
            {
                health.TakeDamage(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = damageValue,
                    crit = isCrit,
                    force = Vector3.zero,
                    position = target.transform.position,
                    procCoefficient = procCoefficient,
                    procChainMask = procChainMask,
                    damageColorIndex = damageColorIndex,
                    damageType = damageType
                });
            }
            if (bouncesRemaining <= 0) return;
            if (bouncedObjects == null) bouncedObjects = new List<HealthComponent>();
            if (health && !canBounceOnSameTarget && !bouncedObjects.Contains(health)) bouncedObjects.Add(health);
            for (int i = 0; i < targetsToFindPerBounce; i++)
            {
                HurtBox next = PickNextTarget(target.transform.position);
                if (!next) break;
                var bounce = (LightningOrb)MemberwiseClone();
                bounce.origin = target.transform.position;
                bounce.target = next;
                bounce.bouncesRemaining = bouncesRemaining - 1;
                bounce.damageValue = damageValue * damageCoefficientPerBounce;
                if (!canBounceOnSameTarget && next.healthComponent) bouncedObjects.Add(next.healthComponent);
                OrbManager.instance.AddOrb(bounce);
            }
        }

        // The nearest living enemy hurt box within range that has not been struck yet.
        public HurtBox PickNextTarget(Vector3 position)
        {
            var search = new BullseyeSearch
            {
                searchOrigin = position,
                searchDirection = Vector3.zero,
                teamMaskFilter = TeamMask.GetEnemyTeams(teamIndex),
                maxDistanceFilter = range,
                filterByLoS = false,
                sortMode = BullseyeSearch.SortMode.Distance
            };
            search.RefreshCandidates();
            if (attacker) search.FilterOutGameObject(attacker);
            return search.GetResults().FirstOrDefault(h => h.healthComponent
                && (bouncedObjects == null || !bouncedObjects.Contains(h.healthComponent)));
        }
    }

    // Ticks the orbs in flight each fixed step; made on demand.
    public class OrbManager : MonoBehaviour
    {
        private static OrbManager current;
        private readonly List<Orb> travelling = new List<Orb>();

        public static OrbManager instance
        {
            get
            {
                if (!current) current = new GameObject("OrbManager").AddComponent<OrbManager>();
                return current;
            }
        }

        public void AddOrb(Orb orb)
        {
            if (orb == null) return;
            orb.Begin();
            travelling.Add(orb);
        }

        private void OnDestroy()
        {
            if (current == this) current = null;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            foreach (Orb orb in travelling.ToArray())
            {
                orb.timeUntilArrival -= dt;
                if (orb.timeUntilArrival > 0f) continue;
                travelling.Remove(orb);
                orb.OnArrival();
            }
        }
    }
}
