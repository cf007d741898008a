/*
 * Defines the serializable shapes for a climb history: a root holding a schema version, a list of
 * climb records and an optional active record, with each record nesting biome and other-player
 * entries. Outcomes are stored as plain strings, and ClimbOutcome names the four values the code
 * uses and says which of them count as finished. Each DataMember Order fixes the order in which a
 * member is written.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ClimbInfoTracker;

internal static class ClimbOutcome
{
    internal const string InProgress = "InProgress";
    internal const string Summited = "Summited";
    internal const string Failed = "Failed";
    internal const string Abandoned = "Abandoned";

    /// <summary>
    /// Plain string equality is ordinal and case-sensitive, so null, InProgress and any other
    /// spelling (for example "summited") all return false; only the three exact terminal values
    /// return true.
    /// </summary>
    internal static bool IsCompleted(string? outcome) =>
        outcome == Summited || outcome == Failed || outcome == Abandoned;
}

/// <summary>
/// What ClimbHistory.ConfirmActiveRunId did with a run id from the game.
/// </summary>
internal enum RunIdConfirmationResult
{
    NoChange,
    Confirmed,
    Conflict,
    Resumed
}

[DataContract]
internal sealed class ClimbRecord
{
    [DataMember(Order = 1)]
    public string RunId { get; set; } = "";

    [DataMember(Order = 2)]
    public string StartedAtUtc { get; set; } = "";

    [DataMember(Order = 3)]
    public string EndedAtUtc { get; set; } = "";

    /// <summary>
    /// A new record starts as InProgress, so IsCompleted reports it unfinished until Outcome is
    /// replaced with a terminal value.
    /// </summary>
    [DataMember(Order = 4)]
    public string Outcome { get; set; } = ClimbOutcome.InProgress;

    [DataMember(Order = 5)]
    public float DurationSeconds { get; set; }

    [DataMember(Order = 6)]
    public float CurrentHeightMeters { get; set; }

    [DataMember(Order = 7)]
    public int Ascent { get; set; }

    /// <summary>
    /// A new record starts at 1 rather than 0.
    /// </summary>
    [DataMember(Order = 8)]
    public int PlayerCount { get; set; } = 1;

    [DataMember(Order = 9)]
    public bool IsCustomRun { get; set; }

    [DataMember(Order = 10)]
    public bool IsMiniRun { get; set; }

    [DataMember(Order = 11)]
    public string Level { get; set; } = "";

    [DataMember(Order = 12)]
    public string Biome { get; set; } = "";

    [DataMember(Order = 13)]
    public bool TerrainRandomiserEnabled { get; set; }

    /// <summary>
    /// A new record starts at -1 rather than 0.
    /// </summary>
    [DataMember(Order = 14)]
    public int TerrainRandomiserSeed { get; set; } = -1;

    [DataMember(Order = 15)]
    public string TerrainRandomiserMapSettingsBrotliBase64 { get; set; } = "";

    [DataMember(Order = 16)]
    public string NetworkMode { get; set; } = "";

    [DataMember(Order = 17)]
    public string PhotonRoomName { get; set; } = "";

    [DataMember(Order = 18)]
    public List<MapBiomeInfo> MapBiomes { get; set; } = new();

    /// <summary>
    /// With EmitDefaultValue false, a null seed is left out of the serialized output instead of
    /// being written as an empty value.
    /// </summary>
    [DataMember(Order = 19, EmitDefaultValue = false)]
    public int? PLLMapSeed { get; set; }

    [DataMember(Order = 20)]
    public List<int> MapSegmentBiomeIndices { get; set; } = new();

    [DataMember(Order = 21)]
    public List<ClimbPlayerInfo> OtherPlayers { get; set; } = new();

    [DataMember(Order = 22)]
    public bool RunIdConfirmed { get; set; }

    [DataMember(Order = 23)]
    public bool TrueFinalAscentEnabled { get; set; }

    /// <summary>
    /// Like PLLMapSeed, a null value here is not written.
    /// </summary>
    [DataMember(Order = 24, EmitDefaultValue = false)]
    public int? TFAMapSeed { get; set; }

    [DataMember(Order = 25)]
    public bool TFAApocalypseEnabled { get; set; }
}

[DataContract]
internal sealed class ClimbPlayerInfo
{
    [DataMember(Order = 1)]
    public string Platform { get; set; } = "";

    [DataMember(Order = 2)]
    public string PlatformUserId { get; set; } = "";

    [DataMember(Order = 3)]
    public string DisplayName { get; set; } = "";
}

[DataContract]
internal sealed class MapBiomeInfo
{
    [DataMember(Order = 1)]
    public Biome.BiomeType BiomeType { get; set; }

    [DataMember(Order = 2)]
    public string Variant { get; set; } = "";

    [DataMember(Order = 3)]
    public bool? OpenTomb { get; set; }

    [DataMember(Order = 4, EmitDefaultValue = false)]
    public string TitleKey { get; set; } = "";

    /// <summary>
    /// Both TFA indexes are nullable and are written only when set.
    /// </summary>
    [DataMember(Order = 5, EmitDefaultValue = false)]
    public int? TfaSegmentIndex { get; set; }

    [DataMember(Order = 6, EmitDefaultValue = false)]
    public int? TfaChainIndex { get; set; }
}

[DataContract]
internal sealed class ClimbHistoryData
{
    /// <summary>
    /// New history data starts at schema version 13.
    /// </summary>
    [DataMember(Order = 1)]
    public int SchemaVersion { get; set; } = 13;

    [DataMember(Order = 2)]
    public List<ClimbRecord> Records { get; set; } = new();

    /// <summary>
    /// When there is no active record this member is not written, so the output carries only the
    /// version and the record list.
    /// </summary>
    [DataMember(Order = 3, EmitDefaultValue = false)]
    public ClimbRecord? ActiveRecord { get; set; }
}
