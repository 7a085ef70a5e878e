// Working replacement for the loader's config entries: a typed value that fires SettingChanged and saves its file when set.
using System;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        private string header;
        private string serialized;

        // The comment lines written above the entry: its description, type and default.
        internal string Header
        {
            get
            {
                if (header == null)
                {
                    var sb = new StringBuilder();
                    if (Description.Description.Length > 0)
                    {
                        foreach (string line in Description.Description.Split('\n'))
                        {
                            sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        }
                    }
                    sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(TomlConverter.ToText(DefaultValue, SettingType)).Append('\n');
                    header = sb.ToString();
                }
                return header;
            }
        }

        public string GetSerializedValue() => serialized ?? (serialized = TomlConverter.ToText(BoxedValue, SettingType));

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlConverter.FromText(value.Trim(), SettingType);
            }
            catch (Exception e)
            {
                new ManualLogSource("BepInEx").LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        protected void OnSettingChanged()
        {
            serialized = null;
            ConfigFile?.OnSettingChanged();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = defaultValue;
        }

        public T Value
        {
            get => typedValue;
            set
            {
                // Unlike BepInEx, which first clamps the new value to the description's acceptable
                // values, this stub stores it as given; its descriptions carry no acceptable
                // values.
                if (Equals(typedValue, value))
                {
                    return;
                }
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
