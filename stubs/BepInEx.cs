// Stand-in for the BepInEx mod loader's plugin API (BepInEx, BepInEx.Logging,
// BepInEx.Configuration) and for HarmonyX's Harmony.UnpatchSelf, which the served Lib.Harmony lacks.
// Plain C# written from the plugin's calls; loading the plugin is the example's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    // Writes "[Level: Source] message" lines to standard output.
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // A settings file under the working directory: a bound entry takes its value from the file when
    // it is there, and is otherwise written to it with its description and default.
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private string lastSection;

        public ConfigFile(string path)
        {
            this.path = Path.GetFullPath(path);
            if (!File.Exists(this.path)) return;
            foreach (var raw in File.ReadAllLines(this.path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) lastSection = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) values[lastSection + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (values.TryGetValue(section + "." + key, out var text))
                return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) };
            string value = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            if (defaultValue is bool) value = value.ToLowerInvariant();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, (section == lastSection ? "" : $"[{section}]\n\n") + $"## {description}\n{key} = {value}\n\n");
            lastSection = section;
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

public static class HarmonyExtensions
{
    // Removes only the patches made under this instance's id.
    public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
