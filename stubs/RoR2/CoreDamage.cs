// Stand-in for the game's damage data and global events: damage info, types, sources, reports and the damage/death events.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1 << 0,
        BypassArmor = 1 << 1,
        Stun1s = 1 << 5,
        BypassBlock = 1 << 6,
    }

    [Flags]
    public enum DamageTypeExtended : ulong
    {
        Generic = 0
    }

    public enum DamageSource : byte
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Utility = 4,
        Special = 8,
    }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;

        /// <summary>
        /// The extended damage type argument is dropped here, and the struct has no field for it,
        /// unlike the game's DamageTypeCombo, which keeps it alongside damageType and damageSource.
        /// </summary>
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageSource = damageSource;
        }

        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special);

        public static implicit operator DamageTypeCombo(DamageType type)
        {
            return new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        }
    }

    public enum DamageColorIndex : byte
    {
        Default,
        Bleed,
    }

    public enum ProcType
    {
        ChainLightning,
    }

    [Serializable]
    public struct ProcChainMask
    {
        private uint mask;

        public void AddProc(ProcType procType)
        {
            mask |= 1u << (int)procType;
        }

        public bool HasProc(ProcType procType)
        {
            return (mask & (1u << (int)procType)) != 0;
        }
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor;
        public GameObject attacker;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            attacker = damageInfo?.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
        }
    }

    // What a client is told about a hit (here raised in the same process as the server's damage).
    public class DamageDealtMessage
    {
        public GameObject victim;
        public float damage;
        public GameObject attacker;
        public Vector3 position;
        public DamageTypeCombo damageType;
    }

    public class GlobalEventManager : MonoBehaviour
    {
        private static GlobalEventManager _instance;

        // The game keeps one of these in its scene; the stand-in makes it on first use.
        public static GlobalEventManager instance
        {
            get
            {
                if (!_instance)
                {
                    var go = new GameObject("GlobalEventManager");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<GlobalEventManager>();
                }
                return _instance;
            }
        }

        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        // Item procs on a hit: the stand-in game has no items that proc on hit.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
        }

        /// <summary>
        /// Empty in this stub, so a hit triggers nothing; in the game this runs the item effects
        /// that fire on any hit, not only on enemies.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
        }

        internal static void StandInServerDamageDealt(DamageReport report)
        {
            onServerDamageDealt?.Invoke(report);
        }

        internal static void StandInCharacterDeath(DamageReport report)
        {
            onCharacterDeathGlobal?.Invoke(report);
        }

        internal static void StandInClientDamageNotified(DamageDealtMessage message)
        {
            onClientDamageNotified?.Invoke(message);
        }
    }
}
