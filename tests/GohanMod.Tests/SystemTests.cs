/*
 * Checks the systems every fighter shares by spawning fighters through Field and driving them with
 * play commands, frame steps and StandIn input. The pure rules, such as ki cost scaling,
 * mastery-based regen, drain and unlocks, and run data levelling, are checked by calling them
 * directly. Hit deals damage straight through the victim's HealthComponent, and Machine finds one
 * of the body's state machines by name. Tests that change config, key bindings, form settings,
 * static event handlers or pause state undo the change in finally, because every test shares one
 * loaded plug-in.
 */
using System.Linq;
using BepInEx.Configuration;
using GohanMod.Components;
using GohanMod.Example;
using GohanMod.Modules;
using GohanMod.States;
using RoR2;
using UnityEngine;
using Xunit;

namespace GohanMod.Tests
{
    /// <summary>The systems every fighter shares (ki, forms, ultimate, flight, guard, mastery, Zenkai, lightning, passives), then their rules.</summary>
    public class SystemTests
    {
        /// <summary>
        /// Damage lands at the victim's core with a proc coefficient of 1. The inflictor is
        /// optional and may be null.
        /// </summary>
        private static void Hit(CharacterBody from, CharacterBody to, float damage, GameObject inflictor = null)
        {
            to.healthComponent.TakeDamage(new DamageInfo
            {
                damage = damage, attacker = from.gameObject, inflictor = inflictor, position = to.corePosition, procCoefficient = 1f,
            });
        }

        private static EntityStateMachine Machine(Play play, string name) => EntityStateMachine.FindByCustomName(play.body.gameObject, name);

        // ---------- the systems, played ----------

        [Fact]
        public void KiRegensRefundsOnMeleeFillsOnChargeAndGatesSkills()
        {
            // Gohan is spawned with variant 1 of the primary, utility and special slots.
            Play play = Field.Spawn("Gohan", "primary=1", "utility=1", "special=1");
            GohanController c = play.Controller;
            // A fresh spawn starts with 100 ki.
            Assert.Equal(100, c.Ki);
            c.AddKiServer(-50f);
            play.Run("wait:120");
            // From 50, passive regen must lift ki to between 51 and 53 over the wait.
            Assert.InRange(c.Ki, 51, 53);                       // 1 ki a second
            float regen = GohanConfig.KiRegen.Value;
            // With regen off, each change below comes from the skill alone.
            GohanConfig.KiRegen.Value = 0f;
            try
            {
                int before = c.Ki;
                play.Run("special");
                // The Kamehameha must cost more than 30 ki.
                Assert.True(c.Ki < before - 30, "Kamehameha spent too little ki: " + play.Report());
                before = c.Ki;
                play.Run("primary");
                Assert.True(c.Ki > before, "a connecting punch gives no ki back: " + play.Report());
                before = c.Ki;
                // The utility command holds for 60 and must enter KiCharge on the Body machine and
                // add at least 10 ki.
                play.Run("utility:60");
                Assert.Contains("KiCharge", play.entered["Body"]);
                Assert.True(c.Ki >= before + 10, "Ki Charge filled too little: " + play.Report());
                // Ki is emptied so the special cannot be paid for, and the Weapon machine must
                // enter nothing.
                c.AddKiServer(-1000f);
                play.Run("special");
                Assert.False(play.entered.ContainsKey("Weapon") && play.entered["Weapon"].Count > 0, "an unaffordable skill fired: " + play.Report());
            }
            finally
            {
                GohanConfig.KiRegen.Value = regen;
            }
        }

