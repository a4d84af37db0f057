// Stand-in for the BepInEx mod loader's plugin types and its config file, written from the mod's
// calls. The config file lives at BepInEx/config/<GUID>.cfg under the game folder (the current
// directory): [Section] headers, "Key = value" lines and # comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays the string given, unlike BepInEx, where the attribute parses it into a
        /// System.Version.
        /// </summary>
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null)
            {
                throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            }
            string path = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg");
            Config = new Configuration.ConfigFile(path, true);
        }

        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Value can only be read in this stub, unlike BepInEx, where a plugin can also set
        /// ConfigEntry&lt;T&gt;.Value.
        /// </summary>
        public T Value { get; }
    }

    public class ConfigFile
    {
        /// <summary>
        /// Every entry by section and key, in file order: its text and, once bound, its
        /// description and default.
        /// </summary>
        private readonly List<(string section, string key)> order = new List<(string, string)>();
        private readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), (string description, string defaultText, Type type)> bound =
            new Dictionary<(string, string), (string, string, Type)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (!line.StartsWith("#") && equals > 0)
                    {
                        Set((section, line.Substring(0, equals).Trim()), line.Substring(equals + 1).Trim());
                    }
                }
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Reads the entry from the file; a missing entry, or one that does not convert to T,
        /// takes the default, and a missing one is written to the file with its description.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            (string, string) id = (section, key);
            string defaultText = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            bound[id] = (description, defaultText, typeof(T));
            if (!values.TryGetValue(id, out string text))
            {
                Set(id, defaultText);
                Save();
                return new ConfigEntry<T>(defaultValue);
            }
            try
            {
                return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception error) when (error is FormatException || error is InvalidCastException || error is OverflowException)
            {
                return new ConfigEntry<T>(defaultValue);
            }
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            string section = null;
            foreach ((string, string) id in order)
            {
                if (id.Item1 != section)
                {
                    section = id.Item1;
                    text.Append("[").Append(section).AppendLine("]").AppendLine();
                }
                if (bound.TryGetValue(id, out var info))
                {
                    text.Append("## ").AppendLine(info.description);
                    text.Append("# Setting type: ").AppendLine(info.type.Name);
                    text.Append("# Default value: ").AppendLine(info.defaultText);
                }
                text.Append(id.Item2).Append(" = ").AppendLine(values[id]).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Set((string, string) id, string text)
        {
            if (!values.ContainsKey(id))
            {
                order.Add(id);
            }
            values[id] = text;
        }
    }
}
