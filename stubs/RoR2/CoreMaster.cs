// Stand-in for the game's masters and players: character master, inventory, the player controller feeding the input bank, local and network users, summons and AI.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.CharacterAI;
using UnityEngine;

namespace RoR2
{
    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();

        public event Action onInventoryChanged;

        public int GetItemCount(ItemIndex itemIndex)
        {
            return items.TryGetValue(itemIndex, out int count) ? count : 0;
        }

        public int GetItemCount(ItemDef itemDef)
        {
            return itemDef ? GetItemCount(itemDef.itemIndex) : 0;
        }

        /// <summary>
        /// This stub has no server check; the game's GiveItem runs only on the server.
        /// </summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count == 0) return;
            items[itemIndex] = Mathf.Max(0, GetItemCount(itemIndex) + count);
            Changed();
        }

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            if (itemDef) GiveItem(itemDef.itemIndex, count);
        }

        private void Changed()
        {
            onInventoryChanged?.Invoke();
            CharacterMaster master = GetComponent<CharacterMaster>();
            CharacterBody body = master ? master.GetBody() : null;
            if (body) body.MarkAllStatsDirty();
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        private static readonly List<CharacterMaster> instances = new List<CharacterMaster>();

        public GameObject bodyPrefab;
        public bool spawnOnStart;
        [SerializeField]
        private TeamIndex _teamIndex = TeamIndex.Player;
        private GameObject bodyInstanceObject;

        public event Action<CharacterBody> onBodyStart;
        public event Action<CharacterBody> onBodyDeath;
        public event Action<CharacterBody> onBodyDestroyed;

        public Inventory inventory { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController { get; private set; }

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                _teamIndex = value;
                CharacterBody body = GetBody();
                if (body && body.teamComponent) body.teamComponent.teamIndex = value;
            }
        }

        private void Awake()
        {
            inventory = GetComponent<Inventory>();
            if (!inventory) inventory = gameObject.AddComponent<Inventory>();
            playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
        }

        private void OnEnable()
        {
            instances.Add(this);
        }

        private void OnDisable()
        {
            instances.Remove(this);
        }

        private void Start()
        {
            if (spawnOnStart && !bodyInstanceObject) SpawnBody(transform.position, transform.rotation);
        }

        public CharacterBody GetBody()
        {
            return bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        }

        // Makes the body from bodyPrefab with its feet at the position, on this master's team.
        public CharacterBody SpawnBody(Vector3 footPosition, Quaternion rotation)
        {
            // This stub returns the existing body; the game spawns bodies only on the server, and
            // when a body already exists it logs an error and returns null.
            if (bodyInstanceObject) return GetBody();
            if (!bodyPrefab) return null;
            GameObject bodyObject = Instantiate(bodyPrefab, footPosition, rotation);
            bodyObject.SetActive(true);
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (body) bodyObject.transform.position += footPosition - body.footPosition;
            AttachBody(bodyObject);
            return body;
        }

        public void AttachBody(GameObject bodyObject)
        {
            bodyInstanceObject = bodyObject;
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            if (!body) return;
            body.master = this;
            if (body.teamComponent) body.teamComponent.teamIndex = _teamIndex;
            else if (bodyObject.GetComponent<TeamComponent>()) bodyObject.GetComponent<TeamComponent>().teamIndex = _teamIndex;
            if (body.characterDirection) body.characterDirection.forward = bodyObject.transform.forward;
            onBodyStart?.Invoke(body);
        }

        // Swaps the body for the named one in the same place.
        public void TransformBody(string bodyName)
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) return;
            CharacterBody old = GetBody();
            Vector3 foot = old ? old.footPosition : transform.position;
            Quaternion rotation = old ? old.transform.rotation : transform.rotation;
            DestroyBody();
            bodyPrefab = prefab;
            SpawnBody(foot, rotation);
        }

        public void DestroyBody()
        {
            if (!bodyInstanceObject) return;
            CharacterBody body = GetBody();
            GameObject old = bodyInstanceObject;
            bodyInstanceObject = null;
            if (body) onBodyDestroyed?.Invoke(body);
            Destroy(old);
        }

        internal void StandInOnBodyDeath(CharacterBody body)
        {
            if (!body || body.gameObject != bodyInstanceObject) return;
            onBodyDeath?.Invoke(body);
        }
    }

    // The local player's controller: each fixed step it pushes its button buffers (fed by the keyboard or set directly) into the body's input bank.
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private struct ButtonBuffer
        {
            private bool bufferedValue;
            private bool suppressUntilReleased;

            public void Feed(bool held)
            {
                bufferedValue |= held;
            }

            public bool Consume()
            {
                bool value = bufferedValue && !suppressUntilReleased;
                if (!bufferedValue) suppressUntilReleased = false;
                bufferedValue = false;
                return value;
            }
        }

        private struct ButtonBuffers
        {
            public ButtonBuffer skill1;
            public ButtonBuffer skill2;
            public ButtonBuffer skill3;
            public ButtonBuffer skill4;
            public ButtonBuffer interact;
            public ButtonBuffer jump;
            public ButtonBuffer sprint;
            public ButtonBuffer activateEquipment;
            public ButtonBuffer activateKeyItem;
            public ButtonBuffer ping;
        }

        private static readonly List<PlayerCharacterMasterController> _instances = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = _instances.AsReadOnly();

        private ButtonBuffers buttonBuffers;
        private bool keyboardMoved;

        public CharacterMaster master { get; private set; }
        public CharacterBody body => master ? master.GetBody() : null;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
        }

        private void OnEnable()
        {
            _instances.Add(this);
        }

        private void OnDisable()
        {
            _instances.Remove(this);
        }

        // Keyboard stand-in for the game's bindings: mouse buttons, shift and R for the skills, space, ctrl and E.
        private void Update()
        {
            buttonBuffers.skill1.Feed(Input.GetKey(KeyCode.Mouse0));
            buttonBuffers.skill2.Feed(Input.GetKey(KeyCode.Mouse1));
            buttonBuffers.skill3.Feed(Input.GetKey(KeyCode.LeftShift));
            buttonBuffers.skill4.Feed(Input.GetKey(KeyCode.R));
            buttonBuffers.jump.Feed(Input.GetKey(KeyCode.Space));
            buttonBuffers.sprint.Feed(Input.GetKey(KeyCode.LeftControl));
            buttonBuffers.interact.Feed(Input.GetKey(KeyCode.E));
            buttonBuffers.activateEquipment.Feed(Input.GetKey(KeyCode.Q));
        }

        private void FixedUpdate()
        {
            CharacterBody b = body;
            InputBankTest bank = b ? b.inputBank : null;
            if (!bank) return;
            bank.skill1.PushState(buttonBuffers.skill1.Consume());
            bank.skill2.PushState(buttonBuffers.skill2.Consume());
            bank.skill3.PushState(buttonBuffers.skill3.Consume());
            bank.skill4.PushState(buttonBuffers.skill4.Consume());
            bank.interact.PushState(buttonBuffers.interact.Consume());
            bank.jump.PushState(buttonBuffers.jump.Consume());
            bank.sprint.PushState(buttonBuffers.sprint.Consume());
            bank.activateEquipment.PushState(buttonBuffers.activateEquipment.Consume());
            buttonBuffers.activateKeyItem.Consume();
            bank.ping.PushState(buttonBuffers.ping.Consume());
            if (bank.sprint.justPressed) b.isSprinting = !b.isSprinting;

            // WASD relative to the flat aim; left alone when no key is involved, so a host can set moveVector itself.
            float forward = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            float right = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            bool moving = forward != 0f || right != 0f;
            if (moving)
            {
                Vector3 f = Vector3.ProjectOnPlane(bank.aimDirection, Vector3.up).normalized;
                Vector3 r = Vector3.Cross(Vector3.up, f);
                bank.moveVector = Vector3.ClampMagnitude(f * forward + r * right, 1f);
            }
            else if (keyboardMoved)
            {
                bank.moveVector = Vector3.zero;
            }
            keyboardMoved = moving;
        }

        public void RedirectCamera(Vector3 eulerAngles)
        {
            CharacterBody b = body;
            if (b && b.inputBank) b.inputBank.aimDirection = Quaternion.Euler(eulerAngles) * Vector3.forward;
        }
    }

    public class UserProfile
    {
        public SurvivorDef survivorPreference;

        public void SetSurvivorPreference(SurvivorDef survivorDef)
        {
            survivorPreference = survivorDef;
        }
    }

    public class NetworkUser
    {
        public SurvivorDef survivorPreference { get; private set; }

        public void SetSurvivorPreferenceClient(SurvivorDef survivorDef)
        {
            survivorPreference = survivorDef;
        }
    }

    public class LocalUser
    {
        public readonly UserProfile userProfile = new UserProfile();
        public NetworkUser currentNetworkUser { get; internal set; }
        public bool isUIFocused;

        /// <summary>
        /// This stub takes the first player controller in the scene; in the game the controller
        /// comes from this user's network user.
        /// </summary>
        public PlayerCharacterMasterController cachedMasterController =>
            PlayerCharacterMasterController.instances.Count > 0 ? PlayerCharacterMasterController.instances[0] : null;
        public CharacterMaster cachedMaster => cachedMasterController ? cachedMasterController.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public GameObject cachedBodyObject => cachedBody ? cachedBody.gameObject : null;

        public CameraRigController cameraRigController
        {
            get
            {
                CameraRigController first = null;
                foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
                {
                    if (!rig) continue;
                    if (rig.localUserViewer == this) return rig;
                    if (!first) first = rig;
                }
                return first;
            }
        }
    }

    // The stand-in game has one local player, made on first use.
    public static class LocalUserManager
    {
        private static readonly List<LocalUser> users = new List<LocalUser>();
        private static readonly ReadOnlyCollection<LocalUser> readOnlyUsers = users.AsReadOnly();

        public static ReadOnlyCollection<LocalUser> readOnlyLocalUsersList
        {
            get
            {
                Ensure();
                return readOnlyUsers;
            }
        }

        public static event Action<LocalUser> onUserSignIn;

        private static void Ensure()
        {
            if (users.Count > 0) return;
            var user = new LocalUser();
            user.currentNetworkUser = new NetworkUser();
            users.Add(user);
            onUserSignIn?.Invoke(user);
        }

        public static LocalUser GetFirstLocalUser()
        {
            Ensure();
            return users[0];
        }
    }

    // Makes a master from a prefab and spawns its body at the position.
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;

        public CharacterMaster Perform()
        {
            // This stub ignores ignoreTeamMemberLimit and does not make the summoner the minion's
            // owner; the game's Perform runs only on the server, checks the team member limit
            // unless told to ignore it, and links the summon to its summoner.
            if (!masterPrefab) return null;
            GameObject masterObject = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            masterObject.SetActive(true);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            if (!master) return null;
            TeamIndex team = teamIndexOverride ?? (summonerBodyObject ? TeamComponent.GetObjectTeam(summonerBodyObject) : master.teamIndex);
            master.teamIndex = team;
            master.SpawnBody(position, rotation);
            return master;
        }
    }
}

namespace RoR2.CharacterAI
{
    // A monster's brain; the stand-in AI keeps its target and can be switched off, and does not drive the body.
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;

            public void Reset()
            {
                gameObject = null;
            }
        }

        public readonly Target currentEnemy = new Target();

        public void SetBaseAIEnabled(bool newEnabled)
        {
            enabled = newEnabled;
        }
    }
}