        [Fact]
        public void TransformBuffsStatsDrainsKiBlastsAndPowersDown()
        {
            // Set before the spawn so form 1 is open without any mastery.
            GohanConfig.UnlockAllForms.Value = true;
            try
            {
                Play play = Field.Spawn("Gohan");
                GohanController c = play.Controller;
                float damage = play.body.damage, armor = play.body.armor, dummy = play.dummy.healthComponent.health;
                // A transform pressed while the game is paused must not change the form.
                PauseManager.isPaused = true;
                play.Run("transform");
                PauseManager.isPaused = false;
                Assert.Equal(0, c.CurrentForm);
                play.Run("transform");
                Assert.Contains("TransformState", play.entered["Body"]);
                Assert.Equal(1, c.CurrentForm);
                Transform model = play.body.modelLocator.modelTransform;
                // The model keeps its name while the Animator's avatar switches to the one for
                // form 1.
                Assert.Equal(("mdlGohan", c.Def.AvatarFor(1)), (model.name, model.GetComponent<Animator>().avatar));
                Assert.True(play.dummy.healthComponent.health < dummy, "the transform blast missed the dummy");
                // Compared to 2 decimal places.
                Assert.Equal(damage * 1.5f, play.body.damage, 2);   // Super Saiyan: +50% damage, +50% of base armor
                Assert.True(play.body.armor > armor);
                int ki = c.Ki;
                play.Run("wait:60");
                Assert.True(c.Ki < ki, "the form drains no ki");
                play.Run("powerdown");
                Assert.Equal(0, c.CurrentForm);
                // Powering down brings damage back to the value before the transform.
                Assert.Equal(damage, play.body.damage, 2);
            }
            finally
            {
                // Unpaused here too, in case an assertion fails while paused.
                PauseManager.isPaused = false;
                GohanConfig.UnlockAllForms.Value = false;
            }
        }

        [Fact]
        public void UltimateKeyRunsTheFormsUltimateForItsCost()
        {
            Play play = Field.Spawn("Vegeta");
            // The base form, forms[0], carries an ultimate.
            UltimateDef ultimate = play.def.forms[0].ultimate;
            string state = ultimate.create().GetType().Name;
            play.Run("ultimate");
            Assert.Contains(state, play.entered["Weapon"]);
            // Starting from 100, ki must end at most 10 above 100 minus the cost; for example, a
            // cost of 40 allows at most 70.
            Assert.True(play.Controller.Ki <= 100 - ultimate.cost.Value + 10, "the ultimate cost too little: " + play.Report());
            play.Controller.AddKiServer(-1000f);
            play.Run("ultimate");
            // After ki is emptied, the ultimate's state must not be entered.
            Assert.False(play.entered.TryGetValue("Weapon", out var states) && states.Contains(state), "an unaffordable ultimate ran");
        }

        [Fact]
        public void DoubleJumpFliesDescendLandsAndEmptyKiLocksFlightOut()
        {
            Play play = Field.Spawn("Gohan");
            EntityStateMachine body = Machine(play, "Body");
            play.Run("jump:1");
            // A second jump in the air enters Flight.
            play.Run("jump:1");
            Assert.IsType<Flight>(body.state);
            int ki = play.Controller.Ki;
            play.Run("wait:120");
            Assert.True(play.Controller.Ki < ki, "flight drains no ki");
            float height = play.body.transform.position.y;
            // The descend key is held for the whole wait, then released.
            StandIn.SetKey(GohanConfig.DescendKey.Value.MainKey, true);
            play.Run("wait:240");
            StandIn.SetKey(GohanConfig.DescendKey.Value.MainKey, false);
            Assert.IsType<GohanMain>(body.state);
            // Back on the ground and more than 1 unit below the height where the descent began.
            Assert.True(play.body.characterMotor.isGrounded && height > play.body.transform.position.y + 1f);

            var key = GohanConfig.FlightKey.Value;
            // The flight key is bound to G for the second half and restored in finally.
            GohanConfig.FlightKey.Value = new KeyboardShortcut(KeyCode.G);
            try
            {
                play.Run("fly");
                Assert.IsType<Flight>(body.state);
                play.Controller.AddKiServer(-1000f);
                play.Run("wait:30");
                // Emptying ki must end flight within the wait.
                Assert.IsType<GohanMain>(body.state);
                play.Controller.AddKiServer(1000f);
                play.Run("fly");
                // Even with ki refilled, flight is refused while the lockout lasts.
                Assert.IsType<GohanMain>(body.state);            // locked out for 5 s
            }
            finally
            {
                GohanConfig.FlightKey.Value = key;
            }
        }

        [Fact]
        public void GuardCountersAnAttackerInsideItsWindow()
        {
            // Variant 3 of the utility slot is the guard.
            Play play = Field.Spawn("Gohan", "utility=3");
            int counters = 0;
            // Counts every counter through the static event. It is unsubscribed in finally so
            // later tests are not counted.
            System.Action<GuardCounter, CharacterBody> onCounter = (guard, attacker) => counters++;
            GuardCounter.onCounterServer += onCounter;
            try
            {
                float dummy = play.dummy.healthComponent.health;
                // Left Shift is held for the guard, and five frames let its state start.
                StandIn.SetKey(KeyCode.LeftShift, true);
                play.Frames(5);
                Assert.IsType<GohanTenmaDefense>(Machine(play, "Body").state);
                // The dummy hits Gohan for 5 inside the guard window.
                Hit(play.dummy, play.body, 5f);
                StandIn.SetKey(KeyCode.LeftShift, false);
                play.Settle(300);
                // Exactly one counter, and its burst must damage the dummy that attacked.
                Assert.Equal(1, counters);
                Assert.True(play.dummy.healthComponent.health < dummy, "the counter burst missed the attacker");
            }
            finally
            {
                GuardCounter.onCounterServer -= onCounter;
                StandIn.SetKey(KeyCode.LeftShift, false);
            }
        }

