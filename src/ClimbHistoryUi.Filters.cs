/*
 * Builds the climb history page's filter toolbar and a modal page that confirms a bulk delete or
 * reports a failed one. The outcome and map dropdowns store the chosen option in shared static
 * filter fields and refresh the page one frame later. Each call to RefreshFilterControls destroys
 * and rebuilds the toolbar, then relabels the controls and lays them out as a centred row. Focus
 * is kept as a RowAction in _pendingToolbarFocus rather than as a control reference, because the
 * controls are recreated. A bulk delete first copies the matching run ids and the active filters
 * into pending fields, which the modal text then reads.
 */
namespace ClimbInfoTracker
{
    using System;
    using System.Collections;
    using System.Linq;
    using System.Collections.Generic;
    using BepInEx;
    using BepInEx.Logging;
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using UnityEngine.UI;
    using TMPro;
    using TerrainRandomiser;
    using Photon.Realtime;
    using Newtonsoft.Json;
    using Zorro.UI;

    internal static partial class ClimbHistoryUi
    {
        /// <summary>
        /// Creates fresh toolbar controls under the panel. Each dropdown callback writes the chosen
        /// option into its filter field, then queues a deferred refresh that names that dropdown as
        /// the control to refocus. The dropdown label is the filter caption formatted with an empty
        /// value, and the caption next to it shows the selected option.
        /// </summary>
        private static void BuildFilterControls(RectTransform panel)
        {
            _statusFilterDropdown = CreateFilterDropdown(
                panel,
                "StatusFilter",
                ClimbLocalization.Format(ClimbText.StatusFilter, string.Empty),
                OutcomeOptions.Select(OutcomeFilterName).ToList(),
                Array.IndexOf(OutcomeOptions, _outcomeFilter),
                index =>
                {
                    _outcomeFilter = OutcomeOptions[index];
                    QueueFilterRefresh(RowAction.StatusFilter);
                });
            _mapFilterDropdown = CreateFilterDropdown(
                panel,
                "MapFilter",
                ClimbLocalization.Format(ClimbText.MapFilter, string.Empty),
                MapOptions.Select(MapFilterName).ToList(),
                Array.IndexOf(MapOptions, _mapFilter),
                index =>
                {
                    _mapFilter = MapOptions[index];
                    QueueFilterRefresh(RowAction.MapFilter);
                });
            // The (0, -78) position is provisional: LayoutFilterButtons later repositions the
            // reset and fellow-players buttons into the centred row.
            _resetFiltersButton = CreateFilterButton(panel, "ResetFilters", new Vector2(0f, -78f), 112f, ResetFilters);
            // This button exists only while no player filter is set, so code that uses
            // _fellowPlayersButton must allow it to be null.
            _fellowPlayersButton = _playerFilter == null
                ? CreateFilterButton(panel, "FellowPlayers", new Vector2(0f, -78f), 112f, OpenFellowPlayersPage)
                : null;
            _bulkDeleteButton = CreateFilterButton(panel, "DeleteFiltered", new Vector2(-80f, 20f), 300f, OpenDeleteConfirmation);
            // Anchor and pivot at the bottom-right corner turn (-80, 20) into 80 units left of and
            // 20 units above the panel's bottom-right corner. This overrides the top-centre
            // anchoring that CreateFilterButton applies.
            _bulkDeleteButton.RectTransform.anchorMin = _bulkDeleteButton.RectTransform.anchorMax = new Vector2(1f, 0f);
            _bulkDeleteButton.RectTransform.pivot = new Vector2(1f, 0f);
            _bulkDeleteButton.SetColor(new Color(0.51890004f, 0.1297f, 0.17180002f));
        }

