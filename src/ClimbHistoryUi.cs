// Lightweight climb history UI with searchable rows and a details page.
// climb行を検索し、詳細ページを表示する軽量な完走履歴UIを扱う。



using Steamworks;

using TMPro;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using Zorro.Core;
using Zorro.UI;
using Debug = UnityEngine.Debug;

namespace ClimbInfoTracker
{
    /// <summary>
    /// Builds, populates, and navigates the in-game climb history page.
    /// 完走履歴ページを構築し、表示内容と遷移処理を担当する。
    /// </summary>
    internal static partial class ClimbHistoryUi
    {
        private static bool _registered;
        private static bool _languageSubscribed;

        /// <summary>
        /// Transform of the main pause page last passed to BuildPauseMenu. When a different
        /// transform arrives, the UI built under the old one is torn down first.
        /// </summary>
        private static Transform? _pauseMenuParent;
        private static PauseMenuHandler? _pauseMenuHandler;
        private static PauseMenuMainPage? _parentPage;
        /// <summary>
        /// Stays null until the first open, because EnsureHistoryPage builds the page only then.
        /// All the detail, modal, fellow-player and profile sub-pages are built in the same pass,
        /// so they share its lifetime.
        /// </summary>
        private static ClimbHistoryPage? _historyPage;
        private static ClimbHistoryDetailsPage? _detailsPage;
        /// <summary>
        /// Added to the history page root next to the page component, so the page as a whole can be
        /// faded or made non-interactive through one group.
        /// </summary>
        private static CanvasGroup? _historyCanvasGroup;
        private static ClimbHistoryButton? _openButton;
        private static ClimbHistoryButton? _backButton;
        private static ClimbHistoryButton? _detailsCloseButton;
        private static ClimbHistoryButton? _detailsLoadButton;
        private static ClimbHistoryButton? _detailsSaveButton;
        private static RectTransform? _rowsContent;
        private static ScrollRect? _rowsScrollRect;
        private static RectTransform? _rowsDivider;
        private static RectTransform? _detailsRouteContent;
        private static ScrollRect? _detailsRouteScrollRect;
        private static RectTransform? _detailsPlayersContent;
        private static ScrollRect? _detailsPlayersScrollRect;
        private static ClimbRecord? _selectedDetailsRecord;
        private static TextMeshProUGUI? _titleText;
        private static TextMeshProUGUI? _summaryText;
        private static TextMeshProUGUI? _emptyText;
        private static TextMeshProUGUI? _detailsTitleText;
        private static TextMeshProUGUI? _detailsMetadataText;
        private static TextMeshProUGUI? _detailsRouteTitleText;
        private static TextMeshProUGUI? _detailsPlayersTitleText;
        private static TextMeshProUGUI? _detailsRouteEmptyText;
        private static TextMeshProUGUI? _detailsPlayersEmptyText;
        private static TMP_FontAsset? _vanillaFont;
        private static GameObject? _menuButtonTemplate;

