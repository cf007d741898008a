/*
 * Builds the climb history UI on top of the game's pause menu and refreshes it from stored climb
 * records. BuildOpenButton adds the pause-menu entry that moves to the history page.
 * BuildDetailsPage creates a hidden per-run details page next to that history page. RefreshPage
 * reloads and filters records, rebuilds one row per record (newest first) and restores scroll and
 * focus when the scene is unchanged. Rows, the run-id lookup and the many static UI references are
 * shared state. ResetBuiltUi destroys the built objects and nulls those references so everything
 * can be built again.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ClimbInfoTracker;

internal static partial class ClimbHistoryUi
{
    /// <summary>
    /// Needs both the history page and the pause menu handler. Without them it returns and builds
    /// nothing, leaving _detailsPage null.
    /// </summary>
    private static void BuildDetailsPage()
    {
        if (_historyPage == null || _pauseMenuHandler == null)
        {
            return;
        }

        var detailsGo = new GameObject("ClimbInfoTracker_DetailsPage", typeof(RectTransform));
        // Parents the details page to the history page's own parent, making it a sibling that is
        // stretched over the same area.
        detailsGo.transform.SetParent(_historyPage.transform.parent, false);
        var detailsRect = detailsGo.GetComponent<RectTransform>();
        StretchToParent(detailsRect);
        _detailsPage = detailsGo.AddComponent<ClimbHistoryDetailsPage>();
        _detailsPage.ParentPage = _historyPage;
        // On open, the layout is rebuilt first and controller navigation is wired next. Only then
        // does the close button take focus, so focus starts on a button whose navigation links
        // already exist.
        _detailsPage.OnOpened = () =>
        {
            RebuildDetailsLayout();
            ConfigureDetailsPlayerNavigation();
            FocusDetailsCloseButton();
        };
        _detailsPage.OnClosing = OnDetailsPageClosing;

        var backdrop = CreateRectObject("Backdrop", _detailsPage.transform);
        StretchToParent(backdrop);
        var backdropImage = backdrop.gameObject.AddComponent<Image>();
        // The semi-transparent backdrop is a raycast target, so clicks on the page area outside
        // the panel hit the backdrop instead of the history rows underneath.
        backdropImage.color = new Color(0f, 0f, 0f, 0.62f);
        backdropImage.raycastTarget = true;

        var panel = CreateRectObject("DetailsPanel", _detailsPage.transform);
        // The panel covers the middle 72% of the page on each axis, from 0.14 to 0.86 of the
        // parent.
        panel.anchorMin = new Vector2(0.14f, 0.14f);
        panel.anchorMax = new Vector2(0.86f, 0.86f);
        panel.offsetMin = Vector2.zero;
        panel.offsetMax = Vector2.zero;
        var panelImage = panel.gameObject.AddComponent<Image>();
        panelImage.color = new Color(0.11f, 0.09f, 0.08f, 0.97f);

        // Auto-sizing lets long titles shrink from 38 down to 24 points within the 0.89–0.98 band
        // at the top of the panel.
        _detailsTitleText = CreateText(panel, "DetailsTitle", 38f, TextAlignmentOptions.Center);
        _detailsTitleText.enableAutoSizing = true;
        _detailsTitleText.fontSizeMin = 24f;
        _detailsTitleText.fontSizeMax = 38f;
        _detailsTitleText.rectTransform.anchorMin = new Vector2(0.18f, 0.89f);
        _detailsTitleText.rectTransform.anchorMax = new Vector2(0.82f, 0.98f);
        _detailsTitleText.rectTransform.offsetMin = Vector2.zero;
        _detailsTitleText.rectTransform.offsetMax = Vector2.zero;

        _detailsCloseButton = CreateMenuButton(ClimbLocalization.Get(ClimbText.Close), panel);
        _detailsCloseButton.SetColor(new Color(0.5189f, 0.1297f, 0.1718f));
        // The close button is pinned to the panel's top-right corner by anchors and pivot. It sits
        // 20 units in from the right and 16 down.
        _detailsCloseButton.RectTransform.anchorMin = new Vector2(1f, 1f);
        _detailsCloseButton.RectTransform.anchorMax = new Vector2(1f, 1f);
        _detailsCloseButton.RectTransform.pivot = new Vector2(1f, 1f);
        _detailsCloseButton.RectTransform.anchoredPosition = new Vector2(-20f, -16f);
        _detailsCloseButton.RectTransform.sizeDelta = new Vector2(112f, 46f);
        ConfigureRowActionButtonText(_detailsCloseButton);
        _detailsCloseButton.Button.onClick.AddListener(CloseDetailsPage);

        _detailsMetadataText = CreateText(panel, "DetailsMetadata", 28f, TextAlignmentOptions.TopLeft);
        _detailsMetadataText.richText = true;
        _detailsMetadataText.textWrappingMode = TextWrappingModes.Normal;
        _detailsMetadataText.overflowMode = TextOverflowModes.Overflow;
        _detailsMetadataText.lineSpacing = 4f;
        // The metadata text fills the band from 0.68 to 0.86 of the panel height, inset 36 units
        // on each side. Rich text is on and overflow is allowed, so long metadata can spill past
        // the band.
        _detailsMetadataText.rectTransform.anchorMin = new Vector2(0f, 0.68f);
        _detailsMetadataText.rectTransform.anchorMax = new Vector2(1f, 0.86f);
        _detailsMetadataText.rectTransform.offsetMin = new Vector2(36f, 0f);
        _detailsMetadataText.rectTransform.offsetMax = new Vector2(-36f, 0f);

        var divider = CreateRectObject("DetailsDivider", panel);
        divider.anchorMin = new Vector2(0f, 0.66f);
        divider.anchorMax = new Vector2(1f, 0.66f);
        divider.pivot = new Vector2(0.5f, 0.5f);
        divider.offsetMin = new Vector2(36f, -1f);
        divider.offsetMax = new Vector2(-36f, 1f);
        divider.gameObject.AddComponent<Image>().color = new Color(0.78f, 0.63f, 0.35f, 0.9f);

        // The route column takes the left 62% of the 0.13–0.64 band. The players column takes the
        // rest, and a 2-unit line drawn at x = 0.62 separates them.
        var mapColumn = CreateRectObject("MapRouteColumn", panel);
        mapColumn.anchorMin = new Vector2(0f, 0.13f);
        mapColumn.anchorMax = new Vector2(0.62f, 0.64f);
        mapColumn.offsetMin = new Vector2(36f, 0f);
        mapColumn.offsetMax = new Vector2(-18f, 0f);
        _detailsRouteTitleText = CreateDetailsColumnTitle(mapColumn, "MapRouteTitle");
        _detailsRouteScrollRect = CreateDetailsListScroll(mapColumn, "DetailsRoute", out _detailsRouteContent);
        // The empty-state text gets the same body rect as the list scroll view, so it occupies the
        // same area as the list.
        _detailsRouteEmptyText = CreateText(mapColumn, "MapRouteEmpty", 24f, TextAlignmentOptions.Center);
        _detailsRouteEmptyText.color = new Color(0.88f, 0.84f, 0.76f, 0.92f);
        ConfigureDetailsColumnBody(_detailsRouteEmptyText.rectTransform);

        var columnDivider = CreateRectObject("DetailsColumnDivider", panel);
        columnDivider.anchorMin = new Vector2(0.62f, 0.13f);
        columnDivider.anchorMax = new Vector2(0.62f, 0.64f);
        columnDivider.offsetMin = new Vector2(-1f, 0f);
        columnDivider.offsetMax = new Vector2(1f, 0f);
        columnDivider.gameObject.AddComponent<Image>().color = new Color(0.78f, 0.63f, 0.35f, 0.65f);

        var playersColumn = CreateRectObject("OtherPlayersColumn", panel);
        playersColumn.anchorMin = new Vector2(0.62f, 0.13f);
        playersColumn.anchorMax = new Vector2(1f, 0.64f);
        playersColumn.offsetMin = new Vector2(18f, 0f);
        playersColumn.offsetMax = new Vector2(-36f, 0f);
        _detailsPlayersTitleText = CreateDetailsColumnTitle(playersColumn, "OtherPlayersTitle");
        _detailsPlayersScrollRect = CreateDetailsListScroll(playersColumn, "DetailsPlayers", out _detailsPlayersContent);
        _detailsPlayersEmptyText = CreateText(playersColumn, "OtherPlayersEmpty", 22f, TextAlignmentOptions.Center);
        _detailsPlayersEmptyText.color = new Color(0.88f, 0.84f, 0.76f, 0.92f);
        _detailsPlayersEmptyText.textWrappingMode = TextWrappingModes.Normal;
        ConfigureDetailsColumnBody(_detailsPlayersEmptyText.rectTransform);

        _detailsLoadButton = CreateMenuButton(ClimbLocalization.Get(ClimbText.LoadMapSettings), panel);
        _detailsLoadButton.SetColor(new Color(0.23f, 0.28f, 0.42f));
        // Each footer button is anchored to the panel's bottom edge, 16 units up, at the
        // horizontal fraction set in ConfigureDetailsFooterButton.
        ConfigureDetailsFooterButton(_detailsLoadButton);
        _detailsLoadButton.Button.onClick.AddListener(LoadSelectedMapSettings);

        _detailsSaveButton = CreateMenuButton(ClimbLocalization.Get(ClimbText.SaveMapSettings), panel);
        _detailsSaveButton.SetColor(new Color(0.23f, 0.36f, 0.18f));
        ConfigureDetailsFooterButton(_detailsSaveButton);
        _detailsSaveButton.Button.onClick.AddListener(SaveSelectedMapSettings);

        // The page is hidden until it is opened. OnOpened then does the layout and focus work.
        detailsGo.SetActive(false);
    }

    /// <summary>
    /// The title occupies the top 12% of a column (0.88 to 1). The right inset of 24 matches the
    /// body, which leaves space for the 16-unit scrollbar at the column's right edge.
    /// </summary>
    private static TextMeshProUGUI CreateDetailsColumnTitle(Transform parent, string objectName)
    {
        var text = CreateText(parent, objectName, 24f, TextAlignmentOptions.Left);
        text.color = new Color(0.94f, 0.9f, 0.82f, 0.98f);
        text.rectTransform.anchorMin = new Vector2(0f, 0.88f);
        text.rectTransform.anchorMax = Vector2.one;
        text.rectTransform.offsetMin = new Vector2(4f, 0f);
        text.rectTransform.offsetMax = new Vector2(-24f, 0f);
        return text;
    }

    /// <summary>
    /// The body spans 0 to 0.88 of the column height, directly below the title band. It is inset 4
    /// on the left and 24 on the right. With the scrollbar 16 units wide at the right edge, that
    /// leaves an 8-unit gap between list and scrollbar.
    /// </summary>
    private static void ConfigureDetailsColumnBody(RectTransform rectTransform)
    {
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = new Vector2(1f, 0.88f);
        rectTransform.offsetMin = new Vector2(4f, 0f);
        rectTransform.offsetMax = new Vector2(-24f, 0f);
    }

    /// <summary>
    /// Builds a vertical list whose scroll object is also its own viewport. RectMask2D clips the
    /// rows to the column body.
    /// </summary>
    private static ScrollRect CreateDetailsListScroll(Transform parent, string objectName, out RectTransform content)
    {
        var scrollGo = new GameObject(objectName + "Scroll", typeof(RectTransform), typeof(RectMask2D), typeof(ScrollRect));
        scrollGo.transform.SetParent(parent, false);
        var scrollRectTransform = scrollGo.GetComponent<RectTransform>();
        ConfigureDetailsColumnBody(scrollRectTransform);

        var scroll = scrollGo.GetComponent<ScrollRect>();
        scroll.scrollSensitivity = 50f;
        // Clamped movement with zero elasticity stops scrolling exactly at the content edges, with
        // no bounce.
        scroll.elasticity = 0f;
        scroll.vertical = true;
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.viewport = scrollRectTransform;

        var contentGo = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        contentGo.transform.SetParent(scrollGo.transform, false);
        content = contentGo.GetComponent<RectTransform>();
        // Content is anchored and pivoted at the top, so it grows downward as rows are added. It
        // stays aligned to the top of the viewport.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = Vector2.zero;
        content.offsetMax = Vector2.zero;

        var layout = contentGo.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(4, 12, 4, 4);
        layout.spacing = 6f;
        // The layout group sets each child's width to the content width and each child's height to
        // its preferred height. Rows are not stretched to fill extra space.
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        var fitter = contentGo.GetComponent<ContentSizeFitter>();
        // The fitter sets the content height to the rows' total preferred height. The ScrollRect
        // compares that height with the viewport to get its scroll range.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.content = content;
        // The scrollbar is parented to the column rather than to the scroll object. This keeps it
        // outside the RectMask2D, so it is not clipped.
        scroll.verticalScrollbar = CreateDetailsScrollbar(parent, objectName);
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        return scroll;
    }

    private static Scrollbar CreateDetailsScrollbar(Transform parent, string objectName)
    {
        // The scrollbar's Image is the dark track behind the handle. It spans the same 0–0.88
        // height as the list body and is 16 units wide at the column's right edge.
        var scrollbarGo = new GameObject(objectName + "Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        scrollbarGo.transform.SetParent(parent, false);
        var scrollbarRect = scrollbarGo.GetComponent<RectTransform>();
        scrollbarRect.anchorMin = new Vector2(1f, 0f);
        scrollbarRect.anchorMax = new Vector2(1f, 0.88f);
        scrollbarRect.pivot = new Vector2(1f, 0.5f);
        scrollbarRect.offsetMin = new Vector2(-16f, 0f);
        scrollbarRect.offsetMax = Vector2.zero;
        var track = scrollbarGo.GetComponent<Image>();
        track.color = new Color(0.04f, 0.035f, 0.03f, 0.55f);

        var slidingAreaGo = new GameObject("Sliding Area", typeof(RectTransform));
        slidingAreaGo.transform.SetParent(scrollbarGo.transform, false);
        var slidingArea = slidingAreaGo.GetComponent<RectTransform>();
        StretchToParent(slidingArea);
        // The sliding area is inset 2 units on every side, so the handle never touches the track
        // edges.
        slidingArea.offsetMin = new Vector2(2f, 2f);
        slidingArea.offsetMax = new Vector2(-2f, -2f);

        var handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
        handleGo.transform.SetParent(slidingAreaGo.transform, false);
        var handleRect = handleGo.GetComponent<RectTransform>();
        StretchToParent(handleRect);
        var handle = handleGo.GetComponent<Image>();
        handle.color = new Color(0.78f, 0.63f, 0.35f, 0.95f);

        var scrollbar = scrollbarGo.GetComponent<Scrollbar>();
        // BottomToTop matches a vertical ScrollRect, where a normalized position of 1 means
        // scrolled to the top.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.targetGraphic = handle;
        // Scrollbar moves and sizes the handle through handleRect's anchors, so the stretch
        // applied above is only a starting state.
        scrollbar.handleRect = handleRect;
        return scrollbar;
    }

    private static void ConfigureDetailsFooterButton(ClimbHistoryButton button)
    {
        button.RectTransform.anchorMin = new Vector2(0.31f, 0f);
        button.RectTransform.anchorMax = new Vector2(0.31f, 0f);
        button.RectTransform.pivot = new Vector2(0.5f, 0f);
        button.RectTransform.anchoredPosition = new Vector2(0f, 16f);
        button.RectTransform.sizeDelta = new Vector2(112f, 46f);
        ConfigureRowActionButtonText(button);
    }

    private static void BuildOpenButton()
    {
        // Safe to call repeatedly: an existing open button is kept as is, and the skip is logged.
        if (_openButton != null)
        {
            Plugin.Logger.LogDebug("Skipped climb history open button build because it already exists.");
            return;
        }

        if (_pauseMenuHandler == null || _parentPage == null)
        {
            return;
        }

        // The handler is copied into a local so the click handler keeps using the handler that
        // existed when the button was built.
        var pageHandler = _pauseMenuHandler;
        _openButton = CreateMenuButton(ClimbLocalization.Get(ClimbText.Button), _parentPage.transform);
        _openButton.Button.onClick.AddListener(() =>
        {
            Plugin.Logger.LogDebug($"Climb history button clicked. Before transition: {DescribePageState()}, rows={Rows.Count}, frame={Time.frameCount}.");
            // The history page may not exist yet when the button is clicked. EnsureHistoryPage is
            // asked to provide it, and no transition happens if it reports failure or the page is
            // still null.
            if (!EnsureHistoryPage())
            {
                return;
            }

            if (_historyPage == null)
            {
                return;
            }

            pageHandler.TransistionToPage(_historyPage, new Zorro.UI.SetActivePageTransistion());
        });

        var rect = _openButton.RectTransform;
        // The button is anchored to the bottom centre of its parent page and raised 800 units. It
        // takes the shared pause-menu button width and keeps its current height.
        rect.anchorMin = new Vector2(0.5f, 0f);
        rect.anchorMax = new Vector2(0.5f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.sizeDelta = new Vector2(PauseMenuButtonWidth, rect.sizeDelta.y);
        rect.anchoredPosition = new Vector2(0f, 800f);
    }
    /// <summary>
    /// Tears down built UI so a later build starts from nothing. The history page only loses its
    /// callbacks here and is not destroyed; the details page and every row object are destroyed.
    /// </summary>
    private static void ResetBuiltUi()
    {
        ResetPlayerProfileUi();
        if (_historyPage != null)
        {
            _historyPage.OnClosing = null;
            _historyPage.ResolveBackTarget = null;
        }

        ResetFilterUi();
        ResetPlayerQueryUi();
        ResetFellowPlayersUi();
        // History interaction is switched back on so a stale disabled state does not carry into
        // the next build.
        SetHistoryInteraction(true);

        if (_detailsPage != null)
        {
            UnityEngine.Object.Destroy(_detailsPage.gameObject);
        }

        foreach (var row in Rows)
        {
            if (row.GameObject != null)
            {
                UnityEngine.Object.Destroy(row.GameObject);
            }
        }

        // All cached lists and the run-id lookup are emptied along with the objects they pointed
        // to. This prevents later refreshes from touching destroyed rows.
        Rows.Clear();
        DetailRouteRows.Clear();
        DetailPlayerRows.Clear();
        RowsByRunId.Clear();
        _historyPage = null;
        _detailsPage = null;
        _historyCanvasGroup = null;
        _openButton = null;
        _backButton = null;
        _detailsCloseButton = null;
        _detailsLoadButton = null;
        _detailsSaveButton = null;
        _rowsContent = null;
        _rowsScrollRect = null;
        _rowsDivider = null;
        _detailsRouteContent = null;
        _detailsRouteScrollRect = null;
        _detailsPlayersContent = null;
        _detailsPlayersScrollRect = null;
        _titleText = null;
        _summaryText = null;
        _emptyText = null;
        _detailsTitleText = null;
        _detailsMetadataText = null;
        _detailsRouteTitleText = null;
        _detailsPlayersTitleText = null;
        _detailsRouteEmptyText = null;
        _detailsPlayersEmptyText = null;
        _selectedDetailsRecord = null;
        _pendingFocusRunId = null;
        _browseState = null;
        // -1 is the value the next RefreshPage compares with the active scene handle. If they
        // differ, the old browse state is discarded instead of restored.
        _rowsSceneHandle = -1;
    }

    private static void RefreshPage()
    {
        // Player-query and fellow-player navigation state is checked against the current scene
        // before anything else is rebuilt.
        var activeSceneHandle = SceneManager.GetActiveScene().handle;
        ExpirePlayerQuery(activeSceneHandle);
        ExpireFellowPlayersNavigation(activeSceneHandle);
        // Browse state only survives within the same scene. After a scene change, scroll position
        // and pending focus targets are dropped. In the same scene, the current state is captured
        // only while the page is visible.
        if (_rowsSceneHandle != activeSceneHandle)
        {
            _browseState = null;
            _pendingFocusRunId = null;
            _pendingToolbarFocus = null;
        }
        else if (_historyPage != null && _historyPage.gameObject.activeInHierarchy)
        {
            CaptureBrowseState();
        }

        // A one-shot reset request clears browse state even within the same scene. The flag is
        // consumed here.
        if (_resetBrowseOnRefresh)
        {
            _browseState = null;
            _pendingFocusRunId = null;
            _resetBrowseOnRefresh = false;
        }

        Plugin.Logger.LogDebug(
            "Refreshing climb history page. " +
            $"{DescribePageState()}, rowsContent={DescribeRect(_rowsContent)}, existingRows={Rows.Count}, " +
            $"frame={Time.frameCount}.");

        EnsureFonts();
        // Snapshots the active run before loading records, so the in-progress climb appears in the
        // list. The skip flag suppresses this for exactly one refresh and is always cleared
        // afterwards.
        if (!_skipNextSnapshot)
        {
            Plugin.Tracker.SnapshotActiveRun();
        }

        _skipNextSnapshot = false;
        var records = Plugin.History.GetRecords();
        // The summary uses the filtered count, the total count and the summits among the filtered
        // records. Example: 10 records, 4 matching, 1 of them summited, gives the values 4, 10, 1.
        var filteredRecords = records.Where(MatchesFilters).ToList();
        var summitCount = filteredRecords.Count(record => record.Outcome == ClimbOutcome.Summited);
        Plugin.Logger.LogDebug(
            $"Loaded climb history records for UI. records={records.Count}, " +
            $"summits={summitCount}, language={ClimbLocalization.CurrentCulture.Name}.");

        SetLocalizedText(_titleText, ClimbLocalization.Get(ClimbText.Title));
        SetLocalizedText(_summaryText, ClimbLocalization.Format(ClimbText.Summary, filteredRecords.Count, records.Count, summitCount));
        // The empty message says there is no history at all only when there are zero records. If
        // records exist but none match the filters, it shows the no-matching message.
        SetLocalizedText(_emptyText, ClimbLocalization.Get(records.Count == 0 ? ClimbText.Empty : ClimbText.NoMatchingRecords));
        RefreshFilterControls(filteredRecords);
        if (_openButton != null)
        {
            _openButton.SetText(ClimbLocalization.Get(ClimbText.Button));
            ApplyFont(_openButton.Text);
        }

        if (_backButton != null)
        {
            _backButton.SetText(GetGameLocalizedText("BACK"));
            ApplyFont(_backButton.Text);
        }

        RefreshRows(filteredRecords);
        // The scene handle is recorded only after rows are rebuilt. Together with the check at the
        // top, this ties saved browse state to the scene the rows were built in.
        _rowsSceneHandle = activeSceneHandle;
        // Layout is rebuilt before return state and browse state are restored, so scroll and focus
        // are applied to rows that already have their final sizes.
        RebuildLayout();
        ApplyPlayerQueryReturnState();
        RestoreBrowseState();
        Plugin.Logger.LogDebug(
            "Finished refreshing climb history page. " +
            $"{DescribePageState()}, rowsContent={DescribeRect(_rowsContent)}, renderedRows={Rows.Count}, " +
            $"emptyVisible={_emptyText != null && _emptyText.gameObject.activeInHierarchy}, frame={Time.frameCount}.");
    }

    private static void RefreshRows(IReadOnlyList<ClimbRecord> records)
    {
        if (_rowsContent == null)
        {
            Plugin.Logger.LogWarning($"Cannot refresh climb history rows because rows content is missing. records={records.Count}, frame={Time.frameCount}.");
            return;
        }

        // Each old row is detached before Destroy. Unity destroys objects only at the end of the
        // frame, and without the detach the old rows would stay under the layout group during this
        // frame's rebuild.
        foreach (var row in Rows)
        {
            row.GameObject.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(row.GameObject);
        }

        Rows.Clear();
        RowsByRunId.Clear();

        // Newest first, ordered by parsed start time. The position in this sorted list also sets
        // the alternating row colour.
        var sortedRecords = records
            .OrderByDescending(record => ParseDate(record.StartedAtUtc))
            .ToList();
        if (_emptyText != null)
        {
            _emptyText.gameObject.SetActive(sortedRecords.Count == 0);
        }

        for (var i = 0; i < sortedRecords.Count; i++)
        {
            var row = CreateRow(sortedRecords[i], i);
            row.GameObject.transform.SetParent(_rowsContent, false);
            Rows.Add(row);
            // If two records share a RunId, the later one replaces the earlier in the lookup,
            // while both rows stay in Rows.
            RowsByRunId[row.RunId] = row;
        }
    }

    private static RecordRowView CreateRow(ClimbRecord record, int index)
    {
        var rowGo = new GameObject("ClimbRecordRow", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        var rowImage = rowGo.GetComponent<Image>();
        // Even and odd rows use two slightly different brown tints to make adjacent rows easy to
        // tell apart.
        rowImage.color = index % 2 == 0
            ? new Color(0.2f, 0.15f, 0.11f, 0.72f)
            : new Color(0.16f, 0.12f, 0.09f, 0.72f);
        var layout = rowGo.GetComponent<LayoutElement>();
        // Setting preferred and minimum height to RowHeight gives every row that fixed height
        // inside the vertical layout.
        layout.preferredHeight = RowHeight;
        layout.minHeight = RowHeight;
        var rowRect = rowGo.GetComponent<RectTransform>();
        rowRect.sizeDelta = new Vector2(rowRect.sizeDelta.x, RowHeight);

        var showDetails = ShouldShowDetails(record);
        var text = CreateText(rowGo.transform, "RecordText", 28f, TextAlignmentOptions.TopLeft);
        text.richText = true;
        text.lineSpacing = 6f;
        text.overflowMode = TextOverflowModes.Overflow;
        text.rectTransform.anchorMin = Vector2.zero;
        text.rectTransform.anchorMax = Vector2.one;
        // The record text leaves the bottom 36 units free for the one-line route summary, which
        // sits between 2 and 34 units. On the right it stops before the space reserved for the
        // action buttons.
        text.rectTransform.offsetMin = new Vector2(RowActionRightPadding, 36f);
        text.rectTransform.offsetMax = new Vector2(-CalculateRowActionReservedWidth(showDetails), -8f);
        text.text = BuildRowText(record, false);

        var routeSummary = CreateText(rowGo.transform, "RouteSummaryText", 19f, TextAlignmentOptions.Left);
        routeSummary.richText = false;
        routeSummary.textWrappingMode = TextWrappingModes.NoWrap;
        // The route summary is a single line with no wrapping. Text that is too long is cut with
        // an ellipsis instead of pushing into the record text above.
        routeSummary.overflowMode = TextOverflowModes.Ellipsis;
        routeSummary.color = new Color(0.88f, 0.84f, 0.76f, 0.92f);
        routeSummary.rectTransform.anchorMin = new Vector2(0f, 0f);
        routeSummary.rectTransform.anchorMax = new Vector2(1f, 0f);
        routeSummary.rectTransform.pivot = new Vector2(0.5f, 0f);
        routeSummary.rectTransform.offsetMin = new Vector2(RowActionRightPadding, 2f);
        routeSummary.rectTransform.offsetMax = new Vector2(-CalculateRowActionReservedWidth(showDetails), 34f);
        routeSummary.text = BuildMapBiomesRowText(record);

        var deleteButton = CreateDeleteButton(rowGo.transform, record.RunId, RowActionRightPadding);
        ApplyFont(text);
        ApplyFont(routeSummary);
        ApplyFont(deleteButton.Text);

        ClimbHistoryButton? detailsButton = null;
        if (showDetails)
        {
            // The details button sits 124 units from the right edge, to the left of the delete
            // button, which uses RowActionRightPadding.
            detailsButton = CreateDetailsButton(rowGo.transform, record.RunId, 124f);
            ApplyFont(detailsButton.Text);
        }

        // Selecting a row's button scrolls the row into view, for controller navigation.
        foreach (var button in new[] { deleteButton, detailsButton })
        {
            if (button != null)
            {
                // The null check covers rows without a details button. Each button that exists
                // gets the rows scroll rect and its own row rect.
                var selection = button.GameObject.AddComponent<ClimbHistoryScrollSelection>();
                selection.Scroll = _rowsScrollRect;
                selection.Row = rowRect;
            }
        }

        return new RecordRowView(record.RunId, rowGo, deleteButton, detailsButton);
    }

    /// <summary>
    /// A row shows a details button only if the record has something the details page can show.
    /// That means a multiplayer run (exact string match on "Multiplayer"), either final-ascent
    /// flag, a stored map seed, or the terrain randomiser.
    /// </summary>
    private static bool ShouldShowDetails(ClimbRecord record)
    {
        return record.NetworkMode == "Multiplayer"
            || record.TrueFinalAscentEnabled
            || record.TFAApocalypseEnabled
            || record.PLLMapSeed.HasValue
            || record.TerrainRandomiserEnabled;
    }

    /// <summary>
    /// Right-side width kept clear of row text: 140 for the delete button alone. With a details
    /// button it is 140 + 94 = 234.
    /// </summary>
    private static float CalculateRowActionReservedWidth(bool showDetails)
    {
        const float deleteButtonWidth = 140f;
        const float detailsButtonWidth = 94f;
        var width = deleteButtonWidth;
        if (showDetails)
        {
            width += detailsButtonWidth;
        }

        return width;
    }

    /// <summary>
    /// Saving needs the terrain-randomiser compatibility to be loaded and a non-blank stored map
    /// settings string on the record.
    /// </summary>
    private static bool CanSaveMapSettings(ClimbRecord record)
    {
        return Compatibility.TerrainRandomiserCompatibility.Loaded
            && !string.IsNullOrWhiteSpace(record.TerrainRandomiserMapSettingsBrotliBase64);
    }

    /// <summary>
    /// Loading adds one more condition to those for saving: the active scene must be named
    /// "Airport".
    /// </summary>
    private static bool CanLoadMapSettings(ClimbRecord record)
    {
        return CanSaveMapSettings(record) && SceneManager.GetActiveScene().name == "Airport";
    }
    private static ClimbHistoryButton CreateDetailsButton(Transform parent, string runId, float rightOffset)
    {
        var button = CreateMenuButton(ClimbLocalization.Get(ClimbText.Details), parent);
        button.SetColor(new Color(0.23f, 0.28f, 0.42f));
        ConfigureRowActionButtonTransform(button, rightOffset, RowDetailsActionWidth);
        // The click handler captures the row's run id and opens the details page for that specific
        // record.
        button.Button.onClick.AddListener(() => OpenDetailsPage(runId));
        button.SetText(ClimbLocalization.Get(ClimbText.Details));
        ConfigureRowActionButtonText(button);
        return button;
    }
}
