/*
 * Tests how MapBiomeCollector turns terrain into recorded biome details. Capture reads the route
 * of a loaded level, while TryCaptureTfaTerrainDetails reads a terrain transform built by hand
 * from named child objects. Terrain adds two inactive variant objects plus any active ones, and
 * Child parents a new empty object under another. Each test opens a Session first so that the game
 * is running.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ClimbInfoTracker.Tests;

public class MapRuleTests
{
    /// <summary>
    /// These are the child names under the terrain that lead to the tomb entrances, in order, used
    /// as they stand.
    /// </summary>
    private const string TombPath = "Platteau/Rocks/Timple/Enterences/2";

    /// <summary>
    /// Variant names are cleaned before being recorded. For Mesa, NoVariant becomes Default and
    /// CacusHell becomes CactusHell. A longer Roots name mentioning deep-water becomes DeepWater,
    /// and Tropics keeps NoVariant.
    /// </summary>
    [Theory]
    [InlineData(Biome.BiomeType.Mesa, "NoVariant", "Default")]
    [InlineData(Biome.BiomeType.Mesa, "CacusHell", "CactusHell")]
    [InlineData(Biome.BiomeType.Roots, "redwood deep-water variant", "DeepWater")]
    [InlineData(Biome.BiomeType.Roots, "CaveMania", "CaveMania")]
    [InlineData(Biome.BiomeType.Tropics, "NoVariant", "NoVariant")]
    public void CaptureRecordsTheCleanedVariantInPlay(Biome.BiomeType biome, string variant, string expected)
    {
        using var session = new Session();
        LoadRoute(Session.Segment(biome, variant));

        MapBiomeCapture capture = MapBiomeCollector.Capture(SceneManager.GetActiveScene(), false);

        Assert.Equal(expected, Assert.Single(capture.MapBiomes).Variant);
    }

    /// <summary>
    /// Several active variant objects compete here. A known variant beats Default, Default beats an
    /// unknown name, and with only unknown names the test expects the first one listed.
    /// </summary>
    [Theory]
    [InlineData(Biome.BiomeType.Mesa, "TumblerHell", "Default", "TumblerHell")]
    [InlineData(Biome.BiomeType.Mesa, "CactusHell", "NoVariant", "Sandstorm", "CacusHell")]
    [InlineData(Biome.BiomeType.Roots, "DeepWater", "Default", "deep water")]
    [InlineData(Biome.BiomeType.Mesa, "Default", "Sandstorm", "NoVariant")]
    [InlineData(Biome.BiomeType.Roots, "Sandstorm", "Sandstorm", "Other")]
    public void AKnownVariantWinsOverDefaultAndDefaultOverUnknownNames(Biome.BiomeType biome, string expected,
        params string[] activeVariants)
    {
        using var session = new Session();
        Transform terrain = Terrain(activeVariants);

        Assert.True(MapBiomeCollector.TryCaptureTfaTerrainDetails(biome, terrain, out MapBiomeInfo details));

        Assert.Equal(expected, details.Variant);
    }

    /// <summary>
    /// Only the first Layout's entrance count matters, and only a count of exactly two means open.
    /// So [1, 2] is closed, while [2, 3] is open.
    /// </summary>
    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 2)]
    [InlineData(false, 3)]
    [InlineData(false, 1, 2)]
    [InlineData(true, 2, 3)]
    public void TheTombIsOpenWhenTheFirstLayoutHasExactlyTwoEntrances(bool open, params int[] entrancesPerLayout)
    {
        using var session = new Session();
        Transform terrain = Terrain("Default");
        Transform entrances = terrain;
        foreach (string part in TombPath.Split('/'))
        {
            entrances = Child(entrances, part);
        }

        foreach (int count in entrancesPerLayout)
        {
            Transform layout = Child(entrances, "Layout");
            for (int i = 0; i < count; i++)
            {
                Child(layout, "Entrance");
            }
        }

        Assert.True(MapBiomeCollector.TryCaptureTfaTerrainDetails(Biome.BiomeType.Mesa, terrain, out MapBiomeInfo details));

        Assert.Equal(open, details.OpenTomb);
    }

    [Fact]
    public void CaptureRecordsAMesaWithoutItsTombAsClosed()
    {
        using var session = new Session();
        LoadRoute(Session.Segment(Biome.BiomeType.Mesa, "TumblerHell", tombOpen: true),
            Session.Segment(Biome.BiomeType.Mesa, "TumblerHell", tombOpen: true),
            Session.Segment(Biome.BiomeType.Shore));
        // Removing the first segment's Platteau object removes its tomb. That Mesa then records
        // false, the intact Mesa records true, and the Shore segment records null.
        Object.DestroyImmediate(MapHandler.Instance.segments[0].segmentParent.transform.Find("Platteau").gameObject);

        MapBiomeCapture capture = MapBiomeCollector.Capture(SceneManager.GetActiveScene(), false);

        Assert.Equal(new bool?[] { false, true, null }, capture.MapBiomes.ConvertAll(biome => biome.OpenTomb));
    }

    private static void LoadRoute(params SegmentSpec[] route)
    {
        GameHost.LoadLevel(1, route);
        Engine.RunFrame();
    }

    private static Transform Terrain(params string[] activeVariants)
    {
        Transform terrain = new GameObject("Terrain").transform;
        // These are inactive variant objects, which the expected results show are ignored.
        Child(terrain, "ScorpionsHell").gameObject.AddComponent<VariantObject>().gameObject.SetActive(false);
        Child(terrain, "Clearcut").gameObject.AddComponent<VariantObject>().gameObject.SetActive(false);
        foreach (string name in activeVariants)
        {
            Child(terrain, name).gameObject.AddComponent<VariantObject>();
        }

        return terrain;
    }

    private static Transform Child(Transform parent, string name)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent);
        return child;
    }
}
