// Stand-in for BepInEx, the mod loader: the plug-in attribute, the plug-in base class with its
// logger and settings, and the settings themselves. Only what src/ and the example call; the
// settings are kept in memory, not in a file.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and version are dropped here, while BepInEx's attribute keeps all three.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Binding a section and key again hands back the entry already there.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!entries.TryGetValue((section, key), out ConfigEntryBase entry))
                entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue, configDescription);
            return (ConfigEntry<T>)entry;
        }

        // How the in-game configuration manager reaches a setting.
        public ConfigEntryBase this[string section, string key] => entries[(section, key)];
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDescription description)
        {
            Description = description;
        }

        public ConfigDescription Description { get; }

        public abstract Type SettingType { get; }

        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// Text that does not convert throws here, a FormatException for a bad number or bool,
        /// where BepInEx logs a warning and leaves the value as it was.
        /// </summary>
        public void SetSerializedValue(string value) =>
            BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(T defaultValue, ConfigDescription description) : base(description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T DefaultValue { get; }

        public event EventHandler SettingChanged;

        // A new value is clamped to the acceptable range; only a real change is announced.
        public T Value
        {
            get => value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped here, while BepInEx keeps it in a Description property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx rejects a minimum that is not below the maximum, but this stub takes any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T given = (T)value;
            if (given.CompareTo(MinValue) < 0) return MinValue;
            return given.CompareTo(MaxValue) > 0 ? MaxValue : given;
        }
    }
}