        [Fact]
        public void DamageGivesMasteryXpAndADeathGivesZenkaiOnTheNextBody()
        {
            Play play = Field.Spawn("Gohan", "primary=1");
            // A punch that lands gives form 0 mastery XP.
            play.Run("primary");
            GohanRunData data = GohanRunData.Get(play.master);
            Assert.True(data.xp[0] > 0f);
            // The XpProgress buff stack is the floored percentage of progress; for example,
            // progress of 0.374 gives 37 stacks.
            Assert.Equal(Mathf.FloorToInt(data.Progress(0) * 100f), play.body.GetBuffCount(GohanBuffs.XpProgress));
            Assert.Equal(0, play.body.GetBuffCount(GohanBuffs.Zenkai));
            float damage = play.body.damage;

            play.body.healthComponent.Suicide();
            play.Frames(2);
            // A new body from the same master replaces play.body, so every later check reads the
            // new body.
            play.body = play.master.SpawnBody(Vector3.zero, Quaternion.identity);
            play.Frames(5);
            Assert.Equal(1, play.body.GetBuffCount(GohanBuffs.Zenkai));
            // One Zenkai stack gives 10% more damage.
            Assert.Equal(damage * 1.1f, play.body.damage, 2);
        }

        [Fact]
        public void ZenkaiAfterThirtySecondsAtLowHealthInCombat()
        {
            Play play = Field.Spawn("Gohan");
            HealthComponent health = play.body.healthComponent;
            // 35 rounds of 60 frames each.
            for (int second = 0; second < 35; second++)
            {
                // Each hit leaves health at 10% of full, and Max keeps the damage from going
                // negative. For example, with 100 full and 100 left, the hit is 90; if health then
                // regens to 11, the next hit is 1.
                Hit(play.dummy, health.body, Mathf.Max(0f, health.health - health.fullHealth * 0.1f));
                play.Frames(60);
            }
            Assert.Equal(1, play.body.GetBuffCount(GohanBuffs.Zenkai));
        }

        [Fact]
        public void FormLightningJumpsToANearbyEnemy()
        {
            Play play = Field.Spawn("Gohan");
            // The second form's lightning chance is raised to 100 below and put back in finally.
            FormSettings ssj2 = play.def.forms[2];
            float chance = ssj2.lightningChance;
            // A copy of the dummy at (3, 0, 6) serves as the nearby second enemy.
            var other = Object.Instantiate(play.dummy.gameObject, new Vector3(3f, 0f, 6f), Quaternion.identity).GetComponent<CharacterBody>();
            GohanConfig.UnlockAllForms.Value = true;
            try
            {
                play.Run("transform");
                play.Run("transform");
                Assert.Equal(2, play.Controller.CurrentForm);
                ssj2.lightningChance = 100f;
                float health = other.healthComponent.health;
                // Gohan hits only the first dummy, so any damage to the copy comes from the
                // lightning.
                Hit(play.body, play.dummy, 10f);
                play.Frames(30);
                Assert.True(other.healthComponent.health < health, "no lightning reached the second enemy");
            }
            finally
            {
                ssj2.lightningChance = chance;
                GohanConfig.UnlockAllForms.Value = false;
                // The copy is destroyed so it does not linger into later tests.
                Object.Destroy(other.gameObject);
            }
        }

