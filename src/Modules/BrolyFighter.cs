/*
 * Defines Broly as a fighter. Static profile objects hold each move's tuning. Build binds the
 * ki-cost config entries, then assembles the FighterDef with its stats, the Berserker Rage buff,
 * three forms with a per-form ultimate, and the entity states to register. SetupSkills and Tokens
 * are handed over as callbacks inside that FighterDef, so they run whenever the caller invokes
 * them. The profiles read their costs through lambdas because the config fields are still null
 * when the static initializers run, so Build must have run before any ability reads a cost.
 */
using BepInEx.Configuration;
using GohanMod.Components;
using GohanMod.States;
using R2API;
using RoR2;
using System;
using UnityEngine;
using EntityStates;
using TMPro;

namespace GohanMod.Modules {
    // ---- Broly, the Legendary Super Saiyan 

    public static class BrolyFighter {
        /// <summary>
        /// Created and registered in Build. The stat hook returns early while this is still null.
        /// </summary>
        public static BuffDef BerserkBuff;
        public const string Key = "Broly";
        public const string Prefix = "DBZMOD_BROLY_";
        public static FighterDef Def;

        /// <summary>
        /// This is the Legendary form's id, used both as the id passed to FighterKit.Form and as
        /// the index into def.forms, so the form order in Build must keep Legendary at slot 2.
        /// </summary>
        private const int LegendaryForm = 2;
        private static readonly Color BrolyGreen = new Color(0.49f, 1f, 0.29f);
        private static readonly Color LegendGreen = new Color(0.36f, 1f, 0.23f);
        /// <summary>
        /// Shared by the Blaster Shell projectile and its description text, so changing it updates
        /// both; the text rounds it to whole metres.
        /// </summary>
        private const float BlasterShellRadius = 5f;

        // ---- Moves: public so the ability states read their own profile. 

