// Stand-in for the game's start and load: the content lists, the boot and load calls, Language and the game's own defs.
using System;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    // The content the catalogs are built from; the content helpers add to these lists.
    public static class StandInContent
    {
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public static readonly List<GameObject> masterPrefabs = new List<GameObject>();
        public static readonly List<GameObject> projectilePrefabs = new List<GameObject>();
        public static readonly List<GameObject> effectPrefabs = new List<GameObject>();
        public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        public static readonly List<Type> entityStateTypes = new List<Type>();
        public static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        public static readonly List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();
        public static readonly List<EffectDef> effectDefs = new List<EffectDef>();
    }

    public static class RoR2Application
    {
        public static event Action onLoad;
        public static bool loadFinished { get; private set; }

        // The game's own asset keys whose bodies join the body catalog.
        private static readonly string[] gameBodyKeys =
        {
            "RoR2/Base/Commando/CommandoBody.prefab",
            "RoR2/Base/Loader/LoaderBody.prefab",
            "RoR2/Base/Lemurian/LemurianBody.prefab",
            "RoR2/Base/Golem/GolemBody.prefab",
        };

        // The game's own asset keys whose masters join the master catalog.
        private static readonly string[] gameMasterKeys =
        {
            "RoR2/Base/Lemurian/LemurianMaster.prefab",
            "RoR2/Base/Golem/GolemMaster.prefab",
        };

        // The game's start before plug-ins load: its assets and its own defs.
        public static void StandInBoot()
        {
            loadFinished = false;
            StandInAssets.Register();
            RoR2Content.StandInInit();
            Language.StandInInitGameTokens();
            // As in the game, masks are pooled during boot, before the catalogs give them their size.
            ItemMask.Return(ItemMask.Rent());
            EquipmentMask.Return(EquipmentMask.Rent());
            DroneMask.Return(DroneMask.Rent());
            KeyItemMask.Return(KeyItemMask.Rent());
        }

        // Builds the catalogs from the content lists plus the game's own entries, then fires onLoad.
        public static void StandInLoad()
        {
            BodyCatalog.StandInBuild(GamePrefabs(gameBodyKeys, StandInContent.bodyPrefabs));
            MasterCatalog.StandInBuild(GamePrefabs(gameMasterKeys, StandInContent.masterPrefabs));
            SurvivorCatalog.StandInBuild(StandInContent.survivorDefs);
            var buffs = new List<BuffDef>(RoR2Content.Buffs.StandInAll());
            buffs.AddRange(StandInContent.buffDefs);
            BuffCatalog.StandInBuild(buffs);
            SkillCatalog.StandInBuild(StandInContent.skillDefs, StandInContent.skillFamilies);
            EntityStateCatalog.StandInBuild(StandInContent.entityStateTypes);
            ItemCatalog.StandInBuild(RoR2Content.Items.StandInAll());
            EquipmentCatalog.StandInBuild();
            SceneCatalog.StandInBuild();
            RuleCatalog.StandInBuild();
            loadFinished = true;
            onLoad?.Invoke();
        }

        // The game's own prefabs under the keys, then the content's.
        private static List<GameObject> GamePrefabs(string[] keys, List<GameObject> content)
        {
            var prefabs = new List<GameObject>();
            foreach (string key in keys)
            {
                GameObject prefab = Addressables.LoadAssetAsync<GameObject>(key).Result;
                if (prefab) prefabs.Add(prefab);
            }
            prefabs.AddRange(content);
            return prefabs;
        }
    }

    public static class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token)
        {
            if (token == null) return null;
            return strings.TryGetValue(token, out string text) ? text : token;
        }

        // Stand-in entry for the content helper's language API.
        public static void StandInAdd(string token, string text)
        {
            if (token != null) strings[token] = text;
        }

        internal static void StandInInitGameTokens()
        {
            StandInAdd("KEYWORD_STUNNING", "Stunning: Interrupts enemies and stuns them briefly.");
            StandInAdd("KEYWORD_AGILE", "Agile: The skill can be used while sprinting.");
            StandInAdd("KEYWORD_HEAVY", "Heavy: Deals more damage the faster you fall.");
            StandInAdd("KEYWORD_IGNITE", "Ignite: Sets enemies on fire.");
            StandInAdd("KEYWORD_FREEZING", "Freezing: Freezes enemies in place.");
            StandInAdd("KEYWORD_SHOCKING", "Shocking: Interrupts enemies and shocks them.");
            StandInAdd("LOADER_BODY_NAME", "Loader");
            StandInAdd("COMMANDO_BODY_NAME", "Commando");
        }
    }

    // The game's own defs that the plug-in names.
    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef HiddenInvincibility;
            public static BuffDef Weak;
            public static BuffDef Slow60;
            public static BuffDef Cloak;
            public static BuffDef CloakSpeed;
            public static BuffDef Immune;

            internal static BuffDef[] StandInAll()
            {
                return new[] { HiddenInvincibility, Weak, Slow60, Cloak, CloakSpeed, Immune };
            }
        }

        public static class Items
        {
            public static ItemDef BoostHp;
            public static ItemDef LunarBadLuck;
            // A common item, so that a run has something to drop.
            internal static ItemDef StandInCommon;

            internal static ItemDef[] StandInAll()
            {
                return new[] { BoostHp, LunarBadLuck, StandInCommon };
            }
        }

        internal static void StandInInit()
        {
            Buffs.HiddenInvincibility = MakeBuff("bdHiddenInvincibility", false, false, true);
            Buffs.Weak = MakeBuff("bdWeak", false, true, false);
            Buffs.Slow60 = MakeBuff("bdSlow60", false, true, false);
            Buffs.Cloak = MakeBuff("bdCloak", false, false, false);
            Buffs.CloakSpeed = MakeBuff("bdCloakSpeed", false, false, false);
            Buffs.Immune = MakeBuff("bdImmune", false, false, false);
            Items.BoostHp = ScriptableObject.CreateInstance<ItemDef>();
            Items.BoostHp.name = "BoostHp";
            Items.BoostHp.tier = ItemTier.NoTier;
            Items.LunarBadLuck = ScriptableObject.CreateInstance<ItemDef>();
            Items.LunarBadLuck.name = "LunarBadLuck";
            Items.LunarBadLuck.tier = ItemTier.Lunar;
            Items.StandInCommon = ScriptableObject.CreateInstance<ItemDef>();
            Items.StandInCommon.name = "Syringe";
            Items.StandInCommon.tier = ItemTier.Tier1;
        }

        private static BuffDef MakeBuff(string name, bool canStack, bool isDebuff, bool isHidden)
        {
            var def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.canStack = canStack;
            def.isDebuff = isDebuff;
            def.isHidden = isHidden;
            return def;
        }
    }

    public enum BuffIndex
    {
        None = -1
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public Sprite iconSprite;
    }

    public enum BodyIndex
    {
        None = -1
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public enum ItemIndex
    {
        None = -1
    }

    /// <summary>
    /// This stub lists six tiers; the game's enum also has the void tiers and a tier assigned at
    /// runtime.
    /// </summary>
    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier;
    }

    public enum EquipmentIndex
    {
        None = -1
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
    }

    public static class ExpansionCatalog
    {
        public static readonly List<ExpansionDef> expansionDefs = new List<ExpansionDef>();
    }
}
