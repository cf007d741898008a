// Stand-in for the game's UI types: LocalizedText (language, change event and the text ids the
// records page asks for), GUIManager, the pause menu (PauseMenuHandler, PauseMenuMainPage) and
// MainMenu. Start methods that the plug-in patches are never inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

public class LocalizedText : MonoBehaviour
{
    public static Language CURRENT_LANGUAGE;

    private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
    {
        ["BACK"] = new[] { "Back", "返回" },
        ["RESUME"] = new[] { "Resume", "继续" },
        ["LEAVE GAME"] = new[] { "Leave Game", "离开游戏" },
        ["SHORE"] = new[] { "Shore", "海岸" },
        ["TROPICS"] = new[] { "Tropics", "热带" },
        ["ALPINE"] = new[] { "Alpine", "高山" },
        ["MESA"] = new[] { "Mesa", "台地" },
        ["ROOTS"] = new[] { "Roots", "根系" },
        ["CALDERA"] = new[] { "Caldera", "火山口" },
        ["THE KILN"] = new[] { "The Kiln", "熔炉" },
        ["PEAK"] = new[] { "Peak", "顶峰" },
        ["GLOOM"] = new[] { "Gloom", "幽暗" },
        ["THE CITADEL"] = new[] { "The Citadel", "城堡" },
        ["AREA_VOID"] = new[] { "The Void", "虚空" },
    };

    public string index = "";

    public static event Action OnLangugageChanged;

    public enum Language
    {
        English,
        French,
        Italian,
        German,
        SpanishSpain,
        BRPortuguese,
        Russian,
        Ukrainian,
        SimplifiedChinese,
        Japanese,
        Korean
    }

    /// <summary>
    /// The text for an id in the current language; English where the language has none, and the
    /// id itself when the id is unknown.
    /// </summary>
    public static string GetText(string id, bool printDebug = false)
    {
        if (!Table.TryGetValue(id, out string[] texts))
        {
            if (printDebug)
            {
                Debug.LogWarning($"No localized text for '{id}'.");
            }

            return id;
        }

        // The table has English and Simplified Chinese columns only, so every other language in
        // the enum gets the English text here.
        return CURRENT_LANGUAGE == Language.SimplifiedChinese ? texts[1] : texts[0];
    }

    public static void SetLanguage(Language language)
    {
        CURRENT_LANGUAGE = language;
        OnLangugageChanged?.Invoke();
    }

    private void OnEnable()
    {
        OnLangugageChanged += Refresh;
        Refresh();
    }

    private void OnDisable()
    {
        OnLangugageChanged -= Refresh;
    }

    private void Refresh()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (text != null && index.Length > 0)
        {
            text.text = GetText(index);
        }
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance { get; private set; }

    public TextMeshProUGUI heroDayText;

    public PauseMenuHandler pauseMenu;

    private void Awake()
    {
        instance = this;
    }
}

public class PauseMenuHandler : UIPageHandler
{
    public PauseMenuMainPage mainPage;

    public bool IsOpen => gameObject.activeSelf;

    public void Open()
    {
        gameObject.SetActive(true);
        TransistionToPage(mainPage, new SetActivePageTransistion());
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }
}

public class PauseMenuMainPage : UIPage
{
    public Button resumeButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        PauseMenuHandler handler = GetComponentInParent<PauseMenuHandler>();
        resumeButton.onClick.AddListener(handler.Close);
    }
}

public class MainMenu : MonoBehaviour
{
    public Button playButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        playButton.onClick.AddListener(GameHost.LoadAirport);
    }
}
