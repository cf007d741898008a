// Stand-in for the TerrainRandomiser mod: its BepInEx plug-in (which lists itself in
// Chainloader.PluginInfos when created and is Plugin.Instance once awake) holding the map settings
// that the mod generates from, with the fields that the settings' JSON carries.
using System;
using System.Collections.Generic;
using BepInEx;

namespace TerrainRandomiser
{
    [BepInPlugin(Id, "TerrainRandomiser", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "com.snosz.terrainrandomiser";

        public MapSettings mapSettings = new MapSettings();

        public static Plugin Instance { get; set; }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }
        }
    }

    [Serializable]
    public class MapSettings
    {
        public bool enableRandomiser;
        public int seed;
        public bool autoRandomSeed;
        public bool fullyRandom;
        public List<SectionSettings> sectionSettings = new List<SectionSettings>();
    }

    [Serializable]
    public class SectionSettings
    {
        public bool overrideEnabled;
        public string sectionName = "";
        public Biome.BiomeType selectedBiomeType;
        public string selectedVariant = "";
        public bool randomBiome;
        public bool randomVariant;
    }
}
