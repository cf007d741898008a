/*
 * Holds the shared static state and data shapes for a partial UI class that browses climb records,
 * record details, fellow players and a player profile. Built row objects are kept in lists, and
 * record rows are also indexed by run ID. Integer scene and frame markers start at -1.
 * Browse-state classes capture a scroll anchor, an item order and a focus target so a list can be
 * restored. Their static Default or None members stand for "nothing captured" and return null
 * rather than an instance. Biome tables map each biome to its text IDs and, for five biomes, map
 * variant keys to Simplified Chinese names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClimbInfoTracker;

internal static partial class ClimbHistoryUi
{
    private static readonly List<RecordRowView> Rows = [];
    private static readonly List<GameObject> DetailRouteRows = [];
    private static readonly List<GameObject> DetailPlayerRows = [];
    /// <summary>
    /// Dictionary keys are unique, so each run ID maps to at most one row view here, even though
    /// Rows is a plain list.
    /// </summary>
    private static readonly Dictionary<string, RecordRowView> RowsByRunId = [];
    private static int _rowsSceneHandle = -1;

    /// <summary>
    /// Most biomes have a single text ID, but Volcano and Gloom list two, which is why every value
    /// is an array rather than one string.
    /// </summary>
    private static readonly IReadOnlyDictionary<Biome.BiomeType, string[]> BiomeTextIds =
        new Dictionary<Biome.BiomeType, string[]>
        {
            [Biome.BiomeType.Shore] = ["SHORE"], [Biome.BiomeType.Tropics] = ["TROPICS"], [Biome.BiomeType.Alpine] = ["ALPINE"],
            [Biome.BiomeType.Volcano] = ["CALDERA", "THE KILN"], [Biome.BiomeType.Peak] = ["PEAK"], [Biome.BiomeType.Mesa] = ["MESA"],
            [Biome.BiomeType.Roots] = ["ROOTS"], [Biome.BiomeType.Gloom] = ["GLOOM", "THE CITADEL"], [Biome.BiomeType.Void] = ["AREA_VOID"]
        };

    /// <summary>
    /// Contains the same five biomes that key SimplifiedChineseVariantNames; Volcano, Peak, Gloom
    /// and Void appear in neither set.
    /// </summary>
    private static readonly HashSet<Biome.BiomeType> HasVariants =
    [
        Biome.BiomeType.Shore, Biome.BiomeType.Tropics, Biome.BiomeType.Alpine, Biome.BiomeType.Mesa, Biome.BiomeType.Roots
    ];

    /// <summary>
    /// Every inner table has a "Default" entry. Its keys use the default string comparer, which is
    /// ordinal and case-sensitive, so "lava" would not match "Lava".
    /// </summary>
    private static readonly IReadOnlyDictionary<Biome.BiomeType, IReadOnlyDictionary<string, string>> SimplifiedChineseVariantNames =
        new Dictionary<Biome.BiomeType, IReadOnlyDictionary<string, string>>
        {
            [Biome.BiomeType.Shore] = new Dictionary<string, string>
            {
                ["Default"] = "默认", ["SnakeBeach"] = "蛇岩", ["RedBeach"] = "赤沙",
                ["BlueBeach"] = "蓝沙", ["JellyHell"] = "水母地狱", ["BlackSand"] = "黑沙"
            },
            [Biome.BiomeType.Tropics] = new Dictionary<string, string>
            {
                ["Default"] = "默认", ["Lava"] = "熔岩管", ["Pillars"] = "巨柱",
                ["Thorny"] = "巨棘藤", ["Bombs"] = "爆菇", ["Ivy"] = "紫毒藤", ["SkyJungle"] = "浮岛"
            },
            [Biome.BiomeType.Roots] = new Dictionary<string, string>
            {
                ["Default"] = "默认", ["CaveMania"] = "洞窟丛生", ["DeepWater"] = "赤水孢泽",
                ["BombBeetle"] = "爆菇甲虫", ["DeepWoods"] = "幽深密林", ["Clearcut"] = "皆伐菌原"
            },
            [Biome.BiomeType.Alpine] = new Dictionary<string, string>
            {
                ["Default"] = "默认", ["Lava"] = "熔岩管", ["Spiky"] = "冰刺", ["GeyserHell"] = "间歇泉地狱"
            },
            [Biome.BiomeType.Mesa] = new Dictionary<string, string>
            {
                ["Default"] = "默认", ["ScorpionsHell"] = "毒蝎地狱", ["CactusHell"] = "峭壁仙人掌地狱",
                ["CactusForest"] = "高原仙人掌林", ["DynamiteHell"] = "炸药地狱",
                ["TornadoHell"] = "龙卷风地狱", ["TumblerHell"] = "风滚草地狱"
            }
        };

    /// <summary>
    /// Ties one record's run ID to its row GameObject and its delete and details buttons; the
    /// primary constructor sets all four once, and none can be reassigned afterward.
    /// </summary>
    private sealed class RecordRowView(string runId, GameObject gameObject, ClimbHistoryButton deleteButton, ClimbHistoryButton detailsButton)
    {
        internal string RunId { get; } = runId;
        internal GameObject GameObject { get; } = gameObject;
        internal ClimbHistoryButton DeleteButton { get; } = deleteButton;
        internal ClimbHistoryButton DetailsButton { get; } = detailsButton;
    }

    private sealed class BrowseState
    {
        /// <summary>
        /// No snapshot taken yet.
        /// </summary>
        internal static BrowseState? Default => null;
        internal int SceneHandle { get; init; }
        internal string? AnchorRunId { get; init; }
        internal float AnchorOffset { get; init; }
        /// <summary>
        /// Starts as an empty list, so a state built without setting RecordOrder still has a
        /// non-null order to read.
        /// </summary>
        internal List<string> RecordOrder { get; init; } = [];
        internal string? FocusRunId { get; init; }
        internal RowAction FocusAction { get; init; }
    }

    private sealed class FellowSummary
    {
        /// <summary>
        /// Rebuilt on every read from Platform and UserId. For example, "A" and "42" give "A:42",
        /// and the empty defaults give ":".
        /// </summary>
        internal string Key => Platform + ':' + UserId;
        internal string Platform { get; init; } = "";
        internal string UserId { get; init; } = "";
        internal string DisplayPlatform { get; init; } = "";
        internal string DisplayName { get; set; } = "";
        /// <summary>
        /// NameDate and LatestDate start at DateTimeOffset.MinValue, which is earlier than any real
        /// date, so the first real date compared against them is always later.
        /// </summary>
        internal DateTimeOffset NameDate { get; set; } = DateTimeOffset.MinValue;
        /// <summary>
        /// The ordinal comparer makes name matching exact and case-sensitive, and a repeated name
        /// is stored only once.
        /// </summary>
        internal HashSet<string> Names { get; } = new(StringComparer.Ordinal);
        internal int Count { get; set; }
        internal DateTimeOffset LatestDate { get; set; } = DateTimeOffset.MinValue;
        /// <summary>
        /// Copies only the four identity fields into a new PlayerQuery; the name set, count and
        /// dates are not carried over.
        /// </summary>
        internal PlayerQuery ToQuery() => new()
        {
            Platform = Platform,
            UserId = UserId,
            DisplayPlatform = DisplayPlatform,
            DisplayName = DisplayName
        };
    }

    private sealed class FellowRow
    {
        internal string Key { get; init; } = "";
        internal RectTransform? Rect { get; init; }
        internal ClimbHistoryButton? Button { get; init; }
        internal ClimbHistoryButton? DetailsButton { get; init; }
    }

    private enum FellowFocus { Search, Sort, Records, PlayerDetails, Scrollbar, Back }

    private sealed class FellowBrowseState
    {
        /// <summary>
        /// Uses the same null-as-nothing convention as BrowseState.Default, applied here to the
        /// fellow-player list.
        /// </summary>
        internal static FellowBrowseState? Default => null;
        internal int SceneHandle { get; init; }
        internal string? Anchor { get; init; }
        internal float Offset { get; init; }
        internal List<string> Order { get; init; } = [];
        internal string? FocusKey { get; init; }
        internal FellowFocus Focus { get; init; }
    }

    private enum FellowSort { MostRecent, RecordCount }
    private static readonly List<FellowRow> FellowRows = [];
    private static readonly List<FellowSummary> FellowSummaries = [];
    private static string _fellowSearch = "";
    private static int _fellowHistoryScene = -1;
    private static int _fellowRowsScene = -1;
    private static int _fellowEditEndedFrame = -1;

    private sealed class PlayerQuery
    {
        internal string Platform { get; init; } = "";
        internal string UserId { get; init; } = "";
        internal string DisplayName { get; init; } = "";
        internal string DisplayPlatform { get; init; } = "";
    }

    /// <summary>
    /// Groups an outcome, a map source and an optional BrowseState with a scene handle and a flag
    /// named for the fellow-player list; None is null, like the browse-state defaults.
    /// </summary>
    private sealed class PlayerQueryContext
    {
        /// <summary>
        /// No player query running.
        /// </summary>
        internal static PlayerQueryContext? None => null;
        internal int SceneHandle { get; init; }
        internal string? Outcome { get; init; }
        internal MapSource Map { get; init; }
        internal BrowseState? Browse { get; init; }
        internal bool FromFellowPlayers { get; init; }
    }

    private enum ModalKind
    {
        None,
        ConfirmDelete,
        DeleteFailed,
        DeletePlayer
    }

    /// <summary>
    /// Null, which is also the first entry of OutcomeOptions.
    /// </summary>
    private const string? FilterOutcomeAll = null;
    /// <summary>
    /// Five entries: null first, then the four ClimbOutcome values in this order.
    /// </summary>
    private static readonly string?[] OutcomeOptions = [null, ClimbOutcome.InProgress, ClimbOutcome.Summited, ClimbOutcome.Failed, ClimbOutcome.Abandoned];
    private enum MapSource { All, Vanilla, PLL, TFA, TerrainRandomiser }
    /// <summary>
    /// Lists every MapSource value in declaration order, with All first.
    /// </summary>
    private static readonly MapSource[] MapOptions =
        [MapSource.All, MapSource.Vanilla, MapSource.PLL, MapSource.TFA, MapSource.TerrainRandomiser];
    private enum RowAction
    {
        Back,
        Details,
        Delete,
        StatusFilter,
        MapFilter,
        ResetFilters,
        BulkDelete,
        ExitPlayerQuery,
        FellowPlayers,
        PlayerProfile
    }

    private static readonly List<ClimbHistoryButton> ModalButtons = [];
    private static readonly List<string> ProfileRecordedNames = [];
    private static string _profileSteamName = "";
    private static int _profileSteamOverlayClosedFrame = -1;
    private static readonly List<ClimbHistoryButton> DetailPlayerButtons = [];
}
