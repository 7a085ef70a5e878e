/*
 * Registers game hooks that give a fighter character its stat bonuses, hit reactions, mastery
 * progress, form chain lightning and death handling, and repairs a run whose drop lists came out
 * empty. Init must run once to subscribe the handlers. The stat, damage and death handlers return
 * early unless Fighters recognises the body involved. The damage and death handlers act only on
 * the server and pass events to the body's GohanController. PurgeStaleMaskPools stands apart: it
 * sweeps the four mask pools and keeps only masks sized to the loaded catalogs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GohanMod.Components;
using GohanMod.States;
using RoR2;
using RoR2.Orbs;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.Modules
{
    public static class GohanHooks
    {
        // the game's internal drop-table rebuild, invoked by reflection
        private static readonly MethodInfo RegenerateDropTables =
            typeof(PickupDropTable).GetMethod("RegenerateAll", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// Call once: each call adds another subscription to every event, so a second call would
        /// run each handler twice per event.
        /// </summary>
        public static void Init()
        {
            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            // The scene director argument is discarded and Run.instance is read at that moment;
            // EnsureItemsAvailable returns early when there is no run.
            SceneDirector.onPrePopulateSceneServer += _ => EnsureItemsAvailable(Run.instance);
        }

        // a run whose item lists came out empty gets its rule book re-applied so the drop tables fill
        private static void EnsureItemsAvailable(Run run)
        {
            // Acts only on the server, only with a live run, and only while the common-tier drop
            // list is empty; any non-empty list leaves the run untouched.
            if (!NetworkServer.active || !run || run.availableTier1DropList.Count > 0) return;
            try
            {
                // A mask is replaced when it is missing or its count differs from the loaded
                // catalog, so the rule book writes into correctly sized masks; a mask of the right
                // size is reused as is.
                if (run.availableItems == null || run.availableItems.Count != ItemCatalog.itemCount)
                    run.availableItems = new ItemMask();
                if (run.availableEquipment == null || run.availableEquipment.Count != EquipmentCatalog.equipmentCount)
                    run.availableEquipment = new EquipmentMask();
                if (run.availableDrones == null || run.availableDrones.Count != DroneCatalog.droneCount)
                    run.availableDrones = new DroneMask();
                if (run.availableKeyItems == null || run.availableKeyItems.Count != KeyItemCatalog.keyItemCount)
                    run.availableKeyItems = new KeyItemMask();

                RuleBook ruleBook = run.ruleBook;
                // Without a rule book, the fresh masks stay in place but nothing is regenerated or
                // logged.
                if (ruleBook == null) return;
                ruleBook.GenerateItemMask(run.availableItems);
                ruleBook.GenerateEquipmentMask(run.availableEquipment);
                ruleBook.GenerateDroneMask(run.availableDrones);
                ruleBook.GenerateKeyItemMask(run.availableKeyItems);
                // Masks are filled first, then the run's drop table is built from them, and the
                // reflected rebuild runs last, once those lists exist.
                run.BuildDropTable();
                // If the reflection lookup found no method, the field is null and this step is
                // skipped silently; the static method takes the run as its only argument.
                RegenerateDropTables?.Invoke(null, new object[] { run });
                GohanPlugin.Log.LogWarning($"[DBZ] Run had no available items; re-applied the rule book ({run.availableTier1DropList.Count} common items now).");
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so scene population carries on.
                GohanPlugin.Log.LogError("[DBZ] Could not rebuild the run's item lists: " + e);
            }
        }

        // pooled masks rented out before the catalogs loaded have the wrong size; drop them
        public static void PurgeStaleMaskPools()
        {
            int dropped =
                Purge(ItemMask.Rent, ItemMask.Return, m => m.Count == ItemCatalog.itemCount)
                + Purge(() => EquipmentMask.Rent(), EquipmentMask.Return, m => m.Count == EquipmentCatalog.equipmentCount)
                + Purge(DroneMask.Rent, DroneMask.Return, m => m.Count == DroneCatalog.droneCount)
                + Purge(KeyItemMask.Rent, KeyItemMask.Return, m => m.Count == KeyItemCatalog.keyItemCount);
            if (dropped > 0)
                GohanPlugin.Log.LogInfo($"[DBZ] Dropped {dropped} stale pooled masks created before the catalogs loaded.");
        }

        /// <summary>
        /// Rejected masks are never given back, so they leave the pool, and their number is the
        /// result. Holding passing masks until the loop ends stops rent from handing the same mask
        /// out twice within one sweep.
        /// </summary>
        private static int Purge<T>(Func<T> rent, Action<T> giveBack, Func<T, bool> ok)
        {
            var keep = new List<T>();
            int dropped = 0;
            // The sweep is fixed at 128 rentals per pool; stale masks not reached in those rentals
            // stay pooled.
            for (int i = 0; i < 128; i++)
            {
                T mask = rent();
                if (ok(mask)) keep.Add(mask);
                else dropped++;
            }
            foreach (T mask in keep) giveBack(mask);
            return dropped;
        }

        /// <summary>
        /// Runs on each stat recalculation for any body. Contributions are added in order: form
        /// bonuses scaled by GohanKi.BonusScale, Zenkai stacks, Guard stacks, then the fighter's
        /// own statHook, which therefore runs after all of them.
        /// </summary>
        private static void OnGetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            FighterDef fighter = Fighters.Get(body);
            if (fighter == null) return;

            int form = GohanBuffs.GetForm(body);
            // Form 0 gives no form bonus.
            if (form != 0)
            {
                FormSettings settings = fighter.Form(form);
                float scale = GohanKi.BonusScale(body, form);
                args.damageMultAdd += settings.damage.Value * scale;
                // Armor grows by a fraction of base armor: base 20, setting 0.5, scale 1 gives
                // +10.
                args.armorAdd += body.baseArmor * settings.armor.Value * scale;
                args.regenMultAdd += settings.regen.Value * scale;
                args.attackSpeedMultAdd += settings.attackSpeed.Value * scale;
                args.moveSpeedMultAdd += settings.moveSpeed.Value * scale;
            }

            int zenkai = body.GetBuffCount(GohanBuffs.Zenkai);
            if (zenkai > 0)
            {
                // Each Zenkai stack adds 0.1: three stacks add 0.3 to the damage, attack speed,
                // move speed and regen multipliers and 0.3 × base armor as armor (base 20 gives
                // +6).
                float bonus = 0.1f * zenkai;
                args.damageMultAdd += bonus;
                args.armorAdd += body.baseArmor * bonus;
                args.attackSpeedMultAdd += bonus;
                args.moveSpeedMultAdd += bonus;
                args.regenMultAdd += bonus;
            }

            // Each Guard stack is one flat point of armor.
            args.armorAdd += body.GetBuffCount(GohanBuffs.Guard);
            fighter.statHook?.Invoke(body, args);
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report == null || report.damageInfo == null) return;

            CharacterBody attacker = report.attackerBody;
            // Self-damage is excluded. Every state machine on the victim is checked, because the
            // counter state can be running on any of them.
            if (report.victimBody && Fighters.IsFighter(report.victimBody) && attacker && attacker != report.victimBody)
            {
                foreach (EntityStateMachine machine in report.victimBody.GetComponents<EntityStateMachine>())
                {
                    if (machine.state is GuardCounter counter) counter.OnHitServer(attacker);
                }
            }

            FighterDef fighter = Fighters.Get(attacker);
            // The rest applies only to a fighter attacker with a GohanController that hit
            // something other than itself.
            if (fighter == null || report.victimBody == attacker) return;

            var controller = attacker.GetComponent<GohanController>();
            if (!controller) return;

            DamageInfo damageInfo = report.damageInfo;
            controller.NoteDamageDealtServer();
            // A melee connect needs the attacker's own object as inflictor and a primary-skill
            // damage source; hits delivered through another inflictor object don't count.
            if (damageInfo.inflictor == attacker.gameObject && damageInfo.damageType.damageSource == DamageSource.Primary)
                controller.OnMeleeConnectServer();

            // XP is capped at the victim's full combined health: 500 damage to a victim with 200,
            // at 10 percent, gives min(500, 200) × 10 / 100 = 20 XP. With no victim, the cap
            // equals the damage, so nothing is clamped.
            float cap = report.victim ? report.victim.fullCombinedHealth : report.damageDealt;
            controller.AddMasteryXpServer(Mathf.Min(report.damageDealt, cap) * GohanConfig.MasteryXpDamagePercent.Value / 100f);
            // The lightning settings come from the controller's current form, while the stat hook
            // reads the form from GohanBuffs.
            TryFormLightning(attacker, report, fighter.Form(controller.CurrentForm));
        }

        private static void TryFormLightning(CharacterBody attacker, DamageReport report, FormSettings form)
        {
            if (form == null || form.lightningChance <= 0f) return;

            DamageInfo damageInfo = report.damageInfo;
            // Zero-proc hits and hits already carrying ChainLightning in their chain can't fire
            // it, so the orb's own hits never start another orb.
            if (damageInfo.procCoefficient <= 0f || damageInfo.procChainMask.HasProc(ProcType.ChainLightning)) return;
            // The percent chance is scaled by proc coefficient: chance 20 at coefficient 0.5 rolls
            // 10%, with the attacker's master passed to the roll.
            if (!Util.CheckRoll(form.lightningChance * damageInfo.procCoefficient, attacker.master)) return;

            var orb = new LightningOrb
            {
                origin = damageInfo.position,
                damageValue = damageInfo.damage * form.lightningDamage,
                isCrit = damageInfo.crit,
                bouncesRemaining = form.lightningBounces,
                teamIndex = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player,
                attacker = attacker.gameObject,
                procCoefficient = 0.2f,
                lightningType = LightningOrb.LightningType.Loader,
                damageColorIndex = DamageColorIndex.Bleed,
                range = 22f,
                procChainMask = damageInfo.procChainMask
            };
            // Marking the orb's chain makes its hits fail the chain check above.
            orb.procChainMask.AddProc(ProcType.ChainLightning);
            // Listing the struck victim as already bounced forces the first jump onto another
            // target.
            orb.bouncedObjects = new List<HealthComponent>();
            if (report.victimBody && report.victimBody.healthComponent)
                orb.bouncedObjects.Add(report.victimBody.healthComponent);

            // With no other valid target in range, no orb is fired.
            HurtBox target = orb.PickNextTarget(damageInfo.position);
            if (target)
            {
                orb.target = target;
                OrbManager.instance.AddOrb(orb);
            }
        }

        private static void OnCharacterDeath(DamageReport report)
        {
            // Only the server handles deaths; a dying fighter without a GohanController is
            // ignored.
            if (!NetworkServer.active || report == null) return;
            if (Fighters.IsFighter(report.victimBody))
            {
                var controller = report.victimBody.GetComponent<GohanController>();
                if (controller) controller.OnServerDeath();
            }
        }
    }
}
