// Stand-in for BepInEx's ConfigEntryBase, ConfigEntry<T>, ConfigDescription, AcceptableValueBase
// and AcceptableValueRange<T>: a bound setting holds its value, clamped to its acceptable range,
// and setting Value to something new saves the ConfigFile it belongs to.
using System;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }

        internal ConfigDescription Description { get; }

        internal Type SettingType { get; }

        private object DefaultValue { get; }

        internal abstract object BoxedValue { get; }

        internal string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);

        // Takes a value as written in the file, without saving; text that does not parse is ignored.
        internal void SetSerializedValue(string value)
        {
            if (ConfigFile.TryDeserialize(value, SettingType, out object parsed))
            {
                Load(parsed);
            }
        }

        internal abstract void Load(object value);

        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

        internal void WriteDescription(StringBuilder text)
        {
            if (Description.Description.Length > 0)
            {
                text.AppendLine("## " + Description.Description.Replace("\r", "").Replace("\n", "\n## "));
            }

            text.AppendLine("# Setting type: " + SettingType.Name).AppendLine("# Default value: " + ConfigFile.Serialize(DefaultValue));
            if (Description.AcceptableValues != null)
            {
                text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, T defaultValue, ConfigDescription description)
            : base(configFile, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (!Equals(clamped, _value))
                {
                    _value = clamped;
                    // This saves on every real change, as BepInEx does while SaveOnConfigSet is
                    // on. Unlike BepInEx, this stub raises no SettingChanged event.
                    ConfigFile.Save();
                }
            }
        }

        internal override object BoxedValue => Value;

        internal override void Load(object value) => _value = (T)ClampValue(value);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }

        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);

        // The comment line that the config file shows above the setting.
        internal abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue == null || maxValue == null || minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue must not be greater than maxValue.");
            }

            MinValue = minValue;
            MaxValue = maxValue;
        }

        private T MinValue { get; }

        private T MaxValue { get; }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        internal override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Serialize(MinValue)} to {ConfigFile.Serialize(MaxValue)}";
    }
}
