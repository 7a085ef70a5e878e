/*
 * Defines one playable fighter: static tuning profiles for each attack, Ki cost settings, and a
 * Build method that wires these into a FighterDef with forms, ultimates, skills, tooltip text, a
 * stat hook and a per-tick callback. Most profiles refer to their cost through a lambda that reads
 * a static cost field only when invoked, so they can be built before Build creates those entries;
 * the three beam profiles instead get their cost in Build. The small state classes at the end bind
 * generic attack bases to these shared profiles. PassiveStats and DrainTick share the same half-Ki
 * threshold, and DrainTick triggers stat recalculation when a body crosses it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EntityStates;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.States;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.Modules
{
    /// <summary>
    /// Only static members, so all profiles and cost entries are global to every Vegeta instance;
    /// Build must run before any cost entry is read.
    /// </summary>
    public static class VegetaFighter
    {
        /// <summary>
        /// Passed as the first argument to every cost and form setting below and also used as the
        /// display name, so changing it affects all of them at once.
        /// </summary>
        public const string Key = "Vegeta";
        /// <summary>
        /// Build stores this as tokenPrefix, and SetupSkills and Tokens build keyword and skill
        /// token names from that stored value rather than from this constant.
        /// </summary>
        public const string Prefix = "DBZMOD_VEGETA_";

        /// <summary>
        /// Stays null until Build finishes, because Build assigns it only after the forms, states
        /// and tick callback are set.
        /// </summary>
        public static FighterDef Def;

        /// <summary>
        /// Six steps with six step animations; the last step animation and finisherAnim are the
        /// same uppercut. Tokens reads damage and finisherDamage into the tooltip, but its
        /// "six-punch" wording is fixed text.
        /// </summary>
        public static readonly MeleeProfile Melee = new MeleeProfile
        {
            steps = 6,
            damage = 2.6f,
            finisherDamage = 4.4f,
            finisherLaunch = 1200f,
            lungeSpeed = 26f,
            stepAnims = new[] { "SwingFistLeft", "SwingFistRight", "SwingFistHook", "Melee_Backfist", "SwingFistRight", "Melee_UppercutR" },
            finisherAnim = "Melee_UppercutR"
        };
        /// <summary>
        /// Tokens reads damagePerShot and kiPerSecond into the tooltip. At 18 Ki/s and 4.5 shots/s,
        /// sustained fire works out to 18 / 4.5 = 4 Ki per shot. The projectile lambda builds its
        /// projectile only when invoked.
        /// </summary>
        public static readonly VolleyProfile EnergyBlast = new VolleyProfile
        {
            name = "Continuous Energy Blast",
            color = new Color(1f, 0.82f, 0.25f),
            damagePerShot = 1.2f,
            shotsPerSecond = 4.5f,
            kiPerSecond = 18f,
            spread = 2.5f,
            minDuration = 0.6f,
            maxDuration = 6f,
            source = DamageSource.Secondary,
            cost = () => CostEnergyBlast,
            projectile = () => FighterKit.KiBlastProjectile("VegetaEnergyBlast", new Color(1f, 0.85f, 0.25f), 110f, 3.5f, 0f, null, null, null)
        };
        /// <summary>
        /// Only slam is nonzero here, and launch is 0, which is what the tooltip's "spiking them
        /// into the ground" describes. Tokens reads damage for the tooltip.
        /// </summary>
        public static readonly RushProfile DoubleAxeHandle = new RushProfile
        {
            name = "Double Axe Handle",
            color = new Color(0.75f, 0.88f, 1f),
            range = 14f,
            speed = 75f,
            damage = 4.5f,
            radius = 3.5f,
            launch = 0f,
            slam = 2200f,
            source = DamageSource.Secondary,
            cost = () => CostDoubleAxeHandle,
            trailColor = new Color(0.75f, 0.88f, 1f)
        };
        /// <summary>
        /// Tokens describes damage as dps plus dpsPerCharge per charge level, for example 15 + 2 ×
        /// 8 = 31 per second at level two. The charge state passes its multiplier to
        /// VegetaFireGalickGun through CreateFireState.
        /// </summary>
        public static readonly BeamProfile GalickGun = new BeamProfile
        {
            color = new Color(0.7f, 0.53f, 1f),
            minCharge = 1.5f, drainBase = 15f, drainAdd = 30f, dps = 15f, dpsPerCharge = 8f,
            duration = 2f, range = 75f, radius = 1.4f, ballSize = 0.9f, visualWidth = 2f,
            beamStyle = DBZBeamStyle.GalickGun,
            chargeSound = "Play_golem_laser_charge",
            stopChargeSound = "Stop_golem_laser_charge",
            // cost is assigned in Build once the key exists.
        };
        /// <summary>
        /// Tokens quotes damage as the piercing hit along the path and explosion as the eruption at
        /// its end, so the two values appear separately in the tooltip.
        /// </summary>
        public static readonly PierceProfile FinalShine = new PierceProfile
        {
            name = "Final Shine Attack",
            color = new Color(0.35f, 1f, 0.45f),
            windup = 0.7f,
            damage = 7f, radius = 1.8f, range = 200f,
            explosion = 5f, explosionRadius = 9f,
            cost = () => CostFinalShine,
        };
        /// <summary>
        /// The base form's ultimate: Build attaches it to forms[0]. The cost lambda and that
        /// UltimateDef read the same CostUltBigBang entry.
        /// </summary>
        public static readonly BombProfile BigBang = new BombProfile
        {
            name = "Big Bang Attack",
            color = new Color(0.24f, 0.55f, 1f),
            overhead = false,
            minCharge = 1.2f, maxCharge = 2f, drainPerSecond = 10f,
            damage = 22f, radius = 10f, ballSize = 2.5f, speed = 45f,
            cost = () => CostUltBigBang,
            announce = true
        };
        /// <summary>
        /// The first transformation's ultimate, attached to forms[1]. Unlike GalickGun it sets no
        /// drain or per-charge damage fields, so its numbers are a flat 24 dps over 3 s, with auto
        /// fire and a locked charge.
        /// </summary>
        public static readonly BeamProfile FinalFlash = new BeamProfile
        {
            color = new Color(1f, 0.88f, 0.4f),
            minCharge = 2f, autoFire = true, chargeLocked = true,
            dps = 24f, duration = 3f, range = 200f, radius = 2.2f, ballSize = 1f, visualWidth = 2.8f,
            chargeGuard = 100, fireGuard = 100,
            beamStyle = DBZBeamStyle.FinalFlash
            // cost is assigned in Build once the key exists.
        };
        /// <summary>
        /// The ultimate for forms[3]. It uses the same beam style and charge sounds as GalickGun,
        /// with higher drain, damage, range and width.
        /// </summary>
        public static readonly BeamProfile GodGalick = new BeamProfile
        {
            color = new Color(1f, 0.22f, 0.32f),
            minCharge = 1f,
            drainBase = 22f,
            drainAdd = 25f,
            dps = 34f,
            dpsPerCharge = 13f,
            duration = 2.6f,
            range = 110f,
            radius = 2f,
            ballSize = 1.1f,
            visualWidth = 3f,
            beamStyle = DBZBeamStyle.GalickGun,
            chargeSound = "Play_golem_laser_charge",
            stopChargeSound = "Stop_golem_laser_charge"
            // cost is assigned in Build once the key exists.
        };
        /// <summary>
        /// The ultimate for forms[2], the Majin form. Besides its burst numbers it sets a self
        /// health cost fraction of 0.4 and grows during its 1.5 s windup.
        /// </summary>
        public static readonly BurstProfile FinalExplosion = new BurstProfile
        {
            name = "Final Explosion",
            color = new Color(1f, 0.93f, 0.65f),
            windup = 1.5f,
            guard = 100,
            radius = 22f,
            damage = 28f,
            knockback = 4000f,
            stun = true,
            shockwave = true,
            cost = () => CostUltFinalExplosion,
            announce = true,
            windupGrow = 8f,
            selfHealthCostFraction = 0.4f,
            tintEffects = true
        };
        /// <summary>
        /// The ultimate for forms[4]. Its 14 hits at 3.2 each over 3 s are followed by a finisher
        /// of 7.
        /// </summary>
        public static readonly BarrageProfile NiagaraPummel = new BarrageProfile
        {
            name = "Niagara Pummel",
            color = new Color(0.3f, 0.7f, 1f),
            hits = 14,
            damagePerHit = 3.2f,
            duration = 3f,
            range = 30f,
            finisher = 7f,
            cost = () => CostUltNiagara,
            announce = true
        };
        /// <summary>
        /// The ultimate for forms[5]. It has requireTarget set, and chain is 1.
        /// </summary>
        public static readonly TeleportProfile SpiritFission = new TeleportProfile
        {
            name = "Forced Spirit Fission",
            color = new Color(0.6f, 0.9f, 1f),
            range = 40f,
            damage = 38f,
            radius = 7f,
            iframes = 0.8f,
            chain = 1,
            cost = () => CostUltSpiritFission,
            announce = true,
            requireTarget = true
        };
        /// <summary>
        /// The ultimate for forms[6]. Its finisher is 0, and the nested hakai mark uses HakaiErase
        /// with an execute threshold of 0.3 and a boss max health value of 0.05.
        /// </summary>
        public static readonly BarrageProfile UltraEgo = new BarrageProfile
        {
            name = "Ultra Ego Hakai",
            color = new Color(0.55f, 0.3f, 1f),
            hits = 24,
            damagePerHit = 2.8f,
            duration = 4f,
            range = 25f,
            finisher = 0f,
            cost = () => CostUltUltraEgo,
            announce = true,
            hakai = new MarkProfile
            {
                color = new Color(0.55f, 0.3f, 1f),
                mode = MarkMode.HakaiErase,
                delay = 0.35f,
                damage = 6f,
                stun = true,
                executeThreshold = 0.3f,
                bossMaxHealth = 0.05f
            }
        };
        /// <summary>
        /// Alternate primary with four steps and four animations. Its last animation matches
        /// finisherAnim. Tokens reads damage and finisherDamage, while "four-kick" in the tooltip
        /// is fixed text.
        /// </summary>
        public static readonly MeleeProfile HeavyKick = new MeleeProfile
        {
            steps = 4,
            damage = 3.1f,
            finisherDamage = 3.2f,
            finisherLaunch = 1400f,
            lungeSpeed = 18f,
            baseInterval = 0.6f,
            finisherInterval = 0.9f,
            radius = 3.8f,
            finisherRadius = 4.4f,
            stepAnims = new[] { "Melee_RoundhouseR", "Melee_SideKickL", "Melee_FrontKickR", "Melee_SpinHeelKick" },
            finisherAnim = "Melee_SpinHeelKick"
        };
        /// <summary>
        /// Tokens formats radius with "{1:0}", so 10f shows as "10 m", and damage is read from this
        /// profile too.
        /// </summary>
        public static readonly BurstProfile ExplosiveWave = new BurstProfile
        {
            name = "Explosive Wave",
            color = new Color(0.8f, 0.9f, 1f),
            radius = 10f,
            damage = 3.5f,
            knockback = 1800f,
            stun = true,
            shockwave = true,
            windup = 0.45f,
            source = DamageSource.Secondary,
            cost = () => CostExplosiveWave,
            coreColor = new Color(1f, 0.85f, 0.3f),
        };
        /// <summary>
        /// Tokens formats window with "{1:0.00}", which shows "0.45 s", and guardArmor shows as
        /// "+200 armor". Changing these fields updates the tooltip automatically.
        /// </summary>
        public static readonly GuardProfile SuperVegeta = new GuardProfile
        {
            name = "Super Vegeta",
            color = new Color(1f, 0.85f, 0.3f),
            window = 0.45f,
            counterDamage = 4f,
            guardArmor = 200,
            source = DamageSource.Utility,
            cost = () => CostSuperVegeta,
            counterBurstColor = new Color(1f, 0.92f, 0.45f),
            counterBurstRadius = 3f,
            guardAnim = "T_VegetaSaiyanArmor_C",
            counterAnim = "T_VegetaSaiyanArmor_F"
        };
        /// <summary>
        /// minCharge equals maxCharge with autoRelease and zero drain, so the charge phase is a
        /// fixed 0.2 s with no extra Ki cost. Tokens reads mark.range (60 m), damage and radius (5
        /// m) into the tooltip.
        /// </summary>
        public static readonly BombProfile DirtyFireworks = new BombProfile
        {
            name = "Dirty Fireworks",
            color = new Color(1f, 0.9f, 0.55f),
            overhead = false,
            minCharge = 0.2f,
            maxCharge = 0.2f,
            autoRelease = true,
            drainPerSecond = 0f,
            damage = 7f,
            minDamageFraction = 1f,
            radius = 5f,
            ballSize = 0.15f,
            speed = 400f,
            cost = () => CostDirtyFireworks,
            mark = new MarkProfile
            {
                color = new Color(1f, 0.9f, 0.55f),
                mode = MarkMode.TargetDetonation,
                range = 60f,
                angle = 25f,
                delay = 0.3f,
                columnHeight = 10f,
                force = 1500f
            }
        };

        /// <summary>
        /// Every cost entry is null until Build assigns it, and the profile lambdas read these
        /// fields only when they are invoked.
        /// </summary>
        public static ConfigEntry<float> CostEnergyBlast;
        public static ConfigEntry<float> CostDoubleAxeHandle;
        public static ConfigEntry<float> CostGalickGun;
        public static ConfigEntry<float> CostFinalShine;
        public static ConfigEntry<float> CostUltBigBang;
        public static ConfigEntry<float> CostUltFinalFlash;
        public static ConfigEntry<float> CostUltFinalExplosion;
        public static ConfigEntry<float> CostUltGodGalick;
        public static ConfigEntry<float> CostUltNiagara;
        public static ConfigEntry<float> CostUltSpiritFission;
        public static ConfigEntry<float> CostUltUltraEgo;
        public static ConfigEntry<float> CostExplosiveWave;
        public static ConfigEntry<float> CostSuperVegeta;
        public static ConfigEntry<float> CostDirtyFireworks;

        /// <summary>
        /// Returns the finished definition and also stores it in Def. The cost entries must be
        /// created first, because the beam profiles, ultimates and skill setup below all take
        /// references to them.
        /// </summary>
        public static FighterDef Build()
        {
            // The third argument is the default Ki cost. The optional fourth string is extra text,
            // used here for the two skills whose cost is only the starting price.
            CostEnergyBlast = FighterKit.Cost(Key, "Continuous Energy Blast", 10f, "To start; holding drains more.");
            CostDoubleAxeHandle = FighterKit.Cost(Key, "Double Axe Handle", 30f);
            CostGalickGun = FighterKit.Cost(Key, "Galick Gun", 40f, "To begin; charging drains more.");
            CostFinalShine = FighterKit.Cost(Key, "Final Shine Attack", 25f);
            CostUltBigBang = FighterKit.Cost(Key, "Ultimate - Big Bang Attack (Base)", 60f);
            CostUltFinalFlash = FighterKit.Cost(Key, "Ultimate - Final Flash (SSJ)", 90f);
            CostUltFinalExplosion = FighterKit.Cost(Key, "Ultimate - Final Explosion (Majin)", 80f);
            CostUltGodGalick = FighterKit.Cost(Key, "Ultimate - God Galick Gun (SSG)", 110f);
            CostUltNiagara = FighterKit.Cost(Key, "Ultimate - Niagara Pummel (SSB)", 150f);
            CostUltSpiritFission = FighterKit.Cost(Key, "Ultimate - Forced Spirit Fission (SSB Evolved)", 200f);
            CostUltUltraEgo = FighterKit.Cost(Key, "Ultimate - Ultra Ego Hakai (Ultra Ego)", 150f);
            CostExplosiveWave = FighterKit.Cost(Key, "Explosive Wave", 30f);
            CostSuperVegeta = FighterKit.Cost(Key, "Super Vegeta", 35f);
            CostDirtyFireworks = FighterKit.Cost(Key, "Dirty Fireworks", 30f);
            // These three profiles store the entry itself rather than a lambda, so this assignment
            // has to come after the entries above exist.
            GalickGun.cost = CostGalickGun;
            FinalFlash.cost = CostUltFinalFlash;
            GodGalick.cost = CostUltGodGalick;

            // The ?? operator makes the portrait fall back to GohanAssets.IconPortrait whenever
            // LoadIcon returns null.
            var def = new FighterDef
            {
                key = Key,
                displayName = Key,
                bodyName = "VegetaBody",
                tokenPrefix = Prefix,
                bodyColor = new Color(0.25f, 0.35f, 0.85f),
                sortPosition = 102,
                bundleFile = "vegeta",
                modelName = "mdlVegeta",
                displayControllerName = "GohanDisplayAnimator",
                avatarNames = new[] { "avVegeta0", "avVegeta1", "avVegeta2" },
                modelHeight = 1.64f,
                baseHealth = 160f, levelHealth = 25f,
                baseDamage = 13f, levelDamage = 2.4f,
                baseArmor = 20f,
                moveSpeed = 9f,
                portrait = GohanAssets.LoadIcon("portrait_vegeta") ?? GohanAssets.IconPortrait,
                setupSkills = SetupSkills,
                registerTokens = Tokens,
                statHook = PassiveStats
            };
            // Seven forms: index 0 comes from GohanConfig.BaseForm, and indexes 1 to 6 come from
            // FighterKit.Form with the same index passed as its second argument. The lines below
            // address forms by index, so reordering this array would move the overrides and
            // ultimates to other forms.
            FormSettings[] forms = new[]
            {
                GohanConfig.BaseForm("Base", new Color(0.8f, 0.88f, 1f), "Form_Base", 0.8f),
                FighterKit.Form(Key, 1, "Super Saiyan", "Form_SSJ", new Color(1f, 0.82f, 0.18f), new Color(1f, 0.9f, 0.4f), false,
                    1f, 9f, 0.5f, 0.5f, 0f, 0f, 0f, 8, 1.5f, 2f),
                FighterKit.Form(Key, 2, "Majin Vegeta", "Form_Majin", new Color(0.48f, 0.12f, 0.6f), new Color(0.75f, 0.3f, 1f), true,
                    1.1f, 12f, 1f, 0.6f, 0.1f, 0.05f, 0.1f, 16, 1.6f, 2.6f),
                FighterKit.Form(Key, 3, "Super Saiyan God", "Form_SSG", new Color(1f, 0.28f, 0.35f), new Color(1f, 0.7f, 0.5f), false,
                    1.15f, 15f, 1.5f, 1f, 0.15f, 0.1f, 0.25f, 26, 2f, 3f),
                FighterKit.Form(Key, 4, "Super Saiyan Blue", "Form_SSB", new Color(0.3f, 0.65f, 1f), new Color(0.8f, 0.95f, 1f), false,
                    1.25f, 20f, 2f, 1.5f, 0.2f, 0.15f, 0.2f, 36, 2.4f, 3.6f),
                FighterKit.Form(Key, 5, "SSB Evolved", "Form_SSB", new Color(0.12f, 0.22f, 0.75f), new Color(0.5f, 0.85f, 1f), true,
                    1.5f, 26f, 2.6f, 2f, 0.3f, 0.2f, 0.3f, 48, 2.6f, 4.2f),
                FighterKit.Form(Key, 6, "Ultra Ego", "Form_UE", new Color(0.88f, 0.25f, 1f), new Color(1f, 0.6f, 1f), true,
                    1.2f, 30f, 3.4f, 2.6f, 0.4f, 0.3f, 0.4f, 62, 3.2f, 5f)
            };
            // Only the Majin form (2) and the Ultra Ego form (6) get a rig override; the other
            // forms keep whatever default rig they were built with.
            forms[2].rig = 1;
            forms[6].rig = 2;
            // The lightning settings are set only on the Majin form.
            forms[2].lightningChance = 20f;
            forms[2].lightningDamage = 0.4f;
            forms[2].lightningBounces = 2;
            // Only Majin, Super Saiyan God and SSB Evolved scale their beams, by 1.2, 1.15 and 1.3
            // respectively.
            forms[2].beamScale = 1.2f;
            forms[3].beamScale = 1.15f;
            forms[5].beamScale = 1.3f;
            // Each form gets exactly one ultimate. Each create lambda returns a new state instance
            // on every call, and each cost is the same entry the matching profile reads.
            forms[0].ultimate = new UltimateDef { name = "Big Bang Attack", cost = CostUltBigBang, create = () => new VegetaChargeBigBang() };
            forms[1].ultimate = new UltimateDef { name = "Final Flash", cost = CostUltFinalFlash, create = () => new VegetaChargeFinalFlash() };
            forms[2].ultimate = new UltimateDef { name = "Final Explosion", cost = CostUltFinalExplosion, create = () => new VegetaFinalExplosion() };
            forms[3].ultimate = new UltimateDef { name = "God Galick Gun", cost = CostUltGodGalick, create = () => new VegetaChargeGodGalick() };
            forms[4].ultimate = new UltimateDef { name = "Niagara Pummel", cost = CostUltNiagara, create = () => new VegetaNiagaraPummel() };
            forms[5].ultimate = new UltimateDef { name = "Forced Spirit Fission", cost = CostUltSpiritFission, create = () => new VegetaSpiritFission() };
            forms[6].ultimate = new UltimateDef { name = "Ultra Ego Hakai", cost = CostUltUltraEgo, create = () => new VegetaUltraEgoBarrage() };
            def.forms = forms;
            // Lists every state type this fighter uses, including states reached only from other
            // states, such as the fire and throw states that follow a charge. KiCharge and
            // Afterimage are shared types rather than Vegeta-specific ones.
            def.entityStates = new[]
            {
                typeof(VegetaMelee), typeof(VegetaEnergyBlast), typeof(VegetaSledgehammer), typeof(KiCharge), typeof(Afterimage),
                typeof(VegetaChargeGalickGun), typeof(VegetaFireGalickGun), typeof(VegetaFinalShine),
                typeof(VegetaChargeBigBang), typeof(VegetaThrowBigBang), typeof(VegetaChargeFinalFlash), typeof(VegetaFireFinalFlash),
                typeof(VegetaFinalExplosion), typeof(VegetaChargeGodGalick), typeof(VegetaFireGodGalick),
                typeof(VegetaNiagaraPummel), typeof(VegetaSpiritFission), typeof(VegetaUltraEgoBarrage),
                typeof(VegetaHeavyKick), typeof(VegetaExplosiveWave), typeof(VegetaSaiyanArmor),
                typeof(VegetaChargeDirtyFireworks), typeof(VegetaThrowDirtyFireworks)
            };
            // DrainTick runs as this fighter's serverTick. Def is assigned last so it never points
            // at a partly built definition.
            def.serverTick = DrainTick;
            Def = def;
            return def;
        }

        /// <summary>
        /// Records which bodies were last seen above half Ki, so DrainTick can call
        /// RecalculateStats only when a body crosses the threshold, not on every tick.
        /// </summary>
        private static readonly HashSet<CharacterBody> highKiBodies = new HashSet<CharacterBody>();

        /// <summary>
        /// The bonus applies only when Ki is strictly above half. With MaxKi 100, Ki 50 gives
        /// nothing, while Ki 51 adds 0.1 to the damage multiplier and 10% of base armor, which is 2
        /// with the baseArmor of 20.
        /// </summary>
        private static void PassiveStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            var ctrl = body.GetComponent<GohanController>();
            if (!ctrl || ctrl.Ki <= ctrl.MaxKi * 0.5f) return;
            args.damageMultAdd += 0.1f;
            args.armorAdd += body.baseArmor * 0.1f;
        }

        /// <summary>
        /// Runs with the tick's delta time. It keeps highKiBodies in sync with Ki, and on the
        /// server it adds Ki while Ki is low.
        /// </summary>
        private static void DrainTick(GohanController ctrl, float dt)
        {
            // Without a body there is nothing to recalculate or add to.
            if (!ctrl.body)
            {
                return;
            }

            // Sets are pruned only once they hold more than eight entries. The !b check uses
            // Unity's object test, so entries for destroyed bodies are removed.
            if (highKiBodies.Count > 8)
            {
                highKiBodies.RemoveWhere(b => !b);
            }

            // Uses the same strict greater-than-half test as PassiveStats, so membership in the
            // set matches whether the stat hook grants the bonus.
            bool high = ctrl.Ki > ctrl.MaxKi * 0.5f;
            if (high != highKiBodies.Contains(ctrl.body))
            {
                if (high)
                {
                    highKiBodies.Add(ctrl.body);
                }
                else
                {
                    highKiBodies.Remove(ctrl.body);
                }
                // Reruns the stat hooks so PassiveStats can apply or remove its bonus right away,
                // instead of waiting for some other recalculation.
                ctrl.body.RecalculateStats();
            }

            // Regeneration happens only on the server and only while Ki is below 20% of max. With
            // MaxKi 100 and Ki 19, each tick adds 2 × dt, about 2 Ki per second, until Ki reaches
            // 20.
            if (NetworkServer.active && ctrl.Ki < ctrl.MaxKi * 0.2f)
            {
                ctrl.AddKiServer(2f * dt);
            }
        }

        /// <summary>
        /// Builds every SkillDef through FighterFactory.Make and then assigns them to the four
        /// skill families. It reads the SkillLocator from the prefab and uses the stored token
        /// prefix.
        /// </summary>
        private static void SetupSkills(FighterDef def, GameObject prefab)
        {
            var loc = prefab.GetComponent<SkillLocator>();
            string p = def.tokenPrefix;

            SkillDef melee = FighterFactory.Make<VegetaMelee>(def, "Melee", "Weapon", GohanAssets.IconCombo, InterruptPriority.Any,
                keywords: new[] { p + "KEYWORD_KI_REFILL" });
            SkillDef blast = FighterFactory.Make<VegetaEnergyBlast>(def, "EnergyBlast", "Weapon", GohanAssets.IconKiVolley, InterruptPriority.Skill, CostEnergyBlast);
            // A value of 3 here matches the "Holds 3 charges" tooltip text, which is fixed text
            // and has to be kept in step by hand.
            FighterFactory.UseCharges(blast, 3, 1.6f);
            SkillDef sledge = FighterFactory.Make<VegetaSledgehammer>(def, "Sledgehammer", "Weapon", GohanAssets.IconRush, InterruptPriority.Skill, CostDoubleAxeHandle, new[] { "KEYWORD_STUNNING" });
            FighterFactory.UseCharges(sledge, 1, 4f);
            // KiCharge gets no cost entry and is marked as a non-combat skill.
            SkillDef charge = FighterFactory.Make<KiCharge>(def, "KiCharge", "Body", GohanAssets.IconPassive, InterruptPriority.Skill, null, null);
            charge.isCombatSkill = false;
            SkillDef after = FighterFactory.Make<Afterimage>(def, "Afterimage", "Body", GohanAssets.IconAfterimage, InterruptPriority.PrioritySkill, GohanConfig.CostAfterimage);
            // Afterimage is non-combat, needs a fresh key press, and does not cancel sprinting.
            after.isCombatSkill = false; after.mustKeyPress = true; after.cancelSprintingOnActivation = false;

            SkillDef galick = FighterFactory.Make<VegetaChargeGalickGun>(def, "GalickGun", "Weapon", GohanAssets.IconKamehameha, InterruptPriority.Skill, CostGalickGun, new[] { p + "KEYWORD_BEAM", "KEYWORD_STUNNING" });
            // Several token names differ from the display names: GalickCannon is Final Shine,
            // GalacticDonut is Explosive Wave and CrusherBall is Dirty Fireworks. Tokens uses the
            // same strings, so the two places must stay identical.
            SkillDef finalShine = FighterFactory.Make<VegetaFinalShine>(def, "GalickCannon", "Weapon", GohanAssets.IconBeamCannon, InterruptPriority.Skill, CostFinalShine, new[] { "KEYWORD_STUNNING" });

            SkillDef heavyKick = FighterFactory.Make<VegetaHeavyKick>(def, "HeavyKick", "Weapon", GohanAssets.IconCombo, InterruptPriority.Any,
                keywords: new[] { p + "KEYWORD_KI_REFILL" });
            SkillDef expWave = FighterFactory.Make<VegetaExplosiveWave>(def, "GalacticDonut", "Weapon", GohanAssets.IconDemonWave, InterruptPriority.Skill, CostExplosiveWave, new[] { "KEYWORD_STUNNING" });
            SkillDef superVeg = FighterFactory.Make<VegetaSaiyanArmor>(def, "SaiyanArmor", "Body", GohanAssets.IconPassive, InterruptPriority.Skill, CostSuperVegeta);
            SkillDef dirtyFire = FighterFactory.Make<VegetaChargeDirtyFireworks>(def, "CrusherBall", "Weapon", GohanAssets.IconBeamCannon, InterruptPriority.Skill, CostDirtyFireworks, new[] { "KEYWORD_STUNNING" });
            FighterFactory.UseCharges(dirtyFire, 1, 6f);

            // Primary holds the two melee combos, Secondary the blast, rush and wave, Utility the
            // charge, dash and guard, and Special the three ki attacks.
            FighterFactory.AssignFamily(def, prefab, loc.primary, "Primary", melee, heavyKick);
            FighterFactory.AssignFamily(def, prefab, loc.secondary, "Secondary", blast, sledge, expWave);
            FighterFactory.AssignFamily(def, prefab, loc.utility, "Utility", charge, after, superVeg);
            FighterFactory.AssignFamily(def, prefab, loc.special, "Special", galick, finalShine, dirtyFire);
        }

        /// <summary>
        /// Most numbers in the tooltips are read from the profiles or cost entries, so tuning flows
        /// through. Phrases like "six-punch", "3 charges", "10 shots", "+100 armor" and the
        /// passive's percentages are fixed text and must be updated by hand.
        /// </summary>
        private static void Tokens(FighterDef def)
        {
            // The passive text describes PassiveStats (+10% damage and armor above 50% Ki) and
            // DrainTick (+2 Ki per second below 20% Ki).
            FighterKit.Basics(def, "The Prince of All Saiyans",
                "Vegeta trades durability for raw power, hurling sustained energy streams and crushing launchers at anything in his way. Every transformation is earned through pride and mastery, each one bringing a more devastating ultimate.",
                "..and so he left, already looking for a stronger opponent.",
                "..and so he vanished, his pride unbroken.",
                "Prince's Pride",
                "<style=cIsDamage>+10% damage</style> and <style=cIsHealth>+10% armor</style> while above 50% Ki. Below 20% Ki, gain <style=cIsUtility>+2 Ki/s</style> regeneration.");

            // FighterKit.Dmg formats the damage coefficients, so 2.6f and 4.4f come from Melee.
            FighterKit.Skill(def, "Melee", "Saiyan Prince Combo", "Unleash a six-punch flurry for " + FighterKit.Dmg(Melee.damage) + " per hit, ending with an uppercut for " + FighterKit.Dmg(Melee.finisherDamage) + " that launches enemies. Lunges toward your target. <style=cIsUtility>Each connecting swing refills Ki.</style>");
            // The "{1:0}" format shows kiPerSecond 18f as "18 Ki/s", and FighterKit.Ki appends the
            // cost from the entry.
            FighterKit.Skill(def, "EnergyBlast", "Continuous Energy Blast",
                string.Format("Fire a continuous stream of energy blasts for {0} per shot. Drains <style=cIsUtility>{1:0} Ki/s</style> while held. You can move while firing. Holds <style=cIsUtility>3 charges</style>. Up to <style=cIsUtility>10 shots</style> per use (+2 per Backup Magazine).", FighterKit.Dmg(EnergyBlast.damagePerShot), EnergyBlast.kiPerSecond)
                + FighterKit.Ki(CostEnergyBlast));
            // The damage value in this text is read from DoubleAxeHandle.
            FighterKit.Skill(def, "Sledgehammer", "Double Axe Handle",
                "<style=cIsDamage>Stunning.</style> Rush at your target and bring both fists down in a Double Axe Handle for " + FighterKit.Dmg(DoubleAxeHandle.damage) + ", spiking them into the ground."
                + FighterKit.Ki(CostDoubleAxeHandle));
            // The percentage is read from GohanConfig.KiChargePercent at the time Tokens runs.
            FighterKit.Skill(def, "KiCharge", "Empowered Ki Charge",
                string.Format("Hold to gather Ki, restoring <style=cIsUtility>{0:0}% of your max Ki</style> per second and gaining <style=cIsUtility>+100 armor</style> (+50 in the air). Gather at half rate above 60% Ki.", GohanConfig.KiChargePercent.Value));
            // The cost here comes from the shared GohanConfig entry rather than a Vegeta one.
            FighterKit.Skill(def, "Afterimage", "Afterimage", "Dash in the direction you move, leaving an <style=cIsUtility>afterimage</style> behind. Briefly <style=cIsUtility>invulnerable</style>." + FighterKit.Ki(GohanConfig.CostAfterimage));
            // Reads dps and dpsPerCharge from GalickGun, matching how the profile splits its base
            // and per-charge damage.
            FighterKit.Skill(def, "GalickGun", "Galick Gun",
                "<style=cIsUtility>Beam.</style> <style=cIsDamage>Stunning.</style> Charge a violet energy beam, then release it for " + FighterKit.Dmg(GalickGun.dps) + " per second, plus " + FighterKit.Dmg(GalickGun.dpsPerCharge) + " per charge level."
                + FighterKit.Ki(CostGalickGun));
            // The two numbers here are FinalShine's piercing damage and its end explosion.
            FighterKit.Skill(def, "GalickCannon", "Final Shine Attack",
                "<style=cIsDamage>Stunning.</style> Thrust both palms forward and fire the emerald Final Shine Attack, piercing everything in its path for " + FighterKit.Dmg(FinalShine.damage) + " and erupting at its end for " + FighterKit.Dmg(FinalShine.explosion) + "."
                + FighterKit.Ki(CostFinalShine));
            // HeavyKick's damage and finisherDamage fill this text.
            FighterKit.Skill(def, "HeavyKick", "Crushing Kicks", "A four-kick combo of slow, heavy kicks for " + FighterKit.Dmg(HeavyKick.damage) + " per hit, ending with a launching kick for " + FighterKit.Dmg(HeavyKick.finisherDamage) + ". Lunges toward your target. <style=cIsUtility>Each connecting kick refills Ki.</style>");
            // ExplosiveWave's damage and radius fill this text.
            FighterKit.Skill(def, "GalacticDonut", "Explosive Wave",
                string.Format("<style=cIsDamage>Stunning.</style> Flare your aura into an Explosive Wave, dealing {0} to everything within {1:0} m and hurling enemies away.", FighterKit.Dmg(ExplosiveWave.damage), ExplosiveWave.radius) + FighterKit.Ki(CostExplosiveWave));
            // SuperVegeta's guardArmor, window and counterDamage fill this text.
            FighterKit.Skill(def, "SaiyanArmor", "Super Vegeta",
                string.Format("Hold to raise your guard as Super Vegeta with <style=cIsUtility>+{0} armor</style>. Attacks landing in the first {1:0.00} s make you flare gold and teleport behind the attacker for a {2} counter.", SuperVegeta.guardArmor, SuperVegeta.window, FighterKit.Dmg(SuperVegeta.counterDamage))
                + FighterKit.Ki(CostSuperVegeta));
            // DirtyFireworks' mark range, damage and radius fill this text.
            FighterKit.Skill(def, "CrusherBall", "Dirty Fireworks",
                string.Format("<style=cIsDamage>Stunning.</style> Raise two fingers at a target up to <style=cIsUtility>{0:0} m</style> away: it lights up, and a moment later it erupts in a column of Dirty Fireworks for {1} in a {2:0} m radius. With no target, the spot you aim at erupts.", DirtyFireworks.mark.range, FighterKit.Dmg(DirtyFireworks.damage), DirtyFireworks.radius)
                + FighterKit.Ki(CostDirtyFireworks));
        }
    }

    // ---- Attacks ----

    public class VegetaMelee : MeleeStrike
    {
        /// <summary>
        /// Returns the shared static profile, so every instance of this state reads the same
        /// object.
        /// </summary>
        public override MeleeProfile Profile { get { return VegetaFighter.Melee; } }
    }

    public class VegetaEnergyBlast : FireVolley
    {
        /// <summary>
        /// The volley base reads its tuning from this shared profile.
        /// </summary>
        protected override VolleyProfile Profile { get { return VegetaFighter.EnergyBlast; } }
    }

    public class VegetaSledgehammer : RushStrike
    {
        /// <summary>
        /// The rush base reads its tuning from DoubleAxeHandle.
        /// </summary>
        protected override RushProfile Profile { get { return VegetaFighter.DoubleAxeHandle; } }
    }

    public class VegetaChargeGalickGun : ChargeBeamBase
    {
        protected override BeamProfile Profile { get { return VegetaFighter.GalickGun; } }
        /// <summary>
        /// Hands the charge multiplier to the fire state it creates; both states read the same
        /// GalickGun profile.
        /// </summary>
        protected override EntityState CreateFireState(float cm) { return new VegetaFireGalickGun { chargeMult = cm }; }
    }

    public class VegetaFireGalickGun : FireBeamBase
    {
        /// <summary>
        /// Uses the same profile as the charge state, so the beam numbers stay consistent between
        /// charging and firing.
        /// </summary>
        protected override BeamProfile Profile { get { return VegetaFighter.GalickGun; } }
    }

    public class VegetaFinalShine : PiercingBeam
    {
        /// <summary>
        /// The piercing beam base reads its windup, damage and explosion values from FinalShine.
        /// </summary>
        protected override PierceProfile Profile { get { return VegetaFighter.FinalShine; } }
    }

}