        private static string? _pendingFocusRunId;
        /// <summary>
        /// Snapshot of the list's browse position. The page's OnClosing hook (CaptureBrowseState)
        /// writes it, so reopening the history can resume where the player left off.
        /// </summary>
        private static BrowseState _browseState = BrowseState.Default;
        private static ClimbHistoryPage? _fellowPlayersPage;
        private static TextMeshProUGUI? _fellowTitle;
        private static TextMeshProUGUI? _fellowSummaryText;
        private static TextMeshProUGUI? _fellowEmpty;
        private static TMP_InputField? _fellowSearchField;
        private static TMP_Dropdown? _fellowSortDropdown;
        private static ClimbHistoryButton? _fellowBackButton;
        private static RectTransform? _fellowPanel;
        private static RectTransform? _fellowContent;
        private static ScrollRect? _fellowScroll;
        private static FellowSort _fellowSort;
        private static FellowBrowseState _fellowBrowse = FellowBrowseState.Default;
        private static BrowseState _fellowHistoryBrowse = BrowseState.Default;
        private static bool _fellowFocusSearch;
        private static string _outcomeFilter = FilterOutcomeAll;
        private static MapSource _mapFilter = MapSource.All;
        private static TMP_Dropdown? _statusFilterDropdown;
        private static TMP_Dropdown? _mapFilterDropdown;
        private static ClimbHistoryButton? _resetFiltersButton;
        private static ClimbHistoryButton? _bulkDeleteButton;
        private static ClimbHistoryButton? _fellowPlayersButton;
        private static RectTransform? _filterPanel;
        private static ClimbHistoryModalPage? _modalPage;
        private static RectTransform? _modalPanel;
        private static TextMeshProUGUI? _modalTitle;
        private static TextMeshProUGUI? _modalBody;
        private static ScrollRect? _modalBodyScroll;
        private static ModalKind _modalKind = ModalKind.DeletePlayer;
        private static int _modalInitialFocusIndex = 1;
        private static RowAction? _pendingToolbarFocus;
        private static bool _resetBrowseOnRefresh;
        private static bool _skipNextSnapshot;
        private static string[]? _pendingDeleteRunIds;
        private static string _pendingDeleteOutcome = FilterOutcomeAll;
        private static MapSource _pendingDeleteMap = MapSource.All;
        private static PlayerQuery? _pendingDeletePlayer;
        private static ClimbHistoryPage? _playerProfilePage;
        private static RectTransform? _playerProfilePanel;
        private static TextMeshProUGUI? _playerProfileTitle;
        private static TextMeshProUGUI? _playerProfileBody;
        private static TextMeshProUGUI? _playerProfileAvatarText;
        private static RectTransform? _playerProfileAvatarRect;
        private static RawImage? _playerProfileAvatar;
        private static ScrollRect? _playerProfileScroll;
        private static ClimbHistoryButton? _playerProfileCloseButton;
        private static ClimbHistoryButton? _playerProfileSteamButton;
        private static ClimbHistoryButton? _playerProfileFriendButton;
        private static PlayerQuery? _profilePlayer;
        private static CanvasGroup? _profileSourceGroup;
        private static bool _profileSourceInteractable;
        private static bool _profileSourceRaycasts;
        /// <summary>
        /// The Steam callback objects are held in static fields so they stay referenced while the
        /// profile page needs them. Steamworks.NET callbacks stop firing once their Callback object
        /// is garbage collected.
        /// </summary>
        private static CSteamID? _profileSteamId;
        private static EFriendRelationship _profileRelationship = EFriendRelationship.k_EFriendRelationshipNone;
        private static int _profileAvatarHandle;
        private static Texture2D? _profileAvatarTexture;
        private static Callback<PersonaStateChange_t>? _profilePersonaCallback;
        private static Callback<AvatarImageLoaded_t>? _profileAvatarCallback;
        private static Callback<GameOverlayActivated_t>? _profileOverlayCallback;
        private static bool _profileSteamOverlayActive;
        private static PlayerQuery _playerFilter;
        private static PlayerQueryContext _playerQueryContext = PlayerQueryContext.None;
        private static BrowseState _playerQueryReturnBrowse;
        private static bool _restorePlayerQueryBrowse;
        private static RectTransform? _playerQueryBanner;
        private static ClimbHistoryButton? _exitPlayerQueryButton;
        private static ClimbHistoryButton? _queryPlayerProfileButton;
        private const float RowHeight = 132f;
        private const float RowActionRightPadding = 24f;
        private const float RowActionSpacing = 8f;
        private const float RowActionHeight = 44f;
        private const float RowDetailsActionWidth = 86f;
        private const float RowDeleteActionWidth = 92f;
        /// <summary>
        /// Also serves as the minimum auto-size for the summary text in BuildContent, so the
        /// summary never shrinks below the row button labels.
        /// </summary>
        private const float RowActionFontSize = 20f;
        private const float PauseMenuButtonWidth = 277f;

        /// <summary>
        /// Safe to call more than once. The first call marks the builder as registered, and only
        /// the first call after construction or Dispose subscribes to language changes.
        /// </summary>
        internal static void Register()
        {
            Plugin.Logger.LogDebug($"Registering climb history UI. registered={_registered}, " +
                                   $"languageSubscribed={_languageSubscribed}, frame={Time.frameCount}.");
            if (!_registered)
            {
                _registered = true;
                Plugin.Logger.LogDebug("Climb history pause menu builder registered.");
            }

            // Returning here keeps OnLanguageChanged from being added twice, which would make it
            // run twice for each language switch.
            if (_languageSubscribed)
            {
                return;
            }

            LocalizedText.OnLangugageChanged += OnLanguageChanged;
            _languageSubscribed = true;
        }

