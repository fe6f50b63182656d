// Stand-in for the BepInEx mod loader: the plug-in base class, its attributes, paths, the loaded
// plug-in list and keyboard/mouse input, as the plug-in uses them.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    /// <summary>Declares another plug-in this one loads after; the stand-in does not order plug-ins.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    /// <summary>A loaded plug-in as the loader lists it (filled by the host).</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>The folder of the .cfg files; set by the host.</summary>
        public static string ConfigPath { get; set; } =
            Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName
                    + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            {
                Info = info;
                if (Info.Instance == null) Info.Instance = this;
            }
            else Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }

    /// <summary>Keyboard and mouse state as a plug-in reads it.</summary>
    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
        bool GetMouseButton(int button);
        bool GetMouseButtonDown(int button);
        Vector2 mouseScrollDelta { get; }
    }

    public static class UnityInput
    {
        /// <summary>Reads UnityEngine.Input, which the host feeds.</summary>
        public static IInputSystem Current { get; } = new LegacyInputSystem();

        private sealed class LegacyInputSystem : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
            public bool GetMouseButton(int button) => Input.GetMouseButton(button);
            public bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
            public Vector2 mouseScrollDelta => Input.mouseScrollDelta;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Installed plug-ins by GUID; filled by the host.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
