/*
 * Runs one fighter's resource and progression rules on the server and its visuals and controls on
 * each client. On the server, FixedUpdate runs ServerStart once on the first step where the body
 * is alive, then ticks Ki, mastery XP and Zenkai in that order and hands the step to the fighter's
 * own serverTick. Server values are written into buff counts on the body (Ki, per-form mastery, XP
 * progress, Zenkai), which every client reads back through GohanBuffs. Per-run progress lives in a
 * GohanRunData on the master. On clients, Update rebuilds the aura when the shown form changes,
 * shows popups and, for the local player with authority, reads keys and tracks a queued ultimate.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using EntityStates;
using GohanMod.Modules;
using GohanMod.Effects;

namespace GohanMod.Components
{
    // Finds the body and weapon EntityStateMachines on the fighter and runs the Ki / mastery / Zenkai bookkeeping for it.
    public class GohanController : MonoBehaviour
    {
        /// <summary>
        /// Holds only enabled controllers: OnEnable adds and OnDisable removes.
        /// </summary>
        public static readonly List<GohanController> instances = new List<GohanController>();

        public CharacterBody body { get; private set; }
        public EntityStateMachine bodyMachine { get; private set; }
        public EntityStateMachine weaponMachine { get; private set; }
        private ModelLocator modelLocator;

        private GohanRunData runData;
        private float zenkaiTimer;
        private bool serverStarted;

        public readonly Dictionary<string, int> guardByMachine = new Dictionary<string, int>();
        /// <summary>
        /// SetFlying refuses to start flight while Time.time is below this value; nothing in this
        /// class sets it.
        /// </summary>
        public float flightLockoutUntil;

        // server-side running Ki, pushed to the body buff everyone reads
        private float serverKi = -1f;
        /// <summary>
        /// Time.fixedTime of the last melee Ki refund, so several hits landing in the same physics
        /// step refund only once.
        /// </summary>
        private float lastMeleeKiTime = -1f;

        // server: last time the body dealt damage. Time-based mastery XP only ticks while fighting.
        private float lastDamageDealtTime = -100f;
        /// <summary>
        /// ServerTickMastery treats the body as fighting for 3 seconds after this; the -100 start
        /// value means it is not fighting at spawn.
        /// </summary>
        public void NoteDamageDealtServer() { lastDamageDealtTime = Time.time; }

        // Visuals
        private GameObject auraRoot;
        /// <summary>
        /// Last aura index built (-1 for none); UpdateVisuals rebuilds only when its choice differs
        /// from this.
        /// </summary>
        private int visualForm = -1;
        private bool chargeVisual;
        /// <summary>
        /// Counts down from 0.25 after each SetChargingVisual(true), so the charge aura lingers
        /// briefly after charging is switched off.
        /// </summary>
        private float chargeVisualTimer;

        // client-side procedural animation state
        internal Vector3 animLastPos;
        internal float animSpeed;

        // hand attachments
        private Transform handL, handR, chest;
        /// <summary>
        /// FindBones searches once until InvalidateBones clears this.
        /// </summary>
        private bool bonesSearched;

        // client-side popups
        private readonly int[] seenMastery = new int[10];
        private int seenZenkai = -1;
        /// <summary>
        /// The first UpdatePopups only records baselines, so levels the body already has do not
        /// raise popups.
        /// </summary>
        private bool popupsPrimed;

        // ultimate guard bookkeeping
        private bool serverUltimate;
        /// <summary>
        /// Built lazily from each form's ultimate factory; ServerUltimateRunning matches the weapon
        /// state's type against it.
        /// </summary>
        private HashSet<System.Type> ultimateTypes;
        /// <summary>
        /// Client-side flag set by TryUltimate and cleared by TrackUltimate once the weapon machine
        /// is idle again.
        /// </summary>
        private bool ultimateRunning;
        /// <summary>
        /// The state instance handed to the weapon machine, kept until it is seen running or 0.5 s
        /// pass.
        /// </summary>
        private EntityState ultimatePending;
        private float ultimateQueuedAt;

        // ---------- public accessors ----------
        public FighterDef Def => Fighters.Get(body);
        public int CurrentForm => GohanBuffs.GetForm(body);
        public int Ki => GohanBuffs.GetKi(body);
        public float MaxKi => GohanKi.GetMax(body);

        private void Awake()
        {
            // Machines are matched by customName; if none is named "Body" or "Weapon", the field
            // stays null and the callers check for that.
            body = GetComponent<CharacterBody>();
            modelLocator = GetComponent<ModelLocator>();
            foreach (var machine in GetComponents<EntityStateMachine>())
            {
                if (machine.customName == "Body") bodyMachine = machine;
                else if (machine.customName == "Weapon") weaponMachine = machine;
            }
        }

        private void OnEnable() { instances.Add(this); }
        private void OnDisable() { instances.Remove(this); }

        private void OnDestroy()
        {
            // Destroys the aura built by BuildAura.
            if (auraRoot) Destroy(auraRoot);
        }

        // ---------- server ----------
        private void ServerStart()
        {
            // Set before anything else so FixedUpdate calls ServerStart only once for this
            // component.
            serverStarted = true;
            // Run data sits on the master, so levels, XP and Zenkai carry over when the body is
            // replaced.
            runData = GohanRunData.Get(body.master);
            if (runData)
            {
                // first run started after a death: roll Zenkai once
                if (runData.deaths > runData.deathsConsumed)
                {
                    // Consumes every death since the last start at once: with deaths 2 and
                    // deathsConsumed 0, one Zenkai is granted and both counters end at 2.
                    runData.deathsConsumed = runData.deaths;
                    if (GohanConfig.Zenkai.Value) runData.zenkai++;
                }
                PushMastery();
                body.SetBuffCount(GohanBuffs.Zenkai.buffIndex, runData.zenkai);
            }
            // Each start fills Ki to the current maximum.
            serverKi = GohanKi.GetMax(body);
            PushKi();
        }

        public void OnServerDeath()
        {
            // Only counted here; ServerStart turns unconsumed deaths into a Zenkai stack.
            if (runData) runData.deaths++;
        }

        // adds Ki on the server (melee hits, Ki charge) and pushes it to the buff everyone reads
        public void AddKiServer(float amount)
        {
            if (!NetworkServer.active || !body) return;
            // The -1 start value marks serverKi as unset, so a call arriving before ServerStart
            // seeds it from the buff.
            if (serverKi < 0f) serverKi = GohanBuffs.GetKi(body);
            serverKi = Mathf.Clamp(serverKi + amount, 0f, GohanKi.GetMax(body));
            PushKi();
        }

        // every landed melee hit restores a slice of max Ki
        public void OnMeleeConnectServer()
        {
            if (Mathf.Approximately(lastMeleeKiTime, Time.fixedTime)) return;   // one refund per hit frame
            lastMeleeKiTime = Time.fixedTime;
            // The refund is a percent of max Ki divided by attack speed, with speeds below 1
            // treated as 1: max 100, 5 percent and attack speed 2 give 100 * 5 / 100 / 2 = 2.5 Ki.
            AddKiServer(GohanKi.GetMax(body) * GohanConfig.MeleeKiPercent.Value / 100f / Mathf.Max(1f, body.attackSpeed));
        }

        private void PushKi()
        {
            // The buff holds whole Ki only, so fractions stay in serverKi; the small epsilon lets
            // a value like 2.99995 floor to 3.
            int wanted = Mathf.FloorToInt(serverKi + 0.0001f);
            // Writes only when the count differs.
            if (body.GetBuffCount(GohanBuffs.Ki) != wanted) body.SetBuffCount(GohanBuffs.Ki.buffIndex, wanted);
        }
        /// <summary>
        /// Returns false on a client, on a dead or missing body, for an out-of-range form, or for a
        /// locked form or one tried with under 1 Ki; form 0 skips the lock and Ki checks.
        /// </summary>
        public bool TrySetFormServer(int form)
        {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return false;
            var def = Def;
            if (def == null || def.formBuffs == null || form < 0 || form >= def.forms.Length) return false;

            if (form != 0)
            {
                if (!GohanKi.IsUnlocked(body, form)) return false;
                if (Ki < 1) return false;                          // transforming costs one full Ki point
            }

            // Starts at 1 because form 0 has no buff; afterwards only the target form's buff is
            // present, or none for form 0.
            for (int i = 1; i < def.formBuffs.Length; i++)
            {
                var buff = def.formBuffs[i];
                if (!buff) continue;
                bool wanted = i == form;
                bool has = body.HasBuff(buff);
                if (wanted && !has) body.AddBuff(buff);
                else if (!wanted && has) body.RemoveBuff(buff);
            }

            // A form's first use sets its level to 1, which UpdatePopups reads as first use and
            // does not announce.
            if (runData && form != 0 && runData.level[form] <= 0) { runData.level[form] = 1; PushMastery(); }
            return true;
        }

        private void FixedUpdate()
        {
            // Nothing runs on clients or while the body is dead.
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return;
            if (!serverStarted) ServerStart();

            float dt = Time.fixedDeltaTime;
            ServerTickKi(dt);
            ServerTickMastery(dt);
            ServerTickZenkai(dt);

            // Runs after the shared ticks, so the fighter's hook sees this step's Ki, mastery and
            // Zenkai.
            Def?.serverTick?.Invoke(this, dt);
        }

        private bool ServerUltimateRunning()
        {
            // Treats null, the machine's main state, or a skill state with an activator slot as
            // idle and clears the latch.
            var state = weaponMachine ? weaponMachine.state : null;
            if (state == null || state.GetType() == weaponMachine.mainStateType.stateType
                || (state is BaseSkillState skill && skill.activatorSkillSlot))
            {
                return serverUltimate = false;
            }
            // Decided only on the first non-idle check; the latched result holds until the machine
            // is idle again, so states chained after an ultimate still count.
            if (!serverUltimate)
            {
                if (ultimateTypes == null)
                {
                    // Each factory is called once to make a throwaway state just to learn its
                    // type.
                    ultimateTypes = new HashSet<System.Type>();
                    var def = Def;
                    if (def != null && def.forms != null)
                        foreach (var f in def.forms)
                            if (f != null && f.ultimate != null && f.ultimate.create != null) ultimateTypes.Add(f.ultimate.create().GetType());
                }
                serverUltimate = ultimateTypes.Contains(state.GetType());
            }
            return serverUltimate;
        }

        private void ServerTickKi(float dt)
        {
            int form = CurrentForm;
            float max = GohanKi.GetMax(body);
            // Net Ki per second before flight and ultimate adjustments.
            float net = GohanKi.Regen(body) - GohanKi.FormDrain(body, form);

            if (bodyMachine && bodyMachine.state is States.Flight)
            {
                float drain = body.isSprinting ? GohanConfig.FlightBoostDrainPercent.Value : GohanConfig.FlightDrainPercent.Value;
                // Flight drains a percent of max Ki per second, the sprint value while boosting:
                // max 100 with 2 percent costs 2 Ki per second.
                net -= max * drain / 100f;
            }

            // no net Ki drain and no forced power-down while an ultimate is running
            bool inUltimate = ServerUltimateRunning();
            if (inUltimate) net = Mathf.Max(0f, net);

            // Rates are per second, so they are scaled by the step length.
            AddKiServer(net * dt);

            // A non-base form that runs out of Ki drops to base with an impact effect and sound,
            // unless an ultimate is running.
            if (form != 0 && serverKi <= 0f && !inUltimate)
            {
                TrySetFormServer(0);
                GohanEffects.Spawn(GohanEffects.HeavyImpact, body.corePosition, Quaternion.identity, 2f, true);
                GohanEffects.SoundServer(GohanEffects.PowerDownSound, gameObject);
            }
        }

        // in co-op the XP pool is scaled down as the group grows
        private float MultiplayerXpScale()
        {
            int players = PlayerCharacterMasterController.instances.Count;
            return Mathf.Pow(0.8f, Mathf.Max(0, players - 1));
        }

        public void AddMasteryXpServer(float rawXp)
        {
            if (!NetworkServer.active || !runData || rawXp <= 0f) return;
            int form = CurrentForm;
            var def = Def;
            // XP goes to the current form and is divided by its XpCost: raw 10, cost 2 and two
            // players give 10 / 2 * 0.8 = 4.
            float cost = def != null ? def.Form(form).XpCost : 1f;
            float xp = rawXp / cost * MultiplayerXpScale();
            int leveled = runData.AddXp(form, xp);
            if (leveled > 0)
            {
                PushMastery();
                GohanEffects.SoundServer(GohanEffects.LevelUpSound, gameObject);
                // Stats are recalculated only when a level was gained.
                body.RecalculateStats();
            }

            // fractional progress rides in a 0..100 buff so the client can draw a bar
            int progress = Mathf.FloorToInt(runData.Progress(form) * 100f);
            // Progress 0.456 becomes 45; written only when it changes.
            if (body.GetBuffCount(GohanBuffs.XpProgress) != progress) body.SetBuffCount(GohanBuffs.XpProgress.buffIndex, progress);
        }

        private void ServerTickMastery(float dt)
        {
            // not the safe room
            if (SceneCatalog.mostRecentSceneDef && SceneCatalog.mostRecentSceneDef.baseSceneName == "bazaar") return;

            // With this option off, time XP ticks on every step outside the bazaar.
            if (GohanConfig.CombatOnlyTimeXp.Value)
            {
                // Fighting means damage was dealt within the last 3 seconds.
                bool fighting = Time.time - lastDamageDealtTime < 3f;
                // Charging Ki, or flying with almost no movement input, stops time XP here even
                // while fighting.
                bool doingMastery = (bodyMachine && (bodyMachine.state is States.KiCharge
                    || (bodyMachine.state is States.Flight && body.inputBank && body.inputBank.moveVector.sqrMagnitude < 0.01f)));
                if (!fighting || doingMastery) return;
            }
            AddMasteryXpServer(GohanConfig.MasteryXpPerSecond.Value * dt);
        }

        private void PushMastery()
        {
            if (!runData) return;
            // Walks the Mastery buff list and indexes runData.level by the same index, so the list
            // must not be longer than 10.
            for (int i = 0; i < GohanBuffs.Mastery.Length; i++)
            {
                if (body.GetBuffCount(GohanBuffs.Mastery[i]) != runData.level[i])
                    body.SetBuffCount(GohanBuffs.Mastery[i].buffIndex, runData.level[i]);
            }
        }

        private void ServerTickZenkai(float dt)
        {
            if (!GohanConfig.Zenkai.Value || !runData) return;
            // Low means in combat and under 20 percent combined health; any step that is not low
            // resets the timer.
            bool low = !body.outOfCombat && body.healthComponent.combinedHealthFraction < 0.20f;
            zenkaiTimer = low ? zenkaiTimer + dt : 0f;
            // Needs 30 unbroken seconds of low health: 29 seconds, then one step out of combat,
            // starts the count again.
            if (zenkaiTimer >= 30f)
            {
                zenkaiTimer = 0f;
                runData.zenkai++;
                body.SetBuffCount(GohanBuffs.Zenkai.buffIndex, runData.zenkai);
                GohanEffects.SoundServer(GohanEffects.ZenkaiSound, gameObject);
            }
        }

        // ---------- client ----------
        private void Update()
        {
            // Visuals, animation and popups run for every copy of the body; input only for the
            // locally controlled player.
            if (!body) return;
            UpdateVisuals();
            GohanModelSwap.UpdateAnimator(this);
            UpdatePopups();

            if (body.hasEffectiveAuthority && body.isPlayerControlled)
            {
                TrackUltimate();
                HandleInput();
            }
        }

        public static bool Pressed(BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> entry)
        {
            // A shortcut bound to KeyCode.None never counts as pressed; IsDown checks the full
            // shortcut, modifiers included.
            return entry != null && entry.Value.MainKey != KeyCode.None && entry.Value.IsDown();
        }

        public static bool Held(BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> entry)
        {
            // Checks only the main key, so modifiers are ignored while holding.
            return entry != null && entry.Value.MainKey != KeyCode.None && Input.GetKey(entry.Value.MainKey);
        }

        // every form-changing key is dead while the game is paused or while the UI has focus
        public static bool InputBlocked()
        {
            if (PauseManager.isPaused) return true;
            var user = LocalUserManager.GetFirstLocalUser();
            return user != null && user.isUIFocused;
        }

        /// <summary>
        /// Uses `is`, so any state deriving from GenericCharacterMain counts as free.
        /// </summary>
        private bool BodyFree => bodyMachine && bodyMachine.state is EntityStates.GenericCharacterMain;

        private void HandleInput()
        {
            // The else-if chain below handles at most one key per frame, in the order transform,
            // power down, ultimate, flight.
            if (InputBlocked() || !bodyMachine || !body.healthComponent || !body.healthComponent.alive) return;
            var def = Def;
            if (def == null) return;

            if (Pressed(GohanConfig.TransformKey))
            {
                // next form in the fixed order
                int wanted = CurrentForm + 1;
                // Forms go up by one with no wrap; pressing in the last form fails with the error
                // sound.
                bool exists = wanted < def.forms.Length;
                bool can = exists && GohanKi.IsUnlocked(body, wanted) && Ki >= 1 && BodyFree;
                if (can)
                {
                    // A form whose mastery is still 0 has never been used, so its first
                    // transformation plays as a cinematic.
                    bool firstTime = GohanKi.MasteryLevel(body, wanted) <= 0;
                    bodyMachine.SetInterruptState(new States.TransformState { targetForm = wanted, cinematic = firstTime }, InterruptPriority.Skill);
                }
                else
                {
                    Util.PlaySound("Play_UI_insufficient_funds", gameObject);
                    if (exists && !GohanKi.IsUnlocked(body, wanted))
                    {
                        // Levels still missing for the unlock: an unlock at 10 with total mastery
                        // 7 shows "3 more mastery levels".
                        int need = def.forms[wanted].unlockMastery.Value - GohanKi.TotalMastery(body);
                        KiHudBar.Popup($"{def.forms[wanted].displayName} unlocks in {need} more mastery level{(need == 1 ? "" : "s")}", Color.gray);
                    }
                }
            }
            else if (Pressed(GohanConfig.PowerDownKey) && CurrentForm != 0 && BodyFree)
            {
                // Power-down reuses TransformState with target 0 and no Ki check on this side.
                bodyMachine.SetInterruptState(new States.TransformState { targetForm = 0 }, InterruptPriority.Skill);
            }
            else if (Pressed(GohanConfig.UltimateKey) && BodyFree)
            {
                TryUltimate();
            }
            else if (Pressed(GohanConfig.FlightKey) && BodyFree)
            {
                // Toggles flight based on whether the body state is Flight right now.
                SetFlying(bodyMachine, !(bodyMachine.state is States.Flight));
            }
        }

        // tracks whether the ultimate queued on the weapon machine is still running
        private void TrackUltimate()
        {
            // Uses the same idle test as ServerUltimateRunning, applied to the local weapon
            // machine.
            if (!ultimateRunning) return;
            var state = weaponMachine ? weaponMachine.state : null;
            if (ultimatePending != null)
            {
                // Until the queued state is seen running, an idle machine does not clear the flag;
                // after 0.5 s the wait is dropped.
                if (ReferenceEquals(state, ultimatePending)) ultimatePending = null;   // the queued one has started
                else if (Time.time - ultimateQueuedAt > 0.5f) ultimatePending = null;  // it never did: the claim lost the arbitration
                else return;                                                           // still waiting for it to start
            }
            if (state == null || state.GetType() == weaponMachine.mainStateType.stateType
                || (state is BaseSkillState done && done.activatorSkillSlot))
            {
                ultimateRunning = false;     // the ultimate has ended
            }
        }

        private void TryUltimate()
        {
            // Refreshes the flag first so an ultimate that already ended does not block a new one.
            TrackUltimate();
            if (ultimateRunning) return;
            var def = Def;
            var ult = def != null ? def.Form(CurrentForm).ultimate : null;
            if (ult == null || !weaponMachine) { Util.PlaySound("Play_UI_insufficient_funds", gameObject); return; }

            // Ki is checked here before any state is created.
            if (!KiCost.CanAfford(body, ult.cost))
            {
                Util.PlaySound("Play_UI_insufficient_funds", gameObject);
                KiHudBar.Popup("Not enough Ki!", new Color(0.6f, 0.8f, 1f));
                return;
            }
            var state = ult.create();
            // Ultimates queue at PrioritySkill, one step above the Skill priority used for
            // transforms; if the machine refuses, nothing is recorded.
            if (!weaponMachine.SetInterruptState(state, InterruptPriority.PrioritySkill)) return;
            ultimateRunning = true;
            ultimatePending = state;
            ultimateQueuedAt = Time.time;
        }

        public static void SetFlying(EntityStateMachine machine, bool fly)
        {
            // Static so it can be driven from any machine; the lockout applies only if that object
            // has a GohanController.
            if (!machine) return;
            var gc = machine.GetComponent<GohanController>();
            if (fly && gc && Time.time < gc.flightLockoutUntil)
            {
                Util.PlaySound("Play_UI_insufficient_funds", machine.gameObject);
                return;
            }
            // Flying is switched by swapping the machine's main state type between Flight and
            // GohanMain.
            machine.mainStateType = fly ? new EntityStates.SerializableEntityStateType(typeof(States.Flight))
                                         : new EntityStates.SerializableEntityStateType(typeof(States.GohanMain));
            if (fly)
            {
                // flight started: launch sound and burst at the feet
                Util.PlaySound("Play_loader_shift_release", machine.gameObject);
                var body = machine.GetComponent<CharacterBody>();
                if (body) GohanEffects.Spawn(GohanEffects.JumpBurst, body.footPosition, Quaternion.identity, 1f, true);
            }
            // Only a machine already in a main-type state moves to the new main state now; any
            // other state keeps running, and the swapped type applies once the machine next
            // returns to main.
            if (machine.state is EntityStates.GenericCharacterMain) machine.SetNextStateToMain();
        }

        // ---------- look ----------
        private void FindBones()
        {
            if (bonesSearched || !modelLocator || !modelLocator.modelTransform) return;
            bonesSearched = true;

            var animator = modelLocator.modelTransform.GetComponent<Animator>();
            // Humanoid rigs give the bones directly; the name search below runs only if either
            // hand is still missing.
            if (animator && animator.isHuman)
            {
                handL = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                handR = animator.GetBoneTransform(HumanBodyBones.RightHand);
                chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            }
            if (handL && handR) return;

            // fallback for odd rigs: walk the hierarchy instead
            foreach (var t in modelLocator.modelTransform.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                // Matches lowercased names such as "hand.l" or "Left_Hand" while skipping finger,
                // thumb and IK bones; the first match for each side wins.
                if (!handL && (n.EndsWith(".l") || n.EndsWith("_l") || n.Contains("left")) && n.Contains("hand") && !n.Contains("finger") && !n.Contains("thumb") && !n.Contains("ik")) handL = t;
                else if (!handR && (n.EndsWith(".r") || n.EndsWith("_r") || n.Contains("right")) && n.Contains("hand") && !n.Contains("finger") && !n.Contains("thumb") && !n.Contains("ik")) handR = t;
                // The chest is filled from names only if the humanoid lookup did not find it.
                if (!chest && (n == "chest" || n.EndsWith("chest"))) chest = t;
            }
        }

        /// <summary>
        /// Clears the cached bones so the next position query searches the current model again.
        /// </summary>
        public void InvalidateBones() { bonesSearched = false; handL = handR = chest = null; }

        // world position of the attack emission (between the hands), biased a little along the aim
        public Vector3 GetHandsPosition(Ray aim)
        {
            FindBones();
            // Uses the midpoint of both hands pushed 0.6 along the aim; without both hands it
            // falls back to 1.4 ahead of the aim origin.
            if (handL && handR)
            {
                Vector3 mid = (handL.position + handR.position) * 0.5f;
                return mid + aim.direction * 0.6f;
            }
            return aim.origin + aim.direction * 1.4f;
        }

        public Vector3 GetHandPosition(bool right, Ray aim)
        {
            FindBones();
            Transform t = right ? handR : handL;
            // A missing hand falls back to 1.2 ahead of the aim origin; a found one is pushed 0.4
            // along the aim.
            if (!t) return aim.origin + aim.direction * 1.2f;
            return t.position + aim.direction * 0.4f;
        }

        public void SetChargingVisual(bool on)
        {
            chargeVisual = on;
            // Only switching on resets the timer, so switching off leaves a short tail.
            if (on) chargeVisualTimer = 0.25f;
        }

        // picks what the model should look like this frame (Super form first, then the ki aura)
        private void UpdateVisuals()
        {
            var def = Def;
            if (def == null) return;

            int form = CurrentForm;
            chargeVisualTimer -= Time.deltaTime;
            bool charging = chargeVisual || chargeVisualTimer > 0f;

            // which form's aura to show (-1: none)
            int show = form != 0 ? form : charging ? 0 : -1;
            if (show == visualForm) return;

            visualForm = show;

            // The old aura is destroyed before a new one is built, so at most one aura object
            // exists.
            if (auraRoot) Destroy(auraRoot);
            auraRoot = null;
            if (show >= 0) BuildAura(def.Form(show));

            // The model swap runs only on frames where the choice changed.
            GohanModelSwap.Apply(this, form);
        }

        private void BuildAura(FormSettings form)
        {
            // Parented to the core transform when there is one, otherwise to this object.
            Transform parent = body.coreTransform ? body.coreTransform : transform;
            auraRoot = new GameObject("GohanAura");
            auraRoot.transform.SetParent(parent, false);
            // sit the aura a little below the core
            auraRoot.transform.localPosition = new Vector3(0f, -0.6f, 0f);

            // The form's aura scale multiplies the sizes and rates of the effects below.
            float k = form.auraScale;

            // rising flames
            var flames = GohanEffects.CreateParticles(auraRoot.transform, "Flames", GohanEffects.FireMaterial, form.auraColor,
                55f * k, 1.6f * k, 0.6f, 4.5f * k, 0.9f * k, true,
                ParticleSystemShapeType.Circle, -0.25f);
            var fShape = flames.shape; fShape.rotation = new Vector3(-90f, 0f, 0f);

            // broad glow
            GohanEffects.CreateParticles(auraRoot.transform, "Glow", GohanEffects.GlowMaterial,
                new Color(form.auraColor.r, form.auraColor.g, form.auraColor.b, 0.5f),
                14f, 4.2f * k, 0.5f, 0.5f, 0.4f, false,
                ParticleSystemShapeType.Sphere, 0f);

            // bright motes drifting upward
            GohanEffects.CreateParticles(auraRoot.transform, "Motes", GohanEffects.GlowMaterial,
                Color.Lerp(form.auraColor, Color.white, 0.5f), 24f * k, 0.25f, 1.1f, 6f, 1.2f * k, true,
                ParticleSystemShapeType.Circle, -0.6f);

            // Lightning and spark flecks are added only for forms with sparks enabled.
            if (form.sparks)
            {
                // lightning arcs over the body
                AuraLightning.Create(auraRoot.transform, form.sparkColor, 1.1f * k, 10f * k);

                // a cloud of tiny sparks too
                GohanEffects.CreateParticles(auraRoot.transform, "SparkFlecks", GohanEffects.GlowMaterial,
                    form.sparkColor, 30f * k, 0.18f, 0.25f, 9f, 0.9f * k, true,
                    ParticleSystemShapeType.Sphere, 0f);
            }

            GohanEffects.CreateLight(auraRoot.transform, form.auraColor, 9f * k, form.IsBase ? 2f : 4f);
        }

        private void UpdatePopups()
        {
            // Popups are shown only to the local controlling player.
            if (!body.hasEffectiveAuthority || !body.isPlayerControlled) return;
            var def = Def;
            if (def == null) return;
            int forms = def.forms.Length;

            int total = GohanKi.TotalMastery(body);
            if (!popupsPrimed)
            {
                for (int i = 0; i < forms; i++) seenMastery[i] = GohanKi.MasteryLevel(body, i);
                seenZenkai = body.GetBuffCount(GohanBuffs.Zenkai);
                popupsPrimed = true;
                return;
            }

            int before = 0;
            // Sums the levels as they stood before this frame, so unlock checks fire only on the
            // frame the total crosses a threshold.
            for (int i = 0; i < forms; i++) before += seenMastery[i];

            for (int i = 0; i < forms; i++)
            {
                int now = GohanKi.MasteryLevel(body, i);
                // Skips a level going from 0 to 1, so a form's first use does not pop up.
                if (now > seenMastery[i] && seenMastery[i] > 0)
                    KiHudBar.Popup($"{def.forms[i].displayName} Mastery Lv {now}", def.forms[i].auraColor);
                seenMastery[i] = now;
            }

            if (!GohanConfig.UnlockAllForms.Value)
            {
                for (int i = 1; i < forms; i++)
                {
                    int needed = def.forms[i].unlockMastery.Value;
                    // Fires only on the crossing frame: with 9 before, 10 now and a threshold of
                    // 10, the unlock shows once.
                    if (before < needed && total >= needed)
                    {
                        KiHudBar.Popup($"{def.forms[i].displayName} Unlocked!", def.forms[i].auraColor);
                        KiHudBar.Popup($"Tap {GohanConfig.TransformKey.Value.MainKey} To Transform!", Color.white);
                        Util.PlaySound("Play_UI_levelUp_player", gameObject);
                    }
                }
            }

            int zen = body.GetBuffCount(GohanBuffs.Zenkai);
            // Any rise in Zenkai stacks shows the popup once and moves the baseline up.
            if (zen > seenZenkai) KiHudBar.Popup("Zenkai Boost Triggered!", new Color(1f, 0.55f, 0.3f));
            seenZenkai = zen;
        }
    }
}
