// Stand-in for BepInEx's loading of a plug-in, the loader's part a host plays: the plug-in is
// listed in Chainloader.PluginInfos, and its component is put on a loader GameObject that
// survives scene loads, which runs its Awake.
using System;
using BepInEx;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Loader
    {
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }
    }
}
