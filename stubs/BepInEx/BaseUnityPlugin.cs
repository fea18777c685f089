// Plain stand-in for the BepInEx mod loader's plug-in base, written from the plug-in's callers:
// the [BepInPlugin] attribute, the plug-in MonoBehaviour with its settings file and log, and the
// folder that holds the settings files.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The folder of the settings files; a host may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
    }
}
