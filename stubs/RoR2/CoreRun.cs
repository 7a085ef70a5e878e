// Stand-in for the game's run and scene flow: run, rule book, item/equipment/drone/key-item masks with their pools, drop tables, scene director, pause, console and lobby.
using System;
using System.Collections.Generic;
using RoR2.ExpansionManagement;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }

        public bool Equals(PickupIndex other)
        {
            return value == other.value;
        }

        public override bool Equals(object obj)
        {
            return obj is PickupIndex other && Equals(other);
        }

        public override int GetHashCode()
        {
            return value;
        }
    }

    // A set of catalog indices sized to its catalog when made; masks are pooled through Rent and Return.
    public abstract class IndexMask
    {
        private readonly bool[] bits;

        protected IndexMask(int size)
        {
            bits = new bool[Mathf.Max(0, size)];
        }

        public int Count => bits.Length;

        protected bool Has(int index)
        {
            return index >= 0 && index < bits.Length && bits[index];
        }

        protected void Set(int index, bool value)
        {
            if (index >= 0 && index < bits.Length) bits[index] = value;
        }

        public void Clear()
        {
            Array.Clear(bits, 0, bits.Length);
        }
    }

    public class ItemMask : IndexMask
    {
        private static readonly Stack<ItemMask> pool = new Stack<ItemMask>();

        public ItemMask() : base(ItemCatalog.itemCount)
        {
        }

        public bool Contains(ItemIndex itemIndex) => Has((int)itemIndex);
        public void Add(ItemIndex itemIndex) => Set((int)itemIndex, true);

        public static ItemMask Rent()
        {
            return pool.Count > 0 ? pool.Pop() : new ItemMask();
        }

        public static void Return(ItemMask mask)
        {
            if (mask == null) return;
            mask.Clear();
            pool.Push(mask);
        }
    }

    public class EquipmentMask : IndexMask
    {
        private static readonly Stack<EquipmentMask> pool = new Stack<EquipmentMask>();

        public EquipmentMask() : base(EquipmentCatalog.equipmentCount)
        {
        }

        public void Add(EquipmentIndex index) => Set((int)index, true);

        public static EquipmentMask Rent(bool clear = true)
        {
            EquipmentMask mask = pool.Count > 0 ? pool.Pop() : new EquipmentMask();
            if (clear) mask.Clear();
            return mask;
        }

        public static void Return(EquipmentMask mask)
        {
            if (mask != null) pool.Push(mask);
        }
    }

    public class DroneMask : IndexMask
    {
        private static readonly Stack<DroneMask> pool = new Stack<DroneMask>();

        public DroneMask() : base(DroneCatalog.droneCount)
        {
        }

        public static DroneMask Rent()
        {
            return pool.Count > 0 ? pool.Pop() : new DroneMask();
        }

        public static void Return(DroneMask mask)
        {
            if (mask == null) return;
            mask.Clear();
            pool.Push(mask);
        }
    }

    public class KeyItemMask : IndexMask
    {
        private static readonly Stack<KeyItemMask> pool = new Stack<KeyItemMask>();

        public KeyItemMask() : base(KeyItemCatalog.keyItemCount)
        {
        }

        public static KeyItemMask Rent()
        {
            return pool.Count > 0 ? pool.Pop() : new KeyItemMask();
        }

        public static void Return(KeyItemMask mask)
        {
            if (mask == null) return;
            mask.Clear();
            pool.Push(mask);
        }
    }

    // One choice per rule of the rule catalog, each starting at the rule's default.
    public class RuleBook
    {
        private readonly byte[] ruleValues;

        public RuleBook()
        {
            ruleValues = new byte[RuleCatalog.ruleCount];
            for (int i = 0; i < ruleValues.Length; i++) ruleValues[i] = (byte)RuleCatalog.GetRuleDef(i).defaultChoiceIndex;
        }

        public RuleChoiceDef GetRuleChoice(RuleDef ruleDef)
        {
            if (ruleDef == null || ruleDef.globalIndex < 0 || ruleDef.globalIndex >= ruleValues.Length) return null;
            int choice = ruleValues[ruleDef.globalIndex];
            return choice < ruleDef.choices.Count ? ruleDef.choices[choice] : null;
        }

        public RuleChoiceDef GetRuleChoice(int ruleIndex)
        {
            return GetRuleChoice(RuleCatalog.GetRuleDef(ruleIndex));
        }

        public void GenerateItemMask(ItemMask dest)
        {
            dest.Clear();
            for (int i = 0; i < ruleValues.Length; i++)
            {
                RuleChoiceDef choice = GetRuleChoice(i);
                if (choice != null && choice.itemIndex != ItemIndex.None) dest.Add(choice.itemIndex);
            }
        }

        public void GenerateEquipmentMask(EquipmentMask dest)
        {
            dest.Clear();
            for (int i = 0; i < ruleValues.Length; i++)
            {
                RuleChoiceDef choice = GetRuleChoice(i);
                if (choice != null && choice.equipmentIndex != EquipmentIndex.None) dest.Add(choice.equipmentIndex);
            }
        }

        public void GenerateDroneMask(DroneMask dest)
        {
            dest.Clear();
        }

        public void GenerateKeyItemMask(KeyItemMask dest)
        {
            dest.Clear();
        }
    }

    public abstract class PickupDropTable : ScriptableObject
    {
        private static readonly List<PickupDropTable> instancesList = new List<PickupDropTable>();

        protected virtual void OnEnable()
        {
            instancesList.Add(this);
        }

        protected virtual void OnDisable()
        {
            instancesList.Remove(this);
        }

        protected virtual void Regenerate(Run run)
        {
        }

        private static void RegenerateAll(Run run)
        {
            foreach (PickupDropTable table in instancesList.ToArray()) table.Regenerate(run);
        }
    }

    // The current run: its rule book, what may drop, the stage count; made by the lobby's launch or by the host.
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public RuleBook ruleBook;
        public ItemMask availableItems;
        public EquipmentMask availableEquipment;
        public DroneMask availableDrones;
        public KeyItemMask availableKeyItems;
        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        public List<PickupIndex> availableBossDropList = new List<PickupIndex>();
        public List<PickupIndex> availableLunarItemDropList = new List<PickupIndex>();
        public int stageClearCount;
        public readonly List<ExpansionDef> enabledExpansions = new List<ExpansionDef>();

        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        private void Awake()
        {
            instance = this;
            ruleBook = new RuleBook();
            availableItems = new ItemMask();
            availableEquipment = new EquipmentMask();
            availableDrones = new DroneMask();
            availableKeyItems = new KeyItemMask();
            ruleBook.GenerateItemMask(availableItems);
            ruleBook.GenerateEquipmentMask(availableEquipment);
            BuildDropTable();
            enabledExpansions.AddRange(ExpansionCatalog.expansionDefs);
            SceneManager.activeSceneChanged += OnSceneChanged;
        }

        private void Start()
        {
            onRunStartGlobal?.Invoke(this);
            SceneDirector.StandInPopulate();
        }

        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnSceneChanged;
            if (instance == this) instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }

        private void OnSceneChanged(Scene from, Scene to)
        {
            SceneDirector.StandInPopulate();
        }

        public void BuildDropTable()
        {
            availableTier1DropList.Clear();
            availableTier2DropList.Clear();
            availableTier3DropList.Clear();
            availableBossDropList.Clear();
            availableLunarItemDropList.Clear();
            foreach (ItemIndex item in ItemCatalog.allItems)
            {
                if (!availableItems.Contains(item)) continue;
                // Here the pickup index is just the item index; in the game it comes from
                // PickupCatalog, where item and equipment pickups share one index space.
                var pickup = new PickupIndex((int)item);
                switch (ItemCatalog.GetItemDef(item).tier)
                {
                    case ItemTier.Tier1: availableTier1DropList.Add(pickup); break;
                    case ItemTier.Tier2: availableTier2DropList.Add(pickup); break;
                    case ItemTier.Tier3: availableTier3DropList.Add(pickup); break;
                    case ItemTier.Boss: availableBossDropList.Add(pickup); break;
                    case ItemTier.Lunar: availableLunarItemDropList.Add(pickup); break;
                }
            }
        }

        public bool IsExpansionEnabled(ExpansionDef expansionDef)
        {
            return expansionDef && enabledExpansions.Contains(expansionDef);
        }

        public void AdvanceStage(SceneDef nextScene)
        {
            if (!nextScene) return;
            stageClearCount++;
            StandInEnterStage(nextScene.cachedName);
        }

        // Enters a stage, with its ground.
        internal static void StandInEnterStage(string scene)
        {
            StandIn.EnterScene(scene);
            StandInGround();
        }

        // Ground flat on the world layer, as a stage's open field is: 400 m square, its top at height 0.
        public static void StandInGround()
        {
            var ground = new GameObject("Ground");
            ground.layer = LayerIndex.world.intVal;
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        }
    }

    // Populates a stage; the stand-in has no monsters or interactables to place, so only the event fires.
    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public static event Action<SceneDirector> onPostPopulateSceneServer;

        internal static void StandInPopulate()
        {
            var go = new GameObject("SceneDirector");
            SceneDirector director = go.AddComponent<SceneDirector>();
            onPrePopulateSceneServer?.Invoke(director);
            onPostPopulateSceneServer?.Invoke(director);
        }
    }

    public static class PauseManager
    {
        public static bool isPaused { get; set; }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public NodeGraph groundNodes;

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }

    public class CombatDirector : MonoBehaviour
    {
        public static readonly ConVar.BoolConVar cvDirectorCombatDisable = new ConVar.BoolConVar("director_combat_disable", false);
    }

    // The game's console: only the commands the plug-in sends are understood.
    public class Console : MonoBehaviour
    {
        private static Console _instance;
        private static readonly Dictionary<string, ConVar.BaseConVar> convars = new Dictionary<string, ConVar.BaseConVar>();

        public static Console instance
        {
            get
            {
                if (!_instance)
                {
                    var go = new GameObject("Console");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<Console>();
                }
                return _instance;
            }
        }

        internal static void StandInRegister(ConVar.BaseConVar convar)
        {
            convars[convar.name] = convar;
        }

        // Enters the title scene with its Main Camera, as the game's title scene holds one.
        public static void StandInEnterTitle()
        {
            StandIn.EnterScene("title");
            new GameObject("Main Camera").AddComponent<Camera>().tag = "MainCamera";
        }

        public ConVar.BaseConVar FindConVar(string name)
        {
            if (name == "run_scene_override" && !convars.ContainsKey(name)) StandInRegister(new ConVar.BaseConVar(name, ""));
            return convars.TryGetValue(name, out ConVar.BaseConVar convar) ? convar : null;
        }

        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            if (string.IsNullOrEmpty(cmd)) return;
            if (cmd.Contains("gamemode ClassicRun"))
            {
                StandIn.EnterScene("lobby");
                var go = new GameObject("PreGameController");
                go.AddComponent<PreGameController>();
            }
            else if (cmd.Trim() == "disconnect")
            {
                if (PreGameController.instance) Destroy(PreGameController.instance.gameObject);
                if (Run.instance) Destroy(Run.instance.gameObject);
                // The session's player masters end with it.
                foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances) Destroy(player.gameObject);
                StandInEnterTitle();
            }
        }
    }

    // The lobby: launching makes the run, enters the stage and spawns the local player's chosen survivor.
    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public void StartLaunch()
        {
            ConVar.BaseConVar sceneOverride = Console.instance.FindConVar("run_scene_override");
            string scene = sceneOverride != null && !string.IsNullOrEmpty(sceneOverride.GetString()) ? sceneOverride.GetString() : "golemplains";
            Run.StandInEnterStage(scene);
            var runObject = new GameObject("Run");
            DontDestroyOnLoad(runObject);
            runObject.AddComponent<Run>();

            LocalUser user = LocalUserManager.GetFirstLocalUser();
            SurvivorDef survivor = user.currentNetworkUser?.survivorPreference ?? user.userProfile.survivorPreference;
            GameObject bodyPrefab = survivor ? survivor.bodyPrefab : BodyCatalog.FindBodyPrefab("CommandoBody");
            // Both parts are there when the master wakes, as on the game's player master prefab.
            var masterObject = new GameObject("PlayerMaster", typeof(PlayerCharacterMasterController), typeof(CharacterMaster));
            DontDestroyOnLoad(masterObject);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            master.SpawnBody(Vector3.zero, Quaternion.identity);
            Destroy(gameObject);
        }
    }
}

