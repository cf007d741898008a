/*
 * Tests how TerrainRandomiserCompatibility handles randomiser map settings. It compresses them to
 * text and back, saves the compressed text as a JSON file named after a run's start time, and
 * loads it into the installed randomiser plug-in. Invalid text yields null and writes nothing. The
 * Settings helper builds one overridden Shore section and one non-overridden Tropics section so
 * that loading can be checked section by section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ClimbInfoTracker.Compatibility;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace ClimbInfoTracker.Tests;

public class TerrainRandomiserRuleTests
{
    /// <summary>
    /// This start time carries an explicit non-UTC offset, so the file name depends on converting
    /// it to local time.
    /// </summary>
    private const string StartedAt = "2024-03-05T06:07:08.0000000+05:00";

    [Fact]
    public void CompressedSettingsDecompressToTheSameSettings()
    {
        using var session = new Session();

        string compressed = TerrainRandomiserCompatibility.CompressMapSettings(Settings());

        // The settings are compared as serialized JSON, so every field must survive the round
        // trip.
        Assert.Equal(JsonConvert.SerializeObject(Settings()),
            JsonConvert.SerializeObject(TerrainRandomiserCompatibility.DecompressMapSettings(compressed)));
    }

    /// <summary>
    /// Null, blank, non-Base64 text, and well-formed Base64 that still isn't a compressed payload
    /// must all give null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("not base64!")]
    [InlineData("bm90IGJyb3RsaQ==")]
    public void DecompressingInvalidTextGivesNoSettings(string compressed)
    {
        using var session = new Session();

        Assert.Null(TerrainRandomiserCompatibility.DecompressMapSettings(compressed));
    }

    [Fact]
    public void SaveMapSettingsWritesAFileNamedAfterTheLocalStartTime()
    {
        using var session = new Session();

        string path = TerrainRandomiserCompatibility.SaveMapSettings(
            TerrainRandomiserCompatibility.CompressMapSettings(Settings()), StartedAt);

        // The expected stamp converts the start time to the machine's local zone, so the test
        // holds in any time zone.
        string stamp = DateTimeOffset.Parse(StartedAt, CultureInfo.InvariantCulture).ToLocalTime()
            .ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        Assert.Equal(Path.Combine(Application.persistentDataPath, "TerrainRandomiser", "MapSettings_" + stamp + ".json"), path);
        Assert.Equal(4242, JsonConvert.DeserializeObject<MapSettings>(File.ReadAllText(path)).seed);
    }

    [Fact]
    public void SaveMapSettingsWritesNothingForAnInvalidPayload()
    {
        using var session = new Session();

        Assert.Null(TerrainRandomiserCompatibility.SaveMapSettings("not base64!", StartedAt));

        // An invalid payload must not even create the randomiser folder.
        Assert.False(Directory.Exists(Path.Combine(Application.persistentDataPath, "TerrainRandomiser")));
    }

    /// <summary>
    /// With UseActualMapSettings on, the overridden Shore section's random flags are cleared, and
    /// with it off they stay true. The non-overridden Tropics section keeps both flags true either
    /// way, and the seed and selected variant load in both cases.
    /// </summary>
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void LoadMapSettingsClearsRandomFlagsOnlyOfOverriddenSectionsWithActualSettings(bool useActual,
        bool overriddenRandom)
    {
        using var session = new Session();
        GameHost.InstallTerrainRandomiser(new TerrainRandomiser.MapSettings());
        PluginConfig.UseActualMapSettings.Value = useActual;

        Assert.True(TerrainRandomiserCompatibility.LoadMapSettings(
            TerrainRandomiserCompatibility.CompressMapSettings(Settings())));

        TerrainRandomiser.MapSettings loaded = TerrainRandomiser.Plugin.Instance.mapSettings;
        Assert.Equal((4242, "TumblerHell"), (loaded.seed, loaded.sectionSettings[0].selectedVariant));
        Assert.Equal((overriddenRandom, overriddenRandom),
            (loaded.sectionSettings[0].randomBiome, loaded.sectionSettings[0].randomVariant));
        Assert.Equal((true, true), (loaded.sectionSettings[1].randomBiome, loaded.sectionSettings[1].randomVariant));
    }

    private static MapSettings Settings() => new MapSettings
    {
        enableRandomiser = true,
        seed = 4242,
        sectionSettings = new List<SectionSettings>
        {
            new SectionSettings
            {
                overrideEnabled = true, sectionName = "Shore", selectedBiomeType = Biome.BiomeType.Mesa,
                selectedVariant = "TumblerHell", randomBiome = true, randomVariant = true
            },
            new SectionSettings { overrideEnabled = false, sectionName = "Tropics", randomBiome = true, randomVariant = true }
        }
    };
}
