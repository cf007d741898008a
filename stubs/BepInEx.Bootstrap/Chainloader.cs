// Stand-in for BepInEx's Chainloader: the table of loaded plug-ins by GUID. The host (the loader's
// part) adds an entry for each plug-in it loads; BaseUnityPlugin adds its own when missing.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
