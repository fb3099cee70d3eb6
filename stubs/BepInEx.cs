// Stand-in for the BepInEx 5 loader (BepInEx, .Configuration, .Logging, .Bootstrap): not the real loader, only what TrioMod and its start call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public static class Paths
    {
        /// <summary>Where the plug-ins' .cfg files live: BepInEx/config under the current folder unless set.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Does the loader's part: one kept GameObject with the plug-in added to it.</summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; }
        internal abstract object BoxedDefault { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        public T DefaultValue { get; }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        internal T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        /// <summary>Clamped to the acceptable range; a change is saved to the file at once.</summary>
        public T Value
        {
            get => value;
            // Unlike BepInEx, no SettingChanged event is raised when the value changes here.
            set
            {
                T v = Clamp(value);
                if (Equals(v, this.value)) return;
                this.value = v;
                file.Save();
            }
        }

        internal void Load(T v) => value = Clamp(v);
        public override object BoxedValue => value;
        internal override object BoxedDefault => DefaultValue;
    }

    /// <summary>One .cfg file: [Section] headers and "Key = value" lines, read when created, written on every bind and change.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice makes a second entry here, and both are
            // written to the file; BepInEx returns the entry already bound. Any type T is
            // accepted, where BepInEx throws for types its converter does not support.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (saved.TryGetValue((section, key), out string text) && Read(text, typeof(T), out object v)) entry.Load((T)v);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only string, bool, int, float and enum values are read back. A saved value of any other
        /// type is ignored and the entry keeps its default, whereas BepInEx's converter also reads
        /// types such as double and long.
        /// </summary>
        static bool Read(string text, Type type, out object value)
        {
            value = null;
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, ci, out int i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, ci, out float f)) value = f;
            else if (type.IsEnum && Enum.TryParse(type, text, true, out object e)) value = e;
            return value != null;
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void Save()
        {
            var lines = new List<string> { $"## Settings file was created by plugin {owner.Name} v{owner.Version}", $"## Plugin GUID: {owner.GUID}" };
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("");
                lines.Add($"[{group.Key}]");
                foreach (ConfigEntryBase e in group)
                {
                    lines.Add("");
                    if (!string.IsNullOrEmpty(e.Description.Description)) lines.Add("## " + e.Description.Description);
                    lines.Add("# Setting type: " + e.BoxedValue.GetType().Name);
                    lines.Add("# Default value: " + Write(e.BoxedDefault));
                    if (e.Description.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.Describe());
                    lines.Add($"{e.Key} = {Write(e.BoxedValue)}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}
