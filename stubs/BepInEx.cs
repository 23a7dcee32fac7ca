// Stand-in for BepInEx 5, the mod loader, which is not served here: the plug-in base class, its attribute,
// the config folder, config entries read from <ConfigPath>/<GUID>.cfg, and a log source printing to the console.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        // Set by the host (the chainloader) before any plug-in loads.
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.StartsWith("#")) _values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Only reads the file: the description is ignored and nothing is written, unlike BepInEx,
        /// which saves bound entries with their defaults and descriptions to the .cfg file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>();
            string text;
            entry.Value = _values.TryGetValue(section + "\n" + key, out text)
                ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)
                : defaultValue;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            // Prints to the console only, whereas BepInEx also passes log events to its listeners,
            // such as its log file.
            Console.WriteLine("[" + level + ": " + _sourceName + "] " + data);
        }
    }
}