        /// <summary>
        /// Builds a TMP_Dropdown entirely in code: a background image, a fixed label on the left, a
        /// caption for the selected option, an arrow glyph, and the hidden popup template that
        /// TMP_Dropdown copies when it opens. The selected index is used to read options[selected]
        /// for sizing, so it has to index an existing option.
        /// </summary>
        private static TMP_Dropdown CreateFilterDropdown(Transform parent, string name, string label, List<string> options, int selected, Action<int> onChanged)
        {
            var dropdownObject = CreateRectObject(name, parent);
            dropdownObject.anchorMin = dropdownObject.anchorMax = new Vector2(0.5f, 1f);
            dropdownObject.pivot = new Vector2(0.5f, 1f);
            var background = dropdownObject.gameObject.AddComponent<Image>();
            var dropdown = dropdownObject.gameObject.AddComponent<TMP_Dropdown>();
            dropdown.targetGraphic = background;
            // A fade speed of zero makes the popup appear and vanish at once, with no alpha fade.
            dropdown.alphaFadeSpeed = 0f;
            dropdown.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            var dropdownColors = dropdown.colors;
            dropdownColors.normalColor = new Color(0.23f, 0.28f, 0.42f);
            dropdownColors.selectedColor = dropdownColors.highlightedColor = new Color(0.31f, 0.37f, 0.52f);
            dropdownColors.pressedColor = new Color(0.18f, 0.22f, 0.32f);
            dropdown.colors = dropdownColors;

            var labelText = CreateText(dropdownObject, "Label", RowActionFontSize, TextAlignmentOptions.MidlineLeft);
            labelText.richText = false;
            labelText.raycastTarget = false;
            labelText.text = label;
            // The label width is measured once and rounded up, so the caption can start exactly 12
            // units plus that width from the left edge.
            var labelWidth = Mathf.Ceil(labelText.GetPreferredValues(label).x);
            labelText.rectTransform.anchorMin = Vector2.zero;
            labelText.rectTransform.anchorMax = new Vector2(0f, 1f);
            labelText.rectTransform.offsetMin = new Vector2(12f, 0f);
            labelText.rectTransform.offsetMax = new Vector2(12f + labelWidth, 0f);

            var caption = CreateText(dropdownObject, "SelectedOption", RowActionFontSize, TextAlignmentOptions.MidlineLeft);
            caption.richText = false;
            caption.raycastTarget = false;
            StretchToParent(caption.rectTransform);
            caption.rectTransform.offsetMin = new Vector2(12f + labelWidth, 0f);
            caption.rectTransform.offsetMax = new Vector2(-28f, 0f);
            dropdown.captionText = caption;

            // The 52 covers the 12-unit left inset, the 28 units kept free on the right for the
            // arrow, and 12 more. For example, a label of 80 and an option of 60 give 192, while
            // 30 and 20 give 102, which is raised to the 112 minimum. The width follows whichever
            // option is selected when the control is built.
            var width = Mathf.Max(112f, labelWidth + Mathf.Ceil(caption.GetPreferredValues(options[selected]).x) + 52f);
            dropdownObject.sizeDelta = new Vector2(width, RowActionHeight);

            var arrow = CreateText(dropdownObject, "Arrow", 16f, TextAlignmentOptions.Center);
            arrow.raycastTarget = false;
            arrow.text = "v";
            arrow.overflowMode = TextOverflowModes.Overflow;
            arrow.rectTransform.anchorMin = arrow.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            arrow.rectTransform.pivot = new Vector2(1f, 0.5f);
            arrow.rectTransform.anchoredPosition = new Vector2(-8f, 0f);
            arrow.rectTransform.sizeDelta = new Vector2(16f, 20f);

            // Scrolling is disabled, so the template is made tall enough to show every option at
            // once. For example, four options at 36 each give a popup 144 tall.
            const float itemHeight = 36f;
            var template = CreateRectObject("Template", dropdownObject);
            // Anchoring at the dropdown's bottom-left with a top-left pivot, 4 units lower, makes
            // the popup open downward just under the control.
            template.anchorMin = template.anchorMax = Vector2.zero;
            template.pivot = new Vector2(0f, 1f);
            template.anchoredPosition = new Vector2(0f, -4f);
            // The popup is at least as wide as the dropdown and widens to the widest option plus
            // 32. That 32 covers the item text's 22 left inset, its 8 right inset and a little
            // spare.
            var widestOption = options.Max(option => caption.GetPreferredValues(option).x);
            var popupWidth = Mathf.Max(width, widestOption + 32f);
            template.sizeDelta = new Vector2(Mathf.Ceil(popupWidth), options.Count * itemHeight);
            template.gameObject.AddComponent<Image>().color = new Color(0.11f, 0.09f, 0.08f, 0.98f);
            var templateScroll = template.gameObject.AddComponent<ScrollRect>();
            templateScroll.horizontal = templateScroll.vertical = false;

            var viewport = CreateRectObject("Viewport", template);
            StretchToParent(viewport);
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = CreateRectObject("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = new Vector2(0f, itemHeight);
            templateScroll.viewport = viewport;
            templateScroll.content = content;

            // This single Item with a Toggle is the prototype that TMP_Dropdown clones for each
            // option. The Content rect is sized to one item height to match it.
            var item = CreateRectObject("Item", content);
            item.anchorMin = new Vector2(0f, 1f);
            item.anchorMax = Vector2.one;
            item.pivot = new Vector2(0.5f, 1f);
            item.sizeDelta = new Vector2(0f, itemHeight);
            var toggle = item.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = item.gameObject.AddComponent<Image>();
            // ColorBlock is a struct, so this changes only the local copy given to the item
            // toggles. The dropdown keeps the colours assigned to it earlier.
            dropdownColors.normalColor = new Color(0.18f, 0.14f, 0.12f);
            toggle.colors = dropdownColors;

            var check = CreateRectObject("Checkmark", item);
            check.anchorMin = check.anchorMax = new Vector2(0f, 0.5f);
            check.anchoredPosition = new Vector2(8f, 0f);
            check.sizeDelta = new Vector2(6f, 16f);
            toggle.graphic = check.gameObject.AddComponent<Image>();
            toggle.graphic.color = new Color(0.49f, 0.68f, 0.36f);

            var text = CreateText(item, "Text", RowActionFontSize, TextAlignmentOptions.MidlineLeft);
            text.richText = false;
            text.raycastTarget = false;
            StretchToParent(text.rectTransform);
            text.rectTransform.offsetMin = new Vector2(22f, 0f);
            text.rectTransform.offsetMax = new Vector2(-8f, 0f);
            dropdown.template = template;
            dropdown.itemText = text;
            // The template must start inactive. TMP_Dropdown shows copies of it, not the template
            // itself.
            template.gameObject.SetActive(false);

            dropdown.AddOptions(options);
            // The initial value is set without notifying, and the listener is added afterwards. As
            // a result, building the control never queues a refresh.
            dropdown.SetValueWithoutNotify(selected);
            dropdown.onValueChanged.AddListener(index => onChanged(index));
            return dropdown;
        }

        /// <summary>
        /// Records that the next refresh should reset browsing and which toolbar control to
        /// refocus. The refresh runs one frame later as a coroutine on the history page; if there
        /// is no page, only the fields are set.
        /// </summary>
        private static void QueueFilterRefresh(RowAction action)
        {
            _resetBrowseOnRefresh = true;
            _pendingToolbarFocus = action;
            if (_historyPage != null)
                _historyPage.StartCoroutine(RefreshAfterDropdownSelection());
        }

        /// <summary>
        /// Waiting one frame lets the dropdown finish handling its selection before the page
        /// refreshes. The page may have been closed during that frame, so the refresh is skipped
        /// unless it is still active.
        /// </summary>
        private static IEnumerator RefreshAfterDropdownSelection()
        {
            yield return null;
            if (_historyPage != null && _historyPage.gameObject.activeInHierarchy)
                RefreshPage();
        }

        /// <summary>
        /// Closes whichever filter popup is open, checking the status dropdown first. It returns
        /// true only when it closed one, so a caller can tell whether the input was used. Focus is
        /// set to return to the dropdown that was open.
        /// </summary>
        private static bool TryCloseFilterDropdowns()
        {
            var expanded = _statusFilterDropdown?.IsExpanded == true ? _statusFilterDropdown
                : _mapFilterDropdown?.IsExpanded == true ? _mapFilterDropdown
                : null;
            if (expanded == null)
                return false;
            _pendingToolbarFocus = expanded == _statusFilterDropdown ? RowAction.StatusFilter : RowAction.MapFilter;
            expanded.Hide();
            return true;
        }

        /// <summary>
        /// Anchoring at the top centre with a pivot at the top makes position an offset from the
        /// panel's top centre. The listener wraps onClick in a lambda so any Action can be passed
        /// in.
        /// </summary>
        private static ClimbHistoryButton CreateFilterButton(Transform parent, string name, Vector2 position, float width, Action onClick)
        {
            var button = CreateMenuButton(name, parent);
            button.RectTransform.anchorMin = button.RectTransform.anchorMax = new Vector2(0.5f, 1f);
            button.RectTransform.pivot = new Vector2(0.5f, 1f);
            button.RectTransform.anchoredPosition = position;
            button.RectTransform.sizeDelta = new Vector2(width, RowActionHeight);
            button.SetColor(new Color(0.23f, 0.28f, 0.42f));
            ConfigureRowActionButtonText(button);
            ApplyFont(button.Text);
            button.Button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            button.Button.onClick.AddListener(() => onClick());
            return button;
        }

        /// <summary>
        /// Rebuilds every toolbar control so that labels, widths and selections match the current
        /// language and filters. Nothing happens until the filter panel exists.
        /// </summary>
        private static void RefreshFilterControls(IReadOnlyList<ClimbRecord> filtered)
        {
            if (_filterPanel == null)
            {
                return;
            }

            foreach (var control in new Selectable[]
            {
                _statusFilterDropdown,
                _mapFilterDropdown,
                _resetFiltersButton?.Button,
                _bulkDeleteButton?.Button,
                _fellowPlayersButton?.Button
            })
            {
                if (control == null)
                    continue;
                // Destroy takes effect only at the end of the frame. Deactivating and detaching
                // first takes the old control out of layout and navigation straight away, before
                // its replacement is built.
                control.gameObject.SetActive(false);
                control.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(control.gameObject);
            }
            BuildFilterControls(_filterPanel);
            SetFilterButtonText(_resetFiltersButton, ClimbLocalization.Get(ClimbText.ResetFilters));
            SetFilterButtonText(_fellowPlayersButton, ClimbLocalization.Get(ClimbText.FellowPlayers));
            // Reset is enabled only when a filter differs from its default: an outcome filter of
            // null, or a map filter of MapSource.All.
            if (_resetFiltersButton != null)
                _resetFiltersButton.Button.interactable = _outcomeFilter != null || _mapFilter != MapSource.All;

            // Only filtered records that pass CanBulkDelete are counted. The count appears in the
            // button label, and the button is disabled when the count is zero.
            var deletableCount = filtered.Count(CanBulkDelete);
            SetFilterButtonText(_bulkDeleteButton, ClimbLocalization.Format(ClimbText.DeleteFiltered, deletableCount));
            if (_bulkDeleteButton != null)
                _bulkDeleteButton.Button.interactable = deletableCount > 0;
            LayoutFilterButtons();
            RefreshPlayerQueryControls();
        }

        /// <summary>
        /// Places the status dropdown, map dropdown, reset button and fellow-players button (when
        /// it exists) side by side in one row. The dropdowns keep the widths they were given when
        /// built, while the buttons are resized to fit their text.
        /// </summary>
        private static void LayoutFilterButtons()
        {
            if (_statusFilterDropdown == null || _mapFilterDropdown == null || _resetFiltersButton == null)
                return;

            FitFilterButtonWidth(_resetFiltersButton);
            var controls = new List<RectTransform>
            {
                _statusFilterDropdown.GetComponent<RectTransform>(),
                _mapFilterDropdown.GetComponent<RectTransform>(),
                _resetFiltersButton.RectTransform
            };
            if (_fellowPlayersButton != null)
            {
                FitFilterButtonWidth(_fellowPlayersButton);
                controls.Add(_fellowPlayersButton.RectTransform);
            }

            // The controls are centred as one row, with gaps of 20. The total
            // is the sum of the widths plus one gap for each pair of neighbours. For example,
            // widths 200, 180 and 112 with a gap of 20 give 532, so the row starts at -266.
            var totalWidth = controls.Sum(control => control.sizeDelta.x) + 20f * (controls.Count - 1);
            // anchoredPosition refers to each control's centre pivot, so each control is placed at
            // x plus half its width. In the existing example, the 200-wide control is centred at
            // -166, and the next one then starts at -46.
            var x = -totalWidth / 2f;
            foreach (var control in controls)
            {
                var width = control.sizeDelta.x;
                control.anchoredPosition = new Vector2(x + width / 2f, -78f);
                x += width + 20f;
            }
        }

        private static void FitFilterButtonWidth(ClimbHistoryButton button)
        {
            // The width is the text's preferred width rounded up, plus 40, with a minimum of 112.
            // For example, text 90.3 wide gives 91 + 40 = 131.
            var width = Mathf.Max(112f, Mathf.Ceil(button.Text.GetPreferredValues(button.Text.text).x) + 40f);
            button.RectTransform.sizeDelta = new Vector2(width, RowActionHeight);
        }

        private static void SetFilterButtonText(ClimbHistoryButton button, string text)
        {
            if (button == null)
            {
                return;
            }

            // The font is applied again after the text changes, as everywhere else a button is
            // labelled here.
            button.SetText(text);
            ApplyFont(button.Text);
        }

        /// <summary>
        /// Clears both filters to their defaults and refreshes at once rather than one frame later.
        /// Focus is kept as RowAction.ResetFilters so it can find the rebuilt reset button.
        /// </summary>
        private static void ResetFilters()
        {
            _outcomeFilter = null;
            _mapFilter = MapSource.All;
            _resetBrowseOnRefresh = true;
            _pendingToolbarFocus = RowAction.ResetFilters;
            RefreshPage();
        }

        /// <summary>
        /// Maps an action to its live control, or null if that control was never built or its
        /// holder is null. Unknown actions also return null.
        /// </summary>
        private static Selectable GetToolbarSelectable(RowAction action)
        {
            switch (action)
            {
                case RowAction.Back:
                    return _backButton?.Button;
                case RowAction.StatusFilter:
                    return _statusFilterDropdown;
                case RowAction.MapFilter:
                    return _mapFilterDropdown;
                case RowAction.ResetFilters:
                    return _resetFiltersButton?.Button;
                case RowAction.BulkDelete:
                    return _bulkDeleteButton?.Button;
                case RowAction.ExitPlayerQuery:
                    return _exitPlayerQueryButton?.Button;
                case RowAction.FellowPlayers:
                    return _fellowPlayersButton?.Button;
                case RowAction.PlayerProfile:
                    return _queryPlayerProfileButton?.Button;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reverse lookup: returns the first action whose current control is the selected
        /// GameObject, or null if none matches or nothing is selected.
        /// </summary>
        private static RowAction? GetSelectedToolbarAction(GameObject selected)
        {
            if (selected == null)
            {
                return null;
            }

            foreach (var action in new[]
            {
                RowAction.Back,
                RowAction.StatusFilter,
                RowAction.MapFilter,
                RowAction.ResetFilters,
                RowAction.BulkDelete,
                RowAction.ExitPlayerQuery,
                RowAction.FellowPlayers,
                RowAction.PlayerProfile
            })
            {
                if (GetToolbarSelectable(action)?.gameObject == selected)
                {
                    return action;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the modal page as a sibling of the history page, stretched over the shared parent
        /// and inactive until opened. When it opens, OnOpened forces a canvas update, so layout
        /// sizes are current before navigation is set up and the initial footer button gets focus.
        /// </summary>
        private static void BuildModalPage()
        {
            if (_historyPage == null)
            {
                return;
            }

            var pageObject = CreateRectObject("ClimbInfoTracker_ModalPage", _historyPage.transform.parent);
            StretchToParent(pageObject);
            _modalPage = pageObject.gameObject.AddComponent<ClimbHistoryModalPage>();
            _modalPage.ParentPage = _historyPage;
            _modalPage.OnOpened = () =>
            {
                Canvas.ForceUpdateCanvases();
                ConfigureModalNavigation();
                FocusModalButton(_modalInitialFocusIndex);
            };
            _modalPage.OnClosing = OnModalPageClosing;
            // A 62% opaque black background dims the history page behind the dialog.
            CreatePageBackground(pageObject, new Color(0f, 0f, 0f, 0.62f));

            _modalPanel = CreateRectObject("ModalPanel", pageObject);
            _modalPanel.anchorMin = _modalPanel.anchorMax = new Vector2(0.5f, 0.5f);
            _modalPanel.sizeDelta = new Vector2(660f, 420f);
            _modalPanel.gameObject.AddComponent<Image>().color = new Color(0.11f, 0.09f, 0.08f, 0.97f);
            _modalTitle = CreateText(_modalPanel, "Title", 32f, TextAlignmentOptions.Center);
            _modalTitle.richText = false;
            ConfigureTopText(_modalTitle.rectTransform, 24f, -16f, -24f, -66f);

            var messageViewport = CreateRectObject("MessageViewport", _modalPanel);
            messageViewport.anchorMin = Vector2.zero;
            messageViewport.anchorMax = Vector2.one;
            // The message viewport is inset 28 units on each side, 100 units at the bottom for the
            // footer buttons and 78 units at the top for the title. These values make up the
            // 178-unit verticalChrome used when sizing the dialog.
            messageViewport.offsetMin = new Vector2(28f, 100f);
            messageViewport.offsetMax = new Vector2(-28f, -78f);
            messageViewport.gameObject.AddComponent<RectMask2D>();

            _modalBodyScroll = messageViewport.gameObject.AddComponent<ScrollRect>();
            _modalBodyScroll.horizontal = false;
            _modalBodyScroll.movementType = ScrollRect.MovementType.Clamped;
            _modalBodyScroll.scrollSensitivity = 50f;
            _modalBodyScroll.viewport = messageViewport;
            _modalBody = CreateText(messageViewport, "Message", 22f, TextAlignmentOptions.TopLeft);
            _modalBody.richText = false;
            _modalBody.textWrappingMode = TextWrappingModes.Normal;
            _modalBody.overflowMode = TextOverflowModes.Overflow;
            ConfigureTopText(_modalBody.rectTransform, 0f, 0f, 0f, -242f);
            _modalBodyScroll.content = _modalBody.rectTransform;
            var modalScrollbar = CreateDetailsScrollbar(_modalPanel, "Message");
            var modalScrollbarRectTransform = modalScrollbar.GetComponent<RectTransform>();
            modalScrollbarRectTransform.anchorMin = new Vector2(1f, 0f);
            modalScrollbarRectTransform.anchorMax = Vector2.one;
            // The scrollbar is a 12-unit strip running from 20 to 8 units in from the right edge,
            // with the same vertical range as the message viewport.
            modalScrollbarRectTransform.offsetMin = new Vector2(-20f, 100f);
            modalScrollbarRectTransform.offsetMax = new Vector2(-8f, -78f);
            _modalBodyScroll.verticalScrollbar = modalScrollbar;
            _modalBodyScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            pageObject.gameObject.SetActive(false);
        }

        /// <summary>
        /// Does nothing unless the modal page, the history page and the pause menu handler all
        /// exist. Otherwise it saves the browse state and the focus to restore, rebuilds the modal
        /// content for this kind, disables interaction with the history page, and then transitions.
        /// </summary>
        private static void OpenModalPage(ModalKind kind, RowAction returnFocus)
        {
            if (_modalPage == null || _historyPage == null || _pauseMenuHandler == null)
            {
                return;
            }

            CaptureBrowseState();
            _pendingToolbarFocus = returnFocus;
            _modalKind = kind;
            RefreshModalPage();
            SetHistoryInteraction(false);
            _pauseMenuHandler.TransistionToPage(_modalPage, new OverlayPageTransistion());
        }

        /// <summary>
        /// Queries the history records again with the current filters instead of reusing the
        /// displayed list. If nothing can be deleted, it only refreshes the page. Otherwise it
        /// copies the run ids and all three filters into the pending fields before opening the
        /// confirmation.
        /// </summary>
        private static void OpenDeleteConfirmation()
        {
            var deletable = Plugin.History.GetRecords().Where(MatchesFilters).Where(CanBulkDelete).ToArray();
            if (deletable.Length == 0)
            {
                RefreshPage();
                return;
            }

            _pendingDeleteRunIds = deletable.Select(record => record.RunId).ToArray();
            _pendingDeleteOutcome = _outcomeFilter;
            _pendingDeleteMap = _mapFilter;
            _pendingDeletePlayer = _playerFilter;
            OpenModalPage(ModalKind.ConfirmDelete, RowAction.BulkDelete);
        }

        /// <summary>
        /// Rebuilds the footer buttons on every call and resets the focus index to the first one
        /// added. Any kind other than ConfirmDelete shows the delete-failed title and message.
        /// </summary>
        private static void RefreshModalPage()
        {
            if (_modalPanel == null || _modalKind == ModalKind.None)
            {
                return;
            }

            foreach (var button in ModalButtons)
            {
                button.GameObject.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(button.GameObject);
            }
            ModalButtons.Clear();
            _modalInitialFocusIndex = 0;
            var deleteConfirmation = _modalKind == ModalKind.ConfirmDelete;
            SetLocalizedText(_modalTitle, ClimbLocalization.Get(deleteConfirmation ? ClimbText.ConfirmDelete : ClimbText.DeleteFailedTitle));
            SetLocalizedText(_modalBody, deleteConfirmation
                ? ClimbLocalization.Format(
                    ClimbText.DeleteConfirmation,
                    ClimbLocalization.Format(ClimbText.StatusFilter, OutcomeFilterName(_pendingDeleteOutcome)),
                    ClimbLocalization.Format(ClimbText.MapFilter, MapFilterName(_pendingDeleteMap)),
                    _pendingDeleteRunIds?.Length ?? 0)
                : ClimbLocalization.Get(ClimbText.DeleteFailed));
            // When a player filter was captured, the body is prefixed with the player's name,
            // platform and user id, and an explanation line is appended.
            if (deleteConfirmation && _pendingDeletePlayer != null && _modalBody != null)
                _modalBody.text = ClimbLocalization.Format(ClimbText.PlayerQuery, PlayerQueryName(_pendingDeletePlayer))
                    + "\n" + _pendingDeletePlayer.DisplayPlatform + ": " + _pendingDeletePlayer.UserId + "\n\n" + _modalBody.text
                    + "\n" + ClimbLocalization.Get(ClimbText.DeletePlayerRecordsExplanation);
            if (_modalBody != null)
            {
                // With a 660 dialog and 28-unit insets, the body is 604 wide. For example, a body
                // 300 tall gives max(420, 478) = 478. A body 900 tall in a parent 1080 tall is
                // capped at 1000, and the scrollbar is shown because 900 exceeds 1000 - 178 = 822.
                const float bodyWidth = 660f - 28f * 2f;
                const float verticalChrome = 100f + 78f;
                var bodyHeight = _modalBody.GetPreferredValues(_modalBody.text, bodyWidth, float.PositiveInfinity).y;
                var availableHeight = _modalPanel.parent.GetComponent<RectTransform>().rect.height - 80f;
                const float dialogWidth = 660f;
                _modalPanel.sizeDelta = new Vector2(dialogWidth, Mathf.Min(Mathf.Max(420f, bodyHeight + verticalChrome), availableHeight));
                _modalBody.rectTransform.sizeDelta = new Vector2(0f, bodyHeight);
                // Returning to the top and stopping any scroll inertia means each rebuilt dialog
                // starts at the beginning of its message.
                _modalBody.rectTransform.anchoredPosition = Vector2.zero;
                _modalBodyScroll?.StopMovement();
                if (_modalBodyScroll?.verticalScrollbar is Scrollbar scrollbar)
                    scrollbar.gameObject.SetActive(bodyHeight > _modalPanel.sizeDelta.y - verticalChrome);
            }
            // A confirmation has Cancel 102 units left of centre and Confirm 102 units right of
            // it, while other kinds have a single centred Close. Cancel is added first, so it is
            // the button at focus index 0.
            AddModalFooter(deleteConfirmation ? ClimbText.Cancel : ClimbText.Close, deleteConfirmation ? -102f : 0f, CloseModalPage);
            if (deleteConfirmation)
            {
                AddModalFooter(ClimbText.Confirm, 102f, ConfirmBulkDelete);
            }
            Canvas.ForceUpdateCanvases();
            ConfigureModalNavigation();
        }

        /// <summary>
        /// The button's object name is the localized label. It sits 24 units above the panel's
        /// bottom centre, and Confirm gets the same red as the bulk-delete button.
        /// </summary>
        private static void AddModalFooter(ClimbText label, float x, Action onClick)
        {
            var button = CreateFilterButton(_modalPanel, ClimbLocalization.Get(label), new Vector2(x, 24f), 112f, onClick);
            FitFilterButtonWidth(button);
            button.RectTransform.anchorMin = button.RectTransform.anchorMax = new Vector2(0.5f, 0f);
            button.RectTransform.pivot = new Vector2(0.5f, 0f);
            if (label == ClimbText.Confirm)
            {
                button.SetColor(new Color(0.51890004f, 0.1297f, 0.17180002f));
            }
            ModalButtons.Add(button);
        }

    }
}
