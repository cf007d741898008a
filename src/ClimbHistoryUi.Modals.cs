/*
 * Runs the modal dialogs of the climb history screen and the player profile page.
 * ConfirmBulkDelete, ConfigureModalNavigation, FocusModalButton and the close handlers share
 * static modal state: the modal kind, the pending delete selection and the list of modal buttons.
 * ResetFilterUi destroys the modal page and clears all of that state. OpenPlayerProfile locks the
 * source page's input, collects recorded names, rebuilds the buttons, registers Steam callbacks,
 * reads the Steam data and then overlays the profile page. Each Steam callback checks that it
 * concerns the open Steam ID before it re-reads the data and calls RefreshPlayerProfilePage. That
 * refresh does nothing until BuildPlayerProfilePage and BuildPlayerProfileButtons have created
 * every widget.
 */
namespace ClimbInfoTracker;

using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.UI;

internal static partial class ClimbHistoryUi
{
    /// <summary>
    /// Acts only while the confirm-delete modal is showing and has run IDs pending. All modal
    /// buttons are made non-interactable before the delete is tried. On failure the same modal page
    /// is rebuilt as the DeleteFailed kind rather than closed; on success the page goes back to the
    /// history view.
    /// </summary>
    private static void ConfirmBulkDelete()
    {
        if (_modalKind != ModalKind.ConfirmDelete || _pendingDeleteRunIds == null)
        {
            return;
        }

        foreach (ClimbHistoryButton button in ModalButtons)
        {
            button.Button.interactable = false;
        }

        // The second output of TryDeleteRecords is discarded; only the success flag chooses the
        // path.
        if (!Plugin.Tracker.TryDeleteRecords(_pendingDeleteRunIds, out _))
        {
            // With the IDs cleared and the kind changed, a repeat call from the failure modal
            // stops at the guard at the top.
            _pendingDeleteRunIds = null;
            _modalKind = ModalKind.DeleteFailed;
            RefreshModalPage();
            FocusModalButton(_modalInitialFocusIndex);
            return;
        }

        // The flag is set before CloseModalPage, so it is already true by the time the page
        // transition runs.
        _skipNextSnapshot = true;
        CloseModalPage();
    }