        /// <summary>
        /// The player profile UI is reset on every call, even when no language handler is attached.
        /// Only the unsubscribe step depends on the subscription flag, which is then cleared so a
        /// later Register can subscribe again.
        /// </summary>
        internal static void Dispose()
        {
            ResetPlayerProfileUi();

            if (!_languageSubscribed)
            {
                return;
            }

            LocalizedText.OnLangugageChanged -= OnLanguageChanged;
            _languageSubscribed = false;
        }

        /// <summary>
        /// Only the pause-menu entry button is built here. The history page itself waits for
        /// EnsureHistoryPage. If the pause menu references cannot be resolved, the method logs an
        /// error and leaves without building anything.
        /// </summary>
        internal static void BuildPauseMenu(PauseMenuMainPage parentPage)
        {
            Transform menuParent = parentPage.transform;
            // A different parent transform means the cached objects belong to another pause menu
            // hierarchy. They are discarded before the cached references are replaced, so no
            // control keeps pointing at the old menu. On the very first call the null test alone
            // triggers the reset.
            if (_pauseMenuParent == null || _pauseMenuParent != menuParent)
            {
                ResetBuiltUi();
            }

            _pauseMenuParent = menuParent;

            Plugin.Logger.LogDebug(
                $"Building climb history pause menu. parent={DescribeTransform(menuParent)}, " +
                $"existingPage={DescribeObject(_historyPage)}, frame={Time.frameCount}.");

            // GetComponentInParent searches the main page itself and then its ancestors, so the
            // handler may sit on the page or on any object above it.
            _pauseMenuHandler = menuParent.GetComponentInParent<PauseMenuHandler>();
            _parentPage = parentPage;
            Plugin.Logger.LogDebug(
                $"Resolved pause menu references. handler={DescribeObject(_pauseMenuHandler)}, " +
                $"parentPage={DescribeObject(_parentPage)}.");

            // Both references are needed by the page transitions and the back button. Without them
            // the open button is not created at all.
            if (_pauseMenuHandler == null || _parentPage == null)
            {
                Plugin.Logger.LogError("Failed to create climb history page: pause menu references missing.");
                return;
            }

            BuildOpenButton();

            Plugin.Logger.LogDebug(
                $"Finished building climb history pause menu entry. " +
                $"openButton={DescribeObject(_openButton?.GameObject)}, " +
                $"deferredPage={DescribeObject(_historyPage)}.");
        }

