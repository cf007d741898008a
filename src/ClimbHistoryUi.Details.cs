/*
 * Runs the climb-history details page and keeps the history list's scroll position and focus when
 * its rows are rebuilt. Opening details finds a record by run id and stores it in
 * `_selectedDetailsRecord`. The route, player and map-action sections are then rebuilt from that
 * record, history input is disabled, and the pause menu moves to the details page. Closing stores
 * the run id as pending focus and turns history input back on. `CaptureBrowseState` records the
 * anchor row, the offset inside it, the row order and the focused control, and
 * `RestoreBrowseState` applies them again. When the anchor or focused record has gone,
 * `FindRemainingRunId` falls back to a neighbouring row. The row-text helpers build TextMeshPro
 * rich-text summaries and escape the strings that come from records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.UI;

namespace ClimbInfoTracker;

internal static partial class ClimbHistoryUi
{
    /// <summary>
    /// Passes the selected record's stored map settings to the TerrainRandomiser compatibility
    /// layer. It logs only when that call returns true, and does nothing when no record is
    /// selected.
    /// </summary>
    private static void LoadSelectedMapSettings()
    {
        if (_selectedDetailsRecord == null)
            return;
        if (Compatibility.TerrainRandomiserCompatibility.LoadMapSettings(_selectedDetailsRecord.TerrainRandomiserMapSettingsBrotliBase64))
            Plugin.Logger.LogInfo("Loaded TerrainRandomiser map settings.");
    }

    /// <summary>
    /// Hands the selected record's stored settings and its start time to the compatibility layer. A
    /// null path means nothing was written, so nothing is logged.
    /// </summary>
    private static void SaveSelectedMapSettings()
    {
        if (_selectedDetailsRecord == null)
            return;
        var path = Compatibility.TerrainRandomiserCompatibility.SaveMapSettings(
            _selectedDetailsRecord.TerrainRandomiserMapSettingsBrotliBase64,
            _selectedDetailsRecord.StartedAtUtc);
        if (path != null)
            Plugin.Logger.LogInfo($"Saved TerrainRandomiser map settings to {path}.");
    }

    private static void OpenDetailsPage(string runId)
    {
        // All three UI references are needed: the handler and details page for the transition, and
        // the history page for the return path.
        if (_pauseMenuHandler == null || _historyPage == null || _detailsPage == null)
            return;

        Plugin.Tracker.SnapshotActiveRun();
        var record = Plugin.History.GetRecords()
            .FirstOrDefault(candidate => candidate.RunId == runId);
        // The run id may no longer match any record, for example when it was deleted after the
        // list was built. In that case the list is refreshed instead of opening an empty details
        // page.
        if (record == null)
        {
            Plugin.Logger.LogWarning($"Cannot open climb record details because record '{runId}' no longer exists.");
            RefreshPage();
            return;
        }

        // Assigned before `RefreshDetailsPage`, which reads `_selectedDetailsRecord` and returns
        // early while it is null.
        _selectedDetailsRecord = record;
        RefreshDetailsPage();
        // Keeps the list under the overlay from taking clicks or navigation.
        // `OnDetailsPageClosing` turns it back on.
        SetHistoryInteraction(false);
        _pauseMenuHandler.TransistionToPage(_detailsPage, new OverlayPageTransistion());
    }

    private static void RefreshDetailsPage()
    {
        if (_selectedDetailsRecord == null)
            return;

        // The position of the focused player button is read before `RefreshDetailsPlayers`
        // destroys and recreates the buttons. Focus can then move to the new button at the same
        // position. The value is -1 when no player button is selected.
        var focusedPlayerIndex = DetailPlayerButtons.FindIndex(button =>
            EventSystem.current != null && EventSystem.current.currentSelectedGameObject == button.GameObject);

        SetLocalizedText(_detailsTitleText, ClimbLocalization.Get(ClimbText.Details));
        SetLocalizedText(_detailsRouteEmptyText, ClimbLocalization.Get(ClimbText.NoMapRoute));
        SetLocalizedText(_detailsRouteTitleText, ClimbLocalization.Get(ClimbText.MapRoute));
        SetLocalizedText(_detailsPlayersTitleText, ClimbLocalization.Format(
            ClimbText.OtherPlayers,
            _selectedDetailsRecord.OtherPlayers.Count));
        SetLocalizedText(_detailsPlayersEmptyText, ClimbLocalization.Get(ClimbText.NoOtherPlayers));
        if (_detailsMetadataText != null)
        {
            // `showFullRunId: true` makes `BuildRowText` move the network text from the stats line
            // onto a fourth line of its own.
            _detailsMetadataText.text = BuildRowText(_selectedDetailsRecord, showFullRunId: true);
            ApplyFont(_detailsMetadataText);
        }
        if (_detailsCloseButton != null)
        {
            _detailsCloseButton.SetText(ClimbLocalization.Get(ClimbText.Close));
            ApplyFont(_detailsCloseButton.Text);
        }

        // Sections are filled first and the layout is then rebuilt immediately, so navigation is
        // set up over the new buttons with current sizes.
        RefreshDetailsRoute(_selectedDetailsRecord);
        RefreshDetailsPlayers(_selectedDetailsRecord);
        RefreshDetailsMapActions(_selectedDetailsRecord);
        RebuildDetailsLayout();
        ConfigureDetailsPlayerNavigation();

        // Focus is restored only when the old position still exists and the page is visible. For
        // example, if button index 2 was focused and only two buttons remain, the selection is
        // left alone.
        if (focusedPlayerIndex >= 0 && focusedPlayerIndex < DetailPlayerButtons.Count &&
            _detailsPage != null && _detailsPage.gameObject.activeInHierarchy &&
            EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(DetailPlayerButtons[focusedPlayerIndex].GameObject);
    }

    private static void RefreshDetailsRoute(ClimbRecord record)
    {
        foreach (var row in DetailRouteRows)
        {
            // Unity's `Destroy` runs at the end of the frame, so rows are unparented first.
            // Otherwise the same-frame layout rebuild in `RebuildDetailsLayout` would still count
            // them.
            row.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(row);
        }
        DetailRouteRows.Clear();
        var routeFields = BuildMapBiomeFields(record);
        // An empty route shows the empty-text label and hides the scroll view and its scrollbar.
        var hasRoute = routeFields.Count > 0;
        if (_detailsRouteScrollRect != null)
        {
            _detailsRouteScrollRect.gameObject.SetActive(hasRoute);
            if (_detailsRouteScrollRect.verticalScrollbar != null)
                _detailsRouteScrollRect.verticalScrollbar.gameObject.SetActive(hasRoute);
        }
        if (_detailsRouteEmptyText != null)
            _detailsRouteEmptyText.gameObject.SetActive(!hasRoute);
        // Without a content transform the visibility above is still applied, but no rows are
        // created.
        if (_detailsRouteContent == null)
            return;
        for (var index = 0; index < routeFields.Count; index++)
        {
            var text = CreateText(_detailsRouteContent, $"MapRouteItem_{index + 1}", 22f,
                TextAlignmentOptions.TopLeft);
            // Rich text is off so that route names containing angle brackets are shown literally.
            text.richText = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            text.color = new Color(0.94f, 0.9f, 0.82f, 0.98f);
            text.margin = new Vector4(4f, 4f, 4f, 4f);
            text.text = $"{index + 1}. {routeFields[index]}";
            var layout = text.gameObject.AddComponent<LayoutElement>();
            layout.minHeight = 36f;
            DetailRouteRows.Add(text.gameObject);
            ApplyFont(text);
        }
        // A normalized position of 1 is the top of a Unity ScrollRect, so each refresh starts the
        // list at its first entry.
        if (_detailsRouteScrollRect != null)
            _detailsRouteScrollRect.verticalNormalizedPosition = 1f;
    }

    private static void RefreshDetailsPlayers(ClimbRecord record)
    {
        foreach (var row in DetailPlayerRows)
        {
            row.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(row);
        }
        DetailPlayerRows.Clear();
        // Buttons live inside the rows destroyed above, so the button list is cleared with the
        // rows.
        DetailPlayerButtons.Clear();
        var players = record.OtherPlayers;
        // Counts are looked up later by a (platform, user id) tuple taken from the player query.
        var playerRecordCounts = CountPlayerRecords(players);
        var hasPlayers = players.Count > 0;
        if (_detailsPlayersScrollRect != null)
        {
            _detailsPlayersScrollRect.gameObject.SetActive(hasPlayers);
            if (_detailsPlayersScrollRect.verticalScrollbar != null)
                _detailsPlayersScrollRect.verticalScrollbar.gameObject.SetActive(hasPlayers);
        }
        if (_detailsPlayersEmptyText != null)
            _detailsPlayersEmptyText.gameObject.SetActive(!hasPlayers);
        if (_detailsPlayersContent == null)
            return;
        for (var index = 0; index < players.Count; index++)
        {
            var player = players[index];
            var itemTransform = CreateRectObject($"OtherPlayerItem_{index + 1}", _detailsPlayersContent);
            var layoutGroup = itemTransform.gameObject.AddComponent<HorizontalLayoutGroup>();
            layoutGroup.childAlignment = TextAnchor.UpperLeft;
            layoutGroup.spacing = 8f;
            layoutGroup.childControlWidth = layoutGroup.childControlHeight = true;
            layoutGroup.childForceExpandWidth = layoutGroup.childForceExpandHeight = false;
            var text = CreateText(itemTransform, "PlayerText", RowActionFontSize, TextAlignmentOptions.TopLeft);
            text.richText = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            text.color = new Color(0.94f, 0.9f, 0.82f, 0.98f);
            text.margin = new Vector4(4f, 4f, 4f, 4f);
            var playerName = PlayerIdentityCollector.GetValidDisplayName(player);
            // An empty display name is replaced by the localized "pending" placeholder.
            if (playerName.Length == 0)
                playerName = ClimbLocalization.Get(ClimbText.PlayerNamePending);
            // Each entry is two lines, for example "1. Name" followed by "Platform: id".
            text.text = $"{index + 1}. {playerName}\n{PlayerIdentityCollector.GetDisplayPlatform(player)}: {player.PlatformUserId}";
            var layout = text.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = 0f;
            layout.minHeight = 54f;
            // The text takes all spare width, and the records button next to it is kept at a fixed
            // width.
            layout.flexibleWidth = 1f;
            DetailPlayerRows.Add(itemTransform.gameObject);
            ApplyFont(text);
            // Only players for whom a query can be built get a records button.
            // `DetailPlayerButtons` can therefore be shorter than the row list, and its indices do
            // not match player indices.
            if (TryCreatePlayerQuery(player, out var query))
            {
                // A missing key leaves `recordCount` at 0, so the button still shows a count.
                playerRecordCounts.TryGetValue((query.Platform, query.UserId), out var recordCount);
                var recordsButton = CreateFilterButton(
                    itemTransform,
                    "PlayerRecords",
                    Vector2.zero,
                    112f,
                    () => BeginPlayerQuery(query, false));
                SetFilterButtonText(recordsButton, ClimbLocalization.Format(ClimbText.PlayerRecords, recordCount));
                FitFilterButtonWidth(recordsButton);
                var layoutElement = recordsButton.GameObject.GetComponent<LayoutElement>() ??
                                    recordsButton.GameObject.AddComponent<LayoutElement>();
                // The width fitted to the label becomes both the minimum and preferred width, so
                // the horizontal layout cannot shrink or stretch the button.
                layoutElement.minWidth = layoutElement.preferredWidth = recordsButton.RectTransform.sizeDelta.x;
                layoutElement.minHeight = layoutElement.preferredHeight = RowActionHeight;
                layoutElement.flexibleWidth = layoutElement.flexibleHeight = 0f;
                // The selection helper is given the players scroll rect and the row that holds
                // this button.
                var scrollSelection = recordsButton.GameObject.AddComponent<ClimbHistoryScrollSelection>();
                scrollSelection.Scroll = _detailsPlayersScrollRect;
                scrollSelection.Row = itemTransform;
                DetailPlayerButtons.Add(recordsButton);
            }
        }
        if (_detailsPlayersScrollRect != null)
            _detailsPlayersScrollRect.verticalNormalizedPosition = 1f;
    }

    private static void RefreshDetailsMapActions(ClimbRecord record)
    {
        // Save and load availability are checked independently, so either button can be shown
        // alone.
        var canSave = CanSaveMapSettings(record);
        var canLoad = CanLoadMapSettings(record);
        if (_detailsLoadButton != null)
        {
            _detailsLoadButton.GameObject.SetActive(canLoad);
            _detailsLoadButton.SetText(ClimbLocalization.Get(ClimbText.LoadMapSettings));
            // Load always sits at x = -64. Save sits at +64 beside it, or is centred at 0 when
            // Load is hidden.
            _detailsLoadButton.RectTransform.anchoredPosition = new Vector2(-64f, 16f);
            ApplyFont(_detailsLoadButton.Text);
        }
        if (_detailsSaveButton != null)
        {
            _detailsSaveButton.GameObject.SetActive(canSave);
            _detailsSaveButton.SetText(ClimbLocalization.Get(ClimbText.SaveMapSettings));
            _detailsSaveButton.RectTransform.anchoredPosition = new Vector2(canLoad ? 64f : 0f, 16f);
            ApplyFont(_detailsSaveButton.Text);
        }
    }

    private static void CloseDetailsPage()
    {
        if (_pauseMenuHandler == null || _historyPage == null)
            return;

        // Only the page switch happens here. Cleanup of the selection and input state is in
        // `OnDetailsPageClosing`.
        _pauseMenuHandler.TransistionToPage(_historyPage, new SetActivePageTransistion());
    }

    private static void OnDetailsPageClosing()
    {
        // The run id becomes pending focus, so `RestoreBrowseState` selects that row's Details
        // button once the list is shown again.
        if (_selectedDetailsRecord != null)
            _pendingFocusRunId = _selectedDetailsRecord.RunId;

        SetHistoryInteraction(true);
        if (_historyPage != null)
            _historyPage.gameObject.SetActive(false);
        // Cleared last, because the run id is read from it above.
        _selectedDetailsRecord = null;
    }

    private static void SetHistoryInteraction(bool enabled)
    {
        if (_historyCanvasGroup == null)
            return;

        // Both flags are set together: `interactable` stops navigation and selection, and
        // `blocksRaycasts` stops pointer hits.
        _historyCanvasGroup.interactable = enabled;
        _historyCanvasGroup.blocksRaycasts = enabled;
    }

    private static void FocusDetailsCloseButton()
    {
        if (_detailsCloseButton == null || EventSystem.current == null)
            return;

        // The selection is set only when it differs from the close button, so an already-selected
        // button is not selected again.
        if (EventSystem.current.currentSelectedGameObject != _detailsCloseButton.GameObject)
            EventSystem.current.SetSelectedGameObject(_detailsCloseButton.GameObject);
    }

    private static void CaptureBrowseState()
    {
        // Capture is skipped when the rows belong to another scene or an overlay is open. This
        // keeps focus on overlay controls from overwriting the state recorded while the list was
        // visible.
        if (_rowsContent == null || _rowsScrollRect == null ||
            _rowsSceneHandle != SceneManager.GetActiveScene().handle ||
            (_detailsPage != null && _detailsPage.gameObject.activeSelf) ||
            (_modalPage != null && _modalPage.gameObject.activeSelf) ||
            IsPlayerProfileOpen)
            return;

        // The offset is the content's y position, floored at 0. For example, if `RowHeight` were
        // 80 and the offset 250, `anchorIndex` is 3 and `AnchorOffset` becomes 250 - 240 = 10.
        var offset = Mathf.Max(0f, _rowsContent.anchoredPosition.y);
        var anchorIndex = Rows.Count > 0 ? Mathf.Clamp(Mathf.FloorToInt(offset / RowHeight), 0, Rows.Count - 1) : 0;
        // The previous focus is kept unless the current selection is a toolbar control or a row
        // button.
        var focusRunId = _browseState?.FocusRunId;
        var focusAction = _browseState?.FocusAction ?? RowAction.Back;
        var selected = EventSystem.current != null
            ? EventSystem.current.currentSelectedGameObject
            : null;
        var toolbarAction = GetSelectedToolbarAction(selected);
        if (toolbarAction.HasValue)
        {
            // Toolbar focus has no row, so the run id is dropped.
            focusRunId = null;
            focusAction = toolbarAction.Value;
        }
        else if (selected != null)
        {
            foreach (var row in Rows)
            {
                if (selected == row.DeleteButton.GameObject)
                {
                    focusRunId = row.RunId;
                    focusAction = RowAction.Delete;
                    break;
                }
                // `DetailsButton` can be null, while `DeleteButton` is used without a check.
                if (row.DetailsButton != null && selected == row.DetailsButton.GameObject)
                {
                    focusRunId = row.RunId;
                    focusAction = RowAction.Details;
                    break;
                }
            }
        }

        _browseState = new BrowseState
        {
            SceneHandle = _rowsSceneHandle,
            AnchorRunId = Rows.Count > 0 ? Rows[anchorIndex].RunId : null,
            AnchorOffset = Rows.Count > 0 ? offset - anchorIndex * RowHeight : 0f,
            RecordOrder = Rows.Select(row => row.RunId).ToList(),
            FocusRunId = focusRunId,
            FocusAction = focusAction
        };
    }

    private static void RestoreBrowseState()
    {
        // Scroll position is restored even when the page is hidden. Focus is set only further
        // down, once visibility and overlays have been checked.
        if (_rowsContent == null || _rowsScrollRect == null)
            return;

        var state = _browseState;
        // Resolves the anchor to a row that still exists. With no state or no rows it is null, and
        // the index falls back to 0.
        var anchorRunId = FindRemainingRunId(state?.AnchorRunId, state);
        var anchorIndex = anchorRunId != null
            ? Rows.FindIndex(row => row.RunId == anchorRunId)
            : 0;
        // The same record keeps the same partial offset at its new index. For example, if the
        // anchor moves from index 3 to 2, the result is 2 × 80 + 10 = 170.
        var offset = anchorIndex * RowHeight + (state?.AnchorOffset ?? 0f);
        var rowsMask = _rowsScrollRect.viewport != null
            ? _rowsScrollRect.viewport
            : _rowsScrollRect.GetComponent<RectTransform>();
        const float minimumOffset = 0f;
        // The largest scroll is the content height minus the viewport height, never below 0, so a
        // list shorter than the viewport stays at the top.
        var maximumOffset = Mathf.Max(minimumOffset, _rowsContent.rect.height - rowsMask.rect.height);
        // Stops scroll inertia so the list does not drift away from the position set next.
        _rowsScrollRect.StopMovement();
        _rowsContent.anchoredPosition = new Vector2(
            _rowsContent.anchoredPosition.x,
            Mathf.Clamp(offset, minimumOffset, maximumOffset));
        if (_historyPage == null || !_historyPage.gameObject.activeInHierarchy ||
            (_detailsPage != null && _detailsPage.gameObject.activeSelf) ||
            (_modalPage != null && _modalPage.gameObject.activeSelf))
            return;

        // Priority order: a pending toolbar focus, then the run id left by the closed details page
        // (which means Details), then the captured action, then Back.
        var focusAction = _pendingToolbarFocus ??
                          (_pendingFocusRunId != null ? RowAction.Details : state?.FocusAction ?? RowAction.Back);
        var focusedRunId = FindRemainingRunId(_pendingFocusRunId ?? state?.FocusRunId, state);
        var toolbarTarget = GetToolbarSelectable(focusAction);
        // An interactable toolbar control is used directly. A non-interactable one falls back to
        // the status filter dropdown, and no toolbar match falls back to the back button.
        GameObject target = toolbarTarget != null && toolbarTarget.IsInteractable()
            ? toolbarTarget.gameObject
            : toolbarTarget != null
                ? _statusFilterDropdown?.gameObject
                : _backButton?.GameObject;
        // A row action replaces the toolbar target when its row still exists. Details is used only
        // if that button exists and is active, otherwise Delete.
        if ((focusAction == RowAction.Delete || focusAction == RowAction.Details) &&
            focusedRunId != null && RowsByRunId.TryGetValue(focusedRunId, out var focusedRow))
            target = focusAction == RowAction.Details && focusedRow.DetailsButton != null &&
                focusedRow.DetailsButton.GameObject.activeSelf
                ? focusedRow.DetailsButton.GameObject
                : focusedRow.DeleteButton.GameObject;
        if (EventSystem.current != null && target != null && EventSystem.current.currentSelectedGameObject != target)
            EventSystem.current.SetSelectedGameObject(target);

        // Pending requests are cleared so they apply only once. The state is then captured again
        // so it matches what was just restored.
        _pendingFocusRunId = null;
        _pendingToolbarFocus = null;
        CaptureBrowseState();
    }

    /// <summary>
    /// Returns null when the id is null or there are no rows, and the id itself if its row still
    /// exists. Otherwise it takes the nearest later surviving id in the old order, then the nearest
    /// earlier one, then the first row. For example, with order A, B, C, D and B and C removed, B
    /// resolves to D. If D is also gone, it resolves to A.
    /// </summary>
    private static string FindRemainingRunId(string runId, BrowseState state)
    {
        if (runId == null || Rows.Count == 0)
            return null;
        if (RowsByRunId.ContainsKey(runId))
            return runId;
        if (state != null)
        {
            var originalIndex = state.RecordOrder.IndexOf(runId);
            if (originalIndex >= 0)
            {
                for (var index = originalIndex + 1; index < state.RecordOrder.Count; index++)
                    if (RowsByRunId.ContainsKey(state.RecordOrder[index]))
                        return state.RecordOrder[index];
                for (var index = originalIndex - 1; index >= 0; index--)
                    if (RowsByRunId.ContainsKey(state.RecordOrder[index]))
                        return state.RecordOrder[index];
            }
        }
        return Rows[0].RunId;
    }

    private static void RebuildDetailsLayout()
    {
        // Canvases are updated around the rebuilds, and the inner contents are rebuilt before the
        // page. Sizes are then valid in the same frame for navigation and scroll setup.
        Canvas.ForceUpdateCanvases();
        if (_detailsRouteContent != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(_detailsRouteContent);
        if (_detailsPlayersContent != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(_detailsPlayersContent);
        if (_detailsPage != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(_detailsPage.GetComponent<RectTransform>());
        Canvas.ForceUpdateCanvases();
    }

    private static ClimbHistoryButton CreateDeleteButton(Transform parent, string runId, float rightOffset)
    {
        var button = CreateMenuButton(ClimbLocalization.Get(ClimbText.Delete), parent);
        button.SetColor(new Color(0.5189f, 0.1297f, 0.1718f));
        ConfigureRowActionButtonTransform(button, rightOffset, RowDeleteActionWidth);
        // The run id is captured by the listener, and the page is refreshed so the deleted row
        // disappears.
        button.Button.onClick.AddListener(() =>
        {
            Plugin.Tracker.DeleteRecord(runId);
            RefreshPage();
        });
        button.SetText(ClimbLocalization.Get(ClimbText.Delete));
        ConfigureRowActionButtonText(button);
        return button;
    }

    private static void ConfigureRowActionButtonTransform(ClimbHistoryButton button, float rightOffset, float width)
    {
        // Anchor and pivot sit at the right-middle, so `rightOffset` is the distance from the
        // row's right edge to the button's right edge.
        button.RectTransform.anchorMin = new Vector2(1f, 0.5f);
        button.RectTransform.anchorMax = new Vector2(1f, 0.5f);
        button.RectTransform.pivot = new Vector2(1f, 0.5f);
        button.RectTransform.anchoredPosition = new Vector2(-rightOffset, 0f);
        button.RectTransform.sizeDelta = new Vector2(width, RowActionHeight);
    }

    private static void ConfigureRowActionButtonText(ClimbHistoryButton button)
    {
        var text = button.Text;
        // Auto-sizing is off and text does not wrap, so long labels are cut with an ellipsis
        // inside 4 units of padding on each side.
        text.enableAutoSizing = false;
        text.fontSize = RowActionFontSize;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.rectTransform.anchorMin = Vector2.zero;
        text.rectTransform.anchorMax = Vector2.one;
        text.rectTransform.offsetMin = new Vector2(4f, 0f);
        text.rectTransform.offsetMax = new Vector2(-4f, 0f);
        text.rectTransform.localScale = Vector3.one;
    }

    private static string BuildRowText(ClimbRecord record, bool showFullRunId = false)
    {
        // The output has three lines (date and outcome, stats, context), plus a fourth network
        // line when `showFullRunId` is set.
        var startedAt = $"{FormatDate(record.StartedAtUtc)} | {ClimbLocalization.GetOutcome(record.Outcome)}";
        var networkText = BuildNetworkModeText(record, showFullRunId);
        // An empty network field is passed when the network text will get its own line.
        var statsLine = BuildStatsLine(record, showFullRunId ? "" : networkText);
        var contextLine = BuildContextLine(record);
        var lines = new List<string>(3)
        {
            $"<size=28>{EscapeRichText(startedAt)}</size>",
            $"<size=20><color=#E0D6C2>{EscapeRichText(statsLine)}</color></size>",
            $"<size=20><color=#E0D6C2>{contextLine}</color></size>"
        };
        if (showFullRunId && !string.IsNullOrWhiteSpace(networkText))
            lines.Add($"<size=20><color=#E0D6C2>{EscapeRichText(networkText)}</color></size>");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// `&amp;` is replaced first so the entities added for `&lt;` and `&gt;` are not escaped twice.
    /// For example, "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
    /// </summary>
    private static string EscapeRichText(string value) =>
        value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);

    private static string BuildStatsLine(ClimbRecord record, string network)
    {
        // Negative durations are clamped to 0, and the result uses the invariant culture. For
        // example, 3725 seconds gives "01:02:05".
        var duration = TimeSpan.FromSeconds(Math.Max(0f, record.DurationSeconds)).ToString(
            "hh\\:mm\\:ss",
            System.Globalization.CultureInfo.InvariantCulture);
        var playersLabel = ClimbLocalization.Format(ClimbText.Players, record.PlayerCount);
        return JoinFields(
        [
            duration,
            $"{Mathf.RoundToInt(record.CurrentHeightMeters)} m",
            playersLabel,
            network
        ]);
    }

    private static string BuildContextLine(ClimbRecord record)
    {
        var fields = new List<string>(3)
        {
            EscapeRichText(record.Level),
            EscapeRichText(FormatBiomeName(record.Biome)),
            EscapeRichText(BuildModeText(record))
        };
        // The apocalypse suffix is added to the TFA label. The seed is shown only when True Final
        // Ascent is enabled and has a seed. Apocalypse alone adds just the label, and TFA with no
        // seed and no apocalypse adds nothing.
        if (record.TrueFinalAscentEnabled || record.TFAApocalypseEnabled)
        {
            var tfaLabel = ClimbLocalization.Get(ClimbText.TFASeed);
            if (record.TFAApocalypseEnabled)
                tfaLabel += $" ({ClimbLocalization.Get(ClimbText.ApocalypseMode)})";
            if (record.TrueFinalAscentEnabled && record.TFAMapSeed.HasValue)
                fields.Add(BuildSeedText(tfaLabel, record.TFAMapSeed.Value));
            else if (record.TFAApocalypseEnabled)
                fields.Add(EscapeRichText(tfaLabel));
        }

        // Terrain and PLL seeds are shown only when True Final Ascent is off. A terrain seed also
        // has to be non-negative.
        if (!record.TrueFinalAscentEnabled)
        {
            if (record.TerrainRandomiserEnabled && record.TerrainRandomiserSeed >= 0)
                fields.Add(BuildSeedText(ClimbText.TerrainSeed, record.TerrainRandomiserSeed));
            if (record.PLLMapSeed != null)
                fields.Add(BuildSeedText(ClimbText.PLLSeed, record.PLLMapSeed.Value));
        }
        return JoinFields(fields);
    }

    private static string BuildMapBiomesRowText(ClimbRecord record)
    {
        var routeFields = BuildMapBiomeFields(record);
        // Without a PLL seed or True Final Ascent, the full route is joined. Otherwise it is
        // summarised: no fields gives "", one gives the single form, and more give the count with
        // the first and last names. For example, four fields give 4 with the first and fourth
        // names.
        if (record.PLLMapSeed == null && !record.TrueFinalAscentEnabled)
            return JoinFields(routeFields);
        return routeFields.Count switch
        {
            0 => "",
            1 => ClimbLocalization.Format(ClimbText.RouteSummarySingle, 1, routeFields[0]),
            _ => ClimbLocalization.Format(
                ClimbText.RouteSummaryMultiple,
                routeFields.Count,
                routeFields[0],
                routeFields[^1])
        };
    }

    private static List<string> BuildMapBiomeFields(ClimbRecord record)
    {
        // A null or empty biome list gives an empty list. Otherwise the fields from each map biome
        // are appended in order.
        if (record.MapBiomes == null || record.MapBiomes.Count == 0)
            return [];
        var fields = new List<string>();
        foreach (var mapBiome in record.MapBiomes)
            fields.AddRange(BuildMapBiomeFields(mapBiome));
        return fields;
    }
}
