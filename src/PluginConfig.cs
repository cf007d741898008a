/*
 * Binds the plugin's four BepInEx config entries and exposes them as static properties; Initialize
 * must run before any entry is read, since each starts as null.
 */
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ClimbInfoTracker;

public static class PluginConfig
{
    internal static ConfigEntry<bool> EnableTracker { get; private set; } = null!;
    internal static ConfigEntry<float> AutoSaveInterval { get; private set; } = null!;
    internal static ConfigEntry<bool> UseActualMapSettings { get; private set; } = null!;
    internal static ConfigEntry<bool> RecordPlayerIdentities { get; private set; } = null!;

    public static void Initialize(ConfigFile config, ManualLogSource logger)
    {
        EnableTracker = config.Bind(
            "General",
            "Enable Tracker",
            true,
            "Enable or disable recording new climb history."
        );

        // The range only rejects negatives; per the description, 0 limits snapshots to the start
        // and end of a climb.
        AutoSaveInterval = config.Bind(
            "General",
            "AutoSaveInterval",
            60f,
            new ConfigDescription(
                "Seconds between in-progress climb snapshots. Set to 0 to save only at the start and end of a climb.",
                new AcceptableValueRange<float>(0f, float.MaxValue)
            )
        );

        // On by default, so identities are recorded unless this is switched off.
        RecordPlayerIdentities = config.Bind(
            "Privacy",
            "RecordPlayerIdentities",
            true,
            "Record other players' platform names and account IDs in multiplayer climb history."
        );

        // Kept in its own TerrainRandomiser section, separate from the General and Privacy
        // settings.
        UseActualMapSettings = config.Bind(
            "TerrainRandomiser",
            "UseActualMapSettings",
            true,
            "When loading TerrainRandomiser map settings from climb records, use the final generated settings by disabling randomBiome and randomVariant for overridden biomes."
        );

        logger.LogInfo("Plugin Config Loaded.");
    }
}
