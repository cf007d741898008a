/*
 * Detects whether the plugin with id "af.pll.library" is loaded and, if so, reads its generated
 * map's seed from the MapHandler's LevelGeneration. Also declares serializable MapSettings and
 * SectionSettings data classes holding randomiser, seed and per-section biome override options.
 */
using BepInEx.Bootstrap;
using PLL.Library;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TerrainRandomiser;
using UnityEngine;
using Zorro.Core;

namespace ClimbInfoTracker.Compatibility;

internal static class PLLCompatibility
{
    internal static bool Enabled => Chainloader.PluginInfos.ContainsKey("af.pll.library");

    internal static bool IsMapActive()
    {
        return Enabled && IsMapActiveNoInlining();
    }

    /// <summary>
    /// Kept out of line so the reference to PLLLibrary is only resolved when Enabled is true and
    /// this method is actually called.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsMapActiveNoInlining()
    {
        return PLLLibrary.CurrentSegmentId != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool TryGetMapSeed(out int seed)
    {
        seed = 0;
        // Seed stays 0 and false is returned when no such map is active, there is no MapHandler,
        // or it has no LevelGeneration.
        if (!IsMapActive() || !MapHandler.Exists)
        {
            return false;
        }

        LevelGeneration levelGeneration = MapHandler.Instance.GetComponent<LevelGeneration>();
        if (levelGeneration == null)
        {
            return false;
        }

        seed = levelGeneration.seed;
        return true;
    }
}

[Serializable]
internal class MapSettings
{
    public bool enableRandomiser;
    public int seed;
    public bool autoRandomSeed;
    public bool fullyRandom;
    public List<SectionSettings> sectionSettings = new List<SectionSettings>();
}

[Serializable]
internal class SectionSettings
{
    public bool overrideEnabled;
    public string sectionName = "";
    public Biome.BiomeType selectedBiomeType;
    public string selectedVariant = "";
    public bool randomBiome;
    public bool randomVariant;
}
