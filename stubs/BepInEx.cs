// Stand-in for BepInEx, the mod loader, with the UnpatchSelf that its Harmony adds.
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID = guid, Name = name, Version = version;
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile($"BepInEx/config/{info.GUID}.cfg");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile(string configPath)
    {
        // Reads the key from the file, or writes the default there for a user to change.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // The key is matched under any section, and the section given is ignored, unlike
            // BepInEx, which keys each entry by both section and key.
            Match set = Regex.Match(File.Exists(configPath) ? File.ReadAllText(configPath) : "", $@"^\s*{key}\s*=(.*)$", RegexOptions.Multiline);
            if (set.Success)
                return new ConfigEntry<T> { Value = (T)Convert.ChangeType(set.Groups[1].Value.Trim(), typeof(T), CultureInfo.InvariantCulture) };
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            File.AppendAllText(configPath, $"[{section}]\n## {description}\n{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}\n\n");
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value;
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Unpatches only what this instance's Id patched.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