        [Fact]
        public void FighterPassivesReachStatsAndTicks()
        {
            // Taking 60 ki must turn Vegeta's damage bonus off.
            Play play = Field.Spawn("Vegeta");                                  // Prince's Pride: +10% damage above half ki
            float damage = play.body.damage;
            play.Controller.AddKiServer(-60f);
            play.Frames(2);
            Assert.True(play.body.damage < damage, "Vegeta's pride stayed on at low ki");

            play = Field.Spawn("Broly");                                        // Berserker Rage below half health
            damage = play.body.damage;
            // A hit for 70% of full health puts Broly below half, which must raise damage by a
            // factor of 1.25.
            Hit(play.dummy, play.body, play.body.healthComponent.fullHealth * 0.7f);
            play.Frames(2);
            Assert.Equal(damage * 1.25f, play.body.damage, 2);

            play = Field.Spawn("Jiren");                                        // Pride Trooper: armor while standing still
            float armor = play.body.armor;
            // 120 frames without moving must raise Jiren's armor.
            play.Frames(120);
            Assert.True(play.body.armor > armor, "Jiren built no armor standing still");

            foreach (string key in new[] { "Piccolo", "Cell" })                // regeneration beyond the body's own
            {
                play = Field.Spawn(key);
                HealthComponent h = play.body.healthComponent;
                Hit(play.dummy, play.body, h.fullHealth * 0.5f);
                // 330 frames pass first, then healing over the next 60 frames must exceed the
                // body's own regen by more than 0.5.
                play.Frames(330);                                               // Cell heals only out of combat
                float before = h.health;
                play.Frames(60);
                Assert.True(h.health - before > play.body.regen + 0.5f, key + " did not regenerate");
            }

            GohanConfig.UnlockAllForms.Value = true;                            // Goku's Kaioken costs health
            try
            {
                play = Field.Spawn("Goku");
                // Ki is refilled before each of six transforms, to reach form 6.
                for (int i = 0; i < 6; i++)
                {
                    play.Controller.AddKiServer(1000f);
                    play.Run("transform");
                }
                Assert.Equal(6, play.Controller.CurrentForm);
                // The body's own regen is zeroed, so any health lost over the wait comes from
                // Kaioken.
                play.body.baseRegen = play.body.levelRegen = 0f;
                play.body.RecalculateStats();
                float health = play.body.healthComponent.health;
                play.Frames(60);
                Assert.True(play.body.healthComponent.health < health, "Kaioken cost no health");
            }
            finally
            {
                GohanConfig.UnlockAllForms.Value = false;
            }
        }

        // ---------- the rules they rest on ----------

        [Fact]
        public void KiCostIsScaledFlooredCappedAndAffordableWithinAPoint()
        {
            Play play = Field.Spawn("Gohan", "secondary=1");
            GenericSkill slot = play.body.skillLocator.secondary;
            ConfigEntry<float> entry = ((KiSkillDef)slot.skillDef).kiCost;
            float cost = entry.Value;
            try
            {
                entry.Value = 20f;
                slot.cooldownScale = 0.5f;
                // 20 × 0.5 = 10.
                Assert.Equal(10f, KiCost.For(play.body, entry));            // the slot's cooldown scale
                entry.Value = 1f;
                // 1 × 0.5 would be 0.5, but the cost is raised to 1.
                Assert.Equal(1f, KiCost.For(play.body, entry));             // floor of 1
                entry.Value = 0f;
                Assert.Equal(0f, KiCost.For(play.body, entry));             // free stays free
                entry.Value = 1000f;
                slot.cooldownScale = 1f;
                // 1000 at full scale is capped at 100, the size of the bar.
                Assert.Equal(100f, KiCost.For(play.body, entry));           // never more than the bar

                // 29 × 0.5 = 14.5. Ki of 14 still affords it, because affording allows a shortfall
                // of less than a point, while 13 does not.
                entry.Value = 29f;                                            // 14.5 ki
                slot.cooldownScale = 0.5f;
                // Adding the difference sets ki to exactly 14.
                play.Controller.AddKiServer(14f - play.Controller.Ki);
                Assert.True(KiCost.CanAfford(play.body, entry));
                play.Controller.AddKiServer(-1f);
                Assert.False(KiCost.CanAfford(play.body, entry));
            }
            finally
            {
                entry.Value = cost;
                slot.cooldownScale = 1f;
            }
        }

        [Fact]
        public void AnEmptyBarDropsTheFormToBase()
        {
            GohanConfig.UnlockAllForms.Value = true;
            try
            {
                Play play = Field.Spawn("Gohan");
                play.Run("transform");
                Assert.Equal(1, play.Controller.CurrentForm);
                play.Controller.AddKiServer(-1000f);
                play.Frames(2);
                // An empty bar drops the form to base within 2 frames.
                Assert.Equal(0, play.Controller.CurrentForm);
            }
            finally
            {
                GohanConfig.UnlockAllForms.Value = false;
            }
        }

