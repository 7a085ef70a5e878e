// Working replacement for the options-menu library: keeps the options, their config entries and limits, and the mod's description and icon.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    // Created by the host to make the options library present in the loader's table of plug-ins.
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.2")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin
    {
    }

    public static class ModSettingsManager
    {
        /// <summary>
        /// All callers share one list, description and icon; RiskOfOptions files each of these
        /// under the mod whose assembly made the call, and this stub does not.
        /// </summary>
        private static readonly List<BaseOption> options = new List<BaseOption>();

        public static IReadOnlyList<BaseOption> Options => options;
        public static string Description { get; private set; }
        public static Sprite Icon { get; private set; }

        public static void AddOption(BaseOption option)
        {
            options.Add(option);
        }

        public static void SetModDescription(string description)
        {
            Description = description;
        }

        public static void SetModIcon(Sprite iconSprite)
        {
            Icon = iconSprite;
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
    }

    public class StepSliderConfig : BaseOptionConfig
    {
        public float min;
        public float max = 100f;
        public float increment = 1f;
    }

    public class IntSliderConfig : BaseOptionConfig
    {
        public int min;
        public int max = 100;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public ConfigEntryBase ConfigEntry { get; }
        public BaseOptionConfig Config { get; }

        protected BaseOption(ConfigEntryBase configEntry, BaseOptionConfig config)
        {
            ConfigEntry = configEntry;
            Config = config ?? new BaseOptionConfig();
        }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry, null)
        {
        }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : base(configEntry, null)
        {
        }
    }

    public class StepSliderOption : BaseOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry, config ?? new StepSliderConfig())
        {
        }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry, config ?? new IntSliderConfig())
        {
        }
    }
}