        public static readonly MeleeProfile Melee = new MeleeProfile {
            steps = 4, damage = 3.6f, finisherDamage = 6f, radius = 4.2f, finisherRadius = 5f, lungeSpeed = 14f, finisherLaunch = 0f, finisherKnockback = 400f, finisherSpike = 2200f,
            stepHitSounds = new[] { "Play_GG_CHAR_Drifter_BluntForce_01", "Play_GG_CHAR_Drifter_BluntForce_02", "Play_GG_CHAR_Drifter_BluntForce_03" },
            finisherSound = "Play_loader_R_variant_whooshDown", finisherHitSound = "Play_Char_Enforcer_CrowdControl_GroundImpact",
            stepAnims = new[] { "Melee_HaymakerR", "Melee_HaymakerL", "Melee_ShoulderCharge", "Melee_DoubleAxeHandle" }, finisherAnim = "Melee_DoubleAxeHandle"
        };
        /// <summary>
        /// Cost and projectile are lambdas evaluated on use, because CostKiBlast is only assigned
        /// in Build, after this initializer has already run.
        /// </summary>
        public static readonly KiBlastProfile Blast = new KiBlastProfile {
            damage = 3.2f, cost = () => CostKiBlast,
            projectile = () => FighterKit.KiBlastProjectile("BrolyBlasterShell", BrolyGreen, 70f, BlasterShellRadius, 1.4f)
        };
        /// <summary>
        /// maxShots and kiPerSecond also feed the Trap Shooter description, so the numbers shown to
        /// players follow these values.
        /// </summary>
        public static readonly VolleyProfile Flurry = new VolleyProfile {
            name = "Trap Shooter", color = BrolyGreen, damagePerShot = 0.7f, shotsPerSecond = 8f, kiPerSecond = 9f, spread = 9f, minDuration = 0.6f,
            maxDuration = 6f, maxShots = 14, cost = () => CostFlurry,
            projectile = () => FighterKit.KiBlastProjectile("BrolyTrapShooter", new Color(0.6f, 1f, 0.4f), 80f, 3f, 0f)
        };
        public static readonly RushProfile Charge = new RushProfile {
            name = "Gigantic Charge", color = BrolyGreen, range = 16f, speed = 65f, damage = 2f, radius = 3.5f, launch = 0f, slam = 0f,
            cost = () => CostCharge, source = DamageSource.Utility
        };
        /// <summary>
        /// drainPerSecond is the ongoing drain while gathering, on top of the start cost bound in
        /// Build, whose note says gathering drains more.
        /// </summary>
        public static readonly BombProfile Cannon = new BombProfile {
            name = "Eraser Cannon", color = BrolyGreen, overhead = false, minCharge = 0.35f, maxCharge = 1.5f, drainPerSecond = 12f,
            damage = 22f, minDamageFraction = 0.45f, radius = 15f, ballSize = 1.6f, speed = 60f, cost = () => CostEraserCannon, ballAnchor = Anchor.RightHand
        };
        /// <summary>
        /// The nested mark profile makes the throw a target detonation. Its 80 m range is quoted in
        /// the Planet Geyser text.
        /// </summary>
        public static readonly BombProfile Geyser = new BombProfile {
            name = "Planet Geyser", color = BrolyGreen, overhead = false, minCharge = 0.5f, maxCharge = 2.5f, drainPerSecond = 8f,
            damage = 26f, minDamageFraction = 0.4f, radius = 18f, ballSize = 1.2f, speed = 110f, cost = () => CostPlanetGeyser,
            mark = new MarkProfile { color = BrolyGreen, mode = MarkMode.TargetDetonation, range = 80f, angle = 30f, delay = 0.35f, columnHeight = 22f, force = 2500f }
        };
        /// <summary>
        /// Its three stepAnims match steps = 3, one animation per blow.
        /// </summary>
        public static readonly MeleeProfile EraserBlow = new MeleeProfile {
            steps = 3, damage = 3.4f, finisherDamage = 6.5f, baseInterval = 0.6f, finisherInterval = 1f, radius = 4f, finisherRadius = 5.5f,
            lungeSpeed = 18f, finisherLaunch = 0f, finisherKnockback = 2200f, finisherFlash = BrolyGreen,
            finisherHitSound = "Play_Char_Enforcer_KineticCharge_ExplodeHit",
            stepAnims = new[] { "Melee_HaymakerR", "Melee_HaymakerL", "Melee_HammerFist" }, finisherAnim = "Melee_HammerFist"
        };
        public static readonly BurstProfile RageRoar = new BurstProfile {
            name = "Gigantic Roar", color = new Color(0.75f, 1f, 0.4f), radius = 12f, damage = 3f, knockback = 1300f, stun = false, windup = 0.3f,
            cost = () => CostGiganticRoar
        };
        /// <summary>
        /// guardArmor, window, counterRadius and counterDamage are all quoted in the Broly Barrier
        /// text, so edits here change the tooltip too.
        /// </summary>
        public static readonly GuardProfile Barrier = new GuardProfile {
            name = "Broly Barrier", color = new Color(0.45f, 1f, 0.35f), window = 0.45f, counterDamage = 4f, guardArmor = 240,
            cost = () => CostBarrier, counterMode = CounterMode.BurstInPlace, counterRadius = 9f, eraseRadius = 3f,
            guardAnim = "T_BrolyBarrier_C", counterAnim = "T_BrolyBarrier_F"
        };
        /// <summary>
        /// hits, damagePerHit and finisher feed the Gigantic Claw text, which reads as 6 hits of
        /// 3.6 each, then a finisher of 10.
        /// </summary>
        public static readonly BarrageProfile GiganticClaw = new BarrageProfile {
            name = "Gigantic Claw", color = new Color(0.6f, 1f, 0.3f), hits = 6, damagePerHit = 3.6f, duration = 1.8f, range = 18f, finisher = 10f,
            cost = () => CostGiganticClaw
        };
        // Ultimates: one per form, tiered by transformation (each given to the matching form). The meteor and omega share
        // the channel-and-release ball. Costs: base 80, SSJ 70, LSSJ 120.
        public static readonly BombProfile Meteor = new BombProfile {
            name = "Gigantic Meteor", color = LegendGreen, overhead = false, autoRelease = true, minCharge = 0.9f, maxCharge = 0.9f,
            drainPerSecond = 0f, damage = 28f, minDamageFraction = 1f, radius = 24f, ballSize = 5f, speed = 50f,
            cost = () => CostUltMeteor, announce = true, ballAnchor = Anchor.RightHand
        };
        /// <summary>
        /// This is the Super Saiyan ultimate and reuses the RushStrike state of Gigantic Charge.
        /// Its numbers are far larger: 40 m range and 35 damage against 16 m and 2, with announce
        /// set.
        /// </summary>
        public static readonly RushProfile Rampage = new RushProfile {
            name = "Gigantic Strike", color = new Color(1f, 0.85f, 0.3f), range = 40f, speed = 90f, damage = 35f, radius = 5f, slam = 2200f,
            cost = () => CostUltStrike, announce = true, guard = 200, windup = 0.6f, recover = 0.6f
        };
        /// <summary>
        /// This is the Legendary ultimate. Like Meteor, it has equal min and max charge, zero drain
        /// and autoRelease. It has a bigger ball (8 against 5), a wider radius (30 against 24) and
        /// a much slower speed (18 against 50).
        /// </summary>
        public static readonly BombProfile Omega = new BombProfile {
            name = "Omega Blaster", color = LegendGreen, overhead = false, autoRelease = true, minCharge = 1.2f, maxCharge = 1.2f,
            drainPerSecond = 0f, damage = 40f, minDamageFraction = 1f, radius = 30f, ballSize = 8f, speed = 18f,
            cost = () => CostUltOmega, announce = true, ballAnchor = Anchor.RightHand
        };