        [Fact]
        public void MasteryXpFromDamageIsCappedAtTheVictimsHealth()
        {
            Play play = Field.Spawn("Gohan");
            GohanRunData data = GohanRunData.Get(play.master);
            // A single hit far larger than the dummy's health.
            Hit(play.body, play.dummy, 1000000f);
            float total = data.xp[0];
            // The XP earned is the remainder at the current level plus the threshold for every
            // level passed from 1.
            for (int level = 1; level < data.level[0]; level++)
            {
                total += GohanKi.XpForNextLevel(level);
            }
            // 20000 is the victim's health that XP is capped at, scaled by the configured percent;
            // compared to 0 decimal places.
            Assert.Equal(20000f * GohanConfig.MasteryXpDamagePercent.Value / 100f, total, 0);
        }

        [Fact]
        public void RegenDrainBonusAndUnlocksFollowMastery()
        {
            Play play = Field.Spawn("Gohan");
            CharacterBody body = play.body;
            float regen = GohanConfig.KiRegen.Value, perLevel = GohanConfig.KiRegenPerLevelUp.Value;
            // With no mastery stacks, regen equals the configured base.
            Assert.Equal(regen, GohanKi.Regen(body), 3);
            body.SetBuffCount(GohanBuffs.Mastery[0].buffIndex, 3);
            body.SetBuffCount(GohanBuffs.Mastery[1].buffIndex, 6);
            // Three stacks are 2 levels gained and six are 5, giving 7 levels.
            Assert.Equal(regen + 7 * perLevel, GohanKi.Regen(body), 3);    // 2 + 5 levels gained
            play.master.inventory.GiveItem(RoR2Content.Items.LunarBadLuck);
            // The LunarBadLuck item adds the Purity ki regen on top.
            Assert.Equal(regen + 7 * perLevel + GohanConfig.PurityKiRegen.Value, GohanKi.Regen(body), 3);
            // 140 = 100 + 20 × 2, for base mastery level 3.
            Assert.Equal(140f, GohanKi.GetMax(body));                       // +20 per Base level above 1

            float drain = play.def.forms[1].kiDrain.Value;
            Assert.Equal(0f, GohanKi.FormDrain(body, 0));
            // Form 1 at level 6 is 5 levels above 1: 5 × 5% = 25% less drain.
            Assert.Equal(drain * 0.75f, GohanKi.FormDrain(body, 1), 3);     // 5% less per level above 1
            // 5 × 2% gives a bonus scale of 1.1.
            Assert.Equal(1.1f, GohanKi.BonusScale(body, 1), 3);             // 2% more per level above 1

            int beast = play.def.forms.Length - 1;
            int needed = play.def.forms[beast].unlockMastery.Value;
            // TotalMastery sums the stacks: 3 + 6 = 9.
            Assert.Equal(9, GohanKi.TotalMastery(body));
            Assert.False(GohanKi.IsUnlocked(body, beast));
            // Adds exactly enough base stacks for the total to equal the needed value: (3 + needed
            // - 9) + 6 = needed.
            body.SetBuffCount(GohanBuffs.Mastery[0].buffIndex, 3 + needed - 9);
            Assert.True(GohanKi.IsUnlocked(body, beast));
            // Base is unlocked with any mastery.
            Assert.True(GohanKi.IsUnlocked(body, 0));
        }

        [Fact]
        public void RunDataLevelsUpThroughSeveralThresholdsAndStopsAt99()
        {
            Play play = Field.Spawn("Gohan");
            GohanRunData data = GohanRunData.Get(play.master);
            // 99 XP falls short of the 100 needed for level 2, so no level is gained.
            Assert.Equal(0, data.AddXp(0, 99f));
            // 99 + 1 reaches level 2, 150 more reaches level 3, and 10 XP is left over: 2 levels
            // gained.
            Assert.Equal(2, data.AddXp(0, 1f + 150f + 10f));                // 100 then 150 to reach level 3
            Assert.Equal(3, data.level[0]);
            Assert.Equal(10f, data.xp[0], 3);
            // A form never entered starts at level 1, so 100 XP lifts it to level 2.
            Assert.Equal(1, data.AddXp(3, 100f));                           // a form never entered starts at level 1
            Assert.Equal(2, data.level[3]);
            data.level[0] = 98;
            data.AddXp(0, 1000000f);
            // From level 98, a huge amount of XP stops at level 99, where progress reads as full.
            Assert.Equal(99, data.level[0]);
            Assert.Equal(1f, data.Progress(0));
        }
    }
}
