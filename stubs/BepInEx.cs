// Stand-in for BepInEx, the plug-in loader: the plug-in's base class and attributes, the
// loaded plug-ins, a config file and a log that prints to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version is dropped here, while BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) => (GUID, Name) = (guid, name);

        public string GUID { get; }
        public string Name { get; }
    }

    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored in this stub, unlike BepInEx, which keeps the GUID and flags.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags)
        {
        }
    }

    public class PluginInfo
    {
        public string Location { get; set; }
    }

    // Set by the host before it loads plug-ins.
    public static class Paths
    {
        public static string PluginPath { get; set; }
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var plugin = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = Path.Combine(Paths.PluginPath, Path.GetFileName(GetType().Assembly.Location)) };
            Logger = new ManualLogSource(plugin.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, plugin.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The loaded plug-ins by GUID, filled by the host.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public string Key { get; internal set; }
        /// <summary>
        /// Setting Value here only stores it, unlike BepInEx, which raises SettingChanged and saves
        /// the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// [Section] headers and "Key = value" lines, each below its description as # lines. Bind
    /// takes the value in the file, or writes the default where there is none.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly List<(string Section, string Text)> _entries = new List<(string, string)>();

        public ConfigFile(string path)
        {
            _path = path;
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var split = line.Split('=', 2);
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']');
                }
                else if (split.Length == 2 && !line.StartsWith("#"))
                {
                    _values[section + "." + split[0].Trim()] = split[1].Trim();
                }
            }
        }

        /// <summary>
        /// A key bound twice gets a new entry and a second line here, where BepInEx hands back the
        /// entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Key = key, Value = defaultValue };
            if (_values.TryGetValue(section + "." + key, out var value))
            {
                entry.Value = (T)Convert.ChangeType(value, typeof(T));
            }
            _entries.Add((section, $"\n# {description.Replace("\n", "\n# ")}\n{key} = {entry.Value}\n"));
            File.WriteAllText(_path, string.Concat(_entries.GroupBy(e => e.Section)
                .Select(g => $"[{g.Key}]\n{string.Concat(g.Select(e => e.Text))}\n")));
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) => _source = source;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level} : {_source}] {data}");
    }
}
