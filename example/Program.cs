/*
 * Runs the mod outside the game from the command line and prints what happens. Main strips an
 * optional --root, has Host load the plug-ins and print the roster, then either runs the title
 * scene or spawns a fighter and feeds it commands. Host.Load must run once before anything else.
 * Host.Spawn builds the player's master and body plus a Commando dummy, and keeps the result in
 * Host.Current, replacing the previous fighter. Play drives that fighter: it presses keys, steps
 * frames aimed at the dummy, records each state its machines enter, and reports ki, form, model
 * and dummy health.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates;
using GohanMod.Components;
using GohanMod.Modules;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace GohanMod.Example
{
    /// <summary>
    /// The host's part: loads the plug-in as the loader does, runs the game's load, and plays a fighter on the stand-ins.
    /// Usage: example [--root DIR] [title[:N] | FIGHTER [slot=N ...] [command ...]]
    /// Commands: primary, secondary, utility, special (optionally :frames held), transform, powerdown, ultimate, fly,
    /// jump, wait:N (or a bare number of frames).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Copied into a list so the --root pair can be removed before the rest is read as
            // fighter key, choices and commands.
            var list = new List<string>(args);
            string root = Directory.GetCurrentDirectory();
            int at = list.IndexOf("--root");
            // A --root given as the last argument has no value, so it stays in the list and is
            // read as the fighter key.
            if (at >= 0 && at + 1 < list.Count)
            {
                root = Path.GetFullPath(list[at + 1]);
                list.RemoveRange(at, 2);
            }
            Host.Load(root);
            // The roster reads the survivors and fighters registered during Load, so it has to
            // come after it.
            System.Console.WriteLine(Host.Roster());
            if (list.Count == 0)
            {
                return 0;
            }
            // "title:300" runs 300 frames; a bare "title" or an unparsable count runs 900.
            string[] title = list[0].Split(':');
            if (title[0] == "title")
            {
                Host.Title(title.Length > 1 && int.TryParse(title[1], out int frames) ? frames : 900);
                var lineup = UnityEngine.Object.FindObjectOfType<TitleLineup>();
                System.Console.WriteLine("title lineup: " + (lineup ? lineup.Describe() : "none"));
                return 0;
            }
            // Arguments containing '=' are slot choices and the rest are commands, so all choices
            // apply at spawn, before any command runs, wherever they appear.
            var play = Host.Spawn(list[0], list.Skip(1).Where(a => a.Contains('=')));
            if (play == null)
            {
                System.Console.WriteLine("No fighter '" + list[0] + "'.");
                return 1;
            }
            foreach (string command in list.Skip(1).Where(a => !a.Contains('=')))
            {
                System.Console.WriteLine(command + ": " + play.Run(command));
            }
            return 0;
        }
    }

    public static class Host
    {
        public static bool Loaded { get; private set; }
        /// <summary>The fighter on the field; a new spawn replaces it.</summary>
        public static Play Current { get; private set; }

        /// <summary>The loader's start and the game's load: config folder, plug-ins created, catalogs, then onLoad.</summary>
        public static void Load(string root)
        {
            // A second call does nothing; the flag is set before any of the work.
            if (Loaded)
            {
                return;
            }
            Loaded = true;
            // Both flags are on, so code gated on being server or client runs in this one process.
            NetworkServer.active = true;
            NetworkClient.active = true;
            Paths.SetRoot(root);
            RoR2Application.StandInBoot();
            new GameObject("RiskOfOptions").AddComponent<RiskOfOptions.RiskOfOptionsPlugin>();
            var loader = new GameObject("GohanPlugin");
            // Keeps the plug-in object alive across scene loads, such as the one Title triggers.
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<GohanPlugin>();
            RoR2Application.StandInLoad();
        }

        public static string Name(string token) => Language.GetString(token);

        /// <summary>Each survivor with its body's skills by slot (every variant) and its forms.</summary>
        public static string Roster()
        {
            var w = new System.Text.StringBuilder();
            foreach (SurvivorDef survivor in StandInContent.survivorDefs)
            {
                w.AppendLine(Name(survivor.displayNameToken));
                // A survivor without a body prefab gets a null locator, so Slots yields nothing
                // and only its name is printed.
                var locator = survivor.bodyPrefab ? survivor.bodyPrefab.GetComponent<SkillLocator>() : null;
                foreach (var (slot, skill) in Slots(locator))
                {
                    var names = skill.skillFamily.variants.Select(v => Name(v.skillDef.skillNameToken));
                    w.AppendLine("  " + slot + ": " + string.Join(" | ", names));
                }
                // Matched by survivor reference; a survivor with no FighterDef gets no forms line.
                FighterDef def = Fighters.All.FirstOrDefault(f => f.survivor == survivor);
                if (def != null)
                {
                    w.AppendLine("  forms: " + string.Join(", ", def.forms.Select(f => f.displayName)));
                }
            }
            return w.ToString();
        }

        /// <summary>
        /// Yields the four slots in fixed order, even when one of them is null. The names must
        /// match the keys Spawn's choices use.
        /// </summary>
        public static IEnumerable<(string, GenericSkill)> Slots(SkillLocator locator)
        {
            if (!locator)
            {
                yield break;
            }
            yield return ("primary", locator.primary);
            yield return ("secondary", locator.secondary);
            yield return ("utility", locator.utility);
            yield return ("special", locator.special);
        }

        /// <summary>Enters the title scene and runs the given frames, as the game's menu would.</summary>
        public static void Title(int frames)
        {
            RoR2.Console.StandInEnterTitle();
            StandIn.Frames(frames);
        }

        /// <summary>
        /// Spawns the fighter for the local player on flat ground, with an enemy dummy ahead; choices such as
        /// "secondary=2" pick the second variant of that slot, as character select does.
        /// </summary>
        public static Play Spawn(string key, IEnumerable<string> choices = null)
        {
            // Keys match regardless of case, so "GOHAN" and "gohan" find the same fighter.
            FighterDef def = Fighters.All.FirstOrDefault(f => string.Equals(f.key, key, StringComparison.OrdinalIgnoreCase));
            if (def == null || !def.bodyPrefab)
            {
                return null;
            }
            // Cleared first so choices from an earlier spawn don't carry over.
            GenericSkill.StandInVariantChoice.Clear();
            foreach (string choice in choices ?? Enumerable.Empty<string>())
            {
                string[] parts = choice.Split('=');
                // An unknown slot name gives the default tuple, whose null Item2 skips the choice.
                // So does a count that doesn't parse, such as "secondary=".
                GenericSkill slot = Slots(def.bodyPrefab.GetComponent<SkillLocator>()).FirstOrDefault(s => s.Item1 == parts[0]).Item2;
                if (slot && int.TryParse(parts[1], out int n))
                {
                    // Stored zero-based: "secondary=2" sets index 1 for that skill family.
                    GenericSkill.StandInVariantChoice[slot.skillFamily] = n - 1;
                }
            }
            // The previous fighter, its dummy and its master go before the new spawn.
            Current?.Despawn();
            // Ground is made once and reused by later spawns.
            if (!GameObject.Find("Ground"))
            {
                Run.StandInGround();
            }
            var master = new GameObject("PlayerMaster", typeof(PlayerCharacterMasterController), typeof(CharacterMaster)).GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            master.bodyPrefab = def.bodyPrefab;
            CharacterBody body = master.SpawnBody(Vector3.zero, Quaternion.identity);
            if (CameraRigController.readOnlyInstancesList.Count == 0)
            {
                new GameObject("CameraRig").AddComponent<CameraRigController>().localUserViewer = LocalUserManager.GetFirstLocalUser();
            }

            // The dummy stands 6 units ahead of the fighter at the origin, turned 180° to face it.
            var dummyPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            GameObject dummyObject = UnityEngine.Object.Instantiate(dummyPrefab, new Vector3(0f, 0f, 6f), Quaternion.Euler(0f, 180f, 0f));
            var dummy = dummyObject.GetComponent<CharacterBody>();
            // It has 20000 health with no gain per level, on the monster team so the player's hits
            // count against it.
            dummy.baseMaxHealth = 20000f;
            dummy.levelMaxHealth = 0f;
            dummy.teamComponent.teamIndex = TeamIndex.Monster;
            Current = new Play { def = def, body = body, dummy = dummy, master = master };
            // Five frames let the new body start up before the first command.
            Current.Frames(5);
            return Current;
        }
    }

    /// <summary>One fighter on the field: takes commands as the game's input and says what came back.</summary>
    public class Play
    {
        public FighterDef def;
        public CharacterBody body;
        public CharacterBody dummy;
        public CharacterMaster master;
        /// <summary>Every state each of the body's machines entered, by machine name.</summary>
        public readonly Dictionary<string, List<string>> entered = new Dictionary<string, List<string>>();
        /// <summary>
        /// Holds the last state object per machine, so a state is logged only when the instance
        /// changes. Re-entering the same state type as a new object is logged again.
        /// </summary>
        private readonly Dictionary<EntityStateMachine, EntityState> seen = new Dictionary<EntityStateMachine, EntityState>();

        private static readonly Dictionary<string, KeyCode> buttons = new Dictionary<string, KeyCode>
        {
            { "primary", KeyCode.Mouse0 }, { "secondary", KeyCode.Mouse1 }, { "utility", KeyCode.LeftShift },
            { "special", KeyCode.R }, { "jump", KeyCode.Space },
        };

        public GohanController Controller => body ? body.GetComponent<GohanController>() : null;

        /// <summary>Runs frames with the aim on the dummy, noting each state a machine enters.</summary>
        public void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                if (body && dummy && body.inputBank)
                {
                    // The aim is set before each frame, from the body's aim origin to the dummy's
                    // core.
                    body.inputBank.aimDirection = (dummy.corePosition - body.inputBank.aimOrigin).normalized;
                }
                StandIn.Frame();
                // If the body is gone, the frames still run but nothing is recorded.
                if (!body)
                {
                    continue;
                }
                foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
                {
                    if (machine.state != null && (!seen.TryGetValue(machine, out EntityState last) || last != machine.state))
                    {
                        seen[machine] = machine.state;
                        // Keyed by customName, so machines sharing a name share one list.
                        if (!entered.TryGetValue(machine.customName, out var states))
                        {
                            entered[machine.customName] = states = new List<string>();
                        }
                        states.Add(machine.state.GetType().Name);
                    }
                }
            }
        }

        /// <summary>Holds a key for some frames, then lets the moves it started finish.</summary>
        public void Press(KeyCode key, int held, int settle = 300)
        {
            StandIn.SetKey(key, true);
            Frames(held);
            StandIn.SetKey(key, false);
            Settle(settle);
        }

        /// <summary>Runs frames until every machine of the body is back in its main state (at most the given frames).</summary>
        public void Settle(int most)
        {
            // Checks every 10 frames, so a limit that isn't a multiple of 10 rounds up: 5 runs 10
            // frames and 300 runs at most 300. A machine with a null state keeps it waiting.
            for (int i = 0; i < most; i += 10)
            {
                Frames(10);
                if (!body || body.GetComponents<EntityStateMachine>().All(m => m.state != null && m.mainStateType.stateType == m.state.GetType()))
                {
                    return;
                }
            }
        }

        public string Run(string command)
        {
            // The lists are emptied but not removed, so a report shows only this command's states.
            foreach (var list in entered.Values)
            {
                list.Clear();
            }
            string[] parts = command.Split(':');
            // "special:40" holds 40 frames. With no count, frames is 0 and the defaults below
            // apply: 20 for skill buttons, 1 for the config keys, 60 for wait.
            int.TryParse(parts.Length > 1 ? parts[1] : "", out int frames);
            if (buttons.TryGetValue(parts[0], out KeyCode button))
            {
                Press(button, frames > 0 ? frames : 20);
            }
            else if (parts[0] == "transform" || parts[0] == "powerdown" || parts[0] == "ultimate" || parts[0] == "fly")
            {
                // The key comes from the config entry's MainKey, so rebinding it in the config
                // changes the key pressed here.
                var entry = parts[0] == "transform" ? GohanConfig.TransformKey : parts[0] == "powerdown" ? GohanConfig.PowerDownKey
                    : parts[0] == "ultimate" ? GohanConfig.UltimateKey : GohanConfig.FlightKey;
                Press(entry.Value.MainKey, frames > 0 ? frames : 1);
            }
            else if (parts[0] == "wait" || int.TryParse(parts[0], out frames))
            {
                Frames(frames > 0 ? frames : 60);
            }
            return Report();
        }

        public void Despawn()
        {
            // Only objects still alive are destroyed.
            foreach (Component c in new Component[] { body, dummy, master })
            {
                if (c)
                {
                    UnityEngine.Object.Destroy(c.gameObject);
                }
            }
            // One frame lets the deferred Destroy calls take effect before a new spawn.
            StandIn.Frame();
        }

        public string Report()
        {
            var states = string.Join("; ", entered.Where(e => e.Value.Count > 0).Select(e => e.Key + ": " + string.Join(" > ", e.Value)));
            // Shows "-" when the body has no GohanController.
            string form = Controller ? def.Form(Controller.CurrentForm).displayName : "-";
            Transform model = body ? body.modelLocator.modelTransform : null;
            Avatar avatar = model ? model.GetComponent<Animator>().avatar : null;
            // Yields, for example, "[Body: Idle > Fire; Weapon: Idle] ki 40/100, form X on
            // ModelName (AvatarName), dummy 19500/20000". The avatar part is left out when there
            // is none.
            return string.Format("[{0}] ki {1:0}/{2:0}, form {3} on {6}{7}, dummy {4:0}/{5:0}", states,
                Controller ? Controller.Ki : 0f, body ? GohanKi.GetMax(body) : 0f, form,
                dummy ? dummy.healthComponent.health : 0f, dummy ? dummy.healthComponent.fullHealth : 0f,
                model ? model.name : "-", avatar ? " (" + avatar.name + ")" : "");
        }
    }
}
