// Stand-in for the game's map types: Biome, MapHandler with its segments, LevelGeneration,
// MountainProgressHandler, the variant markers (VariantObject, BiomeVariant) and MapBaker's list
// of level scenes.
using System;
using UnityEngine;
using Zorro.Core;

public class Biome
{
    public enum BiomeType
    {
        Shore,
        Tropics,
        Alpine,
        Volcano,
        Peak,
        Mesa,
        Roots,
        Gloom,
        Void,
        Jungle,
        Airport,
        Shrine,
        Caldera,
        Surface,
        Approach
    }
}

public class MapHandler : Singleton<MapHandler>
{
    public MapSegment[] segments = Array.Empty<MapSegment>();
    public bool inNadir;
    public int currentSegment;
    private bool _initialized;

    public static bool ExistsAndInitialized => Exists && Instance._initialized;

    public static MapSegment CurrentMapSegment => ExistsAndInitialized ? Instance.segments[Instance.currentSegment] : null;

    private void Start()
    {
        _initialized = true;
    }

    public Biome.BiomeType GetCurrentBiome() => segments[currentSegment].biome;

    [Serializable]
    public class MapSegment
    {
        public Biome.BiomeType biome;
        public GameObject segmentParent;
    }
}

public class LevelGeneration : MonoBehaviour
{
    public int seed;
}

public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    public ProgressPoint[] progressPoints = Array.Empty<ProgressPoint>();
    public int maxProgressPointReached;

    [Serializable]
    public class ProgressPoint
    {
        public string title = "";
        public Biome.BiomeType biome;

        public bool Reached { get; set; }
    }
}

/// <summary>
/// Marks a variant of a Mesa or Roots segment; the active one is the variant in play.
/// </summary>
public class VariantObject : MonoBehaviour
{
}

/// <summary>
/// Marks a variant of a Jungle, Airport or Tropics segment; the active one is the variant in play.
/// </summary>
public class BiomeVariant : MonoBehaviour
{
}

public class MapBaker : SingletonAsset<MapBaker>
{
    public string[] ScenePaths = Array.Empty<string>();
}