        // The page is intentionally built on first open to keep the main menu lean.
        // メインメニューの構築負荷を抑えるため、実際に開かれたときだけページを作る。
        private static bool EnsureHistoryPage()
        {
            // The second test uses Unity's bool conversion, which is false once the object has
            // been destroyed. A page that was destroyed together with its scene is therefore
            // rebuilt here, not reused.
            if (_historyPage != null && _historyPage)
            {
                Plugin.Logger.LogDebug("Skipped climb history page build because it already exists.");
                return true;
            }

            // BuildPauseMenu sets these references. If it has not run successfully, the page
            // cannot be parented or navigated, so the caller gets false.
            if (_parentPage == null || _pauseMenuHandler == null)
            {
                Plugin.Logger.LogError("Failed to create climb history page: pause menu references missing.");
                return false;
            }

            // Fonts are resolved before any text component is created, because every builder below
            // calls CreateText.
            EnsureFonts();

            Plugin.Logger.LogDebug(
                $"Creating deferred climb history child page. parentPage={DescribeObject(_parentPage)}, " +
                $"frame={Time.frameCount}.");
            GameObject pageObject = new GameObject(
                "ClimbInfoTracker_HistoryPage",
                typeof(RectTransform));
            // The page is attached to the main page's parent, not to the main page. That makes it
            // a sibling that can be shown while the main page is hidden. Passing false keeps local
            // layout values instead of world position.
            pageObject.transform.SetParent(_parentPage.transform.parent, false);

            RectTransform pageRect = pageObject.GetComponent<RectTransform>();
            // Anchors from zero to one with zero offsets make the page cover its parent exactly.
            pageRect.anchorMin = Vector2.zero;
            pageRect.anchorMax = Vector2.one;
            pageRect.offsetMin = Vector2.zero;
            pageRect.offsetMax = Vector2.zero;

            _historyPage = pageObject.AddComponent<ClimbHistoryPage>();
            _historyPage.ParentPage = _parentPage;
            _historyCanvasGroup = pageObject.AddComponent<CanvasGroup>();

            Plugin.Logger.LogDebug(
                $"Created climb history child page. {DescribePageState()}, " +
                $"frame={Time.frameCount}.");
            // The page gets an 87% opaque black backdrop. CreatePageBackground moves it to first
            // sibling, so it draws behind everything added afterwards.
            CreatePageBackground(_historyPage.transform, new Color(0f, 0f, 0f, 0.87f));
            // The page refreshes every time it opens, so records added or deleted since the last
            // visit are shown.
            _historyPage.OnOpened = () =>
            {
                Plugin.Logger.LogDebug(
                    $"Climb history page OnOpen fired. {DescribePageState()}, " +
                    $"frame={Time.frameCount}.");
                RefreshPage();
            };
            // Capture on close and the back-target resolver are wired here. The back button uses
            // the same resolver, so closing by button and by page navigation agree on where to
            // return.
            _historyPage.OnClosing = CaptureBrowseState;
            _historyPage.ResolveBackTarget = ResolveHistoryBackTarget;

            // Build order fixes sibling order, and later siblings draw on top in Unity UI. The
            // details, modal, fellow-player and profile pages are built after the list controls,
            // so they overlay them when active.
            BuildHeader();
            BuildContent();
            BuildBackButton();
            BuildDetailsPage();
            BuildModalPage();
            BuildFellowPlayersPage();
            BuildPlayerProfilePage();
            Plugin.Logger.LogDebug(
                $"Built climb history controls. title={DescribeObject(_titleText)}, " +
                $"rowsContent={DescribeRect(_rowsContent)}, backButton={DescribeObject(_backButton?.GameObject)}.");

            // The finished page is left inactive until a page transition shows it. Its OnOpened
            // hook then fills it.
            _historyPage.gameObject.SetActive(false);
            Plugin.Logger.LogDebug(
                $"Finished building climb history page and deactivated it. {DescribePageState()}.");
            return true;
        }

        /// <summary>
        /// The title box is 900 by 120, hanging from the top centre 32 units down. It spans y -32
        /// to -152, so it overlaps the content panel, which starts at -140, by 12 units. Long
        /// titles shrink between 54 and 30 points instead of overflowing.
        /// </summary>
        private static void BuildHeader()
        {
            if (_historyPage == null)
            {
                return;
            }

            RectTransform header = CreateRectObject("Header", _historyPage.transform);
            header.anchorMin = new Vector2(0.5f, 1f);
            header.anchorMax = new Vector2(0.5f, 1f);
            header.anchoredPosition = new Vector2(0f, -32f);
            header.pivot = new Vector2(0.5f, 1f);
            header.sizeDelta = new Vector2(900f, 120f);

            _titleText = CreateText(
                header,
                "Title",
                54f,
                TextAlignmentOptions.Center);
            StretchToParent(_titleText.rectTransform);
            _titleText.enableAutoSizing = true;
            _titleText.fontSizeMin = 30f;
            _titleText.fontSizeMax = 54f;
        }

