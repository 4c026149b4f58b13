// Stand-in for the BepInEx loader: the plug-in attributes, BaseUnityPlugin, its logger and its settings file.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID, Name;
        /// <summary>
        /// The version argument is dropped here, whereas BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        /// <summary>
        /// Both arguments are ignored here, whereas BepInEx stores them and uses them to order and
        /// check plug-in loading.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger;
        public ConfigFile Config;

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> saved = new();
        readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[")) section = line.Trim('[', ']');
                    else if (eq > 0 && line[0] != '#') saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Binding writes the file anew with every setting bound so far, its description and its default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // A key already bound with another type falls through here and gets a second entry,
            // whereas BepInEx throws an ArgumentException.
            if (entries.Find(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (saved.TryGetValue(section + "." + key, out var text)) entry.Parse(text);
            entries.Add(entry);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(g => g.Select(e =>
                $"## {e.Description.Description}\n# Default value: {e.Text(true)}\n{e.Key} = {e.Text(false)}\n").Prepend($"[{g.Key}]")));
            return entry;
        }
    }

    public sealed class ConfigDescription
    {
        public string Description;
        public AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T min, T max) { this.min = min; this.max = max; }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        internal abstract string Text(bool ofDefault);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly T defaultValue;
        /// <summary>
        /// This is a plain field here, so assigning it neither clamps to the acceptable values nor
        /// saves the file, as BepInEx's Value property does.
        /// </summary>
        public T Value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            Section = section; Key = key; Description = description; Value = this.defaultValue = defaultValue;
        }

        // A value that does not parse keeps the default; colours are hex RRGGBBAA.
        internal void Parse(string text)
        {
            try
            {
                object value = typeof(T) == typeof(Color) ? ToColor(Convert.ToUInt32(text, 16)) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                Value = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
            }
            catch (Exception) { }
        }

        static Color ToColor(uint n) => new((n >> 24) / 255f, (n >> 16 & 255) / 255f, (n >> 8 & 255) / 255f, (n & 255) / 255f);

        internal override string Text(bool ofDefault) => Format(ofDefault ? defaultValue : Value);

        static string Format(object value) => value is Color c
            ? string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(f => ((int)Math.Round(f * 255)).ToString("X2")))
            : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
