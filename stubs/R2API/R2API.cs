// Working replacement for the content-helper library: language tokens, prefab clones and content additions into the game stand-in.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        // The token's text, read back by Language.GetString.
        public static void Add(string key, string value)
        {
            Language.StandInAdd(key, value);
        }
    }

    public static class PrefabAPI
    {
        // A clone kept as a prefab: parented under the engine's inactive prefab holder, so no message runs and it stays out of play.
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject clone = UnityEngine.Object.Instantiate(g, StandIn.PrefabHolder, false);
            clone.name = nameToSet;
            // This stub only makes sure a NetworkIdentity is present; R2API's network registration
            // also gives the clone its own asset ID.
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>())
            {
                clone.AddComponent<NetworkIdentity>();
            }
            return clone;
        }
    }

    public static class ContentAddition
    {
        /// <summary>
        /// Only null and duplicate items are refused here; R2API also rejects content that is added
        /// after the content packs are built.
        /// </summary>
        private static bool Add<T>(List<T> list, T item)
        {
            if (item == null || list.Contains(item))
            {
                return false;
            }
            list.Add(item);
            return true;
        }

        public static bool AddBody(GameObject bodyPrefab) => Add(StandInContent.bodyPrefabs, bodyPrefab);
        public static bool AddProjectile(GameObject projectilePrefab) => Add(StandInContent.projectilePrefabs, projectilePrefab);
        public static bool AddEffect(GameObject effectPrefab) => Add(StandInContent.effectPrefabs, effectPrefab);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(StandInContent.survivorDefs, survivorDef);
        public static bool AddSkillDef(SkillDef skillDef) => Add(StandInContent.skillDefs, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(StandInContent.skillFamilies, skillFamily);
        public static bool AddBuffDef(BuffDef buffDef) => Add(StandInContent.buffDefs, buffDef);
        public static bool AddNetworkSoundEventDef(NetworkSoundEventDef networkSoundEventDef) => Add(StandInContent.networkSoundEventDefs, networkSoundEventDef);

        public static SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = entityStateType != null && typeof(EntityState).IsAssignableFrom(entityStateType) && !entityStateType.IsAbstract
                && Add(StandInContent.entityStateTypes, entityStateType);
            return new SerializableEntityStateType(entityStateType);
        }

        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
            => AddEntityState(typeof(T), out wasAdded);
    }
}
