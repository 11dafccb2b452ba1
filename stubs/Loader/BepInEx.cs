// Stand-in for the BepInEx mod loader's plug-in API (BepInEx, BepInEx.Configuration, BepInEx.Logging),
// and for Harmony.UnpatchSelf, which the loader's Harmony build has and the Lib.Harmony package lacks.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>The loader's folder under the game folder; the start program sets the game folder.</summary>
        public static string BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; }
        public Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new Logging.ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        void Write(string level, object data)
        {
            Directory.CreateDirectory(Paths.BepInExRootPath);
            // Each message is appended straight to LogOutput.log, and the folder is created on
            // every call; in BepInEx, messages go to the registered log listeners, such as the
            // console and the disk log.
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), $"[{level,-7}:{source,10}] {data}\n");
        }
        public void LogInfo(object data) => Write("Info", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract object Boxed { get; set; }
        public object DefaultValue;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        T value;
        public T Value { get => value; set { this.value = value; File.Save(); } }
        public override object Boxed { get => value; set => this.value = (T)value; }
    }

    /// <summary>A settings file of [Section] headings and "Key = value" lines, written on every change.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            // This stub ignores saveOnInit, so a new file is first written by Bind; the BepInEx
            // ConfigFile saves at once when the file is absent and saveOnInit is true.
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    read[section + "/" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, while BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.Boxed = defaultValue;
            if (read.TryGetValue(section + "/" + key, out var text))
                try { entry.Boxed = TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); } catch (Exception) { }
            entries.Add(entry);
            Save();
            return entry;
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]"); lines.Add("");
                foreach (var e in group)
                {
                    lines.Add("## " + e.Description);
                    lines.Add("# Setting type: " + e.DefaultValue.GetType().Name);
                    lines.Add("# Default value: " + e.DefaultValue);
                    lines.Add(e.Key + " = " + Convert.ToString(e.Boxed, System.Globalization.CultureInfo.InvariantCulture)); lines.Add("");
                }
            }
            System.IO.File.WriteAllLines(path, lines);
        }
    }
}

namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
