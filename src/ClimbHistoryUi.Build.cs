/*
 * Builds the display text and the Unity UI objects for the climb history screens. The string
 * builders turn a climb record or map biome into localized labels, and JoinFields drops blank
 * parts before joining the rest with " | ". The UI builders create TextMeshPro texts, menu buttons
 * cloned from a cached template, and the fellow-players page with its search field and back
 * button. Fonts and the button template are looked up lazily and kept in static fields, so an
 * early failed lookup is retried on later calls. OnLanguageChanged redraws whichever page is open,
 * and ResolveFellowPlayersBackTarget decides whether a back press leaves that page.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.UI;

namespace ClimbInfoTracker;

internal static partial class ClimbHistoryUi
{
    /// <summary>
    /// Yields zero, one or several fields. A Volcano or Gloom biome with no title key and no TFA
    /// segment index yields every display name listed for its type. Any other biome yields at most
    /// one field: the base name, with variant and tomb state in parentheses, for example "Mesa
    /// (Variant, TombOpen)".
    /// </summary>
    private static IEnumerable<string> BuildMapBiomeFields(MapBiomeInfo mapBiome)
    {
        if (string.IsNullOrWhiteSpace(mapBiome.TitleKey)
            && !mapBiome.TfaSegmentIndex.HasValue
            && mapBiome.BiomeType is Biome.BiomeType.Volcano or Biome.BiomeType.Gloom)
        {
            foreach (var displayName in GetBiomeDisplayNames(mapBiome.BiomeType))
                yield return displayName;
            yield break;
        }

        // A title key takes priority. Without one, the first display name for the biome type is
        // used, and an empty sequence becomes "".
        var baseName = string.IsNullOrWhiteSpace(mapBiome.TitleKey)
            ? GetBiomeDisplayNames(mapBiome.BiomeType).FirstOrDefault() ?? ""
            : LocalizeBiomeTextId(mapBiome.TitleKey);
        // A blank base name yields nothing, so no bare "(variant)" field is produced.
        if (string.IsNullOrWhiteSpace(baseName))
            yield break;

        var variantParts = new List<string>();
        // Only biome types in HasVariants show their variant. A blank variant adds nothing.
        if (HasVariants.Contains(mapBiome.BiomeType) && !string.IsNullOrWhiteSpace(mapBiome.Variant))
            variantParts.Add(FormatVariantName(mapBiome.BiomeType, mapBiome.Variant));

        // The tomb state is added only for Mesa, and only when it was recorded. A null OpenTomb
        // adds no part.
        if (mapBiome.BiomeType == Biome.BiomeType.Mesa && mapBiome.OpenTomb.HasValue)
            variantParts.Add(ClimbLocalization.Get(mapBiome.OpenTomb.Value ? ClimbText.TombOpen : ClimbText.TombClosed));

        yield return variantParts.Count > 0
            ? $"{baseName} ({string.Join(", ", variantParts)})"
            : baseName;
    }

    private static string FormatVariantName(Biome.BiomeType biomeType, string variant)
    {
        // A translated name is used only when the language is Simplified Chinese and both lookups
        // succeed. In every other case the raw variant string is returned unchanged.
        if (LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.SimplifiedChinese
            && SimplifiedChineseVariantNames.TryGetValue(biomeType, out var variantNames)
            && variantNames.TryGetValue(variant, out var chineseVariantName))
        {
            return chineseVariantName;
        }

        return variant;
    }

    /// <summary>
    /// The Select is lazy, so each name is localized only when enumerated. An unmapped type falls
    /// back to its enum name.
    /// </summary>
    private static IEnumerable<string> GetBiomeDisplayNames(Biome.BiomeType biomeType) =>
        BiomeTextIds.TryGetValue(biomeType, out var textIds)
            ? textIds.Select(LocalizeBiomeTextId)
            : new[] { biomeType.ToString() };

    /// <summary>
    /// Text that comes back blank, or that equals the id itself, counts as untranslated. Such text
    /// goes to the title-case fallback, as does text when GetText throws.
    /// </summary>
    private static string LocalizeBiomeTextId(string textId)
    {
        try
        {
            // Errors are logged at debug level only, because the fallback still gives readable
            // text.
            var localizedText = LocalizedText.GetText(textId, true);
            if (!string.IsNullOrWhiteSpace(localizedText) && localizedText != textId)
                return localizedText;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogDebug($"Failed to localize biome text id '{textId}': {ex.Message}");
        }

        return FormatBiomeTextFallback(textId);
    }

    /// <summary>
    /// Title-cases each space-separated word, so "SNOWY peak" becomes "Snowy Peak". Repeated spaces
    /// make empty words, which are skipped and kept, so the original spacing survives the join.
    /// </summary>
    private static string FormatBiomeTextFallback(string textId)
    {
        var words = textId.Split(' ');
        for (var i = 0; i < words.Length; i++)
        {
            var word = words[i];
            if (word.Length == 0)
                continue;

            // Only the first character is uppercased and the rest lowercased. Characters other
            // than spaces, such as underscores, stay inside the word.
            words[i] = word[..1].ToUpperInvariant() + word[1..].ToLowerInvariant();
        }

        return string.Join(" ", words);
    }

    private static string BuildSeedText(ClimbText label, int seed) =>
        BuildSeedText(ClimbLocalization.Get(label), seed);

    /// <summary>
    /// The angle brackets are wrapped in TMP noparse tags so they are drawn as literal characters
    /// and not read as a rich-text tag. The seed uses invariant culture, so seed 1234 shows as
    /// "Seed &lt;1234&gt;" under every locale.
    /// </summary>
    private static string BuildSeedText(string label, int seed) =>
        $"{EscapeRichText(label)} <noparse><</noparse>{seed.ToString(System.Globalization.CultureInfo.InvariantCulture)}<noparse>></noparse>";

    /// <summary>
    /// Unlike LocalizeBiomeTextId, localized text that equals the key is accepted. The fallback
    /// returns the title as given, not title-cased.
    /// </summary>
    private static string FormatBiomeName(string biomeTitle)
    {
        if (string.IsNullOrWhiteSpace(biomeTitle))
            return "";

        try
        {
            var localizedText = LocalizedText.GetText(biomeTitle, true);
            return string.IsNullOrWhiteSpace(localizedText) ? biomeTitle : localizedText;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogDebug($"Failed to localize biome title '{biomeTitle}': {ex.Message}");
            return biomeTitle;
        }
    }

    private static string BuildModeText(ClimbRecord record)
    {
        // Ascent -1 maps to Tenderfoot and 0 to Peak. Every other value, negative ones included,
        // is formatted with its number.
        var ascentText = record.Ascent switch
        {
            -1 => ClimbLocalization.Get(ClimbText.Tenderfoot),
            0 => ClimbLocalization.Get(ClimbText.Peak),
            _ => ClimbLocalization.Format(ClimbText.Ascent, record.Ascent),
        };
        // A mini run is shown as a custom run even when IsCustomRun is false. For example, mini
        // run with ascent 2 gives "CustomRun (MiniRun, Ascent 2)".
        if (record.IsCustomRun || record.IsMiniRun)
        {
            var customModeText = ClimbLocalization.Get(ClimbText.CustomRun);
            if (!record.IsMiniRun)
                return $"{customModeText} ({ascentText})";

            return $"{customModeText} ({ClimbLocalization.Get(ClimbText.MiniRun)}, {ascentText})";
        }

        return $"{ClimbLocalization.Get(ClimbText.NormalRun)} ({ascentText})";
    }

    /// <summary>
    /// The match is exact and case-sensitive. Any other value, null included, gives "", which
    /// JoinFields then drops.
    /// </summary>
    private static string BuildNetworkModeText(ClimbRecord record, bool showFullRunId) => record.NetworkMode switch
    {
        "Offline" => ClimbLocalization.Get(ClimbText.OfflineMode),
        "Multiplayer" => FormatMultiplayerText(record, showFullRunId),
        _ => "",
    };

    /// <summary>
    /// The room name comes before the run id, and the parentheses are left out when neither is
    /// present.
    /// </summary>
    private static string FormatMultiplayerText(ClimbRecord record, bool showFullRunId)
    {
        var text = ClimbLocalization.Get(ClimbText.MultiplayerMode);
        var suffixes = new List<string>();
        if (!string.IsNullOrWhiteSpace(record.PhotonRoomName))
            suffixes.Add(record.PhotonRoomName);

        if (TryFormatConfirmedRunId(record, showFullRunId, out var runId))
            suffixes.Add($"{ClimbLocalization.Get(ClimbText.RunId)}: {runId}");

        return suffixes.Count > 0 ? $"{text} ({string.Join(", ", suffixes)})" : text;
    }

    private static bool TryFormatConfirmedRunId(ClimbRecord record, bool showFullRunId, out string runId)
    {
        runId = "";
        // An unconfirmed id, or one that is not a valid GUID, shows nothing. It never shows
        // partial or raw text.
        if (!record.RunIdConfirmed || !Guid.TryParse(record.RunId, out var guid))
            return false;

        // The "D" format always has 36 characters (8-4-4-4-12 hex groups), so the short form is
        // the first group of 8 hex digits.
        var formattedRunId = guid.ToString("D");
        runId = showFullRunId ? formattedRunId : formattedRunId[..8];
        return true;
    }

    /// <summary>
    /// The cast makes the call bind to the IEnumerable overload. Without it, the string[] would
    /// match this params overload again and recurse without end.
    /// </summary>
    private static string JoinFields(params string[] fields) =>
        JoinFields((IEnumerable<string>)fields);

    private static string JoinFields(IEnumerable<string> fields) =>
        string.Join(" | ", fields.Where(static field => !string.IsNullOrWhiteSpace(field)));

    /// <summary>
    /// An unparseable value returns DateTimeOffset.MinValue, which FormatDate treats as "not a
    /// date".
    /// </summary>
    private static DateTimeOffset ParseDate(string value) =>
        DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var date)
            ? date
            : DateTimeOffset.MinValue;

    /// <summary>
    /// A parsed date is converted to the machine's local time and given a fixed invariant pattern.
    /// Text that cannot be parsed is shown as stored.
    /// </summary>
    private static string FormatDate(string value)
    {
        var date = ParseDate(value);
        return date != DateTimeOffset.MinValue
            ? date.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// Reapplies the font on every set, so texts created before the font was found pick it up once
    /// it is available.
    /// </summary>
    private static void SetLocalizedText(TMP_Text text, string value)
    {
        if (text == null)
            return;

        text.text = value;
        ApplyFont(text);
    }

    private static TextMeshProUGUI CreateText(Transform parent, string objectName, float fontSize, TextAlignmentOptions alignment)
    {
        var gameObject = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        gameObject.transform.SetParent(parent, false);
        var text = gameObject.GetComponent<TextMeshProUGUI>();
        // _vanillaFont may still be null at this point. In that case the component keeps its
        // default font until ApplyFont runs.
        text.font = _vanillaFont;
        text.fontSize = fontSize;
        text.alignment = alignment;
        text.color = Color.white;
        // Single-line text with an ellipsis: text that is too long gets cut off instead of growing
        // the layout.
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        return text;
    }

    private static ClimbHistoryButton CreateMenuButton(string buttonName, Transform parent)
    {
        // Throws instead of returning null, because the fallback template comes from the pause
        // menu page.
        if (_parentPage == null)
            throw new InvalidOperationException("Pause menu main page is not available.");

        // The cached vanilla template is preferred. If it was never found, the pause menu's resume
        // button is cloned instead.
        var template = GetMenuButtonTemplate() ?? _parentPage.resumeButton.gameObject;
        var button = ClimbHistoryButton.Create(
            template,
            $"UI_MainMenuButton_{buttonName}",
            parent);
        button.SetText(buttonName);
        return button;
    }

    private static GameObject GetMenuButtonTemplate()
    {
        CacheMenuButtonTemplate();
        return _menuButtonTemplate;
    }

    /// <summary>
    /// Caches at most one template. A failed search caches nothing, so every later call searches
    /// again.
    /// </summary>
    internal static void CacheMenuButtonTemplate()
    {
        if (_menuButtonTemplate != null)
            return;

        // FindObjectsOfTypeAll also returns inactive objects. The first object with this exact
        // name is used.
        var template = Resources.FindObjectsOfTypeAll<GameObject>()
            .FirstOrDefault(static gameObject => gameObject.name == "UI_MainMenuButton_LeaveGame (2)");
        if (template == null)
        {
            Plugin.Logger.LogWarning("Failed to find the vanilla menu button template; using the pause menu resume button.");
            return;
        }

        // A clone is cached, so the changes below leave the object found in the scene untouched.
        _menuButtonTemplate = UnityEngine.Object.Instantiate(template);
        _menuButtonTemplate.name = "ClimbInfoTrackerMenuButtonTemplate";
        var localizedText = _menuButtonTemplate.GetComponentInChildren<LocalizedText>(true);
        // DestroyImmediate removes the LocalizedText component at once, so buttons cloned from
        // this template later in the same frame do not carry it either.
        if (localizedText != null)
            UnityEngine.Object.DestroyImmediate(localizedText);

        // Keeps the template alive across scene loads, so the cache stays valid after a scene
        // change.
        UnityEngine.Object.DontDestroyOnLoad(_menuButtonTemplate);
    }

    /// <summary>
    /// Unlike LocalizeBiomeTextId, this falls back to the raw id, not a title-cased one.
    /// </summary>
    private static string GetGameLocalizedText(string textId)
    {
        try
        {
            var localizedText = LocalizedText.GetText(textId, true);
            return string.IsNullOrWhiteSpace(localizedText) ? textId : localizedText;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogDebug($"Failed to localize game text id '{textId}': {ex.Message}");
            return textId;
        }
    }

    /// <summary>
    /// Leaves _vanillaFont null until GUIManager and its heroDayText exist, so later calls try
    /// again.
    /// </summary>
    private static void EnsureFonts()
    {
        if (_vanillaFont != null)
            return;

        var guiManager = GUIManager.instance;
        if (guiManager == null || guiManager.heroDayText == null)
            return;

        _vanillaFont = guiManager.heroDayText.font;
    }

    private static void ApplyFont(TMP_Text text)
    {
        EnsureFonts();
        if (_vanillaFont != null)
            text.font = _vanillaFont;
    }

    private static void StretchToParent(RectTransform rectTransform)
    {
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.offsetMin = Vector2.zero;
        rectTransform.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Anchors the rect to the parent's top edge and stretches it across the width. The left and
    /// right values are insets, and top and bottom are offsets below the top edge. For example,
    /// (60, -132, -60, -134) gives a 2-unit-high strip 132 units down, inset 60 on each side.
    /// </summary>
    private static void ConfigureTopText(RectTransform rectTransform, float left, float top, float right, float bottom)
    {
        rectTransform.anchorMin = new Vector2(0f, 1f);
        rectTransform.anchorMax = new Vector2(1f, 1f);
        rectTransform.pivot = new Vector2(0.5f, 1f);
        rectTransform.offsetMin = new Vector2(left, bottom);
        rectTransform.offsetMax = new Vector2(right, top);
    }

    /// <summary>
    /// Only one page family is refreshed, in this priority: profile first, then fellow players,
    /// then the history page with any open details or modal page.
    /// </summary>
    private static void OnLanguageChanged()
    {
        Plugin.Logger.LogDebug($"Climb history language changed. language={ClimbLocalization.CurrentCulture.Name}, frame={Time.frameCount}.");
        if (IsPlayerProfileOpen)
        {
            RefreshPlayerProfilePage();
            return;
        }

        if (_fellowPlayersPage != null && _fellowPlayersPage.gameObject.activeInHierarchy)
        {
            // The browse position is saved before the rebuild, so the fellow list keeps its place.
            CaptureFellowPlayersBrowse(null, FellowFocus.Records);
            RefreshFellowPlayersPage(false);
            return;
        }

        RefreshPage();
        if (_detailsPage != null && _detailsPage.gameObject.activeInHierarchy)
            RefreshDetailsPage();
        if (_modalPage != null && _modalPage.gameObject.activeInHierarchy)
        {
            // The selected button's index is read before RefreshModalPage replaces the buttons, so
            // focus returns to the same position. The index is -1 when no modal button is
            // selected.
            var index = ModalButtons.FindIndex(button =>
                EventSystem.current != null && button.GameObject == EventSystem.current.currentSelectedGameObject);
            RefreshModalPage();
            FocusModalButton(index);
        }
    }

    /// <summary>
    /// Canvases are updated before and after the forced rebuilds: first so sizes are current, and
    /// again so the rebuilt sizes are visible to code that runs right after.
    /// </summary>
    private static void RebuildLayout()
    {
        Canvas.ForceUpdateCanvases();
        if (_rowsContent != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rowsContent);

        if (_historyPage != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(_historyPage.GetComponent<RectTransform>());

        Canvas.ForceUpdateCanvases();
    }

    /// <summary>
    /// Produces a one-line state summary for log messages.
    /// </summary>
    private static string DescribePageState()
    {
        if (_historyPage == null)
            return "page=null";

        var page = _historyPage.gameObject;
        var rectTransform = page.GetComponent<RectTransform>();
        return $"page={page.name}, activeSelf={page.activeSelf}, " +
            $"activeInHierarchy={page.activeInHierarchy}, rect={DescribeRect(rectTransform)}";
    }

    private static string DescribeTransform(Transform transform)
    {
        return transform == null
            ? "null"
            : $"{transform.name}, activeSelf={transform.gameObject.activeSelf}, " +
                $"activeInHierarchy={transform.gameObject.activeInHierarchy}";
    }

    private static string DescribeObject(UnityEngine.Object value)
    {
        return value == null ? "null" : $"{value.name} ({value.GetType().Name})";
    }

    private static string DescribeRect(RectTransform rectTransform)
    {
        if (rectTransform == null)
            return "null";

        var rect = rectTransform.rect;
        return $"{rectTransform.name}[size={rect.width:0.##}x{rect.height:0.##}, " +
            $"position={rectTransform.anchoredPosition}, children={rectTransform.childCount}]";
    }

    /// <summary>
    /// Does nothing until the history page exists. The new page is placed under the same parent and
    /// built inactive.
    /// </summary>
    private static void BuildFellowPlayersPage()
    {
        if (_historyPage == null)
            return;

        var pageObject = CreateRectObject("ClimbInfoTracker_FellowPlayersPage", _historyPage.transform.parent);
        StretchToParent(pageObject);
        _fellowPlayersPage = pageObject.gameObject.AddComponent<ClimbHistoryPage>();
        _fellowPlayersPage.ParentPage = _historyPage;
        // Opening the page refreshes it with true. Closing it saves the browse position, so a
        // later language refresh or reopen can restore it.
        _fellowPlayersPage.OnOpened = () => RefreshFellowPlayersPage(true);
        _fellowPlayersPage.OnClosing = () => CaptureFellowPlayersBrowse(null, FellowFocus.Records);
        _fellowPlayersPage.ResolveBackTarget = ResolveFellowPlayersBackTarget;
        CreatePageBackground(pageObject, new Color(0f, 0f, 0f, 0.87f));

        _fellowTitle = CreateText(pageObject, "FellowPlayersTitle", 54f, TextAlignmentOptions.Center);
        _fellowTitle.rectTransform.anchorMin = _fellowTitle.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        _fellowTitle.rectTransform.pivot = new Vector2(0.5f, 1f);
        _fellowTitle.rectTransform.anchoredPosition = new Vector2(0f, -32f);
        _fellowTitle.rectTransform.sizeDelta = new Vector2(900f, 120f);

        _fellowPanel = CreateRectObject("FellowPlayersPanel", pageObject);
        _fellowPanel.anchorMin = _fellowPanel.anchorMax = new Vector2(0.5f, 1f);
        _fellowPanel.pivot = new Vector2(0.5f, 1f);
        _fellowPanel.anchoredPosition = new Vector2(0f, -140f);
        // The panel is 1420 by 840 and hangs 140 units below the page top, under the title.
        _fellowPanel.sizeDelta = new Vector2(1420f, 840f);
        _fellowPanel.gameObject.AddComponent<Image>().color = new Color(0.11f, 0.09f, 0.08f, 0.76f);

        _fellowSummaryText = CreateText(_fellowPanel, "Summary", 24f, TextAlignmentOptions.Center);
        ConfigureTopText(_fellowSummaryText.rectTransform, 60f, -24f, -60f, -64f);
        BuildFellowPlayersSearch(_fellowPanel);
        var divider = CreateRectObject("Divider", _fellowPanel);
        ConfigureTopText(divider, 60f, -132f, -60f, -134f);
        divider.gameObject.AddComponent<Image>().color = new Color(0.78f, 0.63f, 0.35f, 0.9f);
        // The list fills the area between 156 units below the panel top and 84 above its bottom.
        // It is inset 56 on the left and 80 on the right, leaving room for the scrollbar.
        _fellowScroll = CreateDetailsListScroll(_fellowPanel, "FellowPlayers", out _fellowContent);
        var scrollRectTransform = _fellowScroll.GetComponent<RectTransform>();
        StretchToParent(scrollRectTransform);
        scrollRectTransform.offsetMin = new Vector2(56f, 84f);
        scrollRectTransform.offsetMax = new Vector2(-80f, -156f);
        _fellowScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        // The scrollbar uses a 16-unit strip, from 72 to 56 units in from the right edge, with the
        // same vertical span as the list.
        var scrollbarRect = _fellowScroll.verticalScrollbar.GetComponent<RectTransform>();
        scrollbarRect.anchorMin = new Vector2(1f, 0f);
        scrollbarRect.anchorMax = Vector2.one;
        scrollbarRect.offsetMin = new Vector2(-72f, 84f);
        scrollbarRect.offsetMax = new Vector2(-56f, -156f);
        // The empty-state text lies over the list area and is inset further on every side.
        _fellowEmpty = CreateText(_fellowPanel, "Empty", 28f, TextAlignmentOptions.Center);
        StretchToParent(_fellowEmpty.rectTransform);
        _fellowEmpty.rectTransform.offsetMin = new Vector2(120f, 160f);
        _fellowEmpty.rectTransform.offsetMax = new Vector2(-120f, -170f);

        BuildFellowPlayersBackButton();

        pageObject.gameObject.SetActive(false);
    }

    /// <summary>
    /// Rebuilding is allowed: any earlier back button is removed first, so only one exists.
    /// </summary>
    private static void BuildFellowPlayersBackButton()
    {
        if (_fellowPlayersPage == null)
            return;

        if (_fellowBackButton != null)
        {
            // Destroy takes effect only at the end of the frame. Hiding and detaching the button
            // first takes it out of the layout and out of selection at once.
            _fellowBackButton.GameObject.SetActive(false);
            _fellowBackButton.RectTransform.SetParent(null, false);
            UnityEngine.Object.Destroy(_fellowBackButton.GameObject);
        }

        _fellowBackButton = CreateFilterButton(
            _fellowPlayersPage.transform,
            "Back",
            Vector2.zero,
            220f,
            () =>
            {
                // Uses the same back-target logic as the page itself, so clicking Back and
                // pressing the back input behave the same.
                if (_pauseMenuHandler != null)
                    _pauseMenuHandler.TransistionToPage(ResolveFellowPlayersBackTarget(), new SetActivePageTransistion());
            });
        _fellowBackButton.RectTransform.anchorMin = _fellowBackButton.RectTransform.anchorMax = new Vector2(0.5f, 0f);
        _fellowBackButton.RectTransform.pivot = new Vector2(0.5f, 0f);
        _fellowBackButton.RectTransform.anchoredPosition = new Vector2(0f, 36f);
        _fellowBackButton.SetColor(new Color(0.5189f, 0.1297f, 0.1718f));
        // The label comes from the game's own "BACK" text id, so it follows the game's language.
        SetFilterButtonText(_fellowBackButton, GetGameLocalizedText("BACK"));
    }

    private static void BuildFellowPlayersSearch(RectTransform panel)
    {
        var root = CreateRectObject("Search", panel);
        root.anchorMin = root.anchorMax = new Vector2(0f, 1f);
        root.pivot = new Vector2(0f, 1f);
        root.anchoredPosition = new Vector2(60f, -78f);
        // The search box is anchored 60 units in and 78 units below the panel top, between the
        // summary line and the divider.
        root.sizeDelta = new Vector2(760f, RowActionHeight);
        var background = root.gameObject.AddComponent<Image>();
        background.color = new Color(0.23f, 0.28f, 0.42f);
        var viewport = CreateRectObject("Viewport", root);
        StretchToParent(viewport);
        viewport.offsetMin = new Vector2(12f, 3f);
        viewport.offsetMax = new Vector2(-12f, -3f);
        // RectMask2D clips typed text to the viewport, because the text component overflows
        // instead of using an ellipsis.
        viewport.gameObject.AddComponent<RectMask2D>();
        var text = CreateText(viewport, "Text", RowActionFontSize, TextAlignmentOptions.Left);
        StretchToParent(text.rectTransform);
        // Rich text is off, so typed characters such as '<' are shown literally.
        text.richText = false;
        text.overflowMode = TextOverflowModes.Overflow;
        var placeholder = CreateText(viewport, "Placeholder", RowActionFontSize, TextAlignmentOptions.Left);
        StretchToParent(placeholder.rectTransform);
        placeholder.richText = false;
        placeholder.color = new Color(0.88f, 0.84f, 0.76f, 0.7f);

        _fellowSearchField = root.gameObject.AddComponent<TMP_InputField>();
        _fellowSearchField.targetGraphic = background;
        _fellowSearchField.textViewport = viewport;
        _fellowSearchField.textComponent = text;
        _fellowSearchField.placeholder = placeholder;
        _fellowSearchField.lineType = TMP_InputField.LineType.SingleLine;
        // Selecting the field with navigation does not start editing, so focus can pass over it
        // without opening text input.
        _fellowSearchField.shouldActivateOnSelect = false;
        _fellowSearchField.restoreOriginalTextOnEscape = false;
        _fellowSearchField.onValueChanged.AddListener(value =>
        {
            _fellowSearch = value;
            // Clearing _fellowBrowse drops the saved scroll and focus position, which no longer
            // matches the filtered rows. Rows are rebuilt only while the page is visible.
            _fellowBrowse = null;
            if (_fellowPlayersPage != null && _fellowPlayersPage.gameObject.activeInHierarchy)
                RefreshFellowPlayersRows(false);
        });
        // The frame number lets ResolveFellowPlayersBackTarget see that an edit ended this frame,
        // even after the field has lost focus.
        _fellowSearchField.onEndEdit.AddListener(_ => _fellowEditEndedFrame = Time.frameCount);
        _fellowSearchField.onDeselect.AddListener(_ => _fellowEditEndedFrame = Time.frameCount);
    }

    private static void OpenFellowPlayersPage()
    {
        // Does nothing while a player filter is active, or before the page and pause handler
        // exist.
        if (_fellowPlayersPage == null || _pauseMenuHandler == null || _playerFilter != null)
            return;

        // The history page's browse state is captured first and copied. ToList gives the saved
        // record order its own list, separate from later changes to _browseState.
        CaptureBrowseState();
        var previous = _browseState;
        _fellowHistoryScene = SceneManager.GetActiveScene().handle;
        _fellowHistoryBrowse = new BrowseState
        {
            SceneHandle = _fellowHistoryScene,
            AnchorRunId = previous?.AnchorRunId,
            AnchorOffset = previous?.AnchorOffset ?? 0f,
            RecordOrder = previous?.RecordOrder.ToList() ?? [],
            FocusAction = RowAction.FellowPlayers,
        };
        _fellowFocusSearch = true;
        _pauseMenuHandler.TransistionToPage(_fellowPlayersPage, new SetActivePageTransistion());
    }

    /// <summary>
    /// Each back press undoes one layer. An open sort dropdown closes first, then an active search
    /// edit ends, and only after that does the page return to history.
    /// </summary>
    private static UIPage ResolveFellowPlayersBackTarget()
    {
        if (_fellowSortDropdown?.IsExpanded ?? false)
        {
            _fellowSortDropdown.Hide();
            SelectFellowControl(_fellowSortDropdown);
            return _fellowPlayersPage;
        }

        // A search edit that ended in this same frame also keeps the page open, so the back input
        // that ended the edit does not also leave the page.
        if ((_fellowSearchField?.isFocused ?? false) || _fellowEditEndedFrame == Time.frameCount)
        {
            _fellowSearchField?.DeactivateInputField();
            return _fellowPlayersPage;
        }

        // These flags ask the history page to restore the browse state saved on opening and to
        // reset pending focus, before it is returned as the target.
        _playerQueryReturnBrowse = _fellowHistoryBrowse;
        _restorePlayerQueryBrowse = true;
        _resetBrowseOnRefresh = true;
        _pendingFocusRunId = null;
        _pendingToolbarFocus = null;
        return _historyPage;
    }
}
