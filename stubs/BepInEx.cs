// Stand-in for BepInEx, the plug-in loader: the plug-in base class with its config file and logger, the
// two attributes, the config folder and the chainloader's list of loaded plug-ins. The config file is a
// real file of sections, description comments and `Key = value` lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public readonly string IncompatibilityGUID;
        public BepInIncompatibility(string guid) { IncompatibilityGUID = guid; }
    }

    /// <summary>
    /// GameRootPath here is the current directory, unlike BepInEx, which takes the folder of the
    /// game's executable.
    /// </summary>
    public static class Paths
    {
        /// <summary>The game folder is the folder the game runs in.</summary>
        public static string GameRootPath => Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public sealed class PluginInfo { public BepInPlugin Metadata; public BaseUnityPlugin Instance; }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject;
        /// <summary>Loads a plug-in as the chainloader does: listed first, then added to the manager object.</summary>
        public static BaseUnityPlugin Load(Type type)
        {
            ManagerObject ??= new GameObject("BepInEx_Manager");
            PluginInfo info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() }; PluginInfos[info.Metadata.GUID] = info;
            return info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public readonly string SourceName;
        public ManualLogSource(string name) { SourceName = name; }
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public readonly T MinValue, MaxValue;
        /// <summary>
        /// This stub does not check that the minimum lies below the maximum; BepInEx throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToString() => "From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture) + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        internal ConfigFile File;
        internal abstract object Boxed { get; }
        /// <summary>Sets the value, clamped to the acceptable range, without saving.</summary>
        internal abstract void Load(object value);
        internal string Serialized() => Convert.ToString(Boxed, CultureInfo.InvariantCulture);
        /// <summary>A text that does not parse leaves the value as it is.</summary>
        internal void Parse(string text)
        {
            // Only string and float entries take their value from the file in this stub, so a
            // bool, int or enum entry keeps its default, whereas BepInEx converts those types too.
            if (Boxed is string) Load(text);
            else if (Boxed is float && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number)) Load(number);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        /// <summary>Clamped to the acceptable range; saves the file when the file asks for it.</summary>
        public T Value { get => value; set { Load(value); if (File.SaveOnConfigSet) File.Save(); } }
        internal override object Boxed => value;
        internal override void Load(object input) => value = (T)(Description?.AcceptableValues == null ? input : Description.AcceptableValues.Clamp(input));
    }

    public sealed class ConfigFile
    {
        public readonly string ConfigFilePath;
        public bool SaveOnConfigSet = true;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath; Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            if (System.IO.File.Exists(configPath)) Reload(); else if (saveOnInit) Save();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>A value already in the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = (ConfigEntry<T>)entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;
            entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, File = this };
            entry.Load(defaultValue); if (read.TryGetValue((section, key), out string text)) entry.Parse(text);
            entries.Add(entry); if (SaveOnConfigSet) Save();
            return entry;
        }
        /// <summary>Re-reads the file into the bound entries.</summary>
        public void Reload()
        {
            read = new Dictionary<(string, string), string>(); string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim(); int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            foreach (ConfigEntryBase entry in entries) if (read.TryGetValue((entry.Section, entry.Key), out string text)) entry.Parse(text);
        }
        /// <summary>Writes every bound entry, section by section.</summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            // Keys read from the file but never bound are not written, so a save drops them, while
            // BepInEx keeps such orphaned entries. The header and the setting-type and
            // default-value lines that BepInEx writes are also left out.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("## ").Append(entry.Description.Description).Append('\n');
                    if (entry.Description.AcceptableValues != null) text.Append("# Acceptable value range: ").Append(entry.Description.AcceptableValues).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.Serialized()).Append("\n\n");
                }
            }
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
