// Stand-in for BepInEx, the plug-in loader (BepInPlugin, BaseUnityPlugin, Paths, logging and
// configuration). The host does the loader's part: it sets Paths.ConfigPath and adds the plug-ins.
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
        /// <summary>
        /// The Version argument is dropped here, while BepInEx's BepInPlugin keeps it in a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; private set; }
        public string Name { get; private set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Logging
{
    // Prints each line to the console with its level and the plug-in's name
    public class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogDebug(object data) { Write("Debug", data); }
        void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    // The settings file: "[Section]" and "Key = Value" lines, read when the first setting is bound; a
    // setting takes its value from it. Save (also done by each Bind) writes every bound setting.
    public class ConfigFile
    {
        readonly string path;
        readonly List<IConfigEntry> entries = new List<IConfigEntry>();
        Dictionary<string, string> saved;   // "section\nkey" → value text

        public ConfigFile(string path) { this.path = path; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = entries.FirstOrDefault(e => e.Section == section && e.Key == key) as ConfigEntry<T>;
            if (entry != null) return entry;
            entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (saved == null) saved = Read();
            string text;
            if (saved.TryGetValue(section + "\n" + key, out text))
            {
                try { entry.Value = (T)FromText(text, typeof(T)); }
                catch (Exception) { }   // an unreadable value keeps the default
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only section headers and Key = Value lines are written here; BepInEx also writes each
        /// setting's description, type and default value as # comment lines above it.
        /// </summary>
        public void Save()
        {
            List<string> lines = new List<string>();
            foreach (IGrouping<string, IConfigEntry> section in entries.GroupBy(e => e.Section))
            {
                if (lines.Count > 0) lines.Add("");
                lines.Add("[" + section.Key + "]");
                foreach (IConfigEntry e in section)
                {
                    object v = e.BoxedValue;
                    IFormattable f = v as IFormattable;
                    lines.Add(e.Key + " = " + (f != null ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString()));
                }
            }
            File.WriteAllLines(path, lines);
        }

        Dictionary<string, string> Read()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (!File.Exists(path)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        static object FromText(string text, Type type)
        {
            // Only a single key name is read here; BepInEx's KeyboardShortcut also holds modifier
            // keys, written joined by " + ", and such a value fails to parse here and keeps the
            // default.
            if (type == typeof(KeyboardShortcut)) return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text));
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        object BoxedValue { get; }
    }

    public class ConfigEntry<T> : IConfigEntry
    {
        readonly string section, key;
        readonly ConfigDescription description;
        T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            this.section = section;
            this.key = key;
            this.description = description;
            Value = defaultValue;
        }

        string IConfigEntry.Section { get { return section; } }
        string IConfigEntry.Key { get { return key; } }
        object IConfigEntry.BoxedValue { get { return value; } }

        // A value outside the acceptable range is clamped into it
        public T Value
        {
            get { return value; }
            set { this.value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value); }
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped here; BepInEx keeps it in a Description property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; private set; }
        public override string ToString() { return MainKey.ToString(); }
    }
}
