/*
 * Runs the game unattended under environment variables and writes screenshots plus a report.txt
 * into a dbz_autotest folder under the BepInEx root, then quits. TryStart creates the component
 * only when DBZ_AUTOTEST is set, and Start launches two coroutines that share state through
 * fields. Run waits for the title scene and picks a mode: the title diagnostic, a JSON-scripted
 * reel, a two-pass vanilla Commando run, or per-fighter skill, form and ultimate tests. Meanwhile,
 * DriveInputs writes aim, held skill buttons, movement and jumps into the local player's input
 * every frame, using whatever driveBank, pcmc, holdSlot, reelAim and the reel timers currently
 * hold. Unity errors seen by OnLog are counted and reported per fighter or per shot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using EntityStates;
using GohanMod.Components;
using GohanMod.Modules;
using GohanMod.States;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ExpansionManagement;
using RoR2.Navigation;
using RoR2.Skills;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace GohanMod.DebugTools
{
    // Screenshots of every visible state — title, character-select lobby, one
    // fighter — for verifying changes without a human in the loop.
    public class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Text of the whole report; it is rewritten in full to report.txt after each fighter, run
        /// or shot, so a crash still leaves the progress made so far.
        /// </summary>
        private readonly StringBuilder report = new StringBuilder();
        /// <summary>
        /// Details of errors logged since the last per-fighter or per-run Clear; OnLog stops
        /// appending once it passes 20000 characters.
        /// </summary>
        private readonly StringBuilder errors = new StringBuilder();
        private string outDir;
        /// <summary>
        /// Running total of counted errors, never reset; callers record it before a step and
        /// subtract afterwards to get that step's count.
        /// </summary>
        private int errorCount;

        /// <summary>
        /// Seconds a skill button is held in an attack loop; it also sets the default last
        /// screenshot at hold + 0.4 = 3.0 s.
        /// </summary>
        private const float HoldSeconds = 2.6f;
        /// <summary>
        /// Fighter whose damage OnDamageDealt counts, and whose isSprinting flag DriveInputs sets
        /// during scripted sprints.
        /// </summary>
        private CharacterBody watchBody;
        /// <summary>
        /// Hits and damage on the dummy, both zeroed at the start of each attack loop and read when
        /// the loop ends.
        /// </summary>
        private int hitCount;
        private float damageDone;
        /// <summary>
        /// Master of the target dummy; EnsureDummy reuses it while its body is alive and summons a
        /// new one otherwise.
        /// </summary>
        private CharacterMaster dummy;
        /// <summary>
        /// Test spot and lane direction, set by SetupArena or SetReelFrame; arenaDir is also
        /// DriveInputs' last-resort aim when there is neither reelAim nor a dummy body.
        /// </summary>
        private Vector3 arenaPos;
        private Vector3 arenaDir = Vector3.forward;
        /// <summary>
        /// Index into SkillButtons whose button DriveInputs holds each frame; -1 means no skill
        /// button is held.
        /// </summary>
        private int holdSlot = -1;
        /// <summary>
        /// Makes the first lobby wait 20 s instead of 3 s.
        /// </summary>
        private bool firstRun = true;
        /// <summary>
        /// Player controller and input bank that DriveInputs writes to; DriveInputs skips every
        /// frame while driveBank is null, so input driving happens only during attack loops and
        /// reels.
        /// </summary>
        private PlayerCharacterMasterController pcmc;
        private InputBankTest driveBank;

        /// <summary>
        /// Order matches Slots (primary, secondary, utility, special), so a slot index used for
        /// holdSlot maps directly to its button name.
        /// </summary>
        private static readonly string[] SkillButtons = { "skill1", "skill2", "skill3", "skill4" };
        /// <summary>
        /// Private field located by reflection once; if the lookup finds nothing this stays null
        /// and SetButton returns without touching input.
        /// </summary>
        private static readonly FieldInfo ButtonBuffers =
            typeof(PlayerCharacterMasterController).GetField("buttonBuffers",
                BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Every button released each frame in reel mode before the current holds are reapplied, so
        /// nothing stays pressed from an earlier frame.
        /// </summary>
        private static readonly string[] RealButtons =
        {
            "skill1", "skill2", "skill3", "skill4", "interact", "jump", "sprint",
            "activateEquipment", "activateKeyItem", "ping"
        };
        /// <summary>
        /// These four are set once by the static constructor from environment variables and never
        /// change afterwards.
        /// </summary>
        private static readonly string DummyMasterName;
        private static readonly float DummyDistance;
        private static readonly float[] ShotTimes;
        private static readonly string[] Only;

        /// <summary>
        /// Folder for reel frames, DBZ_REEL_OUT or a reel subfolder of outDir; each shot writes
        /// into its own subfolder named by shot id.
        /// </summary>
        private string reelOut;
        private string[] reelOnly = new string[0];
        /// <summary>
        /// Saves one frame in every reelEvery, but files keep the capture index, so with 3 the
        /// names run 00000, 00003, 00006.
        /// </summary>
        private int reelEvery = 1;
        private CharacterBody reelBody;
        /// <summary>
        /// Frame that script coordinates use: reelOrigin is the spot, reelF the forward lane
        /// direction and reelR its horizontal right; see InFrame.
        /// </summary>
        private Vector3 reelOrigin;
        private Vector3 reelF = Vector3.forward;
        private Vector3 reelR = Vector3.right;
        /// <summary>
        /// When set, replaces the dummy as aim target in DriveInputs; it returns a world point
        /// recomputed every frame.
        /// </summary>
        private Func<Vector3> reelAim;
        /// <summary>
        /// The move, jump and hold windows compare against Time.time, which is scaled, so under
        /// slow motion a one-second move lasts longer in real time.
        /// </summary>
        private Vector3 reelMove;
        private float reelMoveUntil;
        private float reelJumpUntil;
        private float reelHoldUntil;
        private bool reelSprint;
        /// <summary>
        /// Camera provider handed to the camera rig, the shot's current camera definition, and that
        /// camera's start time and duration, all read by ReelCameraState.
        /// </summary>
        private ReelCamera reelCam;
        private ReelCamDef camDef;
        private float camT0;
        private float camDur;
        /// <summary>
        /// reelPose turns on pose.jsonl output; reelScript makes DriveInputs release every button
        /// each frame so only holds set by the script stay down.
        /// </summary>
        private bool reelPose;
        private bool reelScript;
        /// <summary>
        /// Enemies summoned for the current shot, the model objects captured right after they spawn
        /// (destroyed separately in ClearReelEnemies), and skill overrides applied by "skill" acts
        /// that the next shot removes.
        /// </summary>
        private readonly List<CharacterMaster> reelEnemies = new List<CharacterMaster>();
        private readonly List<GameObject> reelCorpses = new List<GameObject>();
        private readonly List<(GenericSkill slot, SkillDef skill)> reelOverrides = new List<(GenericSkill slot, SkillDef skill)>();

        /// <summary>
        /// Humanoid bones written per frame by PoseLine; bones the rig lacks are skipped there.
        /// </summary>
        private static readonly HumanBodyBones[] PoseBones =
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest,
            HumanBodyBones.Neck, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg,
            HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg,
            HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot,
            HumanBodyBones.LeftToes, HumanBodyBones.RightToes,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm,
            HumanBodyBones.LeftHand, HumanBodyBones.RightHand,
            HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm,
            HumanBodyBones.LeftIndexProximal, HumanBodyBones.RightIndexProximal,
            HumanBodyBones.LeftLittleProximal, HumanBodyBones.RightLittleProximal
        };

        /// <summary>
        /// Smoothed look target and anchor with their SmoothDamp velocities; camSnap makes the next
        /// evaluation jump straight to the targets, and then it is cleared.
        /// </summary>
        private Vector3 camLook;
        private Vector3 camLookVel;
        private Vector3 camAnchor;
        private Vector3 camAnchorVel;
        /// <summary>
        /// Last average enemy position, kept after all enemies die so camera and aim do not jump;
        /// zero means unset.
        /// </summary>
        private Vector3 lastEnemyCenter;
        private bool camSnap;

        static AutoTest()
        {
            // DBZ_DUMMY names the dummy master, defaulting to LemurianMaster; DBZ_DUMMY_DIST
            // defaults to 8 m and is parsed with invariant culture, so "7.5" works in any locale.
            string dummyName = Environment.GetEnvironmentVariable("DBZ_DUMMY");
            DummyMasterName = !string.IsNullOrEmpty(dummyName) ? dummyName : "LemurianMaster";
            DummyDistance = float.TryParse(Environment.GetEnvironmentVariable("DBZ_DUMMY_DIST"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float dist) ? dist : 8f;
            // DBZ_SHOTS is a comma list of screenshot times; entries that fail to parse become -1
            // and are dropped, so "0.2,x, 1" gives [0.2, 1] and an empty or all-bad list leaves
            // ShotTimes null, which selects the defaults in Loops.
            float[] times = (Environment.GetEnvironmentVariable("DBZ_SHOTS") ?? "").Split(',')
                .Select(x => float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : -1f)
                .Where(v => v >= 0f).ToArray();
            ShotTimes = times.Length != 0 ? times : null;
            // DBZ_SKILLS is a comma list of name fragments used by Wanted; blanks are dropped, so
            // an unset variable yields an empty array meaning everything.
            Only = (Environment.GetEnvironmentVariable("DBZ_SKILLS") ?? "").Split(',')
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }

        public static void TryStart()
        {
            // Nothing is created unless DBZ_AUTOTEST is non-empty; its value also picks the mode
            // read by Run.
            string mode = Environment.GetEnvironmentVariable("DBZ_AUTOTEST");
            if (string.IsNullOrEmpty(mode)) return;
            GameObject go = new GameObject("DBZAutoTest");
            // The object survives scene loads, so the coroutines keep running through title, lobby
            // and stage changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<AutoTest>();
            GohanPlugin.Log.LogWarning("[DBZ] AUTOTEST enabled: " + mode);
        }

        private void Awake()
        {
            // Every file directly in the output folder is deleted at startup; subfolders such as
            // the reel output are left, and each reel shot clears its own images.
            outDir = Path.Combine(Paths.BepInExRootPath, "dbz_autotest");
            Directory.CreateDirectory(outDir);
            foreach (string old in Directory.GetFiles(outDir)) File.Delete(old);
            // The handler is removed in OnDestroy, so a destroyed tester stops counting.
            Application.logMessageReceived += OnLog;
        }

        private void OnDestroy()
        {
            Application.logMessageReceived -= OnLog;
        }

        private void OnLog(string msg, string stack, LogType type)
        {
            // Only errors and exceptions count; warnings and plain logs are ignored.
            if (type != LogType.Error && type != LogType.Exception) return;
            // Messages containing any of these fragments are dropped before counting, so they
            // never affect the error totals in the report.
            if (msg.Contains("ReleasePools") || msg.Contains("ActivityManager")
                || msg.Contains("already been set as ready")
                || msg.Contains("ProBuilder") || msg.Contains("Unable to set gate state")
                || msg.Contains("confine the cursor")) return;
            // The count always rises, but details stop once errors holds 20000 characters; each
            // entry keeps just the first stack line.
            errorCount++;
            if (errors.Length < 20000)
                errors.AppendLine("  [" + type + "] " + msg
                    + "\n    " + (stack != null ? stack.Split('\n').FirstOrDefault() : null));
        }

        private void Start()
        {
            // Both coroutines live as long as this object; DriveInputs never ends and idles while
            // driveBank is null.
            StartCoroutine(Run());
            StartCoroutine(DriveInputs());
        }

        private static int AttackLoops
        {
            // Read from the environment on every access; missing or non-numeric values give 0,
            // which puts TestFighter in single-fire screenshot mode, and the value is clamped to
            // 0..10.
            get
            {
                string v = Environment.GetEnvironmentVariable("DBZ_ATTACKLOOPS");
                return int.TryParse(v, out int n) ? Mathf.Clamp(n, 0, 10) : 0;
            }
        }

        /// <summary>
        /// Unity's overloaded truth test makes this null once the dummy master is destroyed.
        /// </summary>
        private CharacterBody DummyBody => dummy ? dummy.GetBody() : null;

        private IEnumerator DriveInputs()
        {
            // Each frame the order is: aim, release everything in reel mode, hold the skill, then
            // move, sprint and jump. Because the release comes first, holds written later in the
            // same frame win.
            while (true)
            {
                yield return null;
                if (!driveBank) continue;
                CharacterBody target = DummyBody;
                // Aim priority is reelAim, then the dummy's core, then the bare lane direction;
                // targets come back as points and are turned into directions from the aim origin.
                Vector3 aim = reelAim != null ? reelAim() - driveBank.aimOrigin
                    : target ? target.corePosition - driveBank.aimOrigin : arenaDir;
                // Near-zero directions (length under 0.1) are skipped so a normalized zero vector
                // never reaches the input bank; the previous aim stays.
                if (aim.sqrMagnitude > 0.01f)
                    driveBank.aimDirection = aim.normalized;
                if (reelScript)
                {
                    foreach (string button in RealButtons) SetButton(button, false);
                    // Movement is zeroed only once the move window has passed; inside the window
                    // the block below sets it again.
                    if (Time.time >= reelMoveUntil)
                        driveBank.moveVector = Vector3.zero;
                }
                if (holdSlot >= 0) HoldButton(SkillButtons[holdSlot]);

                if (reelMoveUntil > Time.time)
                {
                    driveBank.moveVector = reelMove;
                    // Sprint is both held as a button and forced on the body, and only while a
                    // move window is open.
                    if (reelSprint)
                    {
                        HoldButton("sprint");
                        if (watchBody) watchBody.isSprinting = true;
                    }
                }
                if (reelJumpUntil > Time.time)
                    HoldButton("jump");
            }
        }

        private void HoldButton(string button)
        {
            // Only presses go through here; releases come from the reel-mode loop calling
            // SetButton with false.
            SetButton(button, true);
        }

        // Input is written through the player controller's own button buffers,
        // which feed the body's input bank.
        private void SetButton(string button, bool down)
        {
            // The buffers object is fetched, its named button field changed, and both levels
            // written back with SetValue; that write-back is what makes the change reach the
            // controller if the buffer types are value types. A press also clears the suppress
            // flag so the press is not ignored. A button name with no matching field is skipped.
            if (!pcmc || ButtonBuffers == null) return;
            object buffers = ButtonBuffers.GetValue(pcmc);
            FieldInfo bf = buffers.GetType().GetField(button);
            if (bf == null) return;
            object buf = bf.GetValue(buffers);
            BindingFlags nonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
            buf.GetType().GetField("bufferedValue", nonPublic)?.SetValue(buf, down);
            if (down)
                buf.GetType().GetField("suppressUntilReleased", nonPublic)?.SetValue(buf, false);
            bf.SetValue(buffers, buf);
            ButtonBuffers.SetValue(pcmc, buffers);
        }

        private void OnDamageDealt(DamageReport r)
        {
            // Only damage from the watched fighter to the current dummy body counts, so hits on
            // other monsters are ignored.
            if (!watchBody || r == null || r.attackerBody != watchBody) return;
            if (!r.victimBody || r.victimBody != DummyBody) return;
            hitCount++;
            damageDone += r.damageDealt;
        }

        // An open patch of ground with a clear lane ahead, found among the
        // ground nodes near the spawn.
        private void SetupArena(CharacterBody body)
        {
            // Turns off the combat director and kills existing monsters, then gathers the spawn
            // foot position plus every ground node within 150 m that a human-sized hull can use.
            // Candidates are tried nearest first, with 12 headings 30° apart starting from the
            // fighter's facing, and the first that passes OpenLane wins. If none passes, testing
            // happens at spawn.
            CombatDirector.cvDirectorCombatDisable.SetBool(true);
            ClearMonsters();
            Vector3 start = body.footPosition;
            var candidates = new List<Vector3> { start };
            NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (graph)
                foreach (var node in graph.FindNodesInRange(start, 0f, 150f, HullMask.Human))
                    if (graph.GetNodePosition(node, out Vector3 p)) candidates.Add(p);

            Vector3 facing = body.inputBank
                ? Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up).normalized
                : body.transform.forward;
            // Yaw in degrees from the flat facing: facing (1,0,0) gives Atan2(1,0) = 90°, so
            // headings tried are 90°, 120°, … up to 420°, which is 60°.
            float baseYaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;

            foreach (Vector3 c in candidates.OrderBy(c => (c - start).sqrMagnitude))
            {
                for (int i = 0; i < 12; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, baseYaw + i * 30f, 0f) * Vector3.forward;
                    if (!OpenLane(c, dir)) continue;
                    arenaPos = c;
                    arenaDir = dir;
                    // The count printed is the total candidate list, not how many were tested
                    // before the match.
                    report.AppendLine($"   arena: {(c - start).magnitude:0} m from spawn ({candidates.Count} spots tried at most)");
                    return;
                }
            }
            arenaPos = start;
            arenaDir = facing.sqrMagnitude > 0.1f ? facing : Vector3.forward;
            report.AppendLine("   arena: NO open lane found, testing at spawn");
        }

        // No walls ahead or behind at body heights, no roof, and level ground
        // along the lane.
        private static bool OpenLane(Vector3 foot, Vector3 dir)
        {
            // The lane is clear when nothing in the world layer lies within 24 m ahead or 7 m
            // behind at heights 0.7, 1.5 and 2.6 m, and nothing lies within 12 m overhead.
            int mask = LayerIndex.world.mask;
            foreach (float height in new[] { 0.7f, 1.5f, 2.6f })
            {
                if (Physics.Raycast(foot + Vector3.up * height, dir, 24f, mask)
                    || Physics.Raycast(foot + Vector3.up * height, -dir, 7f, mask))
                    return false;
            }
            if (Physics.Raycast(foot + Vector3.up * 0.5f, Vector3.up, 12f, mask)) return false;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // Ground check: rows from 4 m behind to 18 m ahead every 2 m (12 rows) times three
            // lateral offsets gives 36 downward rays from 3 m up. Each must hit within 6 m and
            // land within 0.7 m of the foot height, so a 1 m step anywhere in the grid rejects the
            // spot.
            for (float along = -4f; along <= 18f; along += 2f)
            {
                foreach (float across in new[] { -2.5f, 0f, 2.5f })
                {
                    if (!Physics.Raycast(foot + dir * along + side * across + Vector3.up * 3f, Vector3.down,
                            out RaycastHit hit, 6f, mask)
                        || Mathf.Abs(hit.point.y - foot.y) > 0.7f)
                        return false;
                }
            }
            return true;
        }

        private void ClearMonsters()
        {
            // Enemy teams are snapshotted with ToList so the loop does not walk the live member
            // list while bodies are dying; the dummy is spared and dead bodies are skipped.
            TeamIndex[] buckets = { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void };
            foreach (TeamIndex team in buckets)
                foreach (TeamComponent tc in TeamComponent.GetTeamMembers(team).ToList())
                {
                    if (!tc || !tc.body || tc.body == DummyBody) continue;
                    if (tc.body.healthComponent && tc.body.healthComponent.alive)
                        tc.body.healthComponent.Suicide();
                }
        }

        // Puts the fighter back at the arena spot facing down the lane, with
        // nothing else alive and the dummy healed at its post.
        private IEnumerator ResetArena(CharacterBody body)
        {
            // Stops any skill hold, lands the fighter and sends every state machine to its main
            // state, waiting 0.1 s so those changes apply before the teleport. The camera is then
            // turned to pitch 12° and the lane's yaw.
            holdSlot = -1;
            GohanController.SetFlying(EntityStateMachine.FindByCustomName(body.gameObject, "Body"), false);
            ForceMain(body);
            yield return Wait(0.1f);
            TeleportHelper.TeleportBody(body, arenaPos, false);
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            if (body.characterDirection) body.characterDirection.forward = arenaDir;
            if (pcmc)
                pcmc.RedirectCamera(new Vector3(12f, Mathf.Atan2(arenaDir.x, arenaDir.z) * Mathf.Rad2Deg, 0f));
            ClearMonsters();
            // Monsters are cleared before the dummy is checked, so EnsureDummy either repositions
            // the surviving dummy or summons a new one.
            yield return EnsureDummy(body);
        }

        private IEnumerator EnsureDummy(CharacterBody body)
        {
            // The dummy spot is DummyDistance along the lane, raised 3 m and dropped onto ground
            // found within 8 m below; with no ground it stays 3 m above the lane height.
            Vector3 spot = arenaPos + arenaDir * DummyDistance + Vector3.up * 3f;
            if (Physics.Raycast(spot, Vector3.down, out RaycastHit hit, 8f, LayerIndex.world.mask))
                spot = hit.point;
            CharacterBody existing = DummyBody;
            // A living dummy is reused: it is moved back, turned to face the fighter (-arenaDir)
            // and fully healed, so damage from the previous loop does not carry over.
            if (existing && existing.healthComponent && existing.healthComponent.alive)
            {
                TeleportHelper.TeleportBody(existing, spot, false);
                if (existing.characterMotor) existing.characterMotor.velocity = Vector3.zero;
                if (existing.characterDirection) existing.characterDirection.forward = -arenaDir;
                existing.healthComponent.HealFraction(1f, default(ProcChainMask));
            }
            else
            {
                // Falls back from the configured master name to LemurianMaster, then GolemMaster;
                // with none found, dummy stays as it was and DriveInputs aims down the lane.
                GameObject prefab = MasterCatalog.FindMasterPrefab(DummyMasterName)
                    ?? MasterCatalog.FindMasterPrefab("LemurianMaster")
                    ?? MasterCatalog.FindMasterPrefab("GolemMaster");
                if (!prefab)
                {
                    report.AppendLine("   (no dummy master)");
                    yield break;
                }
                dummy = new MasterSummon
                {
                    masterPrefab = prefab,
                    position = spot,
                    rotation = Quaternion.LookRotation(-arenaDir),
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true
                }.Perform();
                if (!dummy) yield break;
                // 2000 BoostHp items make the dummy hard to kill during repeated loops; its AI is
                // switched off only after a 0.6 s wait.
                dummy.inventory.GiveItem(RoR2Content.Items.BoostHp, 2000);
                yield return Wait(0.6f);
                foreach (BaseAI ai in dummy.GetComponents<BaseAI>())
                    ai.SetBaseAIEnabled(false);
            }
            yield return Wait(0.25f);
        }

        private static bool Wanted(string name)
        {
            // An empty DBZ_SKILLS list allows everything; otherwise any fragment found
            // case-insensitively in the name matches. Ultimates are checked as "ULT " + name, so
            // the fragment "ult" selects every ultimate.
            return Only.Length == 0 || Only.Any(o => name.IndexOf(o, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool Busy(EntityStateMachine m)
        {
            // Busy means a state is running that is not the machine's main state type; null
            // machines and empty states count as idle.
            return m && m.state != null && m.state.GetType() != m.mainStateType.stateType;
        }

        // Fires one attack AttackLoops times against the dummy and reports hits,
        // damage and how long each attack took to settle.
        private IEnumerator Loops(CharacterBody body, GohanController ctrl, string label, GenericSkill slot,
            int slotIndex, Func<EntityState> ult, Action<string> done)
        {
            // Each loop resets the arena, refills ki, restores the form if it dropped (noting the
            // loop), resets the slot's cooldown and zeroes the counters. It then either holds the
            // slot's button or, for an ultimate, interrupts the weapon machine with the ult state.
            // Per-loop results go into these lists and are joined into the line passed to done.
            List<int> hits = new List<int>();
            List<float> dmg = new List<float>();
            List<float> secs = new List<float>();
            // Shot names start with the body name minus "Body(Clone)", e.g. "GohanBody(Clone)"
            // gives "Gohan".
            string who = body.name.Replace("Body(Clone)", "");
            EntityStateMachine[] machines = body.GetComponents<EntityStateMachine>();
            int form = ctrl.CurrentForm;
            List<int> dropped = new List<int>();
            List<string> impacts = new List<string>();
            for (int loop = 1; loop <= AttackLoops; loop++)
            {
                yield return ResetArena(body);
                ctrl.AddKiServer(9999f);
                if (ctrl.CurrentForm != form)
                {
                    dropped.Add(loop);
                    ctrl.TrySetFormServer(form);
                    yield return Wait(0.3f);
                }
                if (slot) slot.Reset();
                hitCount = 0;
                damageDone = 0f;
                ImpactProbe.HurtboxHits = ImpactProbe.WorldHits = 0;
                float t0 = Time.unscaledTime;
                float idleSince = -1f;
                // Ultimates have no button, so their hold time is 0 and holdSlot stays -1.
                float hold = slot ? HoldSeconds : 0f;
                float ended = -1f;
                bool started = false;
                if (slot)
                    holdSlot = slotIndex;
                else if (ctrl.weaponMachine)
                    started = ctrl.weaponMachine.SetInterruptState(ult(), InterruptPriority.Death);
                // Default screenshot times are 0.15, 0.6, 1.2 and hold + 0.4 s, which is 3.0 s for
                // skills and 0.4 s for ultimates. Shots are taken in array order, so for an
                // ultimate the fourth fires on the frame after the third.
                float[] shotAt = ShotTimes ?? new[] { 0.15f, 0.6f, 1.2f, hold + 0.4f };
                int shot = 0;
                while (true)
                {
                    yield return null;
                    float elapsed = Time.unscaledTime - t0;
                    // The button is released once the hold time has elapsed.
                    if (holdSlot >= 0 && elapsed >= hold) holdSlot = -1;
                    // A slot counts as started once it has spent stock or its state machine leaves
                    // its main state; for ultimates, started comes from SetInterruptState.
                    if (slot && (slot.stock < slot.maxStock || Busy(slot.stateMachine))) started = true;
                    if (shot < shotAt.Length && elapsed >= shotAt[shot])
                    {
                        // Names look like "Gohan_L_Label_2b": fighter, label, loop number, and a
                        // letter per screenshot.
                        Shot(string.Format("{0}_L_{1}_{2}{3}", who, label, loop, (char)('a' + shot)));
                        shot++;
                    }
                    if (ended < 0f)
                    {
                        // The attack has ended after 0.35 s in which no button is held and no
                        // state machine on the body is busy, and never earlier than 1 s; after 14
                        // s it ends regardless. The loop then runs on for 1.3 s and until every
                        // screenshot is taken, e.g. idle from 2.0 s ends it at about 2.35 s and
                        // the loop stops near 3.65 s.
                        bool idle = holdSlot < 0 && !machines.Any(Busy);
                        idleSince = idle ? (idleSince < 0f ? elapsed : idleSince) : -1f;
                        if ((idle && elapsed - idleSince > 0.35f && elapsed > 1f) || elapsed > 14f)
                            ended = elapsed;
                    }
                    else if (elapsed - ended > 1.3f && shot >= shotAt.Length)
                    {
                        break;
                    }
                }
                // -1 marks an attack that never seemed to start, as opposed to one that started
                // and missed.
                hits.Add(started ? hitCount : -1);
                dmg.Add(damageDone);
                secs.Add(ended);
                // Projectile impacts are logged as hurtbox hits over all impacts, e.g. "3/5", only
                // for loops that had any.
                if (ImpactProbe.HurtboxHits + ImpactProbe.WorldHits > 0)
                    impacts.Add(string.Format("{0}/{1}", ImpactProbe.HurtboxHits,
                        ImpactProbe.HurtboxHits + ImpactProbe.WorldHits));
                holdSlot = -1;
                ForceMain(body);
                yield return Wait(0.3f);
            }
            done("hits [" + string.Join(",", hits)
                + "] dmg [" + string.Join(",", dmg.Select(d => d.ToString("0")))
                + "] secs [" + string.Join(",", secs.Select(d => d.ToString("0.0"))) + "]"
                + (impacts.Count > 0 ? " projectiles on target [" + string.Join(",", impacts) + "]" : "")
                + (dropped.Count > 0 ? " POWERED DOWN before loop " + string.Join(",", dropped) : ""));
        }

        private void Shot(string name)
        {
            // Runs as its own coroutine, so the file is written at the end of the frame, after the
            // caller has moved on.
            StartCoroutine(CaptureJpg(Path.Combine(outDir, name + ".jpg")));
        }

        // Half-size JPG of the finished frame.
        private IEnumerator CaptureJpg(string path)
        {
            // Waits for the frame to finish, grabs it at full size, blits it into a temporary
            // render texture at half size (1920×1080 becomes 960×540), reads that back as RGB24
            // and restores the previous active render texture. A failed write is only logged, and
            // both textures are destroyed either way.
            yield return new WaitForEndOfFrame();
            Texture2D full = ScreenCapture.CaptureScreenshotAsTexture();
            int w = Mathf.Max(1, full.width / 2);
            int h = Mathf.Max(1, full.height / 2);
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            Graphics.Blit(full, rt);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D small = new Texture2D(w, h, TextureFormat.RGB24, false);
            small.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
            small.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            try
            {
                File.WriteAllBytes(path, small.EncodeToJPG(82));
            }
            catch (Exception e)
            {
                GohanPlugin.Log.LogWarning("[DBZ] autotest shot failed: " + e.Message);
            }
            UnityEngine.Object.Destroy(full);
            UnityEngine.Object.Destroy(small);
        }

        private static IEnumerator Wait(float s)
        {
            // Uses unscaled time, so waits are not stretched by slow motion in reels.
            float t = Time.unscaledTime + s;
            while (Time.unscaledTime < t) yield return null;
        }

        private IEnumerator Run()
        {
            string want = Environment.GetEnvironmentVariable("DBZ_AUTOTEST");
            // DBZ_AUTOTEST of "all" selects every fighter; otherwise it is a comma list of keys
            // matched case-insensitively. The reel, title and vanilla modes return before this
            // list is used.
            List<FighterDef> fighters = Fighters.All.Where(d => want == "all"
                || want.Split(',').Any(k => string.Equals(k.Trim(), d.key, StringComparison.OrdinalIgnoreCase))).ToList();
            // Waits up to 120 s for the title scene, then 4 s more before any mode starts.
            float until = Time.unscaledTime + 120f;
            while (Time.unscaledTime < until && SceneManager.GetActiveScene().name != "title")
                yield return null;
            yield return Wait(4f);

            if (want == "reel")
            {
                yield return Reel();
                yield break;
            }

            if (want == "title")
            {
                // Title mode reports the loaded scenes, camera pose, root objects, depth-of-field
                // settings, a ground-distance grid and the title lineup, then takes two
                // screenshots 3 s apart and quits. The wait defaults to 6 s.
                yield return Wait(float.TryParse(Environment.GetEnvironmentVariable("DBZ_TITLEWAIT"), out float titleWait) ? titleWait : 6f);
                Camera cam = Camera.main;
                report.AppendLine(string.Format("   scene {0}, {1} loaded: {2}",
                    SceneManager.GetActiveScene().name, SceneManager.sceneCount,
                    string.Join(",", Enumerable.Range(0, SceneManager.sceneCount).Select(k => SceneManager.GetSceneAt(k).name))));
                report.AppendLine(string.Format("== title: camera {0} pos {1} rot {2} fov {3:0}",
                    cam ? cam.name : "none",
                    cam ? cam.transform.position.ToString("F2") : "",
                    cam ? cam.transform.eulerAngles.ToString("F1") : "",
                    cam ? cam.fieldOfView : 0f));
                foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
                    report.AppendLine(string.Format("   {0} active={1} pos {2}",
                        root.name, root.activeInHierarchy, root.transform.position.ToString("F1")));
                foreach (PostProcessVolume volume in UnityEngine.Object.FindObjectsOfType<PostProcessVolume>())
                {
                    // The shared profile is preferred, falling back to the volume's own profile;
                    // only volumes with depth-of-field settings are reported.
                    PostProcessProfile profile = volume.sharedProfile ? volume.sharedProfile : volume.profile;
                    if (profile && profile.TryGetSettings(out DepthOfField dof))
                        report.AppendLine(string.Format(
                            "   DOF on {0}: enabled={1} focus={2:0.0} aperture={3:0.0} focal={4:0} global={5} weight={6:0.0}",
                            volume.name, dof.enabled.value, dof.focusDistance.value, dof.aperture.value,
                            dof.focalLength.value, volume.isGlobal, volume.weight));
                }
                if (cam)
                {
                    // Casts viewport rays across the lower right of the screen, one row per
                    // vertical step; each cell prints the distance to world geometry in metres, or
                    // "-" if nothing is hit within 200 m.
                    for (float vy = 0.2f; vy <= 0.55f; vy += 0.05f)
                    {
                        StringBuilder row = new StringBuilder(string.Format("   ground vy={0:0.00}:", vy));
                        for (float vx = 0.45f; vx <= 0.96f; vx += 0.1f)
                        {
                            Ray ray = cam.ViewportPointToRay(new Vector3(vx, vy, 0f));
                            row.Append(Physics.Raycast(ray, out RaycastHit hit, 200f, LayerIndex.world.mask)
                                ? string.Format(" {0:0}m", hit.distance) : " -");
                        }
                        report.AppendLine(row.ToString());
                    }
                }
                foreach (TitleLineup lineup in UnityEngine.Object.FindObjectsOfType<TitleLineup>())
                    report.AppendLine("   lineup: " + lineup.Describe());
                Shot("title_0");
                yield return Wait(3f);
                Shot("title_1");
                File.WriteAllText(Path.Combine(outDir, "report.txt"), report + "DONE\n");
                yield return Wait(1f);
                Application.Quit();
                yield break;
            }

            if (Environment.GetEnvironmentVariable("DBZ_VANILLA") == "1")
            {
                // Vanilla mode runs Commando twice, each time starting a classic run, choosing
                // Commando, launching, logging drop-list and rule diagnostics after 8 s, waiting
                // 17 s for errors, then disconnecting back to the title.
                for (int runIndex = 1; runIndex <= 2; runIndex++)
                {
                    // Errors are counted per run by taking the difference against the running
                    // total.
                    int errorsBefore = errorCount;
                    errors.Clear();
                    report.AppendLine(string.Format("== vanilla Commando run {0}", runIndex));
                    RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"", false);
                    until = Time.unscaledTime + 60f;
                    while (Time.unscaledTime < until && !PreGameController.instance)
                        yield return null;
                    yield return Wait(3f);
                    SurvivorDef commando = SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("CommandoBody"));
                    LocalUserManager.GetFirstLocalUser()?.currentNetworkUser?.SetSurvivorPreferenceClient(commando);
                    yield return Wait(2f);
                    if (PreGameController.instance) PreGameController.instance.StartLaunch();
                    yield return Wait(8f);
                    if (RoR2.Run.instance)
                        report.AppendLine(string.Format(
                            "   run: tier1={0} tier2={1} items={2} rulebookItemsOff={3} {4} expansions={5}",
                            RoR2.Run.instance.availableTier1DropList.Count,
                            RoR2.Run.instance.availableTier2DropList.Count,
                            RoR2.Run.instance.availableItems.Count,
                            CountOff(),
                            RuleDiag(),
                            string.Join(",", ExpansionCatalog.expansionDefs
                                .Where(e => RoR2.Run.instance.IsExpansionEnabled(e)).Select(e => e.name))));
                    yield return Wait(17f);
                    report.AppendLine(string.Format("   errors logged: {0}", errorCount - errorsBefore));
                    if (errorCount - errorsBefore > 0) report.Append(errors);
                    File.WriteAllText(Path.Combine(outDir, "report.txt"), report.ToString());
                    RoR2.Console.instance.SubmitCmd(null, "disconnect", false);
                    until = Time.unscaledTime + 60f;
                    while (Time.unscaledTime < until && SceneManager.GetActiveScene().name != "title")
                        yield return null;
                    yield return Wait(3f);
                }
                report.AppendLine("DONE");
                File.WriteAllText(Path.Combine(outDir, "report.txt"), report.ToString());
                yield return Wait(1f);
                Application.Quit();
                yield break;
            }

            // Default mode: each selected fighter is tested in its own run, its error count and
            // details appended, the report saved, and the game disconnected back to the title
            // before the next fighter.
            foreach (FighterDef def in fighters)
            {
                int errorsBefore = errorCount;
                errors.Clear();
                report.AppendLine("== " + def.key);
                yield return TestFighter(def);
                int newErrors = errorCount - errorsBefore;
                report.AppendLine(string.Format("   errors logged: {0}", newErrors));
                if (newErrors > 0) report.Append(errors);
                File.WriteAllText(Path.Combine(outDir, "report.txt"), report.ToString());
                RoR2.Console.instance.SubmitCmd(null, "disconnect", false);
                until = Time.unscaledTime + 60f;
                while (Time.unscaledTime < until && SceneManager.GetActiveScene().name != "title")
                    yield return null;
                yield return Wait(3f);
            }
            report.AppendLine("DONE");
            File.WriteAllText(Path.Combine(outDir, "report.txt"), report.ToString());
            yield return Wait(1f);
            Application.Quit();
        }

        private static int CountOff()
        {
            // Counts item rules whose current choice is named "Off"; -1 means no run or rulebook.
            // Items with no matching "Items." rule are skipped.
            RuleBook book = RoR2.Run.instance ? RoR2.Run.instance.ruleBook : null;
            if (book == null) return -1;
            int off = 0;
            foreach (ItemIndex item in ItemCatalog.allItems)
            {
                RuleDef rule = RuleCatalog.FindRuleDef("Items." + ItemCatalog.GetItemDef(item).name);
                if (rule == null) continue;
                if (book.GetRuleChoice(rule)?.localName == "Off") off++;
            }
            return off;
        }

        private static string RuleDiag()
        {
            RuleBook book = RoR2.Run.instance ? RoR2.Run.instance.ruleBook : null;
            if (book == null) return "no rulebook";
            // Reads the rulebook's private choice array and counts "Items." rules and rules whose
            // chosen option carries an item. It also generates the item mask from a rented
            // ItemMask, which is returned before formatting. The loop stops at the shorter of the
            // array and the catalog.
            Array values = typeof(RuleBook).GetField("ruleValues", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(book) as Array;
            int withItem = 0;
            int itemRules = 0;
            for (int i = 0; values != null && i < values.Length && i < RuleCatalog.ruleCount; i++)
            {
                RuleDef rule = RuleCatalog.GetRuleDef(i);
                if (rule.globalName.StartsWith("Items.")) itemRules++;
                int choice = Convert.ToInt32(values.GetValue(i));
                if (choice >= 0 && choice < rule.choices.Count && rule.choices[choice].itemIndex != ItemIndex.None)
                    withItem++;
            }
            ItemMask mask = ItemMask.Rent();
            book.GenerateItemMask(mask);
            int maskCount = mask.Count;
            ItemMask.Return(mask);
            return string.Format("values={0} catalog={1} itemRules={2} choicesWithItem={3} mask={4}",
                values?.Length, RuleCatalog.ruleCount, itemRules, withItem, maskCount);
        }

        private IEnumerator TestFighter(FighterDef def)
        {
            // Starts a classic run from the title and waits up to 60 s for the lobby; the first
            // lobby of the session gets 20 s to settle, later ones 3 s.
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"", false);
            float until = Time.unscaledTime + 60f;
            while (Time.unscaledTime < until && !PreGameController.instance)
                yield return null;
            if (!PreGameController.instance)
            {
                report.AppendLine("   FAIL: lobby never opened");
                yield break;
            }
            yield return Wait(firstRun ? 20f : 3f);
            firstRun = false;
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            if (def.survivor == null)
            {
                report.AppendLine("   FAIL: no SurvivorDef");
                yield break;
            }
            // The survivor is set both on the profile and over the network user before the
            // selection screenshot and launch.
            user?.userProfile?.SetSurvivorPreference(def.survivor);
            user?.currentNetworkUser?.SetSurvivorPreferenceClient(def.survivor);
            yield return Wait(3f);
            Shot(def.key + "_0_select");
            yield return Wait(0.5f);
            PreGameController.instance.StartLaunch();
            until = Time.unscaledTime + 90f;
            CharacterBody body = null;
            while (Time.unscaledTime < until)
            {
                // Polls the first local user's body for up to 90 s after launch.
                body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
                if (body) break;
                yield return null;
            }
            if (!body)
            {
                report.AppendLine("   FAIL: body never spawned");
                yield break;
            }
            report.AppendLine(string.Format("   body {0} spawned (custom model {1})", body.name, def.hasCustomModel));
            yield return Wait(4f);
            // After spawning, the fighter is taken out of any vehicle it arrived in and moved 14 m
            // along its flat aim direction, unless that direction is near zero.
            if (body.currentVehicle) body.currentVehicle.EjectPassenger(body.gameObject);
            yield return Wait(1.5f);
            Vector3 ahead = body.inputBank
                ? Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up).normalized
                : body.transform.forward;
            if (ahead.sqrMagnitude > 0.1f)
                TeleportHelper.TeleportBody(body, body.footPosition + ahead * 14f, false);
            yield return Wait(1f);
            GohanController ctrl = body.GetComponent<GohanController>();
            if (!ctrl)
            {
                report.AppendLine("   FAIL: no controller");
                yield break;
            }
            watchBody = body;
            bool hitboxesWere = GohanConfig.ShowHitboxes.Value;
            // Attack-loop setup: hitboxes shown, the damage handler removed and re-added so it is
            // attached exactly once across fighters, an arena chosen, and input driving pointed at
            // this body.
            if (AttackLoops > 0)
            {
                GohanConfig.ShowHitboxes.Value = true;
                GlobalEventManager.onServerDamageDealt -= OnDamageDealt;
                GlobalEventManager.onServerDamageDealt += OnDamageDealt;
                SetupArena(body);
                pcmc = body.master ? body.master.playerCharacterMasterController : null;
                driveBank = body.inputBank;
            }
            // Hidden invincibility keeps the fighter alive through the tests.
            body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            Shot(def.key + "_1_spawn");
            // DBZ_SKILLFORM above 0 switches form before the skill tests, so skills are exercised
            // in that form.
            if (int.TryParse(Environment.GetEnvironmentVariable("DBZ_SKILLFORM"), out int skillForm) && skillForm > 0)
            {
                ctrl.AddKiServer(9999f);
                report.AppendLine(string.Format("   skills in form {0}: {1}", skillForm,
                    ctrl.TrySetFormServer(skillForm) ? "ok" : "FAILED"));
                yield return Wait(0.8f);
            }
            GenericSkill[] slots = Slots(body);
            for (int si = 0; si < slots.Length; si++)
            {
                GenericSkill slot = slots[si];
                if (!slot || slot.skillFamily == null) continue;
                // Each wanted variant of each slot is installed as a contextual override, tested,
                // removed, and the body returned to its main states before the next variant.
                foreach (SkillFamily.Variant variant in slot.skillFamily.variants)
                {
                    SkillDef sd = variant.skillDef;
                    if (!Wanted(sd.skillName)) continue;
                    slot.SetSkillOverride(this, sd, GenericSkill.SkillOverridePriority.Contextual);
                    if (AttackLoops > 0)
                    {
                        string res = null;
                        yield return Loops(body, ctrl, sd.skillName, slot, si, null, r => res = r);
                        report.AppendLine("   attack " + sd.skillName + ": " + res);
                    }
                    else
                    {
                        ctrl.AddKiServer(9999f);
                        slot.Reset();
                        bool ok = TryExecute(slot);
                        // Without loops the skill is fired once with full ki and a reset cooldown;
                        // the screenshot comes DBZ_SHOT_DELAY seconds later (default 0.6) and the
                        // rest of 2.8 s is waited out. A delay above 2.8 makes the second wait
                        // negative, which returns at once.
                        float shotDelay = float.TryParse(Environment.GetEnvironmentVariable("DBZ_SHOT_DELAY"),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out float delay) ? delay : 0.6f;
                        yield return Wait(shotDelay);
                        Shot(def.key + "_2_skill_" + sd.skillName);
                        yield return Wait(2.8f - shotDelay);
                        report.AppendLine("   skill " + sd.skillName + ": " + (ok ? "fired" : "DID NOT FIRE"));
                    }
                    slot.UnsetSkillOverride(this, sd, GenericSkill.SkillOverridePriority.Contextual);
                    ForceMain(body);
                    yield return Wait(0.4f);
                }
            }
            // Every form index is set with full ki, photographed after 1.5 s, and reported as ok
            // only if the controller reports that form afterwards.
            for (int si = 0; si < def.forms.Length; si++)
            {
                ctrl.AddKiServer(9999f);
                bool ok = ctrl.TrySetFormServer(si);
                yield return Wait(1.5f);
                Shot(string.Format("{0}_3_form{1}_{2}", def.key, si, def.forms[si].displayName.Replace(' ', '_')));
                report.AppendLine(string.Format("   form {0} {1}: {2}", si, def.forms[si].displayName,
                    ok && ctrl.CurrentForm == si ? "ok" : "FAILED to set"));
                UltimateDef ult = def.forms[si].ultimate;
                // Ultimates are filtered with "ULT " + name, so DBZ_SKILLS fragments can select or
                // skip them.
                if (ult != null && !Wanted("ULT " + ult.name)) ult = null;
                if (ult != null && ctrl.weaponMachine && AttackLoops > 0)
                {
                    string res = null;
                    yield return Loops(body, ctrl, "ULT_" + ult.name.Replace(' ', '_'), null, -1,
                        () => ult.create(), r => res = r);
                    report.AppendLine("   attack ULT " + ult.name + ": " + res);
                }
                else if (ult != null && ctrl.weaponMachine)
                {
                    ctrl.AddKiServer(9999f);
                    ctrl.weaponMachine.SetInterruptState(ult.create(), InterruptPriority.Death);
                    yield return Wait(1.2f);
                    Shot(string.Format("{0}_4_ult{1}_{2}", def.key, si, ult.name.Replace(' ', '_')));
                    yield return Wait(3f);
                    report.AppendLine("   ultimate " + ult.name + ": cast");
                    ForceMain(body);
                    yield return Wait(0.5f);
                }
            }
            // Returns to form 0, stops input driving and restores the hitbox setting and the
            // combat director.
            ctrl.TrySetFormServer(0);
            driveBank = null;
            holdSlot = -1;
            pcmc = null;
            GohanConfig.ShowHitboxes.Value = hitboxesWere;
            CombatDirector.cvDirectorCombatDisable.SetBool(false);
        }

        private static bool TryExecute(GenericSkill slot)
        {
            // An exception from the skill is logged and reported as "DID NOT FIRE" rather than
            // stopping the test.
            try
            {
                return slot.ExecuteIfReady();
            }
            catch (Exception e)
            {
                GohanPlugin.Log.LogError("[DBZ] autotest skill exception: " + e);
                return false;
            }
        }

        private static void ForceMain(CharacterBody body)
        {
            // Queues every state machine on the body for its main state, which ends skills,
            // ultimates and transformations in progress.
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
                machine.SetNextStateToMain();
        }

        private bool ReelWanted(string fighter, string shot)
        {
            // Unlike Wanted, entries must equal a shot id or fighter key (case-insensitive); an
            // empty DBZ_REEL_ONLY allows everything.
            return reelOnly.Length == 0 || reelOnly.Any(o =>
                string.Equals(o, shot, StringComparison.OrdinalIgnoreCase)
                || string.Equals(o, fighter, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Arrays shorter than three are treated as absent.
        /// </summary>
        private static bool Has(float[] v) => v != null && v.Length >= 3;

        // A point given as right/up/forward offsets in the reel's frame.
        private Vector3 InFrame(Vector3 origin, float[] v)
        {
            // Maps [right, up, forward] onto world space; with reelF = (1,0,0), reelR is (0,0,-1),
            // so [2,1,5] from the origin gives origin + (5,1,-2). Missing or short arrays return
            // the origin itself.
            if (!Has(v)) return origin;
            return origin + reelR * v[0] + Vector3.up * v[1] + reelF * v[2];
        }

        private Vector3 Axes(float[] v)
        {
            // Same mapping as InFrame without an origin, used for offsets; missing arrays give
            // zero.
            if (!Has(v)) return Vector3.zero;
            return reelR * v[0] + Vector3.up * v[1] + reelF * v[2];
        }

        // Plays a JSON reel script: title, lobby and scripted shots per fighter,
        // each recorded frame by frame.
        private IEnumerator Reel()
        {
            // An unreadable or malformed script is reported and the game quits at once.
            string path = Environment.GetEnvironmentVariable("DBZ_REEL");
            ReelScript script;
            try
            {
                script = JsonUtility.FromJson<ReelScript>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                report.AppendLine("   FAIL: reel script " + path + ": " + e.Message);
                ReelDone();
                yield break;
            }
            reelOut = Environment.GetEnvironmentVariable("DBZ_REEL_OUT");
            // DBZ_REEL_EVERY below 1 or unparsable becomes 1, and reelScript makes DriveInputs
            // release all buttons each frame from here on.
            reelPose = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBZ_REEL_POSE"));
            reelScript = true;
            if (!int.TryParse(Environment.GetEnvironmentVariable("DBZ_REEL_EVERY"), out reelEvery) || reelEvery < 1)
                reelEvery = 1;
            if (string.IsNullOrEmpty(reelOut)) reelOut = Path.Combine(outDir, "reel");
            reelOnly = (Environment.GetEnvironmentVariable("DBZ_REEL_ONLY") ?? "").Split(',')
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            Directory.CreateDirectory(reelOut);
            report.AppendLine("== reel " + path + " -> " + reelOut + " (only: " + string.Join(",", reelOnly) + ")");
            // The camera provider lives across scene loads and computes each view through
            // ReelCameraState.
            reelCam = new GameObject("DBZReelCamera").AddComponent<ReelCamera>();
            UnityEngine.Object.DontDestroyOnLoad(reelCam.gameObject);
            reelCam.get = ReelCameraState;

            // The title shot needs an id and must pass DBZ_REEL_ONLY.
            if (script.title != null && !string.IsNullOrEmpty(script.title.id) && ReelWanted("title", script.title.id))
                yield return ReelTitle(script.title);

            // A fighter is planned only if its key matches a known fighter and at least one of its
            // shots passes DBZ_REEL_ONLY; with no plan and no lobby shot the reel ends here.
            List<(ReelFighter fighter, FighterDef def)> plan = (script.fighters ?? new ReelFighter[0])
                .Select(f => (fighter: f, def: Fighters.All.FirstOrDefault(d =>
                    string.Equals(d.key, f.key, StringComparison.OrdinalIgnoreCase))))
                .Where(x => x.def != null && x.fighter.shots != null
                    && x.fighter.shots.Any(s => ReelWanted(x.fighter.key, s.id)))
                .ToList();
            bool lobbyWanted = script.lobby != null && !string.IsNullOrEmpty(script.lobby.id)
                && ReelWanted("lobby", script.lobby.id);
            if (plan.Count == 0 && !lobbyWanted)
            {
                ReelDone();
                yield break;
            }

            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"", false);
            float until = Time.unscaledTime + 60f;
            while (Time.unscaledTime < until && !PreGameController.instance)
                yield return null;
            if (!PreGameController.instance)
            {
                report.AppendLine("   FAIL: lobby never opened");
                ReelDone();
                yield break;
            }
            // The lobby gets a fixed 20 s to settle before the lobby shot or the launch.
            yield return Wait(20f);
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            if (lobbyWanted) yield return ReelLobby(script.lobby, user);
            if (plan.Count == 0)
            {
                ReelDone();
                yield break;
            }

            FighterDef first = plan[0].def;
            user?.userProfile?.SetSurvivorPreference(first.survivor);
            user?.currentNetworkUser?.SetSurvivorPreferenceClient(first.survivor);
            // The stage for the launch comes from the first fighter, else the script default; the
            // scene override is cleared once a body exists, so it affects only this launch.
            string stage = !string.IsNullOrEmpty(plan[0].fighter.stage) ? plan[0].fighter.stage : script.stage;
            RoR2.ConVar.BaseConVar sceneOverride = RoR2.Console.instance.FindConVar("run_scene_override");
            if (!string.IsNullOrEmpty(stage)) sceneOverride?.SetString(stage);
            yield return Wait(2f);
            PreGameController.instance.StartLaunch();
            CharacterBody body = null;
            yield return ReelAwaitBody(first, b => body = b);
            sceneOverride?.SetString("");
            if (!body)
            {
                report.AppendLine("   FAIL: body never spawned");
                ReelDone();
                yield break;
            }
            // Player team level is set to 25 for every fighter in the run.
            if (TeamManager.instance) TeamManager.instance.SetTeamLevel(TeamIndex.Player, 25u);

            string arenaScene = null;
            foreach ((ReelFighter rf, FighterDef def) in plan)
            {
                string want = !string.IsNullOrEmpty(rf.stage) ? rf.stage : script.stage;
                // A fighter whose stage differs from the current scene advances the run to that
                // scene, waits up to 60 s for it and waits for the body again; a missing body
                // stops the reel.
                if (!string.IsNullOrEmpty(want) && SceneManager.GetActiveScene().name != want && RoR2.Run.instance)
                {
                    SceneDef sceneDef = SceneCatalog.FindSceneDef(want);
                    if (sceneDef)
                    {
                        RoR2.Run.instance.AdvanceStage(sceneDef);
                        float t = Time.unscaledTime + 60f;
                        while (Time.unscaledTime < t && SceneManager.GetActiveScene().name != want)
                            yield return null;
                        body = null;
                        yield return ReelAwaitBody(Fighters.Get(body) ?? def, b => body = b);
                        if (!body)
                        {
                            report.AppendLine("   FAIL: no body after the stage change");
                            break;
                        }
                    }
                }
                // If the current body is a different fighter, the master is transformed into this
                // one, and the new body is polled for up to 20 s before a 2.5 s settle.
                if (Fighters.Get(body) != def)
                {
                    CharacterMaster master = body.master;
                    master.TransformBody(def.bodyName);
                    body = null;
                    float t = Time.unscaledTime + 20f;
                    while (Time.unscaledTime < t)
                    {
                        CharacterBody candidate = master.GetBody();
                        if (candidate && Fighters.Get(candidate) == def)
                        {
                            body = candidate;
                            break;
                        }
                        yield return null;
                    }
                    if (!body)
                    {
                        report.AppendLine("   FAIL: could not become " + def.key);
                        break;
                    }
                    yield return Wait(2.5f);
                }
                yield return ReelPrepareBody(body);
                // An arena is searched once per scene, so fighters on the same stage share the
                // same spot and frame.
                if (arenaScene != SceneManager.GetActiveScene().name)
                {
                    ReelArena(body);
                    arenaScene = SceneManager.GetActiveScene().name;
                }
                report.AppendLine("== reel " + def.key);
                GohanController ctrl = body.GetComponent<GohanController>();
                foreach (ReelShot shot in rf.shots)
                {
                    if (!ReelWanted(rf.key, shot.id)) continue;
                    int errBefore = errorCount;
                    yield return ReelShotRun(body, ctrl, def, shot);
                    // Errors logged during a shot are reported with it, and the report is saved
                    // after every shot; a dead fighter ends that fighter's shots.
                    if (errorCount > errBefore)
                        report.AppendLine(string.Format("     errors logged: {0}", errorCount - errBefore));
                    File.WriteAllText(Path.Combine(outDir, "report.txt"), report.ToString());
                    if (!body || !body.healthComponent || !body.healthComponent.alive)
                    {
                        report.AppendLine("   FAIL: the fighter died");
                        break;
                    }
                }
                ClearReelEnemies();
            }
            ReelDone();
        }

        private void ReelDone()
        {
            // Restores normal time and capture settings before writing the final report and
            // quitting.
            Time.captureFramerate = 0;
            Time.timeScale = 1f;
            report.AppendLine("DONE");
            File.WriteAllText(Path.Combine(outDir, "report.txt"), report.ToString());
            Application.Quit();
        }

        private IEnumerator ReelAwaitBody(FighterDef def, Action<CharacterBody> got)
        {
            // Waits up to 90 s for the local body; got receives null on timeout, or the body after
            // 4 s, leaving any vehicle, and 2 s more. A callback is used because a coroutine
            // cannot return a value.
            float until = Time.unscaledTime + 90f;
            CharacterBody body = null;
            while (Time.unscaledTime < until)
            {
                body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
                if (body) break;
                yield return null;
            }
            if (!body)
            {
                got(null);
                yield break;
            }
            yield return Wait(4f);
            if (body.currentVehicle) body.currentVehicle.EjectPassenger(body.gameObject);
            yield return Wait(2f);
            got(body);
        }

        private IEnumerator ReelPrepareBody(CharacterBody body)
        {
            // Points all the shared input and watch fields at this body, since the body changes
            // after stage changes and transformations.
            reelBody = body;
            watchBody = body;
            pcmc = body.master ? body.master.playerCharacterMasterController : null;
            driveBank = body.inputBank;
            // The invincibility buff is added only if missing, so repeated preparation does not
            // stack it.
            if (!body.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
                body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            CombatDirector.cvDirectorCombatDisable.SetBool(true);
            ClearMonsters();
            // Survivor pods are destroyed and damage-number particles hidden to keep them out of
            // the frames.
            foreach (SurvivorPodController pod in UnityEngine.Object.FindObjectsOfType<SurvivorPodController>())
                UnityEngine.Object.Destroy(pod.gameObject);
            if (DamageNumberManager.instance)
                foreach (ParticleSystemRenderer r in DamageNumberManager.instance.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    r.enabled = false;
            yield return Wait(0.5f);
        }

        // A wide open field for the reel, or the fixed spot given in
        // DBZ_REEL_ORIGIN (x,y,z,dirX,dirZ).
        private void ReelArena(CharacterBody body)
        {
            // DBZ_REEL_ORIGIN holds x,y,z and a flat direction dirX,dirZ parsed with invariant
            // culture; fewer than five parts falls through to the search, and unparsable parts
            // read as 0.
            string fixedOrigin = Environment.GetEnvironmentVariable("DBZ_REEL_ORIGIN");
            if (!string.IsNullOrEmpty(fixedOrigin))
            {
                string[] parts = fixedOrigin.Split(',');
                if (parts.Length >= 5)
                {
                    Vector3 pos = new Vector3(F(parts, 0), F(parts, 1), F(parts, 2));
                    Vector3 dir = new Vector3(F(parts, 3), 0f, F(parts, 4)).normalized;
                    SetReelFrame(pos, dir);
                    report.AppendLine("   reel arena fixed by DBZ_REEL_ORIGIN at " + fixedOrigin);
                    HideFoliage();
                    return;
                }
            }
            Vector3 start = body.footPosition;
            List<Vector3> candidates = new List<Vector3> { start };
            NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            // Searches ground nodes within 400 m, nearest first and at most 1500 spots, with 12
            // headings from world +Z (not the fighter's facing); the stricter ReelOpen test must
            // pass.
            if (graph)
                foreach (var node in graph.FindNodesInRange(start, 0f, 400f, HullMask.Human))
                    if (graph.GetNodePosition(node, out Vector3 p)) candidates.Add(p);
            int tried = 0;
            foreach (Vector3 spot in candidates.OrderBy(c => (c - start).sqrMagnitude))
            {
                if (++tried > 1500) break;
                for (int i = 0; i < 12; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                    if (!ReelOpen(spot, dir)) continue;
                    SetReelFrame(spot, dir);
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    // The report prints the chosen spot as a ready-made DBZ_REEL_ORIGIN value, so
                    // later runs can pin the same arena.
                    report.AppendLine(string.Format("   reel arena in {0}: {1:0} m from spawn, {2} spots tried; ",
                            SceneManager.GetActiveScene().name, (spot - start).magnitude, tried)
                        + "DBZ_REEL_ORIGIN=" + spot.x.ToString("0.00", inv) + "," + spot.y.ToString("0.00", inv)
                        + "," + spot.z.ToString("0.00", inv) + "," + dir.x.ToString("0.000", inv)
                        + "," + dir.z.ToString("0.000", inv));
                    HideFoliage();
                    return;
                }
            }
            // With no wide field, SetupArena's narrower lane is used, which also disables the
            // director and clears monsters.
            SetupArena(body);
            SetReelFrame(arenaPos, arenaDir);
            report.AppendLine("   reel arena: no wide field found, using the test lane");
        }

        private void HideFoliage()
        {
            // Renderers within 14 m of the origin (196 = 14²) whose object or material name
            // matches these fragments and that are under 4 m tall are disabled. Particles and
            // anything under a character body are left alone, and other renderers within 8 m are
            // listed in the report.
            Regex pattern = new Regex("grass|foliage|bush|plant|weed|flower|fern|reed|leaf|leaves|shrub|spm|sapling|vine",
                RegexOptions.IgnoreCase);
            HashSet<string> hidden = new HashSet<string>();
            HashSet<string> near = new HashSet<string>();
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                if ((r.bounds.center - reelOrigin).sqrMagnitude > 196f) continue;
                string label = r.gameObject.name + (r.sharedMaterial ? "/" + r.sharedMaterial.name : "");
                if (r.GetComponentInParent<CharacterBody>()) continue;
                if (pattern.IsMatch(label) && r.bounds.size.y < 4f)
                {
                    r.enabled = false;
                    hidden.Add(label);
                    continue;
                }
                if ((r.bounds.center - reelOrigin).sqrMagnitude < 64f) near.Add(label);
            }
            report.AppendLine(string.Format("   foliage hidden ({0} kinds): {1}", hidden.Count, string.Join(", ", hidden.Take(20))));
            report.AppendLine("   other renderers near the arena: " + string.Join(", ", near.Take(30)));
        }

        private void SetReelFrame(Vector3 pos, Vector3 dir)
        {
            // Keeps the test arena and the reel frame in step; reelR = up × dir, so dir (0,0,1)
            // gives right (1,0,0). dir is expected to be horizontal.
            arenaPos = pos;
            arenaDir = dir;
            reelOrigin = pos;
            reelF = dir;
            reelR = Vector3.Cross(Vector3.up, dir).normalized;
        }

        private static bool ReelOpen(Vector3 foot, Vector3 dir)
        {
            // Beyond OpenLane, ground must lie within 1.5 m of foot height in a wider grid: rows
            // from 6 m behind to 22 m ahead every 4 m, at ±3, ±6 and ±9 m to the sides, 48 rays in
            // all.
            if (!OpenLane(foot, dir)) return false;
            int mask = LayerIndex.world.mask;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            for (float along = -6f; along <= 22f; along += 4f)
            {
                foreach (float across in new[] { -9f, -6f, -3f, 3f, 6f, 9f })
                {
                    if (!Physics.Raycast(foot + dir * along + side * across + Vector3.up * 5f, Vector3.down,
                            out RaycastHit hit, 10f, mask)
                        || Mathf.Abs(hit.point.y - foot.y) > 1.5f)
                        return false;
                }
            }
            // No wall may stand within 12 m to either side at four points along the lane, at 1.5
            // and 4 m height.
            foreach (float along in new[] { -3f, 3f, 9f, 15f })
            {
                foreach (float height in new[] { 1.5f, 4f })
                {
                    Vector3 from = foot + dir * along + Vector3.up * height;
                    if (Physics.Raycast(from, side, 12f, mask) || Physics.Raycast(from, -side, 12f, mask))
                        return false;
                }
            }
            return true;
        }

        private IEnumerator SpawnReelEnemies(ReelShot s)
        {
            // Each entry summons at least one enemy; several are fanned evenly across spread
            // degrees around reel forward, so count 3 with spread 40 gives -20°, 0° and 20°.
            if (s.enemies == null) yield break;
            foreach (ReelEnemy enemy in s.enemies)
            {
                if (enemy == null || string.IsNullOrEmpty(enemy.master)) continue;
                GameObject prefab = MasterCatalog.FindMasterPrefab(enemy.master);
                if (!prefab)
                {
                    report.AppendLine("     no master " + enemy.master);
                    continue;
                }
                int count = Mathf.Max(1, enemy.count);
                for (int n = 0; n < count; n++)
                {
                    float angle = count > 1 ? Mathf.Lerp(-enemy.spread * 0.5f, enemy.spread * 0.5f, (float)n / (count - 1)) : 0f;
                    Vector3 toward = Quaternion.AngleAxis(angle, Vector3.up) * reelF;
                    // An enemy stands dist along its heading and side metres to the right; y above
                    // 0 fixes its height above the origin, otherwise it is dropped onto ground
                    // within 14 m below a point 6 m up, keeping the origin height if none is
                    // found.
                    Vector3 pos = reelOrigin + toward * enemy.dist + reelR * enemy.side;
                    if (enemy.y > 0f)
                        pos.y = reelOrigin.y + enemy.y;
                    else if (Physics.Raycast(pos + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 14f, LayerIndex.world.mask))
                        pos = hit.point;
                    CharacterMaster master = new MasterSummon
                    {
                        masterPrefab = prefab,
                        position = pos,
                        rotation = Quaternion.LookRotation(-toward),
                        teamIndexOverride = TeamIndex.Monster,
                        ignoreTeamMemberLimit = true
                    }.Perform();
                    if (!master) continue;
                    // tank adds 2000 BoostHp items; with ai off, the BaseAI components are
                    // disabled right away.
                    if (enemy.tank) master.inventory.GiveItem(RoR2Content.Items.BoostHp, 2000);
                    if (!enemy.ai)
                        foreach (BaseAI ai in master.GetComponents<BaseAI>())
                            ai.enabled = false;
                    reelEnemies.Add(master);
                }
            }
            // After a short wait, AI is turned off again and each body's model object is recorded,
            // so ClearReelEnemies can destroy it even after the body is gone.
            yield return Wait(0.15f);
            ReelAiOff(s);
            foreach (CharacterMaster master in reelEnemies)
            {
                CharacterBody b = master ? master.GetBody() : null;
                if (b && b.modelLocator && b.modelLocator.modelTransform)
                    reelCorpses.Add(b.modelLocator.modelTransform.gameObject);
            }
        }

        private void ReelAiOff(ReelShot s)
        {
            // Skipped entirely if any entry wants AI; otherwise every tracked enemy has AI
            // disabled, movement zeroed and primary fire released. ReelShotRun calls this again
            // after the pre-roll wait.
            if (s.enemies == null || s.enemies.Any(e => e != null && e.ai)) return;
            foreach (CharacterMaster master in reelEnemies)
            {
                if (!master) continue;
                foreach (BaseAI ai in master.GetComponents<BaseAI>())
                    ai.SetBaseAIEnabled(false);
                CharacterBody b = master.GetBody();
                if (b && b.inputBank)
                {
                    b.inputBank.moveVector = Vector3.zero;
                    b.inputBank.skill1.PushState(false);
                }
            }
        }

        private void ClearReelEnemies()
        {
            // Destroys the shot's enemies, leftover models, item pickups, droplets and money (by
            // root object), then clears whatever else is on enemy teams.
            foreach (CharacterMaster master in reelEnemies)
            {
                if (!master) continue;
                master.DestroyBody();
                UnityEngine.Object.Destroy(master.gameObject);
            }
            foreach (GameObject corpse in reelCorpses)
                if (corpse) UnityEngine.Object.Destroy(corpse);
            foreach (GenericPickupController pickup in UnityEngine.Object.FindObjectsOfType<GenericPickupController>())
                UnityEngine.Object.Destroy(pickup.gameObject);
            foreach (PickupDropletController droplet in UnityEngine.Object.FindObjectsOfType<PickupDropletController>())
                UnityEngine.Object.Destroy(droplet.gameObject);
            foreach (MoneyPickup money in UnityEngine.Object.FindObjectsOfType<MoneyPickup>())
                if (money.transform.root) UnityEngine.Object.Destroy(money.transform.root.gameObject);
            reelEnemies.Clear();
            reelCorpses.Clear();
            ClearMonsters();
        }

        private List<CharacterBody> LiveEnemies()
        {
            // Bodies of tracked masters that are still alive; destroyed masters and dead bodies
            // are left out.
            return reelEnemies.Select(m => m ? m.GetBody() : null)
                .Where(b => b && b.healthComponent && b.healthComponent.alive).ToList();
        }

        private Vector3 EnemyCenter()
        {
            // Averages live enemy cores, e.g. (0,0,10) and (4,0,10) give (2,0,10). With none alive
            // the last centre is kept; if none was ever set (zero), a point 12 m ahead and 1 m up
            // is used.
            List<CharacterBody> live = LiveEnemies();
            if (live.Count > 0)
            {
                Vector3 sum = Vector3.zero;
                foreach (CharacterBody b in live) sum += b.corePosition;
                lastEnemyCenter = sum / live.Count;
            }
            else if (lastEnemyCenter == Vector3.zero)
            {
                lastEnemyCenter = reelOrigin + reelF * 12f + Vector3.up;
            }
            return lastEnemyCenter;
        }

        private CameraState ReelCameraState()
        {
            // Called by the camera rig through ReelCamera each update. Progress k runs from 0 to 1
            // over the camera's duration (minimum 0.05 s), linear or smoothstep when ease is set:
            // at a quarter of the way, smoothstep gives 0.156 instead of 0.25. Time.time is
            // scaled, so moves slow with slow motion.
            ReelCamDef cam = camDef;
            CharacterBody b = reelBody;
            Vector3 foot = b ? b.footPosition : reelOrigin;
            Vector3 core = b ? b.corePosition : reelOrigin + Vector3.up;
            float elapsed = Time.time - camT0;
            float lin = Mathf.Clamp01(elapsed / Mathf.Max(0.05f, camDur));
            float k = cam.ease > 0f ? Mathf.SmoothStep(0f, 1f, lin) : lin;
            // Follow is the SmoothDamp time in seconds, 0.2 by default; after a cut, camSnap puts
            // anchor and look straight on target.
            float follow = cam.follow > 0f ? cam.follow : 0.2f;
            if (camSnap)
            {
                camAnchor = foot;
                camAnchorVel = Vector3.zero;
            }
            else
            {
                camAnchor = Vector3.SmoothDamp(camAnchor, foot, ref camAnchorVel, follow, float.PositiveInfinity, Time.deltaTime);
            }
            // "player" anchors to the smoothed foot position, anything else to the reel origin.
            // Without pos the camera sits 2.2 m up and 5 m back in the frame, and pos2 blends from
            // pos by k.
            Vector3 anchor = cam.anchor == "player" ? camAnchor : reelOrigin;
            Vector3 pos = Has(cam.pos) ? InFrame(anchor, cam.pos) : anchor + Axes(new[] { 0f, 2.2f, -5f });
            if (Has(cam.pos2)) pos = Vector3.LerpUnclamped(pos, InFrame(anchor, cam.pos2), k);
            Vector3 look;
            // "enemy" looks at the enemy centre, "mid" halfway between fighter core and enemies,
            // "point" at lookAt in the frame, and anything else at the fighter core; lookOff then
            // shifts the target.
            switch (cam.look)
            {
                case "enemy":
                    look = EnemyCenter();
                    break;
                case "mid":
                    look = (core + EnemyCenter()) * 0.5f;
                    break;
                case "point":
                    look = InFrame(reelOrigin, cam.lookAt);
                    break;
                default:
                    look = core;
                    break;
            }
            look += Axes(cam.lookOff);
            if (camSnap)
            {
                camLook = look;
                camLookVel = Vector3.zero;
            }
            else
            {
                camLook = Vector3.SmoothDamp(camLook, look, ref camLookVel, follow, float.PositiveInfinity, Time.deltaTime);
            }
            camSnap = false;
            // orbit turns the position around the look point by orbit × elapsed degrees, so 30
            // turns it 60° after 2 s.
            if (cam.orbit != 0f)
                pos = camLook + Quaternion.AngleAxis(cam.orbit * elapsed, Vector3.up) * (pos - camLook);
            Vector3 forward = camLook - pos;
            if (forward.sqrMagnitude < 0.0001f) forward = reelF;
            Quaternion rot = Quaternion.LookRotation(forward, Vector3.up);
            if (cam.roll != 0f) rot *= Quaternion.Euler(0f, 0f, cam.roll);
            // fov defaults to 55° and blends to fov2 by k when fov2 is set; roll tilts around the
            // view axis.
            float fov = cam.fov > 0f ? cam.fov : 55f;
            if (cam.fov2 > 0f) fov = Mathf.Lerp(fov, cam.fov2, k);
            return new CameraState { position = pos, rotation = rot, fov = fov };
        }

        // Switches to camera i of the shot; a fixed camera whose view of the
        // fighter is blocked is mirrored to the other side.
        private void ReelCut(ReelShot s, int i, float shotDur)
        {
            // A shot without cameras gets one default player-looking camera, and out-of-range
            // indices clamp to the first or last camera.
            ReelCamDef[] cams = s.cams != null && s.cams.Length != 0 ? s.cams : new[] { new ReelCamDef { look = "player" } };
            ReelCamDef cam = cams[Mathf.Clamp(i, 0, cams.Length - 1)];
            CameraRigController rig = LocalUserManager.GetFirstLocalUser()?.cameraRigController;
            // A game camera drops the override and shows the HUD, handing the view back to the
            // normal gameplay camera.
            if (cam.game)
            {
                camDef = null;
                if (rig) rig.SetOverrideCam(null, 0f);
                ReelHud(true);
                return;
            }
            // Only fixed-origin cameras offset sideways are tested. If world geometry blocks the
            // line from the fighter's core to pos or pos2, a copy made by a JSON round trip gets
            // its right offset negated, e.g. [4,2,-6] becomes [-4,2,-6], leaving the script's own
            // definition unchanged.
            if (cam.anchor != "player" && Has(cam.pos) && cam.pos[0] != 0f && reelBody)
            {
                Vector3 core = reelBody.corePosition;
                bool blocked = Physics.Linecast(core, InFrame(reelOrigin, cam.pos), LayerIndex.world.mask)
                    || (Has(cam.pos2) && Physics.Linecast(core, InFrame(reelOrigin, cam.pos2), LayerIndex.world.mask));
                if (blocked)
                {
                    cam = JsonUtility.FromJson<ReelCamDef>(JsonUtility.ToJson(cam));
                    cam.pos[0] = -cam.pos[0];
                    if (Has(cam.pos2)) cam.pos2[0] = -cam.pos2[0];
                    report.AppendLine(string.Format("     camera {0} mirrored (view blocked)", i));
                }
            }
            camDef = cam;
            camT0 = Time.time;
            // Duration is the camera's own dur or the time passed in; snapping and the HUD flag
            // are set before the override is reinstalled on the rig.
            camDur = cam.dur > 0f ? cam.dur : shotDur;
            camSnap = true;
            reelCam.hud = cam.hud;
            ReelHud(cam.hud);
            if (rig)
            {
                rig.SetOverrideCam(null, 0f);
                rig.SetOverrideCam(reelCam, 0f);
            }
        }

        private static void ReelHud(bool show)
        {
            // HUD visibility goes through a CanvasGroup's alpha, adding one if the HUD has none.
            CameraRigController rig = LocalUserManager.GetFirstLocalUser()?.cameraRigController;
            if (!rig || !rig.hud) return;
            (rig.hud.GetComponent<CanvasGroup>() ?? rig.hud.gameObject.AddComponent<CanvasGroup>()).alpha = show ? 1f : 0f;
        }

        // Each act is "<time> <verb> <args...>".
        private static List<ReelAct> ParseActs(string[] acts)
        {
            // "1.5 move 0 1 2 sprint" becomes time 1.5, verb "move", args [0, 1, 2, sprint]. Lines
            // with one token or an unparsable time are dropped, and the list is sorted by time,
            // keeping the script order for ties.
            List<ReelAct> list = new List<ReelAct>();
            foreach (string line in acts ?? new string[0])
            {
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float t))
                    list.Add(new ReelAct { t = t, verb = parts[1].ToLowerInvariant(), args = parts.Skip(2).ToArray() });
            }
            return list.OrderBy(x => x.t).ToList();
        }

        private static float F(string[] a, int i, float def = 0f)
        {
            // Missing indices and unparsable values give def, so script arguments can be omitted.
            if (a.Length <= i || !float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                return def;
            return v;
        }

        private static GenericSkill[] Slots(CharacterBody body)
        {
            // Same order as SkillButtons, so index i here is the button SkillButtons[i].
            return new[] { body.skillLocator.primary, body.skillLocator.secondary, body.skillLocator.utility, body.skillLocator.special };
        }

        private IEnumerator ReelShotRun(CharacterBody body, GohanController ctrl, FighterDef def, ReelShot s)
        {
            // Clears the previous shot's holds, moves and sprint, lands the fighter, returns it to
            // main states and removes skill overrides left by earlier "skill" acts.
            holdSlot = -1;
            reelMoveUntil = reelJumpUntil = 0f;
            reelSprint = false;
            EntityStateMachine bm = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            GohanController.SetFlying(bm, false);
            ForceMain(body);
            foreach ((GenericSkill slot, SkillDef skill) in reelOverrides)
                if (slot) slot.UnsetSkillOverride(this, skill, GenericSkill.SkillOverridePriority.Contextual);
            reelOverrides.Clear();
            yield return Wait(0.15f);
            if (!s.keepEnemies) ClearReelEnemies();

            // The fighter starts at s.start in the frame, facing yaw degrees around up from reel
            // forward; the form changes only if s.form is at least 0 and differs.
            Vector3 startPos = InFrame(reelOrigin, s.start);
            Vector3 facing = Quaternion.AngleAxis(s.yaw, Vector3.up) * reelF;
            TeleportHelper.TeleportBody(body, startPos, false);
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            if (body.characterDirection) body.characterDirection.forward = facing;
            ctrl.AddKiServer(9999f);
            if (s.form >= 0 && ctrl.CurrentForm != s.form)
            {
                if (!ctrl.TrySetFormServer(s.form))
                    report.AppendLine(string.Format("     form {0} FAILED", s.form));
                yield return Wait(0.6f);
            }
            if (!s.keepEnemies) yield return SpawnReelEnemies(s);
            lastEnemyCenter = Vector3.zero;
            // The default aim is the enemy centre, or 20 m along the shot's facing when no enemy
            // is alive.
            reelAim = () => LiveEnemies().Count > 0
                ? EnemyCenter()
                : (reelBody ? reelBody.corePosition : reelOrigin) + facing * 20f;
            if (s.fly) GohanController.SetFlying(bm, true);
            // The pre-roll lasts at least 0.3 s; AI is then disabled again and the fighter put
            // back at its start, undoing any drift during the wait.
            yield return Wait(Mathf.Max(0.3f, s.pre));
            ReelAiOff(s);
            TeleportHelper.TeleportBody(body, startPos, false);
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            if (body.characterDirection) body.characterDirection.forward = facing;
            ctrl.AddKiServer(9999f);

            string dir = Path.Combine(reelOut, s.id);
            Directory.CreateDirectory(dir);
            // Earlier frames of this shot id are deleted, so reruns do not mix images.
            foreach (string old in Directory.GetFiles(dir, "*.jpg")) File.Delete(old);
            float fdt0 = Time.fixedDeltaTime;
            // Slow motion scales timeScale and fixedDeltaTime together, so physics keeps the same
            // steps per real second; with slow 0.5 and a 0.02 step the step becomes 0.01. A fixed
            // capture rate of 60 makes game time advance by fixed steps per rendered frame.
            float slow = s.slow > 0f ? s.slow : 1f;
            Time.timeScale = slow;
            Time.fixedDeltaTime = fdt0 * slow;
            Time.captureFramerate = 60;
            // The first camera is applied, then one frame passes before t0 is taken, so shot time
            // starts on a frame that already uses the reel camera; camT0 is aligned to it.
            ReelCut(s, 0, s.dur);
            yield return null;
            float t0 = Time.time;
            camT0 = t0;
            List<ReelAct> acts = ParseActs(s.act);
            int next = 0;
            int frame = 0;
            int total = reelEnemies.Count;
            float nextKi = 0f;
            float realStart = Time.realtimeSinceStartup;
            StreamWriter pose = reelPose ? new StreamWriter(Path.Combine(dir, "pose.jsonl")) : null;
            ImpactProbe.HurtboxHits = ImpactProbe.WorldHits = 0;
            while (true)
            {
                float t = Time.time - t0;
                // Every act due by now runs before this frame is captured, with a small tolerance
                // so an act timed exactly on a frame is not pushed to the next one.
                while (next < acts.Count && acts[next].t <= t + 0.0001f)
                {
                    ReelDo(body, ctrl, def, bm, s, acts[next]);
                    next++;
                }
                if (holdSlot >= 0 && Time.time >= reelHoldUntil) holdSlot = -1;
                // Ki is refilled every 0.5 s of shot time so long scripts never run dry.
                if (t >= nextKi)
                {
                    ctrl.AddKiServer(9999f);
                    nextKi = t + 0.5f;
                }
                // Capture waits for the end of the frame; every reelEvery-th frame is saved, while
                // pose lines are written for every frame.
                yield return new WaitForEndOfFrame();
                if (frame % reelEvery == 0)
                    ReelFrame(Path.Combine(dir, frame.ToString("00000") + ".jpg"));
                if (pose != null) PoseLine(pose, body, ctrl, t, frame);
                frame++;
                // The break comes after capturing, so the frame where t reaches dur is included.
                if (t >= s.dur) break;
                yield return null;
            }
            pose?.Dispose();
            float realSeconds = Time.realtimeSinceStartup - realStart;
            // Restores normal time, the physics step, input and the gameplay camera before
            // reporting.
            Time.captureFramerate = 0;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = fdt0;
            holdSlot = -1;
            reelMoveUntil = reelJumpUntil = 0f;
            reelSprint = false;
            CameraRigController rig = LocalUserManager.GetFirstLocalUser()?.cameraRigController;
            if (rig) rig.SetOverrideCam(null, 0f);
            ReelHud(true);
            int left = LiveEnemies().Count;
            int impacts = ImpactProbe.HurtboxHits + ImpactProbe.WorldHits;
            // Enemies down counts against the total at recording start, which includes enemies
            // kept from an earlier shot.
            report.AppendLine(string.Format("   shot {0}: {1} frames in {2:0.0} s, form {3}, enemies {4}/{5} down",
                    s.id, frame, realSeconds, ctrl.CurrentForm, total - left, total)
                + (impacts > 0 ? string.Format(", projectiles hit enemies {0}/{1}", ImpactProbe.HurtboxHits, impacts) : ""));
        }

        private void ReelDo(CharacterBody body, GohanController ctrl, FighterDef def, EntityStateMachine bm, ReelShot s, ReelAct a)
        {
            try
            {
                switch (a.verb)
                {
                    case "skill":
                    {
                        // Finds the first slot whose family has a variant with this name, installs
                        // it as an override if it isn't current (recorded for removal next shot),
                        // resets its cooldown and holds its button for args[1] seconds, default
                        // 0.3.
                        string name = a.args.Length != 0 ? a.args[0] : "";
                        GenericSkill[] slots = Slots(body);
                        for (int i = 0; i < slots.Length; i++)
                        {
                            GenericSkill slot = slots[i];
                            if (!slot || slot.skillFamily == null) continue;
                            SkillFamily.Variant variant = slot.skillFamily.variants.FirstOrDefault(x =>
                                x.skillDef && string.Equals(x.skillDef.skillName, name, StringComparison.OrdinalIgnoreCase));
                            if (!variant.skillDef) continue;
                            if (slot.skillDef != variant.skillDef)
                            {
                                slot.SetSkillOverride(this, variant.skillDef, GenericSkill.SkillOverridePriority.Contextual);
                                reelOverrides.Add((slot, variant.skillDef));
                            }
                            slot.Reset();
                            holdSlot = i;
                            reelHoldUntil = Time.time + F(a.args, 1, 0.3f);
                            return;
                        }
                        report.AppendLine("     no skill " + name);
                        return;
                    }
                    case "ult":
                    {
                        // Casts the current form's ultimate at death priority, so it interrupts
                        // whatever the weapon machine is doing.
                        UltimateDef ult = def.Form(ctrl.CurrentForm).ultimate;
                        if (ult == null || !ctrl.weaponMachine)
                        {
                            report.AppendLine(string.Format("     no ultimate in form {0}", ctrl.CurrentForm));
                            return;
                        }
                        ctrl.AddKiServer(9999f);
                        ctrl.weaponMachine.SetInterruptState(ult.create(), InterruptPriority.Death);
                        return;
                    }
                    case "transform":
                        ctrl.AddKiServer(9999f);
                        // "transform" plays the cinematic transformation with full ki and
                        // "quicktransform" the short one, both at death priority on the body
                        // machine; "form" sets the form directly with no state.
                        bm.SetInterruptState(new TransformState { targetForm = (int)F(a.args, 0), cinematic = true }, InterruptPriority.Death);
                        return;
                    case "quicktransform":
                        bm.SetInterruptState(new TransformState { targetForm = (int)F(a.args, 0), cinematic = false }, InterruptPriority.Death);
                        return;
                    case "form":
                        ctrl.TrySetFormServer((int)F(a.args, 0));
                        return;
                    case "fly":
                        GohanController.SetFlying(bm, true);
                        return;
                    case "land":
                        GohanController.SetFlying(bm, false);
                        return;
                    case "move":
                        // Direction is right and forward in the frame, normalized: "move 1 1 2
                        // sprint" moves diagonally at about 0.707 on each axis for 2 s while
                        // sprinting. "move 0 0" gives a zero vector, so the fighter stands still
                        // for the window.
                        reelMove = (reelR * F(a.args, 0) + reelF * F(a.args, 1)).normalized;
                        reelMoveUntil = Time.time + F(a.args, 2, 1f);
                        reelSprint = a.args.Length > 3 && a.args[3] == "sprint";
                        return;
                    case "jump":
                        // The jump button is held for args[0] seconds, 0.3 by default.
                        reelJumpUntil = Time.time + F(a.args, 0, 0.3f);
                        return;
                    case "aim":
                    {
                        // Aim modes are "fwd" (30 m ahead), "up" (10 m ahead and 14 m up), "point"
                        // (a fixed frame point given by args 1–3), and anything else for enemies,
                        // falling back to 20 m ahead.
                        string mode = a.args.Length != 0 ? a.args[0] : "enemy";
                        if (mode == "fwd")
                        {
                            reelAim = () => (reelBody ? reelBody.corePosition : reelOrigin) + reelF * 30f;
                        }
                        else if (mode == "up")
                        {
                            reelAim = () => (reelBody ? reelBody.corePosition : reelOrigin) + reelF * 10f + Vector3.up * 14f;
                        }
                        else if (mode == "point")
                        {
                            Vector3 point = InFrame(reelOrigin, new[] { F(a.args, 1), F(a.args, 2), F(a.args, 3) });
                            reelAim = () => point;
                        }
                        else
                        {
                            reelAim = () => LiveEnemies().Count > 0
                                ? EnemyCenter()
                                : (reelBody ? reelBody.corePosition : reelOrigin) + reelF * 20f;
                        }
                        return;
                    }
                    case "tp":
                        // Teleports to a frame point and zeroes velocity.
                        TeleportHelper.TeleportBody(body, InFrame(reelOrigin, new[] { F(a.args, 0), F(a.args, 1), F(a.args, 2) }), false);
                        if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
                        return;
                    case "cam":
                        // Cuts to camera args[0]; its duration defaults to dur minus the time
                        // since the current camera started, so a first cut at 2 s in a 6 s shot
                        // lasts 4 s.
                        ReelCut(s, (int)F(a.args, 0), F(a.args, 1, s.dur - (Time.time - camT0)));
                        return;
                    case "slow":
                    {
                        // Scale is clamped to 0.05..1 and the physics step rescaled from the
                        // current one: a 0.01 step at scale 0.5 becomes 0.005 at 0.25.
                        float scale = Mathf.Clamp(F(a.args, 0, 1f), 0.05f, 1f);
                        Time.fixedDeltaTime = Time.fixedDeltaTime / Time.timeScale * scale;
                        Time.timeScale = scale;
                        return;
                    }
                    case "kill":
                        // Kills every live reel enemy; "release" lets go of the held skill early.
                        foreach (CharacterBody enemy in LiveEnemies())
                            enemy.healthComponent.Suicide();
                        return;
                    case "release":
                        holdSlot = -1;
                        return;
                    default:
                        report.AppendLine("     unknown action " + a.verb);
                        return;
                }
            }
            catch (Exception e)
            {
                // A failing act is logged and skipped, so the recording carries on.
                GohanPlugin.Log.LogError(string.Format("[DBZ] reel action {0} failed: {1}", a.verb, e));
            }
        }

        // One JSON line per frame: animator layers, bone positions relative to
        // the model root in the body's facing frame, and the tail points.
        private static void PoseLine(StreamWriter w, CharacterBody body, GohanController ctrl, float t, int frame)
        {
            // Only humanoid animators are written; otherwise the frame gets no line.
            Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
            Animator anim = model ? model.GetComponentInChildren<Animator>() : null;
            if (!anim || !anim.isHuman) return;
            // Positions are given relative to the model root as [right, up, forward] in the body's
            // flat facing; facing that is nearly vertical falls back to world +Z.
            Vector3 fwd = body.characterDirection ? body.characterDirection.forward : model.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 1e-06f ? fwd.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 origin = model.position;
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            // Each line reads
            // {"f":frame,"t":time,"form":n,"layers":[[name,weight,clip],…],"bones":{Bone:[x,y,z],…}}
            // with an optional "tail" array; each layer's clip is the heaviest one playing, or
            // empty.
            sb.Append("{\"f\":").Append(frame).Append(",\"t\":").Append(t.ToString("0.000", inv))
                .Append(",\"form\":").Append(ctrl.CurrentForm).Append(",\"layers\":[");
            for (int l = 0; l < anim.layerCount; l++)
            {
                AnimatorClipInfo[] clips = anim.GetCurrentAnimatorClipInfo(l);
                string clip = clips.Length != 0 ? clips.OrderByDescending(c => c.weight).First().clip.name : "";
                sb.Append(l > 0 ? "," : "").Append("[\"").Append(anim.GetLayerName(l)).Append("\",")
                    .Append(anim.GetLayerWeight(l).ToString("0.00", inv)).Append(",\"").Append(clip).Append("\"]");
            }
            sb.Append("],\"bones\":{");
            bool firstBone = true;
            foreach (HumanBodyBones bone in PoseBones)
            {
                Transform tr = anim.GetBoneTransform(bone);
                if (!tr) continue;
                Vector3 v = tr.position - origin;
                sb.Append(firstBone ? "" : ",").Append('"').Append(bone).Append("\":[")
                    .Append(Vector3.Dot(v, right).ToString("0.0000", inv)).Append(',')
                    .Append(v.y.ToString("0.0000", inv)).Append(',')
                    .Append(Vector3.Dot(v, fwd).ToString("0.0000", inv)).Append(']');
                firstBone = false;
            }
            sb.Append('}');
            // Tail chains are written as arrays of points in the same facing frame, three decimals
            // instead of four.
            TailSway tail = model.GetComponentInChildren<TailSway>();
            if (tail)
            {
                List<Vector3[]> chains = new List<Vector3[]>();
                tail.TailPoints(chains);
                sb.Append(",\"tail\":[");
                for (int ci = 0; ci < chains.Count; ci++)
                {
                    sb.Append(ci > 0 ? ",[" : "[");
                    for (int pi = 0; pi < chains[ci].Length; pi++)
                    {
                        Vector3 v = chains[ci][pi] - origin;
                        sb.Append(pi > 0 ? ",[" : "[").Append(Vector3.Dot(v, right).ToString("0.000", inv)).Append(',')
                            .Append(v.y.ToString("0.000", inv)).Append(',')
                            .Append(Vector3.Dot(v, fwd).ToString("0.000", inv)).Append(']');
                    }
                    sb.Append(']');
                }
                sb.Append(']');
            }
            sb.Append('}');
            w.WriteLine(sb.ToString());
        }

        private void ReelFrame(string path)
        {
            // Must run after the frame has rendered, which the reel loops ensure by yielding
            // WaitForEndOfFrame first; frames are saved at full size with JPG quality 93, and a
            // failed write is only logged.
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            try
            {
                File.WriteAllBytes(path, tex.EncodeToJPG(93));
            }
            catch (Exception e)
            {
                GohanPlugin.Log.LogWarning("[DBZ] reel frame failed: " + e.Message);
            }
            UnityEngine.Object.Destroy(tex);
        }

        private IEnumerator ReelTitle(ReelShot s)
        {
            // Waits up to 180 s for the main menu's title screen and a TitleLineup, then the
            // pre-roll (at least 0.5 s), then records.
            float until = Time.unscaledTime + 180f;
            while (Time.unscaledTime < until)
            {
                MainMenuController menu = MainMenuController.instance;
                if (menu && menu.currentMenuScreen && menu.currentMenuScreen == menu.titleMenuScreen
                    && UnityEngine.Object.FindObjectOfType<TitleLineup>())
                    break;
                yield return null;
            }
            yield return Wait(Mathf.Max(0.5f, s.pre));
            yield return ReelRecordPlain(s, null);
        }

        // Steps the lobby through the fighters (or those listed in act) while
        // recording.
        private IEnumerator ReelLobby(ReelShot s, LocalUser user)
        {
            // The act list, when present, names fighter keys matched exactly and in order; unknown
            // keys are dropped, and with none left nothing is recorded.
            List<FighterDef> defs = Fighters.All.Where(d => d.survivor != null).ToList();
            if (s.act != null && s.act.Length != 0)
                defs = s.act.Select(k => defs.FirstOrDefault(d => d.key == k)).Where(d => d != null).ToList();
            if (defs.Count == 0) yield break;
            float per = s.per > 0f ? s.per : 1.4f;
            int shown = -1;
            user?.currentNetworkUser?.SetSurvivorPreferenceClient(defs[0].survivor);
            yield return Wait(Mathf.Max(0.5f, s.pre));
            yield return ReelRecordPlain(s, t =>
            {
                // The fighter shown is t / per clamped to the last: with per 1.4, t = 3.0 selects
                // index 2. A preference is sent only when the index changes.
                int index = Mathf.Min(defs.Count - 1, (int)(t / per));
                if (index == shown) return;
                shown = index;
                user?.currentNetworkUser?.SetSurvivorPreferenceClient(defs[index].survivor);
            });
        }

        private IEnumerator ReelRecordPlain(ReelShot s, Action<float> tick)
        {
            // Every frame is saved here regardless of DBZ_REEL_EVERY, and tick runs before each
            // capture so lobby changes land in the same frame.
            string dir = Path.Combine(reelOut, s.id);
            Directory.CreateDirectory(dir);
            foreach (string old in Directory.GetFiles(dir, "*.jpg")) File.Delete(old);
            Time.captureFramerate = 60;
            yield return null;
            float t0 = Time.time;
            int frame = 0;
            while (true)
            {
                float t = Time.time - t0;
                tick?.Invoke(t);
                yield return new WaitForEndOfFrame();
                ReelFrame(Path.Combine(dir, frame.ToString("00000") + ".jpg"));
                frame++;
                if (t >= s.dur) break;
                yield return null;
            }
            Time.captureFramerate = 0;
            report.AppendLine(string.Format("   shot {0}: {1} frames", s.id, frame));
        }

        /// <summary>
        /// Script root read by JsonUtility, so JSON keys must match these field names and absent
        /// fields keep their default null, 0 or false. stage is the default scene for fighters that
        /// give none.
        /// </summary>
        [Serializable]
        public class ReelScript
        {
            public string stage;
            public ReelShot title;
            public ReelShot lobby;
            public ReelFighter[] fighters;
        }

        /// <summary>
        /// One fighter's key, its optional stage and its shots in recording order.
        /// </summary>
        [Serializable]
        public class ReelFighter
        {
            public string key;
            public string stage;
            public ReelShot[] shots;
        }

        /// <summary>
        /// One recorded shot. form defaults to 0, which switches to form 0; a negative value keeps
        /// the current form. dur is shot length in game seconds, slow the time scale (0 means 1),
        /// and pre the seconds before recording. start is [right, up, forward] in the frame and yaw
        /// is degrees from reel forward. act holds timed actions, or fighter keys for the lobby,
        /// and per is the lobby's seconds per fighter.
        /// </summary>
        [Serializable]
        public class ReelShot
        {
            public string id;
            public int form;
            public float dur;
            public float slow;
            public float pre;
            public bool fly;
            public float[] start;
            public float yaw;
            public string[] act;
            public ReelEnemy[] enemies;
            public bool keepEnemies;
            public ReelCamDef[] cams;
            public float per;
        }

        /// <summary>
        /// One enemy group: master name, count (minimum 1), distance ahead, fan spread in degrees,
        /// right offset, extra health, live AI, and a fixed height above the origin when y is above
        /// 0.
        /// </summary>
        [Serializable]
        public class ReelEnemy
        {
            public string master;
            public int count;
            public float dist;
            public float spread;
            public float side;
            public bool tank;
            public bool ai;
            public float y;
        }

        /// <summary>
        /// One camera. game hands back the gameplay view, hud shows the HUD, anchor "player"
        /// follows the fighter, and look selects the target. pos, pos2, lookAt and lookOff are
        /// [right, up, forward] triples. fov and fov2 blend the field of view, orbit is degrees per
        /// second, follow the smoothing time, ease above 0 turns on smoothstep, roll tilts in
        /// degrees, and dur overrides the cut length.
        /// </summary>
        [Serializable]
        public class ReelCamDef
        {
            public bool game;
            public bool hud;
            public string anchor;
            public string look;
            public float[] pos;
            public float[] pos2;
            public float[] lookAt;
            public float[] lookOff;
            public float fov;
            public float fov2;
            public float orbit;
            public float follow;
            public float ease;
            public float roll;
            public float dur;
        }

        /// <summary>
        /// Camera rig provider that replaces the rig's state with whatever get returns, blocks look
        /// input but allows control input, and shows the HUD only when hud is set.
        /// </summary>
        private class ReelCamera : MonoBehaviour, ICameraStateProvider
        {
            public Func<CameraState> get;
            public bool hud;

            public void GetCameraState(CameraRigController rig, ref CameraState state)
            {
                if (get != null) state = get();
            }

            public bool IsUserLookAllowed(CameraRigController rig) => false;

            public bool IsUserControlAllowed(CameraRigController rig) => true;

            public bool IsHudAllowed(CameraRigController rig) => hud;
        }

        /// <summary>
        /// One parsed act: time in shot seconds, lowercase verb and the remaining words as
        /// arguments.
        /// </summary>
        private struct ReelAct
        {
            public float t;
            public string verb;
            public string[] args;
        }
    }
}
