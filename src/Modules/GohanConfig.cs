using BepInEx.Configuration;
using UnityEngine;

namespace GohanMod.Modules
{
    public static class GohanConfig
    {
        public static ConfigFile File;

        public static ConfigEntry<int> ConfigVersion;
        public const int CurrentConfigVersion = 3;

        // Controls
        public static ConfigEntry<KeyboardShortcut> TransformKey;
        public static ConfigEntry<KeyboardShortcut> PowerDownKey;
        public static ConfigEntry<KeyboardShortcut> UltimateKey;
        public static ConfigEntry<KeyboardShortcut> DescendKey;
        public static ConfigEntry<KeyboardShortcut> FlightKey;
        public static ConfigEntry<float> FlightLookDownDeadzone;

        // Ki
        public static ConfigEntry<float> BaseMaxKi;
        public static ConfigEntry<float> MaxKiPerBaseMastery;
        public static ConfigEntry<float> KiRegen;
        public static ConfigEntry<float> KiRegenPerLevelUp;
        public static ConfigEntry<float> KiRegenPerCharacterLevel;
        public static ConfigEntry<float> PurityKiRegen;
        public static ConfigEntry<float> MeleeKiPercent;
        public static ConfigEntry<float> KiChargePercent;
        public static ConfigEntry<float> FlightDrainPercent;
        public static ConfigEntry<float> FlightBoostDrainPercent;
        public static ConfigEntry<float> FlightSpeed;

        // Ki costs
        public static ConfigEntry<float> CostKiBlast;
        public static ConfigEntry<int> KiBlastCharges;
        public static ConfigEntry<float> KiBlastRecharge;
        public static ConfigEntry<int> MasenkoCharges;
        public static ConfigEntry<float> MasenkoRecharge;
        public static ConfigEntry<float> CostMasenko;
        public static ConfigEntry<float> CostAfterimage;
        public static ConfigEntry<float> CostKamehameha;
        public static ConfigEntry<float> CostDemonWave;
        public static ConfigEntry<float> CostSuperDragonFlight;
        public static ConfigEntry<float> CostTenmaDefense;
        public static ConfigEntry<float> CostMasendan;
        public static ConfigEntry<float> CostUltSuperMasenko;
        public static ConfigEntry<float> CostUltFatherSon;
        public static ConfigEntry<float> CostUltBarrage;
        public static ConfigEntry<float> CostUltBeamCannon;

        // Mastery
        public static ConfigEntry<float> MasteryXpPerSecond;
        public static ConfigEntry<float> MasteryXpDamagePercent;
        public static ConfigEntry<bool> UnlockAllForms;
        public static ConfigEntry<float> CharacterSize;
        public static ConfigEntry<bool> Zenkai;
        public static ConfigEntry<bool> CombatOnlyTimeXp;

        // Interface
        public static ConfigEntry<bool> ShowKiBar;
        public static ConfigEntry<bool> TitleLineup;
        public static ConfigEntry<bool> CameraShake;

        // Debug
        public static ConfigEntry<bool> DebugAnimator;
        public static ConfigEntry<bool> ShowHitboxes;

        // Sounds
        public static ConfigEntry<string> SoundPunchSwing;
        public static ConfigEntry<string> SoundPunchHit;
        public static ConfigEntry<string> SoundPunchHeavy;

        // Updates: config files are written once on first launch, so fixed defaults must be
        // pushed onto untouched configs. ConfigVersion records what we last migrated to.
        public static void Migrate()
        {
            if (File == null || ConfigVersion == null || ConfigVersion.Value >= CurrentConfigVersion) return;

            int changed = 0;

            void Update(string section, string key, float oldDefault, float newDefault)
            {
                if (File.TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<float> entry) &&
                    Mathf.Approximately(entry.Value, oldDefault))
                {
                    entry.Value = newDefault;
                    changed++;
                }
            }

            void UpdateInt(string section, string key, int oldDefault, int newDefault)
            {
                if (File.TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<int> entry) &&
                    entry.Value == oldDefault)
                {
                    entry.Value = newDefault;
                    changed++;
                }
            }

            if (ConfigVersion.Value < 1)
            {
                Update("Goku - Form Ultra Instinct", "Ki Drain", 10f, 34f);
            }

            if (ConfigVersion.Value < 2)
            {
                Update("Piccolo - Ki Costs", "Light Grenade", 6f, 10f);
            }

            if (ConfigVersion.Value < 3)
            {
                Update("Piccolo - Form Potential Unleashed", "Damage Bonus", 0.5f, 0.8f);
                Update("Piccolo - Form Potential Unleashed", "Armor Bonus", 0.4f, 0.6f);
                Update("Piccolo - Form Orange Piccolo", "Damage Bonus", 2.5f, 3f);
                Update("Piccolo - Form Orange Piccolo", "Armor Bonus", 0.9f, 1.3f);
                UpdateInt("Vegeta - Form Majin Vegeta", "Unlock At Total Mastery", 18, 16);
                UpdateInt("Vegeta - Form Super Saiyan God", "Unlock At Total Mastery", 23, 26);
                UpdateInt("Vegeta - Form Super Saiyan Blue", "Unlock At Total Mastery", 28, 36);
                UpdateInt("Vegeta - Form SSB Evolved", "Unlock At Total Mastery", 40, 48);
                UpdateInt("Vegeta - Form Ultra Ego", "Unlock At Total Mastery", 60, 62);
            }

