/*
 * Plays each fighter's whole kit through the shared Field host and collects every failure in one
 * list, so a single assertion reports all of a fighter's problems at once. PlayWholeKit hooks
 * Unity's log for errors and first plays every skill variant, each on a fresh spawn, with passive
 * ki regen off. It then restores regen, unlocks all forms, and on one spawn climbs through each
 * form and fires that form's ultimate before powering down. Check decides whether a move reached
 * its state and, for a charge move, whether some other non-main state followed it. Every config
 * value changed here is put back in a finally block, because all tests share one loaded plug-in.
 */
using System.Collections.Generic;
using System.Linq;
using GohanMod.Example;
using GohanMod.Modules;
using GohanMod.States;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace GohanMod.Tests
{
    /// <summary>Each fighter's whole kit, played from the start: every slot's variants, every form and its ultimate.</summary>
    public class FighterTests
    {
        /// <summary>Null when the move entered its state and, if it is a charge move, went on to fire; else what went wrong.</summary>
        private static string Check(Play play, string machine, System.Type type)
        {
            // play.entered maps a state machine's name to the state names it entered, in order, so
            // a missing machine and a missing state both count as not entered.
            if (!play.entered.TryGetValue(machine, out var states) || !states.Contains(type.Name))
            {
                return type.Name + " not entered";
            }
            // Charge moves are subclasses of ChargeBeamBase or ChargeBomb, or exactly
            // ChargeBeastCannon; any other move passes once it is entered.
            bool charge = typeof(ChargeBeamBase).IsAssignableFrom(type) || typeof(ChargeBomb).IsAssignableFrom(type) || type == typeof(ChargeBeastCannon);
            // The named machine's main state is the one it returns to when idle, so it cannot be
            // taken as proof of a fire.
            string main = play.body.GetComponents<EntityStateMachine>().First(m => m.customName == machine).mainStateType.stateType.Name;
            // For example, with entries ["ChargeX", "GohanMain", "FireX"], the search starts after
            // index 0, skips GohanMain as the main state and counts FireX, so the move fired. With
            // ["ChargeX", "GohanMain"], nothing counts.
            bool fired = states.Skip(states.IndexOf(type.Name) + 1).Any(s => s != type.Name && s != main);
            return charge && !fired ? type.Name + " charged but never fired" : null;
        }

        /// <summary>Runs frames until the HUD's popup queue (shared by every play) has run out; returns the popup text.</summary>
        private static TMPro.TextMeshProUGUI QuietPopups(Play play)
        {
            // Single throws unless exactly one TextMeshProUGUI is named "Popup".
            var popup = Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Single(t => t.name == "Popup");
            // At most 120 batches of 10 frames, stopping as soon as the text is empty.
            for (int i = 0; i < 120 && popup.text != ""; i++)
            {
                play.Frames(10);
            }
            return popup;
        }

        /// <summary>
        /// Spawns go through Field.Spawn, which loads the plug-in again before each spawn.
        /// </summary>
        private static void PlayWholeKit(string key)
        {
            Field.Load();
            FighterDef def = Fighters.All.Single(f => f.key == key);
            var problems = new List<string>();
            // errors and exceptions logged while the kit plays (skills, forms, passives' stat hooks and ticks)
            Application.LogCallback onLog = (text, trace, type) =>
            {
                // Only errors, exceptions and failed asserts count; warnings and ordinary log
                // lines are ignored.
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                {
                    problems.Add(type + ": " + text);
                }
            };
            Application.logMessageReceived += onLog;
            // The configured regen is kept so it can be put back both before the forms and in the
            // finally block.
            float regen = GohanConfig.KiRegen.Value;
            try
            {
                // without passive regen a cost stays in the meter however long the move takes to settle
                GohanConfig.KiRegen.Value = 0f;
                // With regen at zero, the "spent no ki" check in PlaySlots cannot be masked by ki
                // that comes back while the move settles.
                PlaySlots(def, problems);
                // Forms play with normal regen. The finally block restores it again in case
                // PlaySlots throws.
                GohanConfig.KiRegen.Value = regen;
                GohanConfig.UnlockAllForms.Value = true;
                // Draining the popups left by the transforms keeps them from leaking into the next
                // test, which reads the same HUD queue.
                QuietPopups(PlayForms(def, problems));
            }
            finally
            {
                GohanConfig.KiRegen.Value = regen;
                GohanConfig.UnlockAllForms.Value = false;
                Application.logMessageReceived -= onLog;
            }
            // One assertion covers everything, so the message lists every problem found for this
            // fighter.
            Assert.True(problems.Count == 0, key + ":\n" + string.Join("\n", problems));
        }

        private static void PlaySlots(FighterDef def, List<string> problems)
        {
            // Slot names are also the play commands and the spawn choice keys, such as
            // "secondary".
            foreach (var (slot, skill) in Host.Slots(def.bodyPrefab.GetComponent<SkillLocator>()))
            {
                for (int v = 0; v < skill.skillFamily.variants.Length; v++)
                {
                    SkillDef sd = skill.skillFamily.variants[v].skillDef;
                    // Variants are numbered from 1 in the choice string, so index 1 spawns with
                    // "secondary=2".
                    Play play = Field.Spawn(def.key, slot + "=" + (v + 1));
                    float health = play.dummy.healthComponent.health;
                    float ki = play.Controller.Ki;
                    play.Run(slot);
                    string wrong = Check(play, sd.activationStateMachineName, sd.activationState.stateType);
                    // Only a Ki skill whose scaled cost is at least 1 must lower ki. A free skill,
                    // which KiCost keeps at 0, is not checked.
                    if (wrong == null && sd is KiSkillDef kiSkill && KiCost.For(play.body, kiSkill.kiCost) >= 1f && play.Controller.Ki >= ki)
                    {
                        wrong = sd.activationState.stateType.Name + " spent no ki";
                    }
                    // an attack is a move whose description speaks of damage, other than a guard (which only counters)
                    bool attack = Language.GetString(sd.skillDescriptionToken).IndexOf("damage", System.StringComparison.OrdinalIgnoreCase) >= 0
                        && !typeof(GuardCounter).IsAssignableFrom(sd.activationState.stateType);
                    // thrown bombs and zones may land after the state is done: give them up to 3 s
                    for (int i = 0; i < 18 && attack && play.dummy.healthComponent.health >= health; i++)
                    {
                        // 18 batches of 10 frames, and only while the move is an attack that has
                        // not yet lowered the dummy's health.
                        play.Frames(10);
                    }
                    // A "never hurt" problem is only recorded when no earlier problem was found
                    // for this variant.
                    if (wrong == null && attack && play.dummy.healthComponent.health >= health)
                    {
                        wrong = sd.activationState.stateType.Name + " never hurt the dummy";
                    }
                    if (wrong != null)
                    {
                        // The variant is reported zero-based here, one less than the number used
                        // in the spawn choice.
                        problems.Add(slot + " " + v + ": " + wrong + " (" + play.Report() + ")");
                    }
                }
            }
        }

        private static Play PlayForms(FighterDef def, List<string> problems)
        {
            // One spawn serves every form, so ki, form and mastery carry over from one form to the
            // next.
            Play play = Field.Spawn(def.key);
            // Form 0 is base, so the loop starts at the first transformation.
            for (int form = 1; form < def.forms.Length; form++)
            {
                // a full-bar ultimate empties ki, which drops the fighter to base: climb back up
                for (int step = 0; step < def.forms.Length && play.Controller.CurrentForm < form; step++)
                {
                    // The bar is filled before each transform try. The step count is capped at the
                    // number of forms, so a form that cannot be reached cannot loop forever.
                    play.Controller.AddKiServer(GohanKi.GetMax(play.body));
                    play.Run("transform");
                    play.Run("wait:30");
                }
                // A form that is not reached is recorded, and its ultimate is skipped.
                if (play.Controller.CurrentForm != form)
                {
                    problems.Add("form " + form + " not reached (" + play.Report() + ")");
                    continue;
                }
                UltimateDef ultimate = def.forms[form].ultimate;
                if (ultimate == null)
                {
                    continue;
                }
                // Ki is refilled so the ultimate is affordable, and read after the refill so that
                // any drop comes from the ultimate itself.
                play.Controller.AddKiServer(GohanKi.GetMax(play.body));
                float ki = play.Controller.Ki;
                play.Run("ultimate");
                // create() builds the ultimate's state, and only its type is used to look for it
                // on the "Weapon" machine.
                string wrong = Check(play, "Weapon", ultimate.create().GetType());
                if (wrong == null && KiCost.For(play.body, ultimate.cost) >= 1f && play.Controller.Ki >= ki)
                {
                    wrong = ultimate.name + " spent no ki";
                }
                if (wrong != null)
                {
                    problems.Add("form " + form + " ultimate: " + wrong + " (" + play.Report() + ")");
                }
            }
            // After the last form, a power-down must return the fighter to form 0.
            play.Run("powerdown");
            play.Run("wait:30");
            if (play.Controller.CurrentForm != 0)
            {
                problems.Add("power down left form " + play.Controller.CurrentForm);
            }
            return play;
        }

        /// <summary>A Ki skill refuses to start when ki is short, and a locked form refuses and says when it unlocks.</summary>
        [Fact]
        public void RefusesWhatIsUnpaidOrLocked()
        {
            // UnlockAllForms is false here, because PlayWholeKit's finally block resets it, so
            // form 1 stays locked.
            Play play = Field.Spawn("Gohan", "secondary=1");
            // A full bar's worth of ki is taken away before the Ki Blast is tried.
            play.Controller.AddKiServer(-GohanKi.GetMax(play.body));
            play.Run("secondary");
            // The KiBlast state must not appear on the Weapon machine at all.
            Assert.False(play.entered.TryGetValue("Weapon", out var states) && states.Contains("KiBlast"), play.Report());

            // Older popups are drained first, so the next text shown is the refusal message.
            var popup = QuietPopups(play);
            play.Controller.AddKiServer(GohanKi.GetMax(play.body));
            play.Run("transform");
            Assert.Equal(0, play.Controller.CurrentForm);
            // The refusal names the locked form and the time until it unlocks.
            Assert.Contains(play.def.forms[1].displayName + " unlocks in", popup.text);
            // Drained again so the refusal popup does not reach a later test.
            QuietPopups(play);
        }

        /// <summary>
        /// Each key must match a FighterDef key in Fighters.All, because the Single call in
        /// PlayWholeKit throws otherwise.
        /// </summary>
        [Fact] public void Gohan() => PlayWholeKit("Gohan");
        [Fact] public void Goku() => PlayWholeKit("Goku");
        [Fact] public void Vegeta() => PlayWholeKit("Vegeta");
        [Fact] public void Trunks() => PlayWholeKit("Trunks");
        [Fact] public void Piccolo() => PlayWholeKit("Piccolo");
        [Fact] public void Cell() => PlayWholeKit("Cell");
        [Fact] public void Broly() => PlayWholeKit("Broly");
        [Fact] public void Jiren() => PlayWholeKit("Jiren");
        [Fact] public void Frieza() => PlayWholeKit("Frieza");
        [Fact] public void Beerus() => PlayWholeKit("Beerus");
    }
}