        /// <summary>
        /// Lays out the 1420 by 840 list panel with a summary line, a divider, the scrolling row
        /// list with its scrollbar, and an empty-state message on top of the row area.
        /// </summary>
        private static void BuildContent()
        {
            if (_historyPage == null)
            {
                return;
            }

            RectTransform contentRoot = CreateRectObject("Content", _historyPage.transform);
            contentRoot.pivot = new Vector2(0.5f, 1f);
            contentRoot.anchorMin = new Vector2(0.5f, 1f);
            contentRoot.anchorMax = new Vector2(0.5f, 1f);
            contentRoot.anchoredPosition = new Vector2(0f, -140f);
            contentRoot.sizeDelta = new Vector2(1420f, 840f);

            RectTransform historyPanel = CreateRectObject("HistoryPanel", contentRoot);
            StretchToParent(historyPanel);
            Image panelBackground = historyPanel.gameObject.AddComponent<Image>();
            panelBackground.color = new Color(0.11f, 0.09f, 0.08f, 0.76f);

            _summaryText = CreateText(historyPanel, "Summary", 32f, TextAlignmentOptions.Center);
            _summaryText.enableAutoSizing = true;
            _summaryText.fontSizeMin = RowActionFontSize;
            _summaryText.fontSizeMax = 32f;
            ConfigureTopText(_summaryText.rectTransform, 90f, -24f, -90f, -70f);

            // The filter controls use the history panel itself as their parent, not a separate
            // child container.
            _filterPanel = historyPanel;

            RectTransform divider = CreateRectObject("Divider", historyPanel);
            _rowsDivider = divider;
            divider.anchorMin = new Vector2(0f, 1f);
            divider.anchorMax = new Vector2(1f, 1f);
            divider.pivot = new Vector2(0.5f, 1f);
            divider.anchoredPosition = new Vector2(0f, -132f);
            divider.sizeDelta = new Vector2(-120f, 2f);
            Image dividerImage = divider.gameObject.AddComponent<Image>();
            dividerImage.color = new Color(0.78f, 0.63f, 0.35f, 0.9f);

            ScrollRect scrollRect = CreateScrollableContent(historyPanel, out _rowsContent);
            _rowsScrollRect = scrollRect;
            RectTransform scrollRectTransform = scrollRect.GetComponent<RectTransform>();
            // The insets leave a viewport of 1420-56-80 = 1284 by 840-84-156 = 600 units. It
            // starts 24 units below the divider (156 - 132) and leaves the bottom 84 units free.
            scrollRectTransform.anchorMin = Vector2.zero;
            scrollRectTransform.anchorMax = Vector2.one;
            scrollRectTransform.offsetMin = new Vector2(56f, 84f);
            scrollRectTransform.offsetMax = new Vector2(-80f, -156f);
            // The scrollbar sits in a 16-unit strip, from 72 to 56 units in from the right edge,
            // with the same top and bottom insets as the viewport. It stays visible even when the
            // rows fit.
            scrollRect.verticalScrollbar = CreateRowsScrollbar(historyPanel.transform);
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // The empty-state text is inset 120 units on both sides, 160 from the bottom and 170
            // from the top, so it falls roughly within the row area below the divider.
            _emptyText = CreateText(historyPanel, "Empty", 30f, TextAlignmentOptions.Center);
            _emptyText.color = new Color(0.94f, 0.9f, 0.82f, 0.95f);
            _emptyText.rectTransform.anchorMin = Vector2.zero;
            _emptyText.rectTransform.anchorMax = Vector2.one;
            _emptyText.rectTransform.offsetMin = new Vector2(120f, 160f);
            _emptyText.rectTransform.offsetMax = new Vector2(-120f, -170f);
        }

        /// <summary>
        /// Full-size tinted image moved to first sibling, so it stays behind any controls already
        /// on the parent or added later.
        /// </summary>
        private static void CreatePageBackground(Transform parent, Color color)
        {
            RectTransform backdrop = CreateRectObject("Background", parent);
            StretchToParent(backdrop);
            Image background = backdrop.gameObject.AddComponent<Image>();
            background.color = color;
            backdrop.SetAsFirstSibling();
        }

