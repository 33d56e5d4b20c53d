// Stand-in for the BepInEx plugin loader (plain): the plugin base class with its metadata and logger, the
// plugin attributes, the config folder and a log source writing to the console.
using System;
using System.IO;
using System.Reflection;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            this.MinimumDependencyVersion = MinimumDependencyVersion;
        }

        public string DependencyGUID { get; }
        public string MinimumDependencyVersion { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>
    /// ConfigPath here can be set and starts under the working folder, while BepInEx sets it itself
    /// under the game's BepInEx folder.
    /// </summary>
    public static class Paths
    {
        /// <summary>The folder of the config files; the host may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes each message straight to the console, while BepInEx hands log events to its
        /// registered listeners.
        /// </summary>
        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
