// Stand-in for the BepInEx mod loader's API that the plugin calls, and for Unity's MonoBehaviour.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace UnityEngine
{
    public class MonoBehaviour { }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, while the BepInEx attribute keeps it as
        /// the plugin's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        private void Log(string level, object data) { Console.WriteLine("[" + level + ": " + _name + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only changes this object and writes nothing to the file, whereas in
        /// BepInEx setting a bound entry's value saves its config file by default.
        /// </summary>
        public T Value { get; set; }
    }

    // A plain INI file: "[Section]", "## description", "Key = value".
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly List<string[]> _bound = new List<string[]>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) { return; }
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); }
                else if (eq > 0 && !line.StartsWith("#")) { _values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim(); }
            }
        }

        // The file's value where it holds the key, else the default, which is then written into the file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = section + "\n" + key;
            _bound.Add(new[] { section, key, description });
            if (_values.TryGetValue(id, out var text))
            {
                return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) };
            }
            _values[id] = defaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            Save();
            return new ConfigEntry<T> { Value = defaultValue };
        }

        private void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (var e in _bound.OrderBy(x => x[0], StringComparer.Ordinal))
            {
                if (e[0] != section) { section = e[0]; sb.Append("[" + section + "]\n"); }
                sb.Append("\n## " + e[2] + "\n" + e[1] + " = " + _values[e[0] + "\n" + e[1]] + "\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