    /// <summary>
    /// Wires explicit navigation that wraps around the modal buttons. With 3 buttons, index 0 gets
    /// up = (0+3-1)%3 = 2 and down = 1, and index 2 gets down = 0. A single button gets explicit
    /// navigation with no targets, so focus stays on it.
    /// </summary>
    private static void ConfigureModalNavigation()
    {
        for (int index = 0; index < ModalButtons.Count; index += 1)
        {
            Navigation navigation = new Navigation { mode = Navigation.Mode.Explicit };
            if (ModalButtons.Count > 1)
            {
                navigation.selectOnUp = ModalButtons[(index + ModalButtons.Count - 1) % ModalButtons.Count].Button;
                navigation.selectOnDown = ModalButtons[(index + 1) % ModalButtons.Count].Button;
                // Only the confirm-delete modal also maps left and right, copying the wrapped up
                // and down targets.
                if (_modalKind == ModalKind.ConfirmDelete)
                {
                    navigation.selectOnLeft = navigation.selectOnUp;
                    navigation.selectOnRight = navigation.selectOnDown;
                }
            }

            Scrollbar modalScrollbar = _modalBodyScroll != null ? _modalBodyScroll.verticalScrollbar : null;
            // When the body scrollbar is showing, up from every button goes to the scrollbar,
            // which replaces the wrapped target.
            if (modalScrollbar != null && modalScrollbar.gameObject.activeSelf)
            {
                navigation.selectOnUp = modalScrollbar;
            }

            ModalButtons[index].Button.navigation = navigation;
        }

        Scrollbar scrollbar = _modalBodyScroll != null ? _modalBodyScroll.verticalScrollbar : null;
        if (scrollbar != null && ModalButtons.Count > 0)
        {
            // Left from the scrollbar leads to the first button, right to the last, and down back
            // to the first.
            scrollbar.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = ModalButtons[0].Button,
                selectOnRight = ModalButtons[ModalButtons.Count - 1].Button,
                selectOnDown = ModalButtons[0].Button
            };
        }
    }

    /// <summary>
    /// Does nothing if the history page or the pause menu handler is missing. The transition class
    /// names are spelled as the menu library declares them.
    /// </summary>
    private static void CloseModalPage()
    {
        if (_historyPage != null && _pauseMenuHandler != null)
        {
            _pauseMenuHandler.TransistionToPage(_historyPage, new SetActivePageTransistion());
        }
    }

    private static void OnModalPageClosing()
    {
        // Because the kind is reset right below, a second closing call returns here and does
        // nothing.
        if (_modalKind == ModalKind.None)
        {
            return;
        }

        _modalKind = ModalKind.None;
        _pendingDeleteRunIds = null;
        _pendingDeleteOutcome = null;
        // MapSource.All is the reset value for the pending delete map, the same value
        // ResetFilterUi uses.
        _pendingDeleteMap = MapSource.All;
        _pendingDeletePlayer = null;

        SetHistoryInteraction(true);

        if (_historyPage != null)
        {
            _historyPage.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// An out-of-range index falls back to _modalInitialFocusIndex. For example, index 5 with 2
    /// buttons selects the initial button, which must itself be a valid index.
    /// </summary>
    private static void FocusModalButton(int index)
    {
        if (EventSystem.current == null || ModalButtons.Count == 0)
        {
            return;
        }

        int safeIndex = index >= 0 && index < ModalButtons.Count ? index : _modalInitialFocusIndex;
        GameObject selectedObject = ModalButtons[safeIndex].GameObject;
        // Selection changes only when a different object is currently selected.
        if (EventSystem.current.currentSelectedGameObject != selectedObject)
        {
            EventSystem.current.SetSelectedGameObject(selectedObject);
        }
    }

    private static void ResetFilterUi()
    {
        // The page's OnClosing and OnOpened delegates are detached before Destroy, so neither
        // handler stays attached to the page being torn down.
        if (_modalPage != null)
        {
            _modalPage.OnClosing = null;
            _modalPage.OnOpened = null;
            UnityEngine.Object.Destroy(_modalPage.gameObject);
        }
        // Every modal and filter field then goes back to null, None, All or false, so the next
        // build starts from empty state.
        ModalButtons.Clear();
        _modalKind = ModalKind.None;
        _modalPage = null;
        _modalPanel = null;
        _modalTitle = null;
        _modalBody = null;
        _modalBodyScroll = null;
        _statusFilterDropdown = null;
        _mapFilterDropdown = null;
        _resetFiltersButton = null;
        _bulkDeleteButton = null;
        _fellowPlayersButton = null;
        _filterPanel = null;
        _pendingDeleteRunIds = null;
        _pendingDeleteOutcome = null;
        _pendingDeleteMap = MapSource.All;
        _pendingDeletePlayer = null;
        _pendingToolbarFocus = null;
        _resetBrowseOnRefresh = false;
        _skipNextSnapshot = false;
    }

    private static bool IsPlayerProfileOpen
    {
        // Whether a profile is open depends only on whether _profilePlayer is non-null.
        get { return _profilePlayer != null; }
    }

    private static bool SteamProfileAvailable
    {
        get
        {
            // The checks short-circuit in order, so SteamAPI is not queried unless the manager
            // exists and is initialized.
            return SteamManager.Instance != null
                && SteamManager.Initialized
                && SteamAPI.IsSteamRunning()
                && SteamUser.BLoggedOn();
        }
    }

    /// <summary>
    /// Builds the profile page once, as a sibling of the history page under the same parent. It is
    /// stretched to fill, with a 62% black backdrop behind a centered 700x420 panel. The page
    /// starts inactive, and on open it refreshes before focusing Close.
    /// </summary>
    private static void BuildPlayerProfilePage()
    {
        if (_historyPage == null)
        {
            return;
        }

        RectTransform root = CreateRectObject("ClimbInfoTracker_PlayerProfilePage", _historyPage.transform.parent);
        StretchToParent(root);
        _playerProfilePage = root.gameObject.AddComponent<ClimbHistoryPage>();
        _playerProfilePage.ParentPage = _historyPage;
        _playerProfilePage.ResolveBackTarget = ResolvePlayerProfileBackTarget;
        _playerProfilePage.OnOpened = delegate { RefreshPlayerProfilePage(); FocusPlayerProfileClose(); };
        _playerProfilePage.OnClosing = OnPlayerProfileClosing;
        CreatePageBackground(root, new Color(0f, 0f, 0f, 0.62f));
        _playerProfilePanel = CreateRectObject("PlayerProfilePanel", root);
        _playerProfilePanel.anchorMin = _playerProfilePanel.anchorMax = new Vector2(0.5f, 0.5f);
        _playerProfilePanel.sizeDelta = new Vector2(700f, 420f);
        _playerProfilePanel.gameObject.AddComponent<Image>().color = new Color(0.11f, 0.09f, 0.08f, 0.97f);
        _playerProfileTitle = CreateText(_playerProfilePanel, "Title", 32f,
            TextAlignmentOptions.Left);
        _playerProfileTitle.enableAutoSizing = true;
        _playerProfileTitle.fontSizeMin = RowActionFontSize;
        _playerProfileTitle.fontSizeMax = 32f;
        _playerProfileTitle.raycastTarget = false;

        _playerProfileAvatarRect = CreateRectObject("Avatar", _playerProfilePanel);
        _playerProfileAvatarRect.anchorMin = _playerProfileAvatarRect.anchorMax = new Vector2(0f, 1f);
        _playerProfileAvatarRect.pivot = new Vector2(0f, 1f);
        _playerProfileAvatarRect.anchoredPosition = new Vector2(24f, -88f);
        _playerProfileAvatarRect.gameObject.AddComponent<Image>().color = new Color(0.18f, 0.14f, 0.12f);
        RectTransform avatarImageRect = CreateRectObject("Image", _playerProfileAvatarRect);
        StretchToParent(avatarImageRect);
        _playerProfileAvatar = avatarImageRect.gameObject.AddComponent<RawImage>();
        _playerProfileAvatar.raycastTarget = false;
        // A y offset of 1 with height -1 flips the texture vertically, so the top-row-first RGBA
        // bytes from Steam appear upright in Unity's bottom-up texture.
        _playerProfileAvatar.uvRect = new Rect(0f, 1f, 1f, -1f);
        // The placeholder text fills the same box as the avatar and shows when no texture is
        // loaded.
        _playerProfileAvatarText = CreateText(_playerProfileAvatarRect, "Placeholder", 18f,
            TextAlignmentOptions.Center);
        StretchToParent(_playerProfileAvatarText.rectTransform);
        _playerProfileAvatarText.richText = false;
        _playerProfileAvatarText.textWrappingMode = TextWrappingModes.Normal;
        _playerProfileAvatarText.overflowMode = TextOverflowModes.Overflow;
        _playerProfileAvatarText.raycastTarget = false;

        RectTransform viewport = CreateRectObject("IdentityViewport", _playerProfilePanel);
        StretchToParent(viewport);
        // The clear Image gives the viewport a graphic to receive wheel and drag events for the
        // ScrollRect, and RectMask2D clips the body to the panel.
        viewport.gameObject.AddComponent<Image>().color = Color.clear;
        viewport.gameObject.AddComponent<RectMask2D>();
        _playerProfileScroll = viewport.gameObject.AddComponent<ScrollRect>();
        _playerProfileScroll.horizontal = false;
        _playerProfileScroll.scrollSensitivity = 50f;
        _playerProfileScroll.movementType = ScrollRect.MovementType.Clamped;
        _playerProfileScroll.viewport = viewport;
        _playerProfileBody = CreateText(viewport, "Identity", 24f,
            TextAlignmentOptions.TopLeft);
        _playerProfileBody.richText = false;
        _playerProfileBody.textWrappingMode = TextWrappingModes.Normal;
        _playerProfileBody.overflowMode = TextOverflowModes.Overflow;
        _playerProfileBody.raycastTarget = false;
        // The body is anchored to the top edge and stretched across the width, with a top pivot,
        // so longer text grows downward from the top of the scroll view.
        _playerProfileBody.rectTransform.anchorMin = new Vector2(0f, 1f);
        _playerProfileBody.rectTransform.anchorMax = Vector2.one;
        _playerProfileBody.rectTransform.pivot = new Vector2(0.5f, 1f);
        _playerProfileScroll.content = _playerProfileBody.rectTransform;
        _playerProfileScroll.verticalScrollbar = CreateDetailsScrollbar(_playerProfilePanel, "Identity");
        // AutoHide hides the scrollbar whenever the text fits inside the viewport.
        _playerProfileScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

        root.gameObject.SetActive(false);
        // The scene-change handler is added as a static subscription and is not removed in this
        // method.
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnPlayerProfileSceneChanged;
    }

    /// <summary>
    /// Opens only when the page, the handler and the source page all exist and no profile is
    /// already open, so only one profile shows at a time. The browse state of the source page is
    /// captured first. Its CanvasGroup is found or added, its interactable and blocksRaycasts
    /// values are saved, and both are set to false while the profile overlays it.
    /// </summary>
    private static void OpenPlayerProfile(PlayerQuery player, bool fromFellowPlayers)
    {
        UIPage sourcePage = fromFellowPlayers ? _fellowPlayersPage : _historyPage;
        if (_playerProfilePage == null || _pauseMenuHandler == null || sourcePage == null || IsPlayerProfileOpen)
        {
            return;
        }
        if (fromFellowPlayers)
        {
            // The browse key joins Platform and UserId with a colon.
            CaptureFellowPlayersBrowse(player.Platform + ":" + player.UserId, FellowFocus.PlayerDetails);
        }
        else
        {
            CaptureBrowseState();
            _pendingToolbarFocus = RowAction.PlayerProfile;
        }

        _profileSourceGroup = sourcePage.GetComponent<CanvasGroup>() ?? sourcePage.gameObject.AddComponent<CanvasGroup>();
        _profileSourceInteractable = _profileSourceGroup.interactable;
        _profileSourceRaycasts = _profileSourceGroup.blocksRaycasts;
        _profileSourceGroup.interactable = false;
        _profileSourceGroup.blocksRaycasts = false;
        // ParentPage is retargeted on every open, so the back target follows whichever page opened
        // the profile.
        _playerProfilePage.ParentPage = sourcePage;
        _profilePlayer = player;
        CollectProfileRecordedNames(player);
        _profileSteamName = string.Empty;
        // The Max value stands for an unread relationship: SteamFriendDialog gives null for it and
        // SteamFriendLabel gives FriendUnavailable.
        _profileRelationship = EFriendRelationship.k_EFriendRelationshipMax;
        CSteamID steamId;
        // A player who cannot be mapped to a Steam ID gets a null ID, so no callbacks are
        // registered and the Steam buttons and avatar box stay hidden.
        _profileSteamId = PlayerIdentityCollector.TryGetSteamId(player.Platform, player.UserId, out steamId) ? steamId : null;
        BuildPlayerProfileButtons();
        if (_profileSteamId.HasValue && SteamProfileAvailable)
        {
            // Steam's persona/avatar notifications are global. Ignore other users so the
            // current identity and its native avatar texture remain stable.
            _profilePersonaCallback = Callback<PersonaStateChange_t>.Create(
                delegate(PersonaStateChange_t change) { OnProfilePersonaChanged(change); });
            _profileAvatarCallback = Callback<AvatarImageLoaded_t>.Create(
                delegate(AvatarImageLoaded_t avatar) { OnProfileAvatarLoaded(avatar); });
            _profileOverlayCallback = Callback<GameOverlayActivated_t>.Create(
                delegate(GameOverlayActivated_t overlay) { OnProfileOverlayChanged(overlay); });
            // Passing false asks Steam for the avatar as well as the name. ReadSteamProfile then
            // reads whatever is cached now, and the callbacks pick up later arrivals.
            SteamFriends.RequestUserInformation(_profileSteamId.Value, false);
            ReadSteamProfile(true);
        }

        RefreshPlayerProfilePage();
        // The scroll motion stops and the body goes back to the top, so a reopened profile never
        // keeps the old scroll offset.
        if (_playerProfileScroll != null) { _playerProfileScroll.StopMovement(); }
        if (_playerProfileBody != null) { _playerProfileBody.rectTransform.anchoredPosition = Vector2.zero; }
        _pauseMenuHandler.TransistionToPage(_playerProfilePage, new OverlayPageTransistion());
    }

    /// <summary>
    /// Finds every valid display name recorded for this identity across all records and keeps the
    /// latest record start for each name. Names are ordered newest first, with ties broken by
    /// ordinal name. For example, "A" seen on days 1 and 5 and "B" on day 3 gives A then B. Names
    /// that differ only in case count as separate names.
    /// </summary>
    private static void CollectProfileRecordedNames(PlayerQuery target)
    {
        Dictionary<string, DateTimeOffset> recordedAt = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        foreach (ClimbRecord record in Plugin.History.GetRecords())
        {
            DateTimeOffset recordedDate = ParseDate(record.StartedAtUtc);
            foreach (ClimbPlayerInfo player in record.OtherPlayers)
            {
                if (!PlayerIdentityCollector.MatchesIdentity(player, target.Platform, target.UserId))
                {
                    continue;
                }
                string displayName = PlayerIdentityCollector.GetValidDisplayName(player);
                DateTimeOffset previous;
                if (displayName.Length > 0 && (!recordedAt.TryGetValue(displayName, out previous) || recordedDate > previous))
                {
                    recordedAt[displayName] = recordedDate;
                }
            }
        }

        ProfileRecordedNames.Clear();
        ProfileRecordedNames.AddRange(recordedAt
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => pair.Key));
    }

    private static void BuildPlayerProfileButtons()
    {
        // The old buttons are hidden and detached before Destroy because Unity destroys objects
        // only at the end of the frame. Detaching takes them out of the panel's hierarchy at once.
        foreach (ClimbHistoryButton oldButton in new[] { _playerProfileCloseButton, _playerProfileSteamButton, _playerProfileFriendButton })
        {
            if (oldButton != null)
            {
                oldButton.GameObject.SetActive(false);
                oldButton.RectTransform.SetParent(null, false);
                UnityEngine.Object.Destroy(oldButton.GameObject);
            }
        }
        // All three buttons start at the zero position; LayoutPlayerProfile places them later.
        _playerProfileCloseButton = CreateFilterButton(_playerProfilePanel, "Close", Vector2.zero, 112f,
            ClosePlayerProfile);
        _playerProfileCloseButton.SetColor(new Color(0.5189f, 0.1297f, 0.1718f));
        _playerProfileSteamButton = CreateFilterButton(_playerProfilePanel, "SteamProfile", Vector2.zero, 112f,
            delegate { OpenSteamProfileAction(false); });
        _playerProfileFriendButton = CreateFilterButton(_playerProfilePanel, "SteamFriend", Vector2.zero, 112f,
            delegate { OpenSteamProfileAction(true); });
    }

    /// <summary>
    /// The persona name is overwritten only when it is valid, so an earlier good name survives an
    /// invalid read. The relationship is always refreshed, and the avatar is read only on request.
    /// </summary>
    private static void ReadSteamProfile(bool readAvatar)
    {
        if (_profileSteamId == null || !SteamProfileAvailable)
        {
            return;
        }
        CSteamID steamId = _profileSteamId.Value;
        string personaName = SteamFriends.GetFriendPersonaName(steamId);
        if (PlayerIdentityCollector.IsValidSteamName(personaName))
        {
            _profileSteamName = personaName;
        }
        _profileRelationship = SteamFriends.GetFriendRelationship(steamId);
        if (readAvatar)
        {
            ReadSteamProfileAvatar(SteamFriends.GetLargeFriendAvatar(steamId));
        }
    }

    /// <summary>
    /// A positive handle equal to the stored one keeps the current texture. Any other handle,
    /// including 0 for no avatar or -1 while loading, replaces the stored handle and destroys the
    /// old native texture.
    /// </summary>
    private static void ReadSteamProfileAvatar(int handle)
    {
        if (handle > 0 && _profileAvatarHandle == handle)
        {
            return;
        }
        _profileAvatarHandle = handle;
        if (_profileAvatarTexture != null)
        {
            UnityEngine.Object.Destroy(_profileAvatarTexture);
        }
        _profileAvatarTexture = null;
        uint width, height;
        if (handle <= 0 || !SteamUtils.GetImageSize(handle, out width, out height) || width == 0 || height == 0)
        {
            return;
        }
        // The buffer holds 4 bytes per pixel, so a 184x184 avatar needs 184*184*4 = 135424 bytes.
        byte[] pixels = new byte[width * height * 4];
        if (!SteamUtils.GetImageRGBA(handle, pixels, pixels.Length))
        {
            return;
        }
        _profileAvatarTexture = new Texture2D((int)width, (int)height, TextureFormat.RGBA32, false);
        _profileAvatarTexture.LoadRawTextureData(pixels);
        // Apply(false, true) skips mipmaps and drops the CPU-side copy of the pixels.
        _profileAvatarTexture.Apply(false, true);
    }

    private static bool MatchesOpenSteamProfile(ulong id)
    {
        // Matches on the raw 64-bit ID, and only while a profile is open.
        return IsPlayerProfileOpen && _profileSteamId != null && _profileSteamId.Value.m_SteamID == id;
    }

    private static void OnProfilePersonaChanged(PersonaStateChange_t change)
    {
        if (!MatchesOpenSteamProfile(change.m_ulSteamID))
        {
            return;
        }
        // The avatar is re-read when none is loaded yet or when the change flags include the
        // avatar bit. Otherwise only the name and relationship are re-read.
        bool readAvatar = _profileAvatarTexture == null || (change.m_nChangeFlags & EPersonaChange.k_EPersonaChangeAvatar) != 0;
        ReadSteamProfile(readAvatar);
        RefreshPlayerProfilePage();
    }

    private static void OnProfileAvatarLoaded(AvatarImageLoaded_t avatar)
    {
        if (!MatchesOpenSteamProfile(avatar.m_steamID.m_SteamID))
        {
            return;
        }
        // ReadSteamProfileAvatar skips the work when the handle has not changed, so a repeat load
        // notice is cheap.
        ReadSteamProfile(true);
        RefreshPlayerProfilePage();
    }

    private static void OnProfileOverlayChanged(GameOverlayActivated_t overlay)
    {
        if (!IsPlayerProfileOpen)
        {
            return;
        }
        // While the overlay is active this handler only records that fact. When it closes, the
        // frame number is stored and the name and relationship are re-read without the avatar, so
        // the friend button matches any change made in the overlay.
        _profileSteamOverlayActive = overlay.m_bActive != 0;
        if (_profileSteamOverlayActive)
        {
            return;
        }
        _profileSteamOverlayClosedFrame = Time.frameCount;
        ReadSteamProfile(false);
        RefreshPlayerProfilePage();
    }

    /// <summary>
    /// Gives the overlay dialog name for the friend button. Null means no action applies (friends,
    /// invite sent, blocked or unknown), which disables the button and makes OpenSteamProfileAction
    /// do nothing.
    /// </summary>
    private static string SteamFriendDialog()
    {
        switch (_profileRelationship)
        {
            case EFriendRelationship.k_EFriendRelationshipNone:
            case EFriendRelationship.k_EFriendRelationshipSuggested_DEPRECATED:
                return "friendadd";
            case EFriendRelationship.k_EFriendRelationshipRequestRecipient:
                return "friendrequestaccept";
            default:
                return null;
        }
    }

    /// <summary>
    /// Maps each relationship to a label; any value not listed, including the unread Max value,
    /// gives FriendUnavailable.
    /// </summary>
    private static ClimbText SteamFriendLabel()
    {
        switch (_profileRelationship)
        {
            case EFriendRelationship.k_EFriendRelationshipNone:
            case EFriendRelationship.k_EFriendRelationshipSuggested_DEPRECATED:
                return ClimbText.AddSteamFriend;
            case EFriendRelationship.k_EFriendRelationshipRequestRecipient:
                return ClimbText.AcceptFriendInvite;
            case EFriendRelationship.k_EFriendRelationshipFriend:
                return ClimbText.AlreadyFriends;
            case EFriendRelationship.k_EFriendRelationshipRequestInitiator:
                return ClimbText.FriendInviteSent;
            case EFriendRelationship.k_EFriendRelationshipBlocked:
                return ClimbText.FriendBlocked;
            default:
                return ClimbText.FriendUnavailable;
        }
    }

    private static void OpenSteamProfileAction(bool friend)
    {
        if (!IsPlayerProfileOpen || _profileSteamId == null)
        {
            return;
        }
        // The page is re-read and refreshed before the availability check, so even a press that
        // opens nothing updates the shown state.
        ReadSteamProfile(false);
        RefreshPlayerProfilePage();
        if (!SteamProfileAvailable || !SteamUtils.IsOverlayEnabled())
        {
            return;
        }
        // The "steamid" dialog opens the profile page in the overlay; the friend button uses
        // whatever SteamFriendDialog returns.
        string dialog = friend ? SteamFriendDialog() : "steamid";
        if (dialog != null)
        {
            SteamFriends.ActivateGameOverlayToUser(dialog, _profileSteamId.Value);
        }
    }

    private static void RefreshPlayerProfilePage()
    {
        // Returns early until every widget and the profile player exist.
        if (_profilePlayer == null || _playerProfilePanel == null || _playerProfileBody == null
            || _playerProfileScroll == null || _playerProfileCloseButton == null
            || _playerProfileSteamButton == null || _playerProfileFriendButton == null)
        {
            return;
        }
        bool hasSteamId = _profileSteamId != null;
        bool steamAvailable = hasSteamId && SteamProfileAvailable;
        bool overlayAvailable = steamAvailable && SteamUtils.IsOverlayEnabled();
        SetLocalizedText(_playerProfileTitle, ClimbLocalization.Get(ClimbText.PlayerDetails));
        SetFilterButtonText(_playerProfileCloseButton, ClimbLocalization.Get(ClimbText.Close));
        SetFilterButtonText(_playerProfileSteamButton, ClimbLocalization.Get(ClimbText.ViewSteamProfile));
        SetFilterButtonText(_playerProfileFriendButton, ClimbLocalization.Get(SteamFriendLabel()));
        // The Steam buttons show only for Steam identities and are interactable only when the
        // overlay is enabled. The friend button also needs a dialog to exist.
        _playerProfileSteamButton.GameObject.SetActive(hasSteamId);
        _playerProfileFriendButton.GameObject.SetActive(hasSteamId);
        _playerProfileSteamButton.Button.interactable = overlayAvailable;
        _playerProfileFriendButton.Button.interactable = overlayAvailable && SteamFriendDialog() != null;
        // The current name prefers the Steam persona name and falls back to PlayerQueryName.
        string currentName = _profileSteamName.Length > 0 ? _profileSteamName : PlayerQueryName(_profilePlayer);
        string body = currentName;
        body += "\n" + _profilePlayer.DisplayPlatform + ": " + _profilePlayer.UserId;
        // At most one warning is added, and Steam being unavailable takes precedence over the
        // overlay being unavailable.
        if (hasSteamId && !steamAvailable)
        {
            body += "\n\n" + ClimbLocalization.Get(ClimbText.SteamUnavailable);
        }
        else if (hasSteamId && !overlayAvailable)
        {
            body += "\n\n" + ClimbLocalization.Get(ClimbText.SteamOverlayUnavailable);
        }

        string primaryName = _profileSteamName.Length > 0 ? _profileSteamName : _profilePlayer.DisplayName;
        // The primary name is left out of the past names. For example, with recorded names [X, Y]
        // and the Steam name Y, the page shows a count of 1 followed by X.
        List<string> pastNames = ProfileRecordedNames.Where(recorded => recorded != primaryName).ToList();
        if (pastNames.Count > 0)
        {
            body += "\n\n" + ClimbLocalization.Format(ClimbText.PastNames, pastNames.Count)
                + "\n" + string.Join("\n", pastNames.ToArray());
        }
        SetLocalizedText(_playerProfileBody, body);
        if (_playerProfileAvatarRect != null)
        {
            // The avatar box is shown only for Steam identities. Inside it, the image shows when a
            // texture exists and the placeholder text shows when it does not.
            _playerProfileAvatarRect.gameObject.SetActive(hasSteamId);
        }
        if (_playerProfileAvatar != null)
        {
            _playerProfileAvatar.texture = _profileAvatarTexture;
            _playerProfileAvatar.gameObject.SetActive(_profileAvatarTexture != null);
        }
        // A handle of -1 is kept as it is and chooses the avatar-loading text. Any other handle
        // that gives no texture shows the no-avatar text.
        SetLocalizedText(_playerProfileAvatarText, ClimbLocalization.Get(
            steamAvailable && _profileAvatarHandle == -1 ? ClimbText.AvatarLoading : ClimbText.NoAvatar));
        if (_playerProfileAvatarText != null)
        {
            _playerProfileAvatarText.gameObject.SetActive(_profileAvatarTexture == null);
        }
        // Layout and navigation run last because they depend on which buttons the lines above made
        // active.
        LayoutPlayerProfile(hasSteamId);
        ConfigurePlayerProfileNavigation();
    }
}
