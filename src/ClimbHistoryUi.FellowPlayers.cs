/*
 * Builds the fellow-players page of the climb history UI and holds the record filters used by the
 * history list. AggregateFellowPlayers folds every history record's other players into one summary
 * per platform and user ID. RefreshFellowPlayersRows then filters those summaries by the search
 * text, sorts them, creates a row with two action buttons for each, and wires explicit navigation.
 * Before leaving, CaptureFellowPlayersBrowse stores the scroll anchor row, offset, row order and
 * focused control, and RestoreFellowPlayersBrowse uses them after a rebuild. That saved state is
 * tied to the active scene handle and dropped when the scene changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ClimbInfoTracker
{
    internal static partial class ClimbHistoryUi
    {
        /// <summary>
        /// Full rebuild of the page. It first drops query and browse state that belongs to another
        /// scene, then re-aggregates summaries, recreates the sort dropdown with freshly localized
        /// labels, and finally rebuilds the rows with focus restore enabled.
        /// </summary>
        private static void RefreshFellowPlayersPage(bool snapshot)
        {
            // The scene handle is the key that decides whether stored query and browse state are
            // still valid.
            var scene = (int)SceneManager.GetActiveScene().handle;
            ExpirePlayerQuery(scene);
            ExpireFellowPlayersNavigation(scene);
            if (snapshot) Plugin.Tracker.SnapshotActiveRun();
            AggregateFellowPlayers();
            SetLocalizedText(_fellowTitle, ClimbLocalization.Get(ClimbText.FellowPlayers));
            BuildFellowPlayersBackButton();

            if (_fellowSearchField != null)
            {
                // Puts the stored search text back without raising the field's change event.
                _fellowSearchField.SetTextWithoutNotify(_fellowSearch);
                ApplyFont(_fellowSearchField.textComponent);
                SetLocalizedText(_fellowSearchField.placeholder as TMP_Text,
                    ClimbLocalization.Get(ClimbText.SearchFellowPlayers));
            }
            if (_fellowSortDropdown != null)
            {
                // Destroy only takes effect at the end of the frame, so the old dropdown is first
                // hidden, deactivated and detached to keep it out of this frame's layout and
                // navigation.
                _fellowSortDropdown.Hide();
                _fellowSortDropdown.gameObject.SetActive(false);
                _fellowSortDropdown.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(_fellowSortDropdown.gameObject);
            }
            if (_fellowPanel != null)
            {
                // Choosing a sort discards the browse state, so the rebuilt list starts at the
                // top. The rebuild itself is deferred to a coroutine.
                _fellowSortDropdown = CreateFilterDropdown(_fellowPanel, "Sort",
                    ClimbLocalization.Get(ClimbText.SortBy),
                    new List<string>
                    {
                        ClimbLocalization.Get(ClimbText.MostRecent),
                        ClimbLocalization.Get(ClimbText.RecordCount),
                    },
                    (int)_fellowSort,
                    index =>
                    {
                        _fellowSort = (FellowSort)index;
                        _fellowBrowse = null;
                        _fellowPlayersPage?.StartCoroutine(RefreshFellowPlayersAfterSort());
                    });
                var sortRect = _fellowSortDropdown.GetComponent<RectTransform>();
                // Pins the dropdown to the panel's top-right corner, 80 units in from the right
                // and 78 down.
                sortRect.anchorMin = sortRect.anchorMax = Vector2.one;
                sortRect.pivot = new Vector2(1f, 1f);
                sortRect.anchoredPosition = new Vector2(-80f, -78f);
            }
            RefreshFellowPlayersRows(true);
        }

        /// <summary>
        /// Waits one frame and then rebuilds the rows from the summaries already in memory, without
        /// restoring focus. It returns focus to the dropdown only if the page is still active by
        /// then.
        /// </summary>
        private static System.Collections.IEnumerator RefreshFellowPlayersAfterSort()
        {
            // Rebuild once, after its selection callback has run, without reloading data.
            yield return null;
            if (_fellowPlayersPage != null && _fellowPlayersPage.gameObject.activeInHierarchy)
            {
                RefreshFellowPlayersRows(false);
                SelectFellowControl(_fellowSortDropdown);
            }
        }

        /// <summary>
        /// One summary per "platform:userId" key, compared ordinally. Count is the number of
        /// records the player appears in: countedInRun is cleared for each record, so repeats
        /// inside one record add only 1. LatestDate is the newest record date. DisplayName is the
        /// name from the newest record; on equal dates the ordinally smaller name wins. For
        /// example, "Bo" at time t and "Al" at the same t gives "Al". A later record naming "Bo"
        /// then gives "Bo".
        /// </summary>
        private static void AggregateFellowPlayers()
        {
            var summariesByKey = new Dictionary<string, FellowSummary>(StringComparer.Ordinal);
            var countedInRun = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in Plugin.History.GetRecords())
            {
                var date = ParseDate(record.StartedAtUtc);
                countedInRun.Clear();
                foreach (var player in record.OtherPlayers)
                {
                    // Players for whom no query can be built are skipped and appear in no summary.
                    if (!TryCreatePlayerQuery(player, out var query)) continue;
                    var key = query.Platform + ":" + query.UserId;
                    if (!summariesByKey.TryGetValue(key, out var summary))
                    {
                        summary = new FellowSummary
                        {
                            Platform = query.Platform,
                            UserId = query.UserId,
                            DisplayPlatform = query.DisplayPlatform,
                        };
                        summariesByKey.Add(key, summary);
                    }
                    if (countedInRun.Add(key)) summary.Count++;
                    if (date > summary.LatestDate) summary.LatestDate = date;
                    // Empty names are never stored and never replace a known name.
                    if (query.DisplayName.Length > 0)
                    {
                        summary.Names.Add(query.DisplayName);
                        if (summary.DisplayName.Length == 0 ||
                            date > summary.NameDate ||
                            (date == summary.NameDate &&
                             string.CompareOrdinal(query.DisplayName, summary.DisplayName) < 0))
                        {
                            summary.DisplayName = query.DisplayName;
                            summary.NameDate = date;
                        }
                    }
                }
            }
            // The list is fully replaced on each call. Dictionary order does not matter because
            // the rows are sorted later.
            FellowSummaries.Clear();
            FellowSummaries.AddRange(summariesByKey.Values);
        }

        /// <summary>
        /// Case-insensitive ordinal substring test. An empty search matches any text, because
        /// IndexOf of "" returns 0.
        /// </summary>
        private static bool FellowTextMatches(string text, string search)
        {
            return text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns null when the search is empty or when the ID or current name already matches. So
        /// an alias is reported only when an older name alone caused the match. Among several
        /// matching names it picks the first case-insensitively, then ordinally, so the choice does
        /// not change between rebuilds.
        /// </summary>
        private static string MatchingHistoricalName(FellowSummary summary, string search)
        {
            if (search.Length == 0 || FellowTextMatches(summary.UserId, search) ||
                FellowTextMatches(summary.DisplayName, search)) return null;
            return summary.Names.Where(name => FellowTextMatches(name, search))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(name => name, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// Destroys and recreates every row. It reads the summaries built by AggregateFellowPlayers
        /// and does not reload history.
        /// </summary>
        private static void RefreshFellowPlayersRows(bool restoreFocus)
        {
            if (_fellowContent == null || _fellowScroll == null) return;
            foreach (var row in FellowRows)
            {
                row.Rect.gameObject.SetActive(false);
                row.Rect.SetParent(null, false);
                UnityEngine.Object.Destroy(row.Rect.gameObject);
            }
            FellowRows.Clear();
            // Trimmed, so "  bo " searches for "bo" and a search of only spaces shows every
            // player.
            var search = _fellowSearch.Trim();
            // Contains-match both stored IDs and every known display name (old and new).
            var filtered = FellowSummaries.Where(summary =>
                search.Length == 0 || FellowTextMatches(summary.UserId, search) ||
                FellowTextMatches(summary.DisplayName, search) ||
                MatchingHistoricalName(summary, search) != null);
            // Record-count sort orders by count and then by newest record, both descending.
            // Otherwise the newest record comes first. Either way, ties fall back to platform and
            // then user ID, ordinally.
            var ordered = _fellowSort == FellowSort.RecordCount
                ? filtered.OrderByDescending(summary => summary.Count)
                    .ThenByDescending(summary => summary.LatestDate)
                : filtered.OrderByDescending(summary => summary.LatestDate);
            foreach (var summary in ordered.ThenBy(summary => summary.Platform, StringComparer.Ordinal)
                         .ThenBy(summary => summary.UserId, StringComparer.Ordinal))
            {
                CreateFellowPlayersRow(summary, search);
            }
            // The summary shows the number of rows shown against the number of players known.
            SetLocalizedText(_fellowSummaryText,
                ClimbLocalization.Format(ClimbText.FellowPlayersSummary, FellowRows.Count,
                    FellowSummaries.Count));
            // The empty text says no fellow players when nothing was aggregated and no matches
            // otherwise. It is only visible when no row was created.
            SetLocalizedText(_fellowEmpty,
                ClimbLocalization.Get(FellowSummaries.Count == 0
                    ? ClimbText.NoFellowPlayers
                    : ClimbText.NoMatchingPlayers));
            if (_fellowEmpty != null) _fellowEmpty.gameObject.SetActive(FellowRows.Count == 0);
            // Records which scene these rows were built in; CaptureFellowPlayersBrowse refuses to
            // run for rows from any other scene.
            _fellowRowsScene = (int)SceneManager.GetActiveScene().handle;
            // Layout must be final before navigation is assigned and row bounds are read.
            Canvas.ForceUpdateCanvases();
            // Navigation setup and the scroll restore below both read row bounds, which are stale
            // until this rebuild has run.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_fellowContent);
            Canvas.ForceUpdateCanvases();
            ConfigureFellowPlayersNavigation();
            RestoreFellowPlayersBrowse(restoreFocus);
        }

        /// <summary>
        /// Row background colours alternate by the number of rows already added. The text has three
        /// lines: name, platform with ID, and latest record, plus a fourth when a historical name
        /// caused the match.
        /// </summary>
        private static void CreateFellowPlayersRow(FellowSummary summary, string search)
        {
            var rect = CreateRectObject("FellowPlayer", _fellowContent);
            rect.gameObject.AddComponent<Image>().color = FellowRows.Count % 2 == 0
                ? new Color(0.20f, 0.15f, 0.11f, 0.72f) : new Color(0.16f, 0.12f, 0.09f, 0.72f);
            // Explicit width growth only. Never force-expand both axes; the text
            // element owns the row height and grows vertically for detail rows.
            var layout = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(16, 16, 8, 8);
            layout.spacing = 16f; layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            var text = CreateText(rect, "Identity", 22f, TextAlignmentOptions.TopLeft);
            // Rich text is off so that tags inside player names show as typed.
            text.richText = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            var name = PlayerQueryName(summary.ToQuery());
            // Shows a dash for a summary with no usable date; otherwise local time in a fixed
            // invariant format.
            var latest = summary.LatestDate == DateTimeOffset.MinValue ? "—"
                : summary.LatestDate.ToLocalTime()
                    .ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            text.text = name + "\n" + summary.DisplayPlatform + ": " + summary.UserId + "\n" +
                ClimbLocalization.Format(ClimbText.LatestRecord, latest);
            var alias = MatchingHistoricalName(summary, search);
            if (alias != null) text.text += "\n" + ClimbLocalization.Format(ClimbText.HistoricalNameMatch, alias);
            var textLayout = text.gameObject.AddComponent<LayoutElement>();
            // The text takes all spare width and at least 84 units of height. The buttons keep
            // their own fixed sizes.
            textLayout.minWidth = 0f; textLayout.flexibleWidth = 1f; textLayout.minHeight = 84f;
            var detailsButton = CreateFellowRowAction(rect, "PlayerDetails",
                ClimbLocalization.Get(ClimbText.PlayerDetails), () =>
                {
                    OpenPlayerProfile(summary.ToQuery(), true);
                });
            var recordsButton = CreateFellowRowAction(rect, "PlayerRecords",
                ClimbLocalization.Format(ClimbText.PlayerRecords, summary.Count), () =>
                {
                    // Saves the browse state with this row as the Records focus before the query
                    // opens, so coming back lands on this row's records button.
                    CaptureFellowPlayersBrowse(summary.Key, FellowFocus.Records);
                    BeginPlayerQuery(summary.ToQuery(), true);
                });
            FellowRows.Add(new FellowRow
            {
                Key = summary.Key,
                Rect = rect,
                Button = recordsButton,
                DetailsButton = detailsButton,
            });
        }

        /// <summary>
        /// After the button's width is fitted to its label, that width and RowActionHeight become
        /// both minimum and preferred, with no flexible growth. This stops the row's layout group,
        /// which controls child sizes, from stretching or squeezing the button. The
        /// scroll-selection component is given this page's scroll rect and the row.
        /// </summary>
        private static ClimbHistoryButton CreateFellowRowAction(RectTransform rect, string name,
            string label, Action onClick)
        {
            var button = CreateFilterButton(rect, name, Vector2.zero, 112f, onClick);
            SetFilterButtonText(button, label);
            FitFilterButtonWidth(button);
            var layoutElement = button.GameObject.GetComponent<LayoutElement>() ??
                button.GameObject.AddComponent<LayoutElement>();
            layoutElement.minWidth = layoutElement.preferredWidth = button.RectTransform.sizeDelta.x;
            layoutElement.minHeight = layoutElement.preferredHeight = RowActionHeight;
            layoutElement.flexibleWidth = layoutElement.flexibleHeight = 0f;
            var scrollSelection = button.GameObject.AddComponent<ClimbHistoryScrollSelection>();
            scrollSelection.Scroll = _fellowScroll;
            scrollSelection.Row = rect;
            return button;
        }

        /// <summary>
        /// Does nothing when no rows exist, when the rows were built in another scene, or while a
        /// player profile is open. A key passed in sets the focus directly. Otherwise the focus
        /// comes from the currently selected object. If that object matches no known control, the
        /// previous focus and key stay.
        /// </summary>
        private static void CaptureFellowPlayersBrowse(string focusedKey = null,
            FellowFocus focusedAction = FellowFocus.Records)
        {
            if (_fellowScroll == null || _fellowContent == null ||
                _fellowRowsScene != (int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle ||
                IsPlayerProfileOpen) return;
            var selected = EventSystem.current?.currentSelectedGameObject;
            var focus = _fellowBrowse?.Focus ?? FellowFocus.Search;
            var focusKey = focusedKey ?? _fellowBrowse?.FocusKey;
            if (focusedKey != null) focus = focusedAction;
            else if (selected == _fellowSearchField?.gameObject) focus = FellowFocus.Search;
            else if (selected == _fellowSortDropdown?.gameObject) focus = FellowFocus.Sort;
            else if (selected == _fellowBackButton?.GameObject) focus = FellowFocus.Back;
            else if (selected == _fellowScroll.verticalScrollbar?.gameObject) focus = FellowFocus.Scrollbar;
            else if (selected != null)
            {
                var remembered = FellowRows.FirstOrDefault(candidate =>
                    candidate.Button.GameObject == selected || candidate.DetailsButton.GameObject == selected);
                if (remembered != null)
                {
                    focusKey = remembered.Key;
                    focus = selected == remembered.DetailsButton.GameObject
                        ? FellowFocus.PlayerDetails : FellowFocus.Records;
                }
            }
            // The anchor is the first row, in display order, whose bottom edge lies below the
            // viewport top, meaning the topmost row not fully scrolled past. Offset is how far
            // that row's top sits above the viewport top. A row whose top is 30 units above the
            // edge gives an offset of 30.
            var first = FellowRows.FirstOrDefault(row => RectTransformUtility
                .CalculateRelativeRectTransformBounds(_fellowScroll.viewport, row.Rect).min.y <
                _fellowScroll.viewport.rect.yMax);
            var offset = first == null ? 0f : RectTransformUtility
                .CalculateRelativeRectTransformBounds(_fellowScroll.viewport, first.Rect).max.y -
                _fellowScroll.viewport.rect.yMax;
            _fellowBrowse = new FellowBrowseState
            {
                SceneHandle = _fellowRowsScene,
                Anchor = first?.Key,
                Offset = offset,
                Order = FellowRows.Select(row => row.Key).ToList(),
                FocusKey = focusKey,
                Focus = focus,
            };
        }

        /// <summary>
        /// Returns null when there is no key or no rows. If the row is gone, it walks the stored
        /// order: first the rows after the old position, then the rows before it, nearest first.
        /// With order [A,B,C,D] and C removed it tries D, then B, then A. If nothing matches, or
        /// the key was never in the order, it returns the first row.
        /// </summary>
        private static FellowRow FindRemainingFellow(string key)
        {
            if (key == null || FellowRows.Count == 0) return null;
            var found = FellowRows.FirstOrDefault(candidate => candidate.Key == key);
            if (found != null) return found;
            var order = _fellowBrowse?.Order;
            var index = order?.IndexOf(key) ?? -1;
            if (order != null && index >= 0)
            {
                // Prefer the row below, then above; never leave a dead target.
                foreach (var candidate in order.Skip(index + 1).Concat(order.Take(index).Reverse()))
                {
                    found = FellowRows.FirstOrDefault(item => item.Key == candidate);
                    if (found != null) return found;
                }
            }
            return FellowRows[0];
        }

        private static void RestoreFellowPlayersBrowse(bool restoreFocus)
        {
            if (_fellowScroll == null || _fellowContent == null) return;
            // Stops scroll inertia so it cannot move the content after the position is set.
            _fellowScroll.StopMovement();
            // The anchor row is found by key and continues in the stored sorted
            // order if that row is gone.
            var anchor = FindRemainingFellow(_fellowBrowse?.Anchor);
            var position = 0f;
            if (anchor != null)
            {
                var anchorBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    _fellowScroll.viewport, anchor.Rect);
                var shift = anchorBounds.max.y - _fellowScroll.viewport.rect.yMax;
                // Shift is where the anchor's top now sits relative to the viewport top. Suppose
                // the content is at 0 and the anchor's top is 400 below the edge, so shift is
                // -400. With a stored offset of 30, the position becomes 0 + 30 + 400 = 430, which
                // puts the anchor back 30 above the edge. With no anchor the position stays 0, the
                // top of the list.
                position = _fellowContent.anchoredPosition.y + (_fellowBrowse?.Offset ?? 0f) - shift;
            }
            // Clamped between 0 and the overflow of the content past the viewport; content shorter
            // than the viewport always sits at 0.
            _fellowContent.anchoredPosition = new Vector2(_fellowContent.anchoredPosition.x,
                Mathf.Clamp(position, 0f,
                    Mathf.Max(0f, _fellowContent.rect.height - _fellowScroll.viewport.rect.height)));
            if (!restoreFocus) return;
            Selectable target;
            // A pending search-focus request overrides the saved focus. It is cleared only on this
            // path, so a call with restoreFocus false leaves it set.
            var focus = _fellowFocusSearch ? FellowFocus.Search : _fellowBrowse?.Focus ?? FellowFocus.Search;
            switch (focus)
            {
                case FellowFocus.Sort: target = _fellowSortDropdown; break;
                case FellowFocus.Back: target = _fellowBackButton?.Button; break;
                case FellowFocus.Scrollbar: target = _fellowScroll.verticalScrollbar; break;
                case FellowFocus.Records:
                    // With no rows left, focus for either row action falls back to the back
                    // button.
                    target = FindRemainingFellow(_fellowBrowse?.FocusKey)?.Button.Button ?? _fellowBackButton?.Button;
                    break;
                case FellowFocus.PlayerDetails:
                    target = FindRemainingFellow(_fellowBrowse?.FocusKey)?.DetailsButton.Button ?? _fellowBackButton?.Button;
                    break;
                default: target = _fellowSearchField; break;
            }
            SelectFellowControl(target);
            _fellowFocusSearch = false;
        }

        /// <summary>
        /// Selects only when the control differs from the current selection, so an already selected
        /// control is not selected again.
        /// </summary>
        private static void SelectFellowControl(Selectable control)
        {
            if (control != null && EventSystem.current != null &&
                EventSystem.current.currentSelectedGameObject != control.gameObject)
                EventSystem.current.SetSelectedGameObject(control.gameObject);
        }

        /// <summary>
        /// First links every control into one loop: search, sort, each row's details then records
        /// button, scrollbar, back. Up and left go to the previous control and down and right to
        /// the next, wrapping around, so back moves down to search. The row buttons are then
        /// relinked. Up and down stay in the same column. The top row moves up to the sort
        /// dropdown, or search when there is none. The bottom row moves down to the scrollbar, or
        /// back. Left and right switch between the row's two buttons.
        /// </summary>
        private static void ConfigureFellowPlayersNavigation()
        {
            var controls = new List<Selectable>();
            if (_fellowSearchField != null) controls.Add(_fellowSearchField);
            if (_fellowSortDropdown != null) controls.Add(_fellowSortDropdown);
            foreach (var row in FellowRows)
            {
                controls.Add(row.DetailsButton.Button);
                controls.Add(row.Button.Button);
            }
            if (_fellowScroll?.verticalScrollbar != null) controls.Add(_fellowScroll.verticalScrollbar);
            if (_fellowBackButton != null) controls.Add(_fellowBackButton.Button);
            for (var i = 0; i < controls.Count; i++)
                controls[i].navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = controls[(i + controls.Count - 1) % controls.Count],
                    selectOnDown = controls[(i + 1) % controls.Count],
                    selectOnLeft = controls[(i + controls.Count - 1) % controls.Count],
                    selectOnRight = controls[(i + 1) % controls.Count],
                };
            for (var i = 0; i < FellowRows.Count; i++)
            {
                var row = FellowRows[i];
                var filters = _fellowSortDropdown ?? (Selectable)_fellowSearchField;
                var fallback = _fellowScroll?.verticalScrollbar ?? (Selectable)_fellowBackButton?.Button;
                // Horizontal partner switches local detail/filtered-record action.
                row.DetailsButton.Button.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = i > 0 ? FellowRows[i - 1].DetailsButton.Button : filters,
                    selectOnDown = i + 1 < FellowRows.Count ? FellowRows[i + 1].DetailsButton.Button : fallback,
                    selectOnLeft = row.Button.Button,
                    selectOnRight = row.Button.Button,
                };
                row.Button.Button.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = i > 0 ? FellowRows[i - 1].Button.Button : filters,
                    selectOnDown = i + 1 < FellowRows.Count ? FellowRows[i + 1].Button.Button : fallback,
                    selectOnLeft = row.DetailsButton.Button,
                    selectOnRight = row.DetailsButton.Button,
                };
            }
        }

        // Browse state is only retained for the scene it was captured in.
        private static void ExpireFellowPlayersNavigation(int scene)
        {
            // Browse state from another scene is dropped. Within the same scene it survives page
            // refreshes.
            if (_fellowBrowse != null && _fellowBrowse.SceneHandle != scene) _fellowBrowse = null;
            // History browse state is cleared only when the scene handle changes, and the new
            // handle is stored for the next comparison.
            if (_fellowHistoryScene != scene)
            {
                // Clear the downstream history browse state only from a previous scene.
                _fellowHistoryBrowse = null;
                _fellowHistoryScene = scene;
            }
        }

        /// <summary>
        /// Tears the page down. Callbacks are unhooked before the deferred Destroy and every cached
        /// reference is nulled. A rows scene of -1 makes CaptureFellowPlayersBrowse return early
        /// until rows are built again. The search text is kept as well.
        /// </summary>
        private static void ResetFellowPlayersUi()
        {
            ExpireFellowPlayersNavigation((int)UnityEngine.SceneManagement.SceneManager
                .GetActiveScene().handle);
            if (_fellowPlayersPage != null)
            {
                _fellowPlayersPage.OnClosing = null;
                _fellowPlayersPage.OnOpened = null;
                _fellowPlayersPage.ResolveBackTarget = null;
                UnityEngine.Object.Destroy(_fellowPlayersPage.gameObject);
            }
            FellowRows.Clear();
            FellowSummaries.Clear();
            _fellowPlayersPage = null;
            _fellowTitle = _fellowSummaryText = _fellowEmpty = null;
            _fellowSearchField = null;
            _fellowSortDropdown = null;
            _fellowBackButton = null;
            _fellowPanel = _fellowContent = null;
            _fellowScroll = null;
            _fellowRowsScene = -1;
            _fellowEditEndedFrame = -1;
            _fellowFocusSearch = false;
            // Current in-memory sort is preserved.
        }

        /// <summary>
        /// TFA flags take priority, then a present PLL seed, then the randomiser flag. A record
        /// with both a PLL seed and TFA enabled counts as TFA.
        /// </summary>
        private static MapSource GetMapSource(ClimbRecord record)
        {
            if (record.TrueFinalAscentEnabled || record.TFAApocalypseEnabled) return MapSource.TFA;
            if (record.PLLMapSeed != null) return MapSource.PLL;
            return !record.TerrainRandomiserEnabled ? MapSource.Vanilla : MapSource.TerrainRandomiser;
        }

        /// <summary>
        /// Every active filter must pass. A null outcome filter or the All map source lets any
        /// record through. The player filter needs at least one other player whose platform and
        /// user ID match.
        /// </summary>
        private static bool MatchesFilters(ClimbRecord record)
        {
            if (_outcomeFilter != null && record.Outcome != _outcomeFilter) return false;
            if (_mapFilter != MapSource.All && GetMapSource(record) != _mapFilter) return false;
            if (_playerFilter != null && !record.OtherPlayers.Any(player =>
                    PlayerIdentityCollector.MatchesIdentity(player, _playerFilter.Platform, _playerFilter.UserId)))
                return false;
            return true;
        }
        /// <summary>
        /// Only completed records qualify. The record of the active run, compared by run ID
        /// ignoring case, is excluded.
        /// </summary>
        private static bool CanBulkDelete(ClimbRecord record) => ClimbOutcome.IsCompleted(record.Outcome) &&
            !string.Equals(record.RunId, Plugin.History.ActiveRecord?.RunId, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// A null outcome stands for no filter and is labelled as All.
        /// </summary>
        private static string OutcomeFilterName(string outcome) => outcome == null ? ClimbLocalization.Get(ClimbText.All) :
            ClimbLocalization.GetOutcome(outcome);
        /// <summary>
        /// Any source not listed, including All, gets the All label.
        /// </summary>
        private static string MapFilterName(MapSource source) => ClimbLocalization.Get(source switch
        {
            MapSource.Vanilla => ClimbText.VanillaMap,
            MapSource.PLL => ClimbText.PLLSeed,
            MapSource.TFA => ClimbText.TFASeed,
            MapSource.TerrainRandomiser => ClimbText.TerrainSeed,
            _ => ClimbText.All,
        });
    }
}
