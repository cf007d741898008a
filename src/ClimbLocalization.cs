/*
 * Resolves UI strings for the current game language, falling back to English one key at a time.
 * Get first looks for a table for LocalizedText.CURRENT_LANGUAGE in Translations and then for the
 * key inside it; if either is missing, it uses the English table. Format fills the placeholders in
 * Get's text using CurrentCulture, which is zh-CN for Simplified Chinese and invariant otherwise.
 * If zh-CN cannot be loaded, CurrentCulture drops back to the invariant culture. GetOutcome turns
 * a stored outcome string into its display label through Get.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ClimbInfoTracker;

/// <summary>
/// Has no mutable state: both tables are built once when the type initialises and are only read
/// afterward.
/// </summary>
internal static class ClimbLocalization
{
    /// <summary>
    /// Every ClimbText key read through Get must be present here, because Get indexes this table
    /// directly and a missing key throws KeyNotFoundException. Placeholders are filled by Format:
    /// for example, Summary with 3, 10 and 2 gives "Showing 3 / 10 records | 2 summits".
    /// DeleteConfirmation takes three arguments and breaks its text into lines with \n.
    /// </summary>
    private static readonly IReadOnlyDictionary<ClimbText, string> English = new Dictionary<ClimbText, string>
    {
        [ClimbText.Button] = "CLIMB RECORDS",
        [ClimbText.Title] = "Climb Records",
        [ClimbText.Summary] = "Showing {0} / {1} records | {2} summits",
        [ClimbText.Empty] = "No climbing records yet",
        [ClimbText.InProgress] = "In Progress",
        [ClimbText.Summited] = "Summited",
        [ClimbText.Failed] = "Failed",
        [ClimbText.Abandoned] = "Abandoned",
        [ClimbText.Players] = "{0} player(s)",
        [ClimbText.Tenderfoot] = "Tenderfoot",
        [ClimbText.Peak] = "Peak",
        [ClimbText.Ascent] = "Ascent {0}",
        [ClimbText.NormalRun] = "Normal Mode",
        [ClimbText.CustomRun] = "Custom Run",
        [ClimbText.MiniRun] = "Mini Run",
        [ClimbText.Delete] = "Delete",
        [ClimbText.SaveMapSettings] = "Export",
        [ClimbText.LoadMapSettings] = "Load",
        [ClimbText.TerrainSeed] = "TerrainRandomiser",
        [ClimbText.PLLSeed] = "PLL",
        [ClimbText.TFASeed] = "TFA",
        [ClimbText.ApocalypseMode] = "Apocalypse",
        [ClimbText.OfflineMode] = "Offline Mode",
        [ClimbText.MultiplayerMode] = "Multiplayer",
        [ClimbText.TombOpen] = "Tomb Open",
        [ClimbText.TombClosed] = "Tomb Closed",
        [ClimbText.Details] = "Details",
        [ClimbText.Close] = "Close",
        [ClimbText.RouteSummarySingle] = "{0} biome | {1}",
        [ClimbText.RouteSummaryMultiple] = "{0} biomes | {1} → {2}",
        [ClimbText.MapRoute] = "Map Route",
        [ClimbText.OtherPlayers] = "Other Players ({0})",
        [ClimbText.NoMapRoute] = "No map route information",
        [ClimbText.NoOtherPlayers] = "No other player information recorded",
        [ClimbText.RunId] = "Run ID",
        [ClimbText.PlayerNamePending] = "Name pending",
        [ClimbText.PlayerRecords] = "Records {0}",
        [ClimbText.PlayerQuery] = "With: {0}",
        [ClimbText.ExitPlayerQuery] = "Exit Query",
        [ClimbText.DeletePlayerRecordsExplanation] = "This deletes climb records, not player identities.",
        [ClimbText.FellowPlayers] = "Fellow Players",
        [ClimbText.FellowPlayersSummary] = "Showing {0} / {1} players",
        [ClimbText.SearchFellowPlayers] = "Search names, past names or account IDs",
        [ClimbText.SortBy] = "Sort: ",
        [ClimbText.MostRecent] = "Most Recent",
        [ClimbText.RecordCount] = "Record Count",
        [ClimbText.LatestRecord] = "Latest record: {0}",
        [ClimbText.HistoricalNameMatch] = "Matched past name: {0}",
        [ClimbText.NoFellowPlayers] = "No fellow player identities recorded",
        [ClimbText.NoMatchingPlayers] = "No players match this search",
        [ClimbText.PlayerDetails] = "Player Details",
        [ClimbText.PastNames] = "Past Names ({0})",
        [ClimbText.ViewSteamProfile] = "View Steam Profile",
        [ClimbText.AddSteamFriend] = "Add Steam Friend",
        [ClimbText.AlreadyFriends] = "Already Friends",
        [ClimbText.FriendInviteSent] = "Invite Sent",
        [ClimbText.FriendBlocked] = "Blocked",
        [ClimbText.FriendUnavailable] = "Cannot Add Friend",
        [ClimbText.AcceptFriendInvite] = "Accept Friend Invite",
        [ClimbText.SteamUnavailable] = "Steam is unavailable. Showing recorded information.",
        [ClimbText.SteamOverlayUnavailable] = "Steam Overlay is unavailable. Enable it in Steam to use these actions.",
        [ClimbText.AvatarLoading] = "Loading avatar",
        [ClimbText.NoAvatar] = "No avatar available",
        [ClimbText.All] = "All",
        [ClimbText.StatusFilter] = "Status: {0}",
        [ClimbText.MapFilter] = "Map: {0}",
        [ClimbText.VanillaMap] = "Vanilla / Other",
        [ClimbText.ResetFilters] = "Reset",
        [ClimbText.NoMatchingRecords] = "No records match these filters",
        [ClimbText.DeleteFiltered] = "Delete matched ({0})",
        [ClimbText.ConfirmDelete] = "Delete matched records?",
        [ClimbText.DeleteConfirmation] = "{0}\n{1}\n\nDelete up to {2} completed records?\nIn-progress records will be kept.\nThis cannot be undone in the interface.",
        [ClimbText.Confirm] = "Confirm",
        [ClimbText.Cancel] = "Cancel",
        [ClimbText.DeleteFailed] = "Could not save history. No records were deleted.",
        [ClimbText.DeleteFailedTitle] = "Deletion failed"
    };

    /// <summary>
    /// Only Simplified Chinese has a table, so every other language shows the English text. A
    /// translated string must keep the placeholder numbers of its English entry, because callers
    /// pass the same argument list whichever language's text Format receives.
    /// </summary>
    private static readonly IReadOnlyDictionary<LocalizedText.Language, IReadOnlyDictionary<ClimbText, string>> Translations =
        new Dictionary<LocalizedText.Language, IReadOnlyDictionary<ClimbText, string>> {
            [LocalizedText.Language.SimplifiedChinese] = new Dictionary<ClimbText, string> {
                [ClimbText.Button] = "攀爬记录", [ClimbText.Title] = "攀爬记录",
                [ClimbText.Summary] = "显示 {0} / {1} 条 | 登顶 {2} 条", [ClimbText.Empty] = "还没有攀爬记录",
                [ClimbText.InProgress] = "进行中", [ClimbText.Summited] = "已登顶", [ClimbText.Failed] = "未登顶",
                [ClimbText.Abandoned] = "已中止", [ClimbText.Players] = "{0} 名玩家", [ClimbText.Tenderfoot] = "菜鸟新人",
                [ClimbText.Peak] = "顶峰", [ClimbText.Ascent] = "天阶 {0}", [ClimbText.NormalRun] = "正常模式",
                [ClimbText.CustomRun] = "自定义模式", [ClimbText.MiniRun] = "速通局", [ClimbText.Delete] = "删除",
                [ClimbText.SaveMapSettings] = "导出", [ClimbText.LoadMapSettings] = "读取",
                [ClimbText.TerrainSeed] = "随机地形", [ClimbText.PLLSeed] = "PLL", [ClimbText.TFASeed] = "TFA",
                [ClimbText.ApocalypseMode] = "末日模式", [ClimbText.OfflineMode] = "离线模式",
                [ClimbText.MultiplayerMode] = "多人模式", [ClimbText.TombOpen] = "古墓开放",
                [ClimbText.TombClosed] = "古墓关闭", [ClimbText.Details] = "详情", [ClimbText.Close] = "关闭",
                [ClimbText.RouteSummarySingle] = "{0} 个群落 | {1}",
                [ClimbText.RouteSummaryMultiple] = "{0} 个群落 | {1} → {2}",
                [ClimbText.MapRoute] = "地图路线", [ClimbText.OtherPlayers] = "同行玩家 ({0})",
                [ClimbText.NoMapRoute] = "没有地图路线信息", [ClimbText.NoOtherPlayers] = "未记录其他玩家信息",
                [ClimbText.RunId] = "本局 ID", [ClimbText.PlayerNamePending] = "昵称待补全",
                [ClimbText.PlayerRecords] = "记录 {0}", [ClimbText.PlayerQuery] = "同行：{0}",
                [ClimbText.ExitPlayerQuery] = "退出查询", [ClimbText.DeletePlayerRecordsExplanation] = "删除的是攀爬记录，不是玩家名单。",
                [ClimbText.FellowPlayers] = "同行玩家", [ClimbText.FellowPlayersSummary] = "显示 {0} / {1} 位玩家",
                [ClimbText.SearchFellowPlayers] = "搜索昵称、历史昵称或账号 ID", [ClimbText.SortBy] = "排序：",
                [ClimbText.MostRecent] = "最近记录", [ClimbText.RecordCount] = "记录数量",
                [ClimbText.LatestRecord] = "最近记录：{0}", [ClimbText.HistoricalNameMatch] = "匹配历史昵称：{0}",
                [ClimbText.NoFellowPlayers] = "尚未记录同行玩家身份", [ClimbText.NoMatchingPlayers] = "没有符合搜索条件的玩家",
                [ClimbText.PlayerDetails] = "玩家详情",
                [ClimbText.PastNames] = "曾用名（{0}）",
                [ClimbText.ViewSteamProfile] = "查看 Steam 资料",
                [ClimbText.AddSteamFriend] = "添加 Steam 好友", [ClimbText.AlreadyFriends] = "已是好友",
                [ClimbText.FriendInviteSent] = "邀请已发送", [ClimbText.FriendBlocked] = "已屏蔽",
                [ClimbText.FriendUnavailable] = "不可添加好友", [ClimbText.AcceptFriendInvite] = "接受好友邀请",
                [ClimbText.SteamUnavailable] = "Steam 不可用，显示记录中的信息。",
                [ClimbText.SteamOverlayUnavailable] = "Steam 浮层不可用，请在 Steam 中启用以使用这些操作。",
                [ClimbText.AvatarLoading] = "头像加载中", [ClimbText.NoAvatar] = "暂无头像",
                [ClimbText.All] = "全部", [ClimbText.StatusFilter] = "状态：{0}", [ClimbText.MapFilter] = "地图：{0}",
                [ClimbText.VanillaMap] = "原版/其他", [ClimbText.ResetFilters] = "重置",
                [ClimbText.NoMatchingRecords] = "没有符合筛选条件的记录", [ClimbText.DeleteFiltered] = "删除筛选记录（{0}）",
                [ClimbText.ConfirmDelete] = "删除筛选记录？",
                [ClimbText.DeleteConfirmation] = "{0}\n{1}\n\n将删除至多 {2} 条已结束记录。\n进行中的记录将保留。\n删除无法在界面撤销。",
                [ClimbText.Confirm] = "确认", [ClimbText.Cancel] = "取消",
                [ClimbText.DeleteFailed] = "保存失败，记录未删除。", [ClimbText.DeleteFailedTitle] = "删除失败"
            }
        };

    /// <summary>
    /// The property is evaluated again on every read, so a language change takes effect on the next
    /// Format call without any reset step.
    /// </summary>
    internal static CultureInfo CurrentCulture => LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.SimplifiedChinese
        ? GetCulture("zh-CN")
        : CultureInfo.InvariantCulture;

    /// <summary>
    /// The translation is used only when both lookups succeed. For example, a key absent from the
    /// Chinese table still yields its English text while Chinese is the active language.
    /// </summary>
    internal static string Get(ClimbText key) =>
        Translations.TryGetValue(LocalizedText.CURRENT_LANGUAGE, out var translation) &&
        translation.TryGetValue(key, out var value)
            ? value
            : English[key];

    /// <summary>
    /// string.Format throws FormatException when a placeholder index has no matching argument, so
    /// Players needs at least one argument and Summary needs three. Extra arguments are ignored.
    /// Numbers in the result are formatted according to CurrentCulture.
    /// </summary>
    internal static string Format(ClimbText key, params object[] arguments) =>
        string.Format(CurrentCulture, Get(key), arguments);

    /// <summary>
    /// The case labels compare the string against ClimbOutcome constants. Any other string,
    /// including null, falls to the default arm and shows the Abandoned label.
    /// </summary>
    internal static string GetOutcome(string? outcome) => outcome switch
    {
        ClimbOutcome.InProgress => Get(ClimbText.InProgress),
        ClimbOutcome.Summited => Get(ClimbText.Summited),
        ClimbOutcome.Failed => Get(ClimbText.Failed),
        _ => Get(ClimbText.Abandoned)
    };

    /// <summary>
    /// Called only from CurrentCulture, which passes "zh-CN". CultureInfo.GetCultureInfo throws
    /// CultureNotFoundException when the runtime cannot provide the named culture. This catch turns
    /// that failure into the invariant culture, so formatting keeps working instead of throwing.
    /// </summary>
    private static CultureInfo GetCulture(string name)
    {
        try
        {
            return CultureInfo.GetCultureInfo(name);
        }
        catch (CultureNotFoundException)
        {
            // In that case, numbers are formatted as under InvariantCulture while the text itself
            // still comes from the Chinese table.
            return CultureInfo.InvariantCulture;
        }
    }
}