        // ---- Config: every cost tweakable. ------------------

        public static ConfigEntry<float> CostKiBlast;
        /// <summary>
        /// Each of these fields stays null until Build binds it; the cost lambdas in the profiles
        /// above read them at use time.
        /// </summary>
        public static ConfigEntry<float> CostFlurry;
        public static ConfigEntry<float> CostCharge;
        public static ConfigEntry<float> CostEraserCannon;
        public static ConfigEntry<float> CostPlanetGeyser;
        public static ConfigEntry<float> CostGiganticRoar;
        public static ConfigEntry<float> CostBarrier;
        public static ConfigEntry<float> CostGiganticClaw;
        /// <summary>
        /// The three ultimate costs are also passed directly into each form's UltimateDef in Build.
        /// </summary>
        public static ConfigEntry<float> CostUltMeteor;
        public static ConfigEntry<float> CostUltStrike;
        public static ConfigEntry<float> CostUltOmega;

        /// <summary>
        /// The steps run in a set order. The cost entries are bound first, so the UltimateDefs
        /// further down can take them directly. BerserkBuff is created after the def, which works
        /// because serverTick and statHook only read it when invoked.
        /// </summary>
        public static FighterDef Build() {
            // Each call binds one cost under this fighter's key with the default shown. The
            // trailing strings note that, for held moves, the start cost is not the whole cost.
            CostKiBlast = FighterKit.Cost(Key, "Blaster Shell", 8f);
            CostFlurry = FighterKit.Cost(Key, "Trap Shooter", 5f, "To start firing; firing drains more.");
            CostCharge = FighterKit.Cost(Key, "Gigantic Charge", 12f);
            CostEraserCannon = FighterKit.Cost(Key, "Eraser Cannon", 25f, "To start gathering; gathering drains more.");
            CostPlanetGeyser = FighterKit.Cost(Key, "Planet Geyser", 40f, "To start gathering; gathering drains more.");
            CostGiganticRoar = FighterKit.Cost(Key, "Gigantic Roar", 18f);
            CostBarrier = FighterKit.Cost(Key, "Broly Barrier", 15f, "To raise it; hold to keep guarding.");
            CostGiganticClaw = FighterKit.Cost(Key, "Gigantic Claw", 35f);
            // Each ultimate's entry name states its form, matching the form index its UltimateDef
            // is assigned to below.
            CostUltMeteor = FighterKit.Cost(Key, "Ultimate - Gigantic Meteor (Base)", 80f);
            CostUltStrike = FighterKit.Cost(Key, "Ultimate - Gigantic Strike (SSJ)", 70f);
            CostUltOmega = FighterKit.Cost(Key, "Ultimate - Omega Blaster (LSSJ)", 120f);

            // portrait falls back to the shared GohanAssets.IconPortrait when LoadIcon returns
            // null.
            var def = new FighterDef {
                key = Key, displayName = Key, bodyName = "BrolyBody", tokenPrefix = Prefix,
                bodyColor = new Color(0.3f, 0.75f, 0.35f), sortPosition = 102f,
                bundleFile = "broly", modelName = "mdlBroly", displayControllerName = "GohanDisplayAnimator", avatarNames = new[] { "avBroly0" }, modelHeight = 2.3f,
                baseHealth = 230f, levelHealth = 28f, baseDamage = 12.5f, levelDamage = 2.4f, baseArmor = 22f, moveSpeed = 8.5f,
                portrait = GohanAssets.LoadIcon("portrait_broly") ?? GohanAssets.IconPortrait,
                setupSkills = SetupSkills, registerTokens = Tokens,
                // ---- Berserker Rage: below 50% HP the damage/attack-speed buff comes on (doubled while Legendary). 
                serverTick = (c, dt) => { var h = c.body ? c.body.healthComponent : null; bool raging = h && h.alive && h.combinedHealthFraction <= 0.5f;
                    // The buff is written only when the wanted state differs from the current one,
                    // so it toggles once on crossing half health, healing above it, or dying. A
                    // fraction of exactly 0.5 already counts as raging, because the test is <=.
                    if (raging != c.body.HasBuff(BerserkBuff)) c.body.SetBuffCount(BerserkBuff.buffIndex, raging ? 1 : 0); },
                statHook = (body, args) => { if (!BerserkBuff || !body.HasBuff(BerserkBuff)) return;
                    // GohanBuffs.GetForm returns the form as an int.
                    float mul = GohanBuffs.GetForm(body) == LegendaryForm ? 2f : 1f;   // Legendary Super Saiyan doubles it
                    // With the buff in the Legendary form, mul is 2, adding 0.5 to damage and 0.3
                    // to attack speed; any other form adds 0.25 and 0.15.
                    args.damageMultAdd += 0.25f * mul; args.attackSpeedMultAdd += 0.15f * mul;
                }
            };
            // canStack is false, so the SetBuffCount call in serverTick only toggles between 0 and
            // 1; the buff is registered through ContentAddition before Build returns.
            BerserkBuff = UnityEngine.ScriptableObject.CreateInstance<BuffDef>();
            BerserkBuff.name = "bdBrolyBerserkerRage"; BerserkBuff.iconSprite = GohanAssets.IconBuffBeast;
            BerserkBuff.buffColor = LegendGreen; BerserkBuff.canStack = false; ContentAddition.AddBuffDef(BerserkBuff);
            // This array's order fixes each form's index: 0 is Base, 1 is Super Saiyan, 2 is
            // Legendary. The lightning, beam and ultimate settings below index it directly.
            def.forms = new[] {
                GohanConfig.BaseForm("Base", new Color(0.8f, 0.88f, 1f), "Form_Base", 0.8f),
                FighterKit.Form(Key, 1, "Super Saiyan", "Form_SSJ", new Color(1f, 0.82f, 0.18f), new Color(1f, 0.9f, 0.4f), false, 1f, 10f, 0.6f, 0.4f, 0.1f, 0.05f, 0f, 8, 1.5f, 1.5f),
                FighterKit.Form(Key, LegendaryForm, "Legendary Super Saiyan", "Form_LSSJ", LegendGreen, new Color(0.85f, 1f, 0.75f), true, 1.3f, 14f,
                    2.8f, 1.5f, 0.25f, 0.1f, 0.2f, 30, 2f, 3.6f) };
            // Legendary lightning: 25% per connecting hit; the bolt is a 0.45 x damage burst that can arc to 3 more foes.
            def.forms[LegendaryForm].lightningChance = 25f; def.forms[LegendaryForm].lightningDamage = 0.45f; def.forms[LegendaryForm].lightningBounces = 3;
            // Aura beam: scaled by form.
            def.forms[LegendaryForm].beamScale = 1.3f; def.forms[1].beamScale = 1.1f;

            // ---- Ultimates: tiered with the transformation. ------------------

            def.forms[0].ultimate = new UltimateDef {
                name = Meteor.name, cost = CostUltMeteor, create = () => new BrolyChargeMeteor()
            };
            // Each UltimateDef takes the already-bound cost entry and a factory, so every use
            // creates a fresh state instance.
            def.forms[1].ultimate = new UltimateDef {
                name = Rampage.name, cost = CostUltStrike, create = () => new BrolyRampage()
            };
            // The Legendary form's ultimate is the Omega charge state, which hands off to
            // BrolyThrowOmega through CreateThrow when it releases.
            def.forms[LegendaryForm].ultimate = new UltimateDef {
                name = Omega.name, cost = CostUltOmega, create = () => new BrolyChargeOmega()
            };
            // Includes the throw states, which no skill names directly because the charge states
            // create them through CreateThrow.
            def.entityStates = new Type[] {
                typeof(BrolyMelee), typeof(BrolyKiBlast), typeof(BrolyFlurry),
                typeof(KiCharge), typeof(BrolyCharge),
                typeof(BrolyChargeCannon), typeof(BrolyFireCannon),
                typeof(BrolyChargeGeyser), typeof(BrolyThrowGeyser),
                typeof(BrolyChargeMeteor), typeof(BrolyThrowMeteor),
                typeof(BrolyRampage),
                typeof(BrolyChargeOmega), typeof(BrolyThrowOmega),
                typeof(BrolyEraserBlow), typeof(BrolyRageRoar), typeof(BrolyBarrier), typeof(BrolyRampageBarrage)
            };
            // Stores the def in the static Def field and returns that same instance.
            return Def = def;
        }

