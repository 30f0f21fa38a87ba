// Stand-in for BepInEx's config entries (ConfigDefinition, ConfigDescription, ConfigEntryBase,
// ConfigEntry<T>): a setting's section and key, its description and limits, and its value, which
// is clamped when set and raises SettingChanged when it changes.
using System;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Only null is rejected here; BepInEx also throws on a section or key with leading or
            // trailing whitespace or with characters such as '=', brackets or quotes.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => obj is ConfigDefinition other && Equals(other);

        public override int GetHashCode() => (Section, Key).GetHashCode();

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = Description.AcceptableValues?.Clamp(defaultValue) ?? defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>Setting it clamps, raises SettingChanged when the value changes and saves the file.</summary>
        public abstract object BoxedValue { get; set; }

        internal string SerializedValue
        {
            get => ConfigValueText.Write(BoxedValue, SettingType);
            set => BoxedValue = ConfigValueText.Read(value, SettingType);
        }

        internal void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)DefaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                T clamped = Description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(value) : value;
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                // Raised directly with EventArgs.Empty; in BepInEx an entry's SettingChanged
                // follows its file's SettingChanged and carries SettingChangedEventArgs.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => value;
            set => Value = (T)value;
        }
    }
}
