/*
 * Adds an in-game settings page when the Risk of Options plugin is loaded. TryInit checks for the
 * plugin's GUID and only then calls Setup, which registers the mod description, icon, key binds,
 * toggles and sliders. These cover the shared config entries and each fighter's transformation
 * forms. Keeping every Risk of Options reference inside Setup means that library's types are
 * needed only when the plugin is present.
 */
namespace GohanMod.Modules
{
    using BepInEx.Bootstrap;
    using RiskOfOptions;
    using RiskOfOptions.Options;
    using RiskOfOptions.OptionConfigs;
    using System.Runtime.CompilerServices;
    using UnityEngine;

    // Optional Risk of Options page.
    public static class RiskOfOptionsCompat
    {
        public static void TryInit()
        {
            // Returning here when the GUID is absent keeps Setup, and the Risk of Options types it
            // uses, from running.
            if (!Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions")) return;
            Setup();
        }

        // NoInlining keeps the ModSettingsManager call sites away from the caller's JIT.
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void Setup()
        {
            ModSettingsManager.SetModDescription(
                "Dragon Ball fighters for Risk of Rain 2. Ki fuels everything; master each fighter's transformations.");
            // The icon is set only when the portrait asset has loaded.
            if (GohanAssets.IconPortrait) ModSettingsManager.SetModIcon(GohanAssets.IconPortrait);

            ModSettingsManager.AddOption(new KeyBindOption(GohanConfig.TransformKey));
            ModSettingsManager.AddOption(new KeyBindOption(GohanConfig.PowerDownKey));
            ModSettingsManager.AddOption(new KeyBindOption(GohanConfig.UltimateKey));
            ModSettingsManager.AddOption(new KeyBindOption(GohanConfig.DescendKey));
            ModSettingsManager.AddOption(new KeyBindOption(GohanConfig.FlightKey));

            ModSettingsManager.AddOption(new CheckBoxOption(GohanConfig.UnlockAllForms));
            ModSettingsManager.AddOption(new CheckBoxOption(GohanConfig.Zenkai));
            ModSettingsManager.AddOption(new CheckBoxOption(GohanConfig.ShowKiBar));
            ModSettingsManager.AddOption(new CheckBoxOption(GohanConfig.CameraShake));
            ModSettingsManager.AddOption(new CheckBoxOption(GohanConfig.ShowHitboxes));

            // Each call pairs a float entry with a menu range and step; CharacterSize, for
            // example, moves in 0.05 steps between 0.6 and 1.8.
            Slider(GohanConfig.CharacterSize, 0.6f, 1.8f, 0.05f);
            Slider(GohanConfig.KiRegen, 0f, 10f, 0.1f);
            Slider(GohanConfig.MeleeKiPercent, 0f, 30f, 1f);
            Slider(GohanConfig.KiChargePercent, 1f, 50f, 1f);
            Slider(GohanConfig.FlightDrainPercent, 0f, 10f, 0.5f);
            Slider(GohanConfig.FlightBoostDrainPercent, 0f, 20f, 0.5f);
            Slider(GohanConfig.MaxKiPerBaseMastery, 0f, 50f, 1f);
            Slider(GohanConfig.MasteryXpPerSecond, 0f, 20f, 0.5f);
            Slider(GohanConfig.MasteryXpDamagePercent, 0f, 25f, 0.5f);

            foreach (FighterDef fighter in Fighters.All)
            {
                // Starting at 1 skips each fighter's first form, so only the later forms get
                // drain, damage and unlock sliders.
                for (int i = 1; i < fighter.forms.Length; i++)
                {
                    FormSettings form = fighter.forms[i];
                    Slider(form.kiDrain, 0f, 60f, 0.5f);
                    Slider(form.damage, 0f, 6f, 0.05f);

                    IntSliderConfig cfg = new IntSliderConfig();
                    cfg.min = 0;
                    cfg.max = 100;
                    // Unlock mastery is an integer entry, shown on a 0 to 100 slider.
                    ModSettingsManager.AddOption(new IntSliderOption(form.unlockMastery, cfg));
                }
            }
        }

        /// <summary>
        /// Wraps a float config entry in a stepped slider with the given minimum, maximum and
        /// increment.
        /// </summary>
        private static void Slider(BepInEx.Configuration.ConfigEntry<float> entry, float min, float max, float step)
        {
            StepSliderConfig cfg = new StepSliderConfig();
            cfg.min = min;
            cfg.max = max;
            cfg.increment = step;
            ModSettingsManager.AddOption(new StepSliderOption(entry, cfg));
        }
    }
}
