// Stand-in for the game's catalogs: built once by RoR2Application.StandInLoad from the content lists, indices assigned in order.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public static class BodyCatalog
    {
        private static readonly List<GameObject> prefabs = new List<GameObject>();
        private static readonly Dictionary<string, BodyIndex> byName = new Dictionary<string, BodyIndex>();

        internal static void StandInBuild(List<GameObject> bodies)
        {
            prefabs.Clear();
            byName.Clear();
            foreach (GameObject prefab in bodies)
            {
                if (!prefab || byName.ContainsKey(prefab.name)) continue;
                var index = (BodyIndex)prefabs.Count;
                prefabs.Add(prefab);
                byName[prefab.name] = index;
                CharacterBody body = prefab.GetComponent<CharacterBody>();
                if (body) body.bodyIndex = index;
            }
        }

        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (body && body.bodyIndex != BodyIndex.None) return body.bodyIndex;
            return FindBodyIndex(bodyObject.name.Replace("(Clone)", ""));
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            return bodyName != null && byName.TryGetValue(bodyName, out BodyIndex index) ? index : BodyIndex.None;
        }

        public static GameObject FindBodyPrefab(string bodyName)
        {
            return GetBodyPrefab(FindBodyIndex(bodyName));
        }

        public static GameObject GetBodyPrefab(BodyIndex index)
        {
            int i = (int)index;
            return i >= 0 && i < prefabs.Count ? prefabs[i] : null;
        }
    }

    public static class MasterCatalog
    {
        private static readonly List<GameObject> prefabs = new List<GameObject>();

        internal static void StandInBuild(List<GameObject> masters)
        {
            prefabs.Clear();
            foreach (GameObject prefab in masters)
                if (prefab && !prefabs.Contains(prefab)) prefabs.Add(prefab);
        }

        public static GameObject FindMasterPrefab(string name)
        {
            foreach (GameObject prefab in prefabs)
                if (prefab && prefab.name == name) return prefab;
            return null;
        }
    }

    public static class SurvivorCatalog
    {
        private static readonly List<SurvivorDef> defs = new List<SurvivorDef>();

        internal static void StandInBuild(List<SurvivorDef> survivors)
        {
            defs.Clear();
            foreach (SurvivorDef def in survivors)
            {
                if (!def || defs.Contains(def)) continue;
                defs.Add(def);
            }
        }

        public static SurvivorDef FindSurvivorDefFromBody(GameObject bodyPrefab)
        {
            if (!bodyPrefab) return null;
            foreach (SurvivorDef def in defs)
                if (def.bodyPrefab == bodyPrefab) return def;
            return null;
        }
    }

    public static class BuffCatalog
    {
        private static readonly List<BuffDef> defs = new List<BuffDef>();

        public static int buffCount => defs.Count;

        internal static void StandInBuild(List<BuffDef> buffs)
        {
            defs.Clear();
            foreach (BuffDef def in buffs)
            {
                if (!def || defs.Contains(def)) continue;
                def.buffIndex = (BuffIndex)defs.Count;
                defs.Add(def);
            }
        }

        public static BuffDef GetBuffDef(BuffIndex index)
        {
            int i = (int)index;
            return i >= 0 && i < defs.Count ? defs[i] : null;
        }
    }

    public static class EntityStateCatalog
    {
        private static readonly List<Type> types = new List<Type>();

        internal static void StandInBuild(List<Type> stateTypes)
        {
            types.Clear();
            foreach (Type t in stateTypes)
                if (t != null && !types.Contains(t)) types.Add(t);
        }

        public static EntityState InstantiateState(Type type)
        {
            // No configured field values are applied to the new state here, unlike the game's
            // catalog, which sets them from its entity-state configurations.
            if (type == null || !typeof(EntityState).IsAssignableFrom(type)) return null;
            return (EntityState)Activator.CreateInstance(type);
        }
    }

    public static class ItemCatalog
    {
        private static readonly List<ItemDef> defs = new List<ItemDef>();
        private static readonly List<ItemIndex> indices = new List<ItemIndex>();

        public static int itemCount => defs.Count;
        public static IEnumerable<ItemIndex> allItems => indices;

        internal static void StandInBuild(IEnumerable<ItemDef> items)
        {
            defs.Clear();
            indices.Clear();
            foreach (ItemDef def in items)
            {
                if (!def || defs.Contains(def)) continue;
                def.itemIndex = (ItemIndex)defs.Count;
                indices.Add(def.itemIndex);
                defs.Add(def);
            }
        }

        public static ItemDef GetItemDef(ItemIndex index)
        {
            int i = (int)index;
            return i >= 0 && i < defs.Count ? defs[i] : null;
        }
    }

    // The stand-in game has no equipment, drones or key items; the counts are what the masks are sized by.
    public static class EquipmentCatalog
    {
        public static int equipmentCount { get; private set; }

        internal static void StandInBuild()
        {
            equipmentCount = 0;
        }
    }

    public static class DroneCatalog
    {
        public static int droneCount => 0;
    }

    public static class KeyItemCatalog
    {
        public static int keyItemCount => 0;
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string baseSceneNameOverride;

        public string baseSceneName => !string.IsNullOrEmpty(baseSceneNameOverride) ? baseSceneNameOverride : cachedName;
    }

    public static class SceneCatalog
    {
        private static readonly List<SceneDef> defs = new List<SceneDef>();
        private static bool hooked;

        public static SceneDef mostRecentSceneDef { get; private set; }

        private static readonly string[] gameScenes = { "title", "lobby", "golemplains", "blackbeach", "bazaar" };

        internal static void StandInBuild()
        {
            defs.Clear();
            // Only these five scenes exist up front, and any other scene gets a bare def when it
            // first becomes active; the game builds its list from the content's scene defs.
            foreach (string name in gameScenes)
                Add(name);
            if (!hooked)
            {
                hooked = true;
                SceneManager.activeSceneChanged += (from, to) => mostRecentSceneDef = FindSceneDef(to.name) ?? Add(to.name);
            }
        }

        private static SceneDef Add(string name)
        {
            var def = ScriptableObject.CreateInstance<SceneDef>();
            def.name = name;
            def.cachedName = name;
            defs.Add(def);
            return def;
        }

        public static SceneDef FindSceneDef(string name)
        {
            foreach (SceneDef def in defs)
                if (def.cachedName == name) return def;
            return null;
        }
    }

    public class RuleChoiceDef
    {
        public string localName;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public class RuleDef
    {
        public readonly string globalName;
        public int globalIndex;
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public int defaultChoiceIndex;

        public RuleDef(string globalName)
        {
            this.globalName = globalName;
        }

        public RuleChoiceDef AddChoice(string localName)
        {
            var choice = new RuleChoiceDef
            {
                localName = localName
            };
            choices.Add(choice);
            return choice;
        }
    }

    // One rule per item ("Items.<name>") with an On and an Off choice, On by default.
    public static class RuleCatalog
    {
        private static readonly List<RuleDef> rules = new List<RuleDef>();

        public static int ruleCount => rules.Count;

        internal static void StandInBuild()
        {
            rules.Clear();
            // Only item rules are built here; the game's catalog also holds difficulty, artifact,
            // equipment and other rules.
            foreach (ItemIndex item in ItemCatalog.allItems)
            {
                var rule = new RuleDef("Items." + ItemCatalog.GetItemDef(item).name) { globalIndex = rules.Count };
                rule.AddChoice("On").itemIndex = item;
                rule.AddChoice("Off");
                rules.Add(rule);
            }
        }

        public static RuleDef GetRuleDef(int index)
        {
            return index >= 0 && index < rules.Count ? rules[index] : null;
        }

        public static RuleDef FindRuleDef(string globalName)
        {
            foreach (RuleDef rule in rules)
                if (rule.globalName == globalName) return rule;
            return null;
        }
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            /// <summary>
            /// The arguments are dropped: in the game a node keeps its name and folder flag and
            /// joins its parent's children.
            /// </summary>
            public Node(string name, bool isFolder, Node parent = null)
            {
            }
        }
    }
}