namespace RoR2.ConVar
{
    public class BaseConVar
    {
        public readonly string name;
        private string stringValue;

        public BaseConVar(string name, string defaultValue)
        {
            this.name = name;
            stringValue = defaultValue;
        }

        public void SetString(string newValue)
        {
            stringValue = newValue ?? "";
        }

        public string GetString()
        {
            return stringValue;
        }
    }

    public class BoolConVar : BaseConVar
    {
        public BoolConVar(string name, bool defaultValue) : base(name, defaultValue ? "1" : "0")
        {
            Console.StandInRegister(this);
        }

        public void SetBool(bool newValue)
        {
            SetString(newValue ? "1" : "0");
        }
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum HullMask
    {
        Human = 1,
    }

    // Walkable points of a stage; the stand-in stages have none unless a host adds them.
    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex
        {
            public int nodeIndex;

            public NodeIndex(int nodeIndex)
            {
                this.nodeIndex = nodeIndex;
            }
        }

        public readonly List<Vector3> nodePositions = new List<Vector3>();

        /// <summary>
        /// The hullMask argument is ignored here, so every node in range is returned; the game's
        /// graph leaves out nodes that are forbidden to the given hull.
        /// </summary>
        public List<NodeIndex> FindNodesInRange(Vector3 position, float minRange, float maxRange, HullMask hullMask)
        {
            var result = new List<NodeIndex>();
            for (int i = 0; i < nodePositions.Count; i++)
            {
                float d = Vector3.Distance(position, nodePositions[i]);
                if (d >= minRange && d <= maxRange) result.Add(new NodeIndex(i));
            }
            return result;
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            bool ok = nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodePositions.Count;
            position = ok ? nodePositions[nodeIndex.nodeIndex] : Vector3.zero;
            return ok;
        }
    }
}

namespace RoR2
{
    // The stage's pickups and the drop pod; the stand-in stages spawn none, they exist to be found and cleared.
    public class SurvivorPodController : MonoBehaviour
    {
    }

    public class GenericPickupController : MonoBehaviour
    {
    }

    public class PickupDropletController : MonoBehaviour
    {
    }

    public class MoneyPickup : MonoBehaviour
    {
    }
}