            ConfigVersion.Value = CurrentConfigVersion;
            File.Save();
            GohanPlugin.Log.LogInfo($"[DBZ] Config updated to version {CurrentConfigVersion} ({changed} changed default(s) applied).");
        }

        public static void Init(ConfigFile config)
        {
            File = config;

            TransformKey = config.Bind("1. Controls", "Transform", new KeyboardShortcut(KeyCode.F),
                "Tap to go up one form.");
            PowerDownKey = config.Bind("1. Controls", "Power Down", new KeyboardShortcut(KeyCode.X),
                "Return to base form.");
            UltimateKey = config.Bind("1. Controls", "Ultimate", new KeyboardShortcut(KeyCode.V),
                "Cast your current form's ultimate move.");
            DescendKey = config.Bind("1. Controls", "Descend", new KeyboardShortcut(KeyCode.LeftControl),
                "Hold to fly downward.");
            FlightKey = config.Bind("1. Controls", "Toggle Flight (optional)", new KeyboardShortcut(KeyCode.None),
                "Optional extra key to take off/land. By default, double jump to fly and touch the ground to land.");
            FlightLookDownDeadzone = config.Bind("1. Controls", "Flight Look-Down Deadzone", 10f,
                "Degrees you can look below the horizon while flying forward without descending.");

            BaseMaxKi = config.Bind("2. Ki", "Base Max Ki", 100f, "Max Ki at Base mastery level 1.");
            MaxKiPerBaseMastery = config.Bind("2. Ki", "Max Ki Per Base Mastery Level", 20f,
                "Extra max Ki for every Base form mastery level above 1.");
            KiRegen = config.Bind("2. Ki", "Ki Regen", 1f, "Passive Ki per second (always on).");
            KiRegenPerLevelUp = config.Bind("2. Ki", "Ki Regen Per Mastery Level", 0.25f,
                "Extra Ki regen per second for every mastery level gained this run (any form).");
            KiRegenPerCharacterLevel = config.Bind("2. Ki", "Ki Regen Per Character Level", 0.15f,
                "Extra Ki regen per second for every character level above 1.");
            PurityKiRegen = config.Bind("2. Ki", "Ki Regen Per Purity", 2f,
                "Extra Ki per second for each Purity held.");
            MeleeKiPercent = config.Bind("2. Ki", "Melee Ki Gain Percent", 9f,
                "Percent of max Ki gained for each melee swing that connects.");
            KiChargePercent = config.Bind("2. Ki", "Ki Charge Percent", 16f,
                "Percent of max Ki per second while holding Ki Charge (x0.4 airborne, x0.5 above 60% Ki).");
            FlightDrainPercent = config.Bind("2. Ki", "Flight Drain Percent", 2f,
                "Percent of max Ki drained per second while flying.");
            FlightBoostDrainPercent = config.Bind("2. Ki", "Flight Sprint Drain Percent", 5f,
                "Percent of max Ki drained per second while sprint-flying.");
            FlightSpeed = config.Bind("2. Ki", "Flight Speed Multiplier", 1.66f,
                "Flight speed relative to run speed (sprinting multiplies further).");

            CostKiBlast = config.Bind("3. Ki Costs", "Ki Blast", 5f, "Per blast.");
            KiBlastCharges = config.Bind("3. Ki Costs", "Ki Blast Charges", 3,
                "Ki Blast charges (Backup Magazine adds more). Restart to apply.");
            KiBlastRecharge = config.Bind("3. Ki Costs", "Ki Blast Recharge Seconds", 1.5f,
                "Seconds per Ki Blast charge. Restart to apply.");
            MasenkoCharges = config.Bind("3. Ki Costs", "Masenko Charges", 1,
                "Masenko charges (Backup Magazine adds more). Restart to apply.");
            MasenkoRecharge = config.Bind("3. Ki Costs", "Masenko Recharge Seconds", 3f,
                "Seconds per Masenko charge. Restart to apply.");
            CostMasenko = config.Bind("3. Ki Costs", "Masenko", 35f);
            CostAfterimage = config.Bind("3. Ki Costs", "Afterimage", 20f);
            CostKamehameha = config.Bind("3. Ki Costs", "Kamehameha", 30f, "To start charging. Charging also drains Ki, ramping up the longer you charge.");
            CostDemonWave = config.Bind("3. Ki Costs", "Explosive Demon Wave", 40f, "Rage Charge (alt special; key kept for old configs). Paid once on use, no drain.");
            CostSuperDragonFlight = config.Bind("3. Ki Costs", "Super Dragon Flight", 20f, "Per rush (one charge, recharging over a few seconds).");
            CostTenmaDefense = config.Bind("3. Ki Costs", "Tenma Defense", 20f, "To raise the barrier; the counter burst is free.");
            CostMasendan = config.Bind("3. Ki Costs", "Masendan", 35f, "To start gathering; gathering drains more.");
            CostUltSuperMasenko = config.Bind("3. Ki Costs", "Ultimate - Super Masenko (SSJ)", 60f);
            CostUltFatherSon = config.Bind("3. Ki Costs", "Ultimate - Father-Son Kamehameha (SSJ2)", 100f);
            CostUltBarrage = config.Bind("3. Ki Costs", "Ultimate - Ultimate Barrage (Ultimate)", 150f, "Super Kamehameha (Ultimate form's ultimate; key kept for old configs). Paid once on use.");
            CostUltBeamCannon = config.Bind("3. Ki Costs", "Ultimate - Special Beam Cannon (Beast)", 200f);

            MasteryXpPerSecond = config.Bind("4. Mastery", "XP Per Second In Form", 3f, "Mastery XP per second spent in your current form.");
            MasteryXpDamagePercent = config.Bind("4. Mastery", "XP Damage Percent", 5f,
                "Percent of damage dealt (capped at the victim's max HP) converted to mastery XP.");
            UnlockAllForms = config.Bind("4. Mastery", "Unlock All Forms", false, "Skip mastery requirements (great for testing).");
            CharacterSize = config.Bind("5. Interface", "Character Size", 1.2f,
                "Visual size of the fighters (1 = Goku fills the collision capsule). Fighters keep their canon heights relative to each other. Restart the game after changing.");
            Zenkai = config.Bind("4. Mastery", "Zenkai Boost", true,
                "Survive 30s in combat below 20% HP (or get revived) to gain a permanent +10% boost for the run.");
            CombatOnlyTimeXp = config.Bind("4. Mastery", "Time XP Only In Combat", true,
                "Only earn time-based mastery XP while actively fighting (dealt damage in the last 3s), never while Ki charging or hovering.");

            ShowKiBar = config.Bind("5. Interface", "Show Ki HUD", true);
            TitleLineup = config.Bind("5. Interface", "Title Screen Lineup", true,
                "Show the DBZ fighters on the title screen, each in one of their signature technique poses.");
            CameraShake = config.Bind("5. Interface", "Camera Shake", true, "Screen shake on blasts, beams and transformations.");

            SoundPunchSwing = config.Bind("7. Sounds", "Punch Swing", "Play_Char_Enforcer_Prot_Serve_Swing",
                "Wwise event played on every punch swing.");
            SoundPunchHit = config.Bind("7. Sounds", "Punch Hit", "Play_GG_CHAR_Drifter_TornadoSlam_Slap",
                "Wwise event played when a punch connects.");
            SoundPunchHeavy = config.Bind("7. Sounds", "Combo Finisher Hit", "Play_Char_Enforcer_ShieldTackle_Impact",
                "Wwise event for the combo finisher.");
            ConfigVersion = config.Bind("9. Debug", "Config Version", 0, "Internal: lets updates fix changed defaults. Do not edit.");
            DebugAnimator = config.Bind("9. Debug", "Log Animator State", false, "Write the model animator state to the log every few seconds (for troubleshooting).");
            ShowHitboxes = config.Bind("9. Debug", "Show Hitboxes", false, "Draw wireframes of every hit area the mod fires on this machine: spheres for blasts, capsules for beams and lasers, and the collider of mod projectiles while they fly. Local only; costs nothing when off.");
        }

        public static FormSettings BaseForm(string name, Color aura, string group, float auraScale = 0.8f) => new FormSettings
        {
            index = 0,
            displayName = name,
            auraColor = aura,
            auraScale = auraScale,
            group = group
        };

        public static FormSettings BindForm(string section, int index, string name, string group, Color aura, Color spark,
            bool sparks, float scale, float drain, float dmg, float armor, float regen, float aspd, float ms,
            float charge, float xp, int unlock) => new FormSettings
            {
                index = index,
                displayName = name,
                group = group,
                auraColor = aura,
                sparkColor = spark,
                sparks = sparks,
                auraScale = scale,
                kiDrain = File.Bind(section, "Ki Drain", drain, "Ki per second while in this form (reduced 5% per mastery level)."),
                damage = File.Bind(section, "Damage Bonus", dmg, "Added damage multiplier (0.5 = +50%). Grows 2% per mastery level."),
                armor = File.Bind(section, "Armor Bonus", armor, "Armor bonus as a fraction of base armor."),
                regen = File.Bind(section, "Regen Bonus", regen, "Added health regen multiplier."),
                attackSpeed = File.Bind(section, "Attack Speed Bonus", aspd),
                moveSpeed = File.Bind(section, "Move Speed Bonus", ms),
                chargeRate = File.Bind(section, "Beam Charge Rate", charge, "How fast beam charge grows in this form."),
                xpCost = File.Bind(section, "Mastery XP Cost Multiplier", xp, "Higher = slower mastery."),
                unlockMastery = File.Bind(section, "Unlock At Total Mastery", unlock,
                    "Total mastery levels (all forms combined) needed to unlock this form.")
            };
    }
}