        // ---- The kit, slot by slot.

        private static void SetupSkills(FighterDef def, GameObject prefab) {
            // p is the fighter's token prefix, used to build the per-fighter Ki Refill keyword;
            // KEYWORD_STUNNING below is passed unprefixed.
            var locator = prefab.GetComponent<SkillLocator>(); string p = def.tokenPrefix;

            // Every form gets the same loadout. The ultimate is set per form in its own FormSettings (see Build).
            var meleeSkill = FighterFactory.Make<BrolyMelee>(def, "Melee", "Weapon", GohanAssets.IconCombo, EntityStates.InterruptPriority.Any, keywords: new[] { p + "KEYWORD_KI_REFILL" });
            // Skills given a config entry are charged that ki cost; the two melee strings and Ki
            // Charge are given none.
            var blastSkill = FighterFactory.Make<BrolyKiBlast>(def, "KiBlast", "Weapon", GohanAssets.IconKiVolley, EntityStates.InterruptPriority.Skill, CostKiBlast);
            FighterFactory.UseCharges(blastSkill, 2, 3f);   // Blaster Shell holds 2 charges, 3 s each
            var volleySkill = FighterFactory.Make<BrolyFlurry>(def, "Flurry", "Weapon", GohanAssets.IconDemonWave, EntityStates.InterruptPriority.Skill, CostFlurry);
            var chargeSkill = FighterFactory.Make<KiCharge>(def, "KiCharge", "Body", GohanAssets.IconPassive, EntityStates.InterruptPriority.Skill);
            // Marked as not a combat skill, so holding Ki Charge is not treated as combat by the
            // game's out-of-combat checks.
            chargeSkill.isCombatSkill = false;
            // Gets PrioritySkill, a higher interrupt priority than the Skill-level moves around
            // it.
            var rushSkill = FighterFactory.Make<BrolyCharge>(def, "Charge", "Body", GohanAssets.IconRush, EntityStates.InterruptPriority.PrioritySkill, CostCharge);
            // Also marked non-combat, even though Gigantic Charge deals damage on arrival.
            rushSkill.isCombatSkill = false;
            var cannonSkill = FighterFactory.Make<BrolyChargeCannon>(def, "EraserCannon", "Weapon", GohanAssets.IconKamehameha, EntityStates.InterruptPriority.Skill, CostEraserCannon, keywords: new[] { "KEYWORD_STUNNING" });
            // The skill key RageSphere carries Planet Geyser, so Tokens must describe it under
            // that same key.
            var geyserSkill = FighterFactory.Make<BrolyChargeGeyser>(def, "RageSphere", "Weapon", GohanAssets.IconBeamCannon, EntityStates.InterruptPriority.Skill, CostPlanetGeyser, keywords: new[] { "KEYWORD_STUNNING" });
            // Heavy-kicks: a second melee string with the same ki refill per hit.
            var kicksSkill = FighterFactory.Make<BrolyEraserBlow>(def, "HeavyKicks", "Weapon", GohanAssets.IconCombo, EntityStates.InterruptPriority.Any, keywords: new[] { p + "KEYWORD_KI_REFILL" });
            var roarSkill = FighterFactory.Make<BrolyRageRoar>(def, "RageRoar", "Weapon", GohanAssets.IconMasenko, EntityStates.InterruptPriority.Skill, CostGiganticRoar);
            // IronGuard is the skill key for Broly Barrier, matched by the IronGuard entry in
            // Tokens.
            var barrierSkill = FighterFactory.Make<BrolyBarrier>(def, "IronGuard", "Body", GohanAssets.IconAfterimage, EntityStates.InterruptPriority.Skill, CostBarrier);
            var clawSkill = FighterFactory.Make<BrolyRampageBarrage>(def, "RampageBarrage", "Weapon", GohanAssets.IconKiVolley, EntityStates.InterruptPriority.Skill, CostGiganticClaw, keywords: new[] { "KEYWORD_STUNNING" });

            // Each family takes its skills in the order given. Ultimates are not among them,
            // because each form supplies its own through its UltimateDef.
            FighterFactory.AssignFamily(def, prefab, locator.primary, "Primary", meleeSkill, kicksSkill);
            FighterFactory.AssignFamily(def, prefab, locator.secondary, "Secondary", blastSkill, volleySkill, roarSkill);
            FighterFactory.AssignFamily(def, prefab, locator.utility, "Utility", chargeSkill, rushSkill, barrierSkill);
            FighterFactory.AssignFamily(def, prefab, locator.special, "Special", cannonSkill, geyserSkill, clawSkill);
        }

