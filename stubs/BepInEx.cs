// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging) and for
// the one overload of the loader's own Harmony build that the plugin calls. The config file is
// really read and written under BepInEx/config in the working folder. Not the loader's code;
// written from what the plugin calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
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
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // The config path here is relative to the working folder, whereas BepInEx builds it
            // from its own config directory.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), info);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string section, key, description;
        internal object defaultvalue;
        internal abstract object boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T current;

        internal ConfigEntry(ConfigFile file, T value) { this.file = file; current = value; }

        public event EventHandler SettingChanged;

        internal override object boxed => current;

        public T Value
        {
            get => current;
            set
            {
                if (EqualityComparer<T>.Default.Equals(current, value)) return;
                current = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            path = configPath;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // the saved value when the file has one that parses, else the default; the file is then
        // written with every bound entry
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (saved.TryGetValue((section, key), out string text))
            {
                try { value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { value = defaultValue; }
            }
            // Binding the same section and key twice adds a second entry here, and both are saved;
            // BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, value) { section = section, key = key, description = description, defaultvalue = defaultValue };
            entries.Add(entry);
            Save();
            return entry;
        }

        static string write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        /// <summary>
        /// Keys read from the file that no Bind asked for are dropped when this writes the file,
        /// unlike BepInEx, which keeps and rewrites them.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
            sb.Append("## Plugin GUID: ").Append(owner.GUID).Append('\n');
            var sections = new List<string>();
            foreach (ConfigEntryBase e in entries) if (!sections.Contains(e.section)) sections.Add(e.section);
            foreach (string section in sections)
            {
                sb.Append("\n[").Append(section).Append("]\n");
                foreach (ConfigEntryBase e in entries)
                {
                    if (e.section != section) continue;
                    sb.Append("\n## ").Append(e.description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.defaultvalue.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(write(e.defaultvalue)).Append('\n');
                    sb.Append(e.key).Append(" = ").Append(write(e.boxed)).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Message }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data) { Data = data; }

        public object Data { get; }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        void log(LogLevel level, object data)
        {
            // Writes straight to the console and passes only the data on, whereas a BepInEx log
            // source sends the level and source in its event arguments and leaves output to its
            // listeners.
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
            LogEvent?.Invoke(this, new LogEventArgs(data));
        }

        public void LogError(object data) { log(LogLevel.Error, data); }
        public void LogWarning(object data) { log(LogLevel.Warning, data); }
        public void LogMessage(object data) { log(LogLevel.Message, data); }
    }
}

namespace HarmonyLib
{
    // the loader's Harmony build has this overload; Lib.Harmony does not
    public static class LoaderHarmonyExtensions
    {
        // applies the patches declared on that one class
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }
    }
}
