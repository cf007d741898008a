// Stand-in for BepInEx's BaseUnityPlugin, BepInPlugin, BepInDependency and PluginInfo: a plug-in
// component that, when created, reads its BepInPlugin attribute, registers in
// Chainloader.PluginInfos (or takes the entry the loader made), and gets a ManualLogSource named
// after the plug-in and a ConfigFile at BepInEx/config/<GUID>.cfg under the current directory.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
            }

            if (!Chainloader.PluginInfos.ContainsKey(metadata.GUID))
            {
                Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            }

            Logger = new ManualLogSource(metadata.Name);
            // The config path is built from the process's current directory, whereas BepInEx uses
            // its own config folder under the game's root.
            string path = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", metadata.GUID + ".cfg");
            Config = new ConfigFile(path, false, metadata);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }
}