        // ---- All text lives here (EN), keyed by the fighter's token prefix. 

        private static void Tokens(FighterDef def) {
            // The passive text's +25%, +15% and doubling are written out, so they must be kept in
            // step with statHook by hand.
            FighterKit.Basics(def,
                "The Legendary Berserker",
                "Broly has never needed technique when rage will do. He turns every fight into a brawl he is built to win, and when his fury peaks he becomes the Legendary Super Saiyan.",
                "..and so he roared his way out, hungry for the next fight.",
                "..and so his rage finally went silent.",
                "Berserker Rage", "<style=cIsDamage>Below 50% health</style>, Broly enters a berserk rage, gaining <style=cIsDamage>+25% damage</style> and <style=cIsDamage>+15% attack speed</style>. Doubled while <style=cIsUtility>Legendary</style>.");
            // The per-hit and finisher numbers come from Melee, but the count of four blows is
            // written out rather than read from Melee.steps.
            FighterKit.Skill(def, "Melee", "Gigantic Hammer",
                "<style=cIsUtility>Ki Refill.</style> Four crushing blows for " + FighterKit.Dmg(Melee.damage) + " per hit; the last is a two-fisted Gigantic Hammer for " +
                FighterKit.Dmg(Melee.finisherDamage) + " that stuns and <style=cIsDamage>spikes</style> the target down. Lunges at your target.");
            // {1:0} rounds BlasterShellRadius to whole metres. The two charges in the text are
            // written out, separately from the UseCharges call in SetupSkills.
            FighterKit.Skill(def, "KiBlast", "Blaster Shell",
                string.Format("Hurl a crackling green Blaster Shell for {0} that bursts in a <style=cIsDamage>{1:0} m</style> blast. Holds <style=cIsUtility>2 charges</style>.",
                    FighterKit.Dmg(Blast.damage), BlasterShellRadius) + FighterKit.Ki(CostKiBlast));
            // The Backup Magazine bonus is not read from Flurry, while the 14-shot cap and the 9
            // Ki per second come from the profile.
            FighterKit.Skill(def, "Flurry", "Trap Shooter",
                string.Format("Hold to scatter a storm of green ki blasts across the area for {0} each, consuming <style=cIsUtility>{1:0} Ki per second</style>. " +
                    "Up to <style=cIsUtility>{2} shots</style> per use (+{3} per Backup Magazine).",
                    FighterKit.Dmg(Flurry.damagePerShot), Flurry.kiPerSecond, Flurry.maxShots, VolleyProfile.BonusShotsPerMag) + FighterKit.Ki(CostFlurry));
            // The restore rate is read from GohanConfig when Tokens runs. The +100 and +50 armor
            // figures are literal text.
            FighterKit.Skill(def, "KiCharge", "Ki Charge",
                string.Format("Hold to gather Ki, restoring <style=cIsUtility>{0:0}% of your max Ki</style> per second. Gain <style=cIsUtility>+100 armor</style> while charging (+50 in the air).", GohanConfig.KiChargePercent.Value));
            FighterKit.Skill(def, "Charge", "Gigantic Charge",
                string.Format("Shoulder-charge up to <style=cIsUtility>{0:0} m</style> at your target or aim point, gaining <style=cIsUtility>brief invulnerability</style>, and bowl them over for {1} on arrival.",
                    Charge.range, FighterKit.Dmg(Charge.damage)) + FighterKit.Ki(CostCharge));
            // {1:0} prints Cannon.radius, 15 m, with no decimals.
            FighterKit.Skill(def, "EraserCannon", "Eraser Cannon",
                string.Format("<style=cIsDamage>Stunning.</style> Gather a green ki ball in one hand and hurl it. Detonates for up to {0} in a {1:0} m radius. " +
                    "Tap for a quick throw, hold to grow it.", FighterKit.Dmg(Cannon.damage), Cannon.radius) + FighterKit.Ki(CostEraserCannon));
            FighterKit.Skill(def, "RageSphere", "Planet Geyser",
                string.Format("<style=cIsDamage>Stunning.</style> Drive your ki into the ground under your target (or your aim point, up to <style=cIsUtility>{0:0} m</style> away). " +
                    "A moment later it erupts in a green geyser for up to {1} in a {2:0} m radius. Hold to build its power.",
                    Geyser.mark.range, FighterKit.Dmg(Geyser.damage), Geyser.radius) + FighterKit.Ki(CostPlanetGeyser));
            // As with Melee, the count of three blows is literal, while both damage figures follow
            // EraserBlow.
            FighterKit.Skill(def, "HeavyKicks", "Eraser Blow",
                "<style=cIsUtility>Ki Refill.</style> Three slow haymakers for " + FighterKit.Dmg(EraserBlow.damage) + " per hit; the last is a ki-charged Eraser Blow for " +
                FighterKit.Dmg(EraserBlow.finisherDamage) + " that erupts in a green ki flash, stunning the target and blasting it away. Lunges at your target.");
            FighterKit.Skill(def, "RageRoar", "Gigantic Roar",
                string.Format("<style=cIsDamage>Knockback.</style> Unleash a Gigantic Roar whose shockwave blasts everything within {0:0} m for {1} and throws them back.",
                    RageRoar.radius, FighterKit.Dmg(RageRoar.damage)) + FighterKit.Ki(CostGiganticRoar));
            // {1:0.00} prints the 0.45 s window with two decimals; armor, radius and counter
            // damage are all read from Barrier.
            FighterKit.Skill(def, "IronGuard", "Broly Barrier",
                string.Format("<style=cIsUtility>Guard.</style> Wrap yourself in a green Broly Barrier worth <style=cIsUtility>{0} armor</style> while held. It erases enemy projectiles that reach it. " +
                    "A hit in the first {1:0.00} s bursts the barrier outward, blasting everything within {2:0} m for {3}.",
                    Barrier.guardArmor, Barrier.window, Barrier.counterRadius, FighterKit.Dmg(Barrier.counterDamage)) + FighterKit.Ki(CostBarrier));
            FighterKit.Skill(def, "RampageBarrage", "Gigantic Claw",
                string.Format("<style=cIsDamage>Stunning finisher.</style> Lock onto your target with a Gigantic Claw and pound it {0} times for {1} each, then finish with a crushing blow for {2}.",
                    GiganticClaw.hits, FighterKit.Dmg(GiganticClaw.damagePerHit), FighterKit.Dmg(GiganticClaw.finisher)) + FighterKit.Ki(CostGiganticClaw));
        }
    }
}