        /// <summary>
        /// Passing false to SetParent makes the anchors and offsets the caller sets next apply
        /// relative to the parent, not to world space.
        /// </summary>
        private static RectTransform CreateRectObject(string objectName, Transform parent)
        {
            GameObject gameObject = new GameObject(objectName, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            return gameObject.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Builds a vertical-only scroll view whose root clips its children through RectMask2D.
        /// Elasticity 0 with Clamped movement stops scrolling hard at either end, and a sensitivity
        /// of 50 moves the list by a sizeable step per wheel tick.
        /// </summary>
        private static ScrollRect CreateScrollableContent(
            Transform parent,
            out RectTransform content)
        {
            GameObject scrollRoot = new GameObject(
                "ClimbHistoryRows",
                typeof(RectTransform),
                typeof(RectMask2D),
                typeof(ScrollRect));
            scrollRoot.transform.SetParent(parent, false);
            ScrollRect scrollRect = scrollRoot.GetComponent<ScrollRect>();
            scrollRect.scrollSensitivity = 50f;
            scrollRect.elasticity = 0f;
            scrollRect.vertical = true;
            scrollRect.horizontal = false;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;

            GameObject contentObject = new GameObject(
                "Content",
                typeof(RectTransform),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter));
            contentObject.transform.SetParent(scrollRoot.transform, false);
            content = contentObject.GetComponent<RectTransform>();
            // A top pivot makes the content grow downward from the viewport top as the size fitter
            // increases its height, so the first row stays at the top.
            content.pivot = new Vector2(0.5f, 1f);
            StretchToParent(content);

            VerticalLayoutGroup layout = contentObject.GetComponent<VerticalLayoutGroup>();
            // The layout group only stacks the children, leaving each child's own height in place.
            // The size fitter then sets the content height to their combined preferred height,
            // which is what makes the list scrollable.
            layout.childControlHeight = false;
            layout.childForceExpandHeight = false;

            ContentSizeFitter fitter = contentObject.GetComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scrollRect.content = content;
            // The scroll object is its own viewport, clipped by its RectMask2D.
            scrollRect.viewport = scrollRoot.GetComponent<RectTransform>();

            return scrollRect;
        }

        /// <summary>
        /// Builds a track, a sliding area inset 2 units on every side, and a handle. The Scrollbar
        /// component then resizes and moves the handle's anchors within the sliding area.
        /// </summary>
        private static Scrollbar CreateRowsScrollbar(Transform parent)
        {
            GameObject scrollbarObject = new GameObject(
                "ClimbHistoryScrollbar",
                typeof(RectTransform),
                typeof(Image),
                typeof(Scrollbar));
            scrollbarObject.transform.SetParent(parent, false);

            RectTransform scrollbarRect = scrollbarObject.GetComponent<RectTransform>();
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = new Vector2(1f, 1f);
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.offsetMin = new Vector2(-72f, 84f);
            scrollbarRect.offsetMax = new Vector2(-56f, -156f);

            Image track = scrollbarObject.GetComponent<Image>();
            track.color = new Color(0.04f, 0.035f, 0.03f, 0.55f);

            GameObject slidingAreaObject = new GameObject(
                "Sliding Area",
                typeof(RectTransform));
            slidingAreaObject.transform.SetParent(scrollbarObject.transform, false);

            RectTransform slidingAreaRect = slidingAreaObject.GetComponent<RectTransform>();
            slidingAreaRect.anchorMin = Vector2.zero;
            slidingAreaRect.anchorMax = Vector2.one;
            slidingAreaRect.offsetMin = new Vector2(2f, 2f);
            slidingAreaRect.offsetMax = new Vector2(-2f, -2f);

            GameObject handleObject = new GameObject(
                "Handle",
                typeof(RectTransform),
                typeof(Image));
            handleObject.transform.SetParent(slidingAreaObject.transform, false);

            RectTransform handleRect = handleObject.GetComponent<RectTransform>();
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;

            Image handle = handleObject.GetComponent<Image>();
            handle.color = new Color(0.78f, 0.63f, 0.35f, 0.95f);

            Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            // BottomToTop makes a value of 1 mean the top. That matches the ScrollRect's vertical
            // position, where 1 is the first row.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.targetGraphic = handle;
            scrollbar.handleRect = handleRect;
            return scrollbar;
        }

        /// <summary>
        /// The back button is created only when the page, the handler and the parent page all
        /// exist. It is centred 36 units above the page bottom and keeps the template's height at a
        /// width of 220.
        /// </summary>
        private static void BuildBackButton()
        {
            if (_historyPage == null || _pauseMenuHandler == null || _parentPage == null)
            {
                return;
            }

            // The handler is copied into a local so the click lambda keeps the one current at
            // build time, even if the static field is changed later.
            PauseMenuHandler menuHandler = _pauseMenuHandler;
            _backButton = CreateMenuButton("Back", _historyPage.transform);
            _backButton.SetText(GetGameLocalizedText("BACK"));
            _backButton.SetColor(new Color(0.5189f, 0.1297f, 0.1718f));
            _backButton.RectTransform.anchorMin = new Vector2(0.5f, 0f);
            _backButton.RectTransform.anchorMax = new Vector2(0.5f, 0f);
            _backButton.RectTransform.pivot = new Vector2(0.5f, 0f);
            _backButton.RectTransform.anchoredPosition = new Vector2(0f, 36f);
            _backButton.RectTransform.sizeDelta = new Vector2(220f, _backButton.RectTransform.sizeDelta.y);
            // The back target is resolved on each click, not once at build time. It can therefore
            // follow the page the player actually came from.
            _backButton.Button.onClick.AddListener(() =>
                menuHandler.TransistionToPage(
                    ResolveHistoryBackTarget(),
                    new SetActivePageTransistion()));
        }
    }
}
