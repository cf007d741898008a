/*
 * Sizes and tears down a player-profile popup, and runs a player query mode that narrows the
 * history list to one player while saving the filters and scroll state to return to.
 * BeginPlayerQuery fills _playerQueryContext only when it is empty, so a query started from inside
 * another query keeps the first return point. EndPlayerQuery and ExpirePlayerQuery put the saved
 * filters back, and ApplyPlayerQueryReturnState copies the saved browse state into _browseState
 * once. Profile teardown goes through OnPlayerProfileClosing, which scene changes also reach. Both
 * navigation builders link their controls into a ring that wraps around.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Steamworks;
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
    /// Sizes the panel to min(700, 85% of parent width) by min(420, 85% of parent height), then
    /// fits the avatar, body and footer inside it. When steam is false there is no footer or avatar
    /// column. Example: a 700-wide panel whose buttons are 200 and 220 wide gives actionWidth 436,
    /// which is under 652, so the buttons sit in one row with bottom padding 88. The avatar is then
    /// min(128, 175, 420-88-88) = 128, and the body starts at x = 24+128+20 = 172.
    /// </summary>
    private static void LayoutPlayerProfile(bool steam)
    {
        var parentRect = _playerProfilePanel!.parent.GetComponent<RectTransform>().rect;
        _playerProfilePanel.sizeDelta = new Vector2(
            Mathf.Min(700f, parentRect.width * 0.85f),
            Mathf.Min(420f, parentRect.height * 0.85f));
        var close = _playerProfileCloseButton!;
        FitFilterButtonWidth(close);
        close.RectTransform.anchorMin = close.RectTransform.anchorMax = Vector2.one;
        close.RectTransform.pivot = Vector2.one;
        close.RectTransform.anchoredPosition = new(-24f, -20f);
        ConfigureTopText(_playerProfileTitle!.rectTransform, 24f, -20f,
            -close.RectTransform.sizeDelta.x - 40f, -64f);
        FitFilterButtonWidth(_playerProfileSteamButton!);
        FitFilterButtonWidth(_playerProfileFriendButton!);
        var actionWidth = _playerProfileSteamButton!.RectTransform.sizeDelta.x
            + _playerProfileFriendButton!.RectTransform.sizeDelta.x + 16f;
        // The buttons stack when both of them plus their gap will not fit inside the panel's 24px
        // side margins.
        var stack = actionWidth > _playerProfilePanel.sizeDelta.x - 48f;
        // Stacked buttons take two rows 60px apart, so they need 148px. One row needs 88px.
        // Without the Steam footer only the 24px margin is left.
        var bottomPadding = steam
            ? stack ? 148f : 88f
            : 24f;
        // The avatar is limited to 128px, to a quarter of the panel width, and to the height left
        // below the 88px header and above the footer. Max with 0 keeps a very short panel from
        // giving a negative size.
        var avatarSize = Mathf.Min(128f, _playerProfilePanel.sizeDelta.x * 0.25f, Mathf.Max(
            0f, _playerProfilePanel.sizeDelta.y - bottomPadding - 88f));
        _playerProfileAvatarRect!.sizeDelta = new(avatarSize, avatarSize);
        var body = _playerProfileScroll!.GetComponent<RectTransform>();
        body.offsetMin = new(steam ? 24f + avatarSize + 20f
            : 24f, bottomPadding);
        body.offsetMax = new(-48f, -88f);
        var scrollbar = _playerProfileScroll.verticalScrollbar!.GetComponent<RectTransform>();
        scrollbar.anchorMin = new(1f, 0f); scrollbar.anchorMax = Vector2.one;
        scrollbar.offsetMin = new(-36f, bottomPadding);
        scrollbar.offsetMax = new(-24f, -88f);
        // Forces a layout pass so body.rect reflects the offsets set above before the text is
        // measured against its width.
        Canvas.ForceUpdateCanvases();
        // Measures the text height at the body's fixed width with no height limit.
        var textHeight = _playerProfileBody!.GetPreferredValues(
            _playerProfileBody.text, body.rect.width, float.PositiveInfinity).y;
        _playerProfileBody.rectTransform.sizeDelta = new(0f, textHeight);
        // The scrollbar is shown only when the text is taller than the visible body.
        _playerProfileScroll.verticalScrollbar!.gameObject.SetActive(textHeight > body.rect.height);
        // Keeps the current scroll position inside the new range. When the text fits, the range is
        // 0..0 and the position snaps back to the top.
        var position = Mathf.Clamp(_playerProfileBody.rectTransform.anchoredPosition.y, 0f,
            Mathf.Max(0f, textHeight - body.rect.height));
        _playerProfileBody.rectTransform.anchoredPosition = new(0f, position);
        var footerButtons = (ClimbHistoryButton[])[_playerProfileSteamButton!, _playerProfileFriendButton!];
        var left = -actionWidth / 2f;
        for (var index = 0; index < footerButtons.Length; index++)
        {
            var button = footerButtons[index];
            var rect = button.RectTransform;
            rect.anchorMin = rect.anchorMax = new(0.5f, 0f);
            rect.pivot = new(0.5f, 0f);
            // When stacked, index 0 (Steam) goes to y 84 above index 1 (friend) at y 24. In a row,
            // left starts at -actionWidth/2. With widths 200 and 220 that gives -218, so the
            // centres land at -118 and then -2+110 = 108.
            rect.anchoredPosition = stack
                ? new(0f, 24f + (1 - index) * 60f)
                : new(left + rect.sizeDelta.x / 2f, 24f);
            left += rect.sizeDelta.x + 16f;
        }
    }
    /// <summary>
    /// Only close, Steam, friend and the scrollbar take part, and only when active and
    /// interactable, so selection cannot move onto a hidden control. Up and left go to the previous
    /// control, down and right to the next, wrapping at both ends. A lone control points to itself.
    /// </summary>
    private static void ConfigurePlayerProfileNavigation()
    {
        var buttons = new List<Selectable>();
        foreach (Selectable? selectable in new Selectable?[]
        {
            _playerProfileCloseButton?.Button, _playerProfileSteamButton?.Button,
            _playerProfileFriendButton?.Button, _playerProfileScroll?.verticalScrollbar
        })
        {
            if (selectable != null && selectable.gameObject.activeSelf && selectable.IsInteractable())
                buttons.Add(selectable);
        }
        for (var index = 0; index < buttons.Count; index++)
        {
            // Adding Count before subtracting keeps the modulo non-negative: for index 0 of 4
            // controls the previous one is index 3.
            var previous = buttons[(index + buttons.Count - 1) % buttons.Count];
            var next = buttons[(index + 1) % buttons.Count];
            buttons[index].navigation = new()
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = previous, selectOnLeft = previous,
                selectOnDown = next, selectOnRight = next
            };
        }
        // While the page is visible, focus moves to the close button if the current selection is
        // missing or fell outside the ring.
        if (_playerProfilePage?.gameObject.activeInHierarchy == true && EventSystem.current != null)
        {
            var current = EventSystem.current.currentSelectedGameObject?.GetComponent<Selectable>();
            if (current == null || !buttons.Contains(current))
                FocusPlayerProfileClose();
        }
    }
    private static void FocusPlayerProfileClose()
    {
        // Calls SetSelectedGameObject only when the close button is not already selected.
        if (_playerProfileCloseButton is not null && EventSystem.current != null
            && EventSystem.current.currentSelectedGameObject != _playerProfileCloseButton.GameObject)
            EventSystem.current.SetSelectedGameObject(_playerProfileCloseButton.GameObject);
    }
    private static void ClosePlayerProfile()
    {
        // Goes back to the parent page, and only while the profile is open and a pause menu
        // handler exists.
        if (IsPlayerProfileOpen && _playerProfilePage != null && _pauseMenuHandler != null)
            _pauseMenuHandler.TransistionToPage(_playerProfilePage.ParentPage, new SetActivePageTransistion());
    }
    private static UIPage ResolvePlayerProfileBackTarget()
    {
        // While the Steam overlay is open, or on the frame it closed, back keeps the profile page.
        // The back input that dismissed the overlay therefore does not also close the profile.
        return !_profileSteamOverlayActive && _profileSteamOverlayClosedFrame != Time.frameCount
            ? _playerProfilePage!.ParentPage! : _playerProfilePage!;
    }
    /// <summary>
    /// Does nothing unless the profile is open. It restores the interactable and raycast flags
    /// saved on the source group, then hides both the parent page and the profile page.
    /// </summary>
    private static void OnPlayerProfileClosing()
    {
        if (!IsPlayerProfileOpen) return;

        _profilePlayer = null;
        ProfileRecordedNames.Clear();
        ReleaseSteamProfileResources();
        if (_profileSourceGroup != null)
        {
            _profileSourceGroup.interactable = _profileSourceInteractable;
            _profileSourceGroup.blocksRaycasts = _profileSourceRaycasts;
        }
        _profileSourceGroup = null;
        if (_playerProfilePage != null)
        {
            if (_playerProfilePage.ParentPage != null)
                _playerProfilePage.ParentPage.gameObject.SetActive(false);
            _playerProfilePage.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Disposes the Steam callbacks before destroying the avatar texture, then resets every profile
    /// field. A closed frame of -1 can never equal Time.frameCount, so the back check above falls
    /// through to the parent page.
    /// </summary>
    private static void ReleaseSteamProfileResources()
    {
        _profilePersonaCallback?.Dispose();
        _profileAvatarCallback?.Dispose();
        _profileOverlayCallback?.Dispose();
        _profilePersonaCallback = null;
        _profileAvatarCallback = null;
        _profileOverlayCallback = null;
        if (_playerProfileAvatar != null)
            _playerProfileAvatar.texture = null;
        if (_profileAvatarTexture != null)
            UnityEngine.Object.Destroy(_profileAvatarTexture);
        _profileAvatarTexture = null;
        _profileAvatarHandle = 0;
        _profileSteamId = null;
        _profileSteamName = "";
        _profileSteamOverlayActive = false;
        _profileSteamOverlayClosedFrame = -1;
    }

    /// <summary>
    /// A scene change closes any open profile.
    /// </summary>
    private static void OnPlayerProfileSceneChanged(Scene previous, Scene current)
        => OnPlayerProfileClosing();

    /// <summary>
    /// Unsubscribes from scene changes first so that destroying the page cannot re-enter the close
    /// path. Steam resources are released separately because OnPlayerProfileClosing returns early
    /// when the profile is not open.
    /// </summary>
    private static void ResetPlayerProfileUi()
    {
        SceneManager.activeSceneChanged -= OnPlayerProfileSceneChanged;
        OnPlayerProfileClosing();
        ReleaseSteamProfileResources();
        if (_playerProfilePage != null)
        {
            // Clears the page delegates before Destroy so nothing calls back into this class while
            // the page is being torn down.
            _playerProfilePage.OnOpened = null;
            _playerProfilePage.OnClosing = null;
            _playerProfilePage.ResolveBackTarget = null;
            UnityEngine.Object.Destroy(_playerProfilePage.gameObject);
        }
        _playerProfilePage = null;
        _playerProfilePanel = null;
        _playerProfileTitle = null;
        _playerProfileBody = null;
        _playerProfileAvatarRect = null;
        _playerProfileAvatar = null;
        _playerProfileAvatarText = null;
        _playerProfileScroll = null;
        _playerProfileCloseButton = null;
        _playerProfileSteamButton = null;
        _playerProfileFriendButton = null;
    }

    private static bool TryCreatePlayerQuery(ClimbPlayerInfo player, out PlayerQuery query)
    {
        // Leaves query null and returns false when the platform and user id cannot be normalized.
        query = null!;
        if (!PlayerIdentityCollector.TryNormalizeIdentity(player.Platform, player.PlatformUserId,
                out var platform, out var userId))
        {
            return false;
        }
        query = new()
        {
            Platform = platform,
            UserId = userId,
            DisplayName = PlayerIdentityCollector.GetValidDisplayName(player),
            DisplayPlatform = PlayerIdentityCollector.GetDisplayPlatform(player)
        };
        return true;
    }

    private static string PlayerQueryName(PlayerQuery query)
    {
        // An empty display name falls back to the localized pending-name text.
        return query.DisplayName.Length > 0
            ? query.DisplayName
            : ClimbLocalization.Get(ClimbText.PlayerNamePending);
    }

    /// <summary>
    /// Counts, for each player with a valid identity, how many history records list that player
    /// among OtherPlayers. Each record counts a player at most once, and duplicate players share
    /// one key. Example: players A, A, B with records [A, A], [B], [A] give A = 2 and B = 1.
    /// </summary>
    private static Dictionary<(string, string), int> CountPlayerRecords(IReadOnlyList<ClimbPlayerInfo> players)
    {
        var counts = new Dictionary<(string, string), int>();
        foreach (var player in players)
        {
            if (TryCreatePlayerQuery(player, out var query))
                counts.TryAdd((query.Platform, query.UserId), 0);
        }
        // Skips the scan of the whole history when no player had a valid identity.
        if (counts.Count == 0)
            return counts;
        var seen = new HashSet<(string, string)>();
        foreach (var record in Plugin.History.GetRecords())
        {
            // seen is cleared for each record, so repeats are ignored only within a single record.
            seen.Clear();
            foreach (var other in record.OtherPlayers)
            {
                if (!PlayerIdentityCollector.TryNormalizeIdentity(other.Platform, other.PlatformUserId,
                        out var platform, out var userId))
                    continue;
                var key = (platform, userId);
                if (counts.ContainsKey(key) && seen.Add(key))
                    counts[key]++;
            }
        }
        return counts;
    }

    private static void BeginPlayerQuery(PlayerQuery query, bool fromFellowPlayers = false)
    {
        // A query from the details page needs a selected record to return focus to. A query from
        // the fellow players page does not.
        if (!fromFellowPlayers && _selectedDetailsRecord is null)
            return;
        if (_historyPage == null || _pauseMenuHandler == null)
            return;
        // The return point is captured only for the first query, so moving from one player to
        // another still exits to the original view.
        if (_playerQueryContext == null)
        {
            var sourceBrowse = fromFellowPlayers ? _fellowHistoryBrowse : _browseState;
            var sceneHandle = (int)SceneManager.GetActiveScene().handle;
            // RecordOrder copies the source browse order when there is one. Otherwise it takes the
            // run ids of the current rows, so later changes to that list do not alter the saved
            // order.
            _playerQueryContext = new()
            {
                SceneHandle = sceneHandle,
                Outcome = _outcomeFilter,
                Map = _mapFilter,
                FromFellowPlayers = fromFellowPlayers,
                Browse = new()
                {
                    SceneHandle = sceneHandle,
                    AnchorRunId = sourceBrowse?.AnchorRunId,
                    AnchorOffset = sourceBrowse?.AnchorOffset ?? 0f,
                    RecordOrder = sourceBrowse?.RecordOrder.ToList()
                        ?? Rows.Select(row => row.RunId).ToList(),
                    FocusRunId = fromFellowPlayers ? null : _selectedDetailsRecord!.RunId,
                    FocusAction = fromFellowPlayers ? RowAction.FellowPlayers : RowAction.Details
                }
            };
        }
        // Applies the player filter, clears the outcome and map filters, and asks for a browse
        // reset with the exit button focused. Any earlier pending return state is dropped.
        _playerFilter = query;
        _outcomeFilter = null;
        _mapFilter = MapSource.All;
        _resetBrowseOnRefresh = true;
        _pendingToolbarFocus = RowAction.ExitPlayerQuery;
        _playerQueryReturnBrowse = null;
        _restorePlayerQueryBrowse = false;
        if (fromFellowPlayers)
        {
            _pauseMenuHandler.TransistionToPage(_historyPage, new SetActivePageTransistion());
        }
        else
        {
            CloseDetailsPage();
        }
    }

    private static bool EndPlayerQuery()
    {
        // Returns false when no query is active, which lets callers tell whether anything was
        // ended.
        if (_playerQueryContext is not { } context)
            return false;
        _outcomeFilter = context.Outcome;
        _mapFilter = context.Map;
        // The saved browse state is handed back only for a details-page query in the same scene.
        // In another scene the restore flag is still set with a null state, so the later apply
        // sets _browseState to null.
        _playerQueryReturnBrowse = context.FromFellowPlayers
            || (SceneHandle)context.SceneHandle != SceneManager.GetActiveScene().handle
                ? null
                : context.Browse;
        _restorePlayerQueryBrowse = !context.FromFellowPlayers;
        _playerFilter = null;
        _playerQueryContext = null;
        _resetBrowseOnRefresh = true;
        _pendingToolbarFocus = null;
        _pendingFocusRunId = null;
        return true;
    }

    private static UIPage? ResolveHistoryBackTarget()
    {
        // A back press first closes any open filter dropdown and stays on the history page. Only a
        // second press leaves the query.
        return TryCloseFilterDropdowns() ? _historyPage : ResolvePlayerQueryReturnTarget();
    }
    private static UIPage? ResolvePlayerQueryReturnTarget()
    {
        // FromFellowPlayers is read before EndPlayerQuery clears the context.
        var fromFellowPlayers = _playerQueryContext?.FromFellowPlayers == true;
        // With an active query, back returns to the fellow players page or to a refreshed history
        // page. With no query it goes to the parent page.
        if (EndPlayerQuery())
        {
            if (fromFellowPlayers && _fellowPlayersPage != null)
                return _fellowPlayersPage;
            RefreshPage();
            return _historyPage;
        }
        return _parentPage;
    }

    private static void ExitPlayerQuery()
    {
        if (_playerQueryContext == null || _pauseMenuHandler == null)
            return;
        TryCloseFilterDropdowns();
        var target = ResolvePlayerQueryReturnTarget()!;
        // No transition is made when the target is already the current page, since RefreshPage has
        // already rebuilt the history page in place.
        if (target != _pauseMenuHandler.currentPage)
            _pauseMenuHandler.TransistionToPage(target, new SetActivePageTransistion());
    }

    /// <summary>
    /// Runs once per ended query: the flag and the saved state are cleared as soon as they are
    /// applied.
    /// </summary>
    private static void ApplyPlayerQueryReturnState()
    {
        if (!_restorePlayerQueryBrowse) return;
        _browseState = _playerQueryReturnBrowse!;
        _playerQueryReturnBrowse = null;
        _restorePlayerQueryBrowse = false;
    }
    /// <summary>
    /// Also drops the fellow players browse state.
    /// </summary>
    private static void ClearPlayerQuery()
    {
        _playerFilter = null;
        _playerQueryContext = null;
        _playerQueryReturnBrowse = null;
        _restorePlayerQueryBrowse = false;
        _fellowHistoryBrowse = null;
    }
    private static void ExpirePlayerQuery(int sceneHandle)
    {
        // A query stays active within the scene it started in. Example: a context saved in scene 5
        // and checked in scene 7 gets its filters restored and is then cleared.
        if (_playerQueryContext == null || _playerQueryContext.SceneHandle == sceneHandle)
            return;
        _outcomeFilter = _playerQueryContext.Outcome;
        _mapFilter = _playerQueryContext.Map;
        ClearPlayerQuery();
        _resetBrowseOnRefresh = true;
        _pendingToolbarFocus = null;
        _pendingFocusRunId = null;
    }

    private static void DestroyPlayerQueryBanner()
    {
        // Deactivating and unparenting takes the banner out of the panel at once, because Destroy
        // only happens at the end of the frame. A banner rebuilt in the same frame then does not
        // sit beside the old one.
        if (_playerQueryBanner != null)
        {
            _playerQueryBanner.gameObject.SetActive(false);
            _playerQueryBanner.SetParent(null, false);
            UnityEngine.Object.Destroy(_playerQueryBanner.gameObject);
        }
        _playerQueryBanner = null;
        _exitPlayerQueryButton = null;
        _queryPlayerProfileButton = null;
    }

    private static void ResetPlayerQueryUi()
    {
        // Expires the query only if it belongs to a scene other than the active one.
        ExpirePlayerQuery((int)SceneManager.GetActiveScene().handle);
        DestroyPlayerQueryBanner();
        DetailPlayerButtons.Clear();
    }

    /// <summary>
    /// Rebuilds the banner on every call. While a query is active, the list moves down 72px: the
    /// divider goes from -132 to -204 and the scroll area top from -156 to -228, leaving room for
    /// the banner.
    /// </summary>
    private static void RefreshPlayerQueryControls()
    {
        DestroyPlayerQueryBanner();
        var topOffset = _playerFilter == null ? 0f : 72f;
        if (_rowsDivider != null)
        {
            _rowsDivider.anchoredPosition = new(
                _rowsDivider.anchoredPosition.x,
                -132f - topOffset);
        }
        if (_rowsScrollRect != null)
        {
            var rect = _rowsScrollRect.GetComponent<RectTransform>();
            rect.offsetMax = new(rect.offsetMax.x, -156f - topOffset);
            if (_rowsScrollRect.verticalScrollbar != null)
            {
                var scrollbar = _rowsScrollRect.verticalScrollbar.GetComponent<RectTransform>();
                scrollbar.offsetMax = new(scrollbar.offsetMax.x, -156f - topOffset);
            }
        }
        if (_emptyText != null)
            _emptyText.rectTransform.offsetMax = new(-120f, -170f - topOffset);
        if (_playerFilter == null || _filterPanel == null)
            return;
        var query = _playerFilter;
        _playerQueryBanner = CreateRectObject("PlayerQuery", _filterPanel);
        _playerQueryBanner.anchorMin = new(0f, 1f);
        _playerQueryBanner.anchorMax = Vector2.one;
        // The banner is 64px tall, from 128 to 192px below the panel top.
        _playerQueryBanner.offsetMin = new(60f, -192f);
        _playerQueryBanner.offsetMax = new(-80f, -128f);
        _exitPlayerQueryButton = CreateFilterButton(_playerQueryBanner, "ExitPlayerQuery", Vector2.zero,
            112f, ExitPlayerQuery);
        SetFilterButtonText(_exitPlayerQueryButton,
            ClimbLocalization.Get(ClimbText.ExitPlayerQuery));
        FitFilterButtonWidth(_exitPlayerQueryButton);
        var exitRect = _exitPlayerQueryButton.RectTransform;
        exitRect.anchorMin = exitRect.anchorMax = new(1f, 0.5f);
        exitRect.pivot = new(1f, 0.5f);
        exitRect.anchoredPosition = Vector2.zero;

        _queryPlayerProfileButton = CreateFilterButton(_playerQueryBanner, "PlayerProfile", Vector2.zero,
            112f, () => OpenPlayerProfile(query, false));
        SetFilterButtonText(_queryPlayerProfileButton,
            ClimbLocalization.Get(ClimbText.PlayerDetails));
        FitFilterButtonWidth(_queryPlayerProfileButton);
        var profileRect = _queryPlayerProfileButton.RectTransform;
        profileRect.anchorMin = profileRect.anchorMax = new(1f, 0.5f);
        profileRect.pivot = new(1f, 0.5f);
        // The profile button sits to the left of the exit button with a 16px gap.
        profileRect.anchoredPosition = new(-exitRect.sizeDelta.x - 16f, 0f);
        // The title and identity lines stop before both buttons. Example: an exit button of 112
        // and a profile button of 140 give a right offset of -288.
        var titleRightOffset = -(exitRect.sizeDelta.x + profileRect.sizeDelta.x + 36f);
        var title = CreateText(_playerQueryBanner, "QueryName", 20f,
            TextAlignmentOptions.Left);
        // Rich text is off so that names show literally instead of being read as tags.
        title.richText = false;
        title.textWrappingMode = TextWrappingModes.NoWrap;
        title.overflowMode = TextOverflowModes.Ellipsis;
        title.text = ClimbLocalization.Format(ClimbText.PlayerQuery, PlayerQueryName(query));
        ConfigureTopText(title.rectTransform, 0f, 0f, titleRightOffset, -32f);
        var identity = CreateText(_playerQueryBanner, "QueryIdentity", 18f, TextAlignmentOptions.Left);
        identity.richText = false;
        identity.textWrappingMode = TextWrappingModes.NoWrap;
        identity.overflowMode = TextOverflowModes.Overflow;
        identity.text = query.DisplayPlatform + ": " + query.UserId;
        ConfigureTopText(identity.rectTransform, 0f, -32f, titleRightOffset, -64f);
    }

    /// <summary>
    /// The ring is close, then the player buttons in their stored order, then whichever scrollbars
    /// and load or save buttons are active and interactable. Close and the player buttons are added
    /// without that check.
    /// </summary>
    private static void ConfigureDetailsPlayerNavigation()
    {
        var controls = new List<Selectable>();
        if (_detailsCloseButton != null) controls.Add(_detailsCloseButton.Button);
        controls.AddRange(DetailPlayerButtons.Select(button => button.Button));
        foreach (Selectable? selectable in new Selectable?[]
        {
            _detailsPlayersScrollRect?.verticalScrollbar,
            _detailsRouteScrollRect?.verticalScrollbar,
            _detailsLoadButton?.Button,
            _detailsSaveButton?.Button
        })
        {
            if (selectable != null && selectable.gameObject.activeSelf && selectable.IsInteractable())
                controls.Add(selectable);
        }
        for (var index = 0; index < controls.Count; index++)
        {
            controls[index].navigation = new()
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = controls[(index + controls.Count - 1) % controls.Count],
                selectOnDown = controls[(index + 1) % controls.Count],
                selectOnLeft = controls[(index + controls.Count - 1) % controls.Count],
                selectOnRight = controls[(index + 1) % controls.Count]
            };
        }
    }
}
