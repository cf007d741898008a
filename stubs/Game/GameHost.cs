// Stand-in for the game itself, driven by a host program (the example or the tests): it builds
// the title scene with the main menu, the Airport, and level scenes with their map route (biomes,
// variants, the Mesa tomb), the GUI with the pause menu, and plays the run: start, run ids, other
// players, climbing, the end, leaving, the language and the installed mods.
using System;
using System.Collections.Generic;
using System.Linq;
using Peak;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static partial class GameHost
{
    private const string TitleScene = "Title";
    private const string AirportScene = "Airport";

    private static readonly string[] LevelScenePaths = Enumerable.Range(0, 8)
        .Select(index => $"Assets/8_SCENES/Generated/Level_{index}.unity")
        .ToArray();

    private static readonly Dictionary<GameObject, SegmentSpec> PendingSegments = new Dictionary<GameObject, SegmentSpec>();

    public static PauseMenuHandler PauseMenu => GUIManager.instance != null ? GUIManager.instance.pauseMenu : null;

    /// <summary>
    /// A fresh world: every object of an earlier session is gone and the title scene is loaded.
    /// </summary>
    public static void Boot()
    {
        Engine.Quit();
        ResetOnline();
        PendingSegments.Clear();
        GameHandler.Clear();
        Ascents.currentAscent = 0;
        RunSettings.IsCustomRun = false;
        RunSettings.isMiniRun = false;
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        MapBaker.Instance = new MapBaker { ScenePaths = LevelScenePaths };
        SetSteam(false);
        LoadTitle();
    }

    public static void LoadTitle()
    {
        Pll.Load(false);
        SceneManager.LoadScene(TitleScene, _ =>
        {
            GameObject canvas = CreateRect("MainMenuCanvas", null, new Vector2(1920f, 1080f));
            MainMenu menu = canvas.AddComponent<MainMenu>();
            menu.playButton = CreateMenuButton("UI_MainMenuButton_Play", canvas.transform, "PLAY");
            Button leave = CreateMenuButton("UI_MainMenuButton_LeaveGame (2)", canvas.transform, "LEAVE GAME");
            leave.onClick.AddListener(Engine.Quit);
            CreateEventSystem();
        });
    }

    public static void LoadAirport()
    {
        SceneManager.LoadScene(AirportScene, _ => CreateGui());
        Pll.Load(false);
    }

    /// <summary>
    /// A level scene with a map route: one segment per entry, each under its own occurrence root,
    /// with its variants (only the chosen one active) and, for the Mesa, its tomb layout. With
    /// <paramref name="generatedOnArrival"/> segments stay inactive until the player climbs into
    /// them, as PLL generates them.
    /// </summary>
    public static void LoadLevel(int levelIndex, IReadOnlyList<SegmentSpec> route, int seed = 0,
        bool generatedOnArrival = false, bool withVoid = false)
    {
        string sceneName = Zorro.Core.PathUtil.WithoutExtensions(Zorro.Core.PathUtil.GetFileName(LevelScenePaths[levelIndex]));
        SceneManager.LoadScene(sceneName, _ =>
        {
            CreateGui();
            var map = new GameObject("Map");
            map.AddComponent<LevelGeneration>().seed = seed;
            var segments = new List<MapHandler.MapSegment>();
            foreach (SegmentSpec spec in route)
            {
                var occurrence = new GameObject(spec.Biome + "_Occurrence");
                occurrence.transform.SetParent(map.transform);
                GameObject segment = new GameObject(spec.Biome + "_Segment");
                segment.transform.SetParent(occurrence.transform);
                if (generatedOnArrival)
                {
                    segment.SetActive(false);
                    PendingSegments[segment] = spec;
                }
                else
                {
                    BuildTerrain(spec, segment);
                }

                segments.Add(new MapHandler.MapSegment { biome = spec.Biome, segmentParent = segment });
            }

            MapHandler handler = map.AddComponent<MapHandler>();
            handler.segments = segments.ToArray();
            if (withVoid)
            {
                var voidSegment = new MapHandler.MapSegment { biome = Biome.BiomeType.Void, segmentParent = new GameObject("Void_Segment") };
                voidSegment.segmentParent.transform.SetParent(map.transform);
                handler.segments = handler.segments.Append(voidSegment).ToArray();
                VoidBiome voidBiome = map.AddComponent<VoidBiome>();
                voidBiome.segment = voidSegment;
            }

            MountainProgressHandler progress = map.AddComponent<MountainProgressHandler>();
            progress.progressPoints = route
                .Select(spec => new MountainProgressHandler.ProgressPoint { title = spec.Title, biome = spec.Biome })
                .Append(new MountainProgressHandler.ProgressPoint { title = "PEAK", biome = Biome.BiomeType.Peak })
                .ToArray();
            new GameObject("RunManager").AddComponent<RunManager>();
            new GameObject("Character").AddComponent<Character>();
            if (Tfa.Installed)
            {
                Tfa.BuildRoute(map.transform);
            }

            Pll.Load(generatedOnArrival);
        });
    }

    public static void StartRun() => RunManager.Instance.StartRun();

    public static void SetRunIdForLobby(Guid runId) => RunManager.Instance.SetRunIdForLobby(runId);

    public static void ReceiveRunId(Guid runId) => RunManager.Instance.RPC_ReceiveRunId(runId.ToString("D"));

    /// <summary>
    /// The local player climbs: height in meters, the map segment it is in (generated on arrival
    /// when it was not yet), and the progress point it reached.
    /// </summary>
    public static void Climb(float heightMeters, int segment, int progressPoint)
    {
        Character.localCharacter.refs.stats.heightInMeters = heightMeters;
        MapHandler map = MapHandler.Instance;
        if (map != null)
        {
            map.currentSegment = Mathf.Clamp(segment, 0, map.segments.Length - 1);
            GameObject segmentParent = map.segments[map.currentSegment].segmentParent;
            if (PendingSegments.Remove(segmentParent, out SegmentSpec pending))
            {
                BuildTerrain(pending, segmentParent);
            }

            segmentParent.SetActive(true);
            map.inNadir = map.segments[map.currentSegment].biome == Biome.BiomeType.Void;
            if (VoidBiome.instance != null)
            {
                VoidBiome.instance.isActive |= map.inNadir;
            }
        }

        MountainProgressHandler progress = MountainProgressHandler.Instance;
        if (progress != null)
        {
            progress.maxProgressPointReached = Math.Max(progress.maxProgressPointReached, progressPoint);
            for (int i = 0; i < progress.progressPoints.Length; i++)
            {
                progress.progressPoints[i].Reached = i <= progress.maxProgressPointReached;
            }
        }

        Pll.Enter(segment);
        Tfa.Enter(segment);
    }

    public static void EndGame(bool won)
    {
        Character.localCharacter.refs.stats.won = won;
        RunManager.Instance.EndGame();
    }

    public static void LeaveGame() => Player.LeaveCurrentGame();

    public static void SetLanguage(LocalizedText.Language language) => LocalizedText.SetLanguage(language);

    public static void OpenPauseMenu()
    {
        if (PauseMenu == null)
        {
            throw new InvalidOperationException("This scene has no pause menu.");
        }

        PauseMenu.Open();
    }

    /// <summary>
    /// A terrain as the game generates it: every variant of the biome as a child, only the chosen
    /// one active, and for the Mesa the tomb's entrance layouts (two openings when open).
    /// </summary>
    internal static void BuildTerrain(SegmentSpec spec, GameObject root)
    {
        var variants = new GameObject("Variants");
        variants.transform.SetParent(root.transform);
        bool biomeVariant = spec.Biome is Biome.BiomeType.Jungle or Biome.BiomeType.Airport or Biome.BiomeType.Tropics;
        foreach (string name in new[] { "Default", spec.Variant }.Where(name => !string.IsNullOrEmpty(name)).Distinct())
        {
            var variant = new GameObject(name);
            variant.transform.SetParent(variants.transform);
            variant.AddComponent(biomeVariant ? typeof(BiomeVariant) : typeof(VariantObject));
            variant.SetActive(name == (string.IsNullOrEmpty(spec.Variant) ? "Default" : spec.Variant));
        }

        if (spec.Biome == Biome.BiomeType.Mesa)
        {
            var layout = new GameObject("Layout");
            Transform entrances = CreatePath(root.transform, "Platteau/Rocks/Timple/Enterences/2");
            layout.transform.SetParent(entrances);
            for (int i = 0; i < (spec.TombOpen ? 2 : 1); i++)
            {
                new GameObject("Entrance_" + i).transform.SetParent(layout.transform);
            }
        }
    }

    internal static void CreateGui()
    {
        CreateEventSystem();
        GameObject gui = CreateRect("GUIManager", null, new Vector2(1920f, 1080f));
        TextMeshProUGUI heroDayText = CreateText("HeroDayText", gui.transform, "");
        heroDayText.font = new TMP_FontAsset { name = "GameFont" };
        GUIManager manager = gui.AddComponent<GUIManager>();
        manager.heroDayText = heroDayText;

        GameObject menu = CreateRect("PauseMenu", gui.transform, new Vector2(1920f, 1080f));
        RectTransform menuRect = menu.GetComponent<RectTransform>();
        menuRect.anchorMin = Vector2.zero;
        menuRect.anchorMax = Vector2.one;
        menuRect.sizeDelta = Vector2.zero;
        PauseMenuHandler handler = menu.AddComponent<PauseMenuHandler>();
        GameObject mainPageObject = CreateRect("MainPage", menu.transform, new Vector2(1920f, 1080f));
        PauseMenuMainPage mainPage = mainPageObject.AddComponent<PauseMenuMainPage>();
        mainPage.resumeButton = CreateMenuButton("UI_PauseMenuButton_Resume", mainPageObject.transform, "RESUME");
        handler.mainPage = mainPage;
        manager.pauseMenu = handler;
        menu.SetActive(false);
    }

    private static void CreateEventSystem()
    {
        new GameObject("EventSystem").AddComponent<EventSystem>();
    }

    /// <summary>
    /// A menu button as the game builds them: a panel, two borders and a localized label.
    /// </summary>
    private static Button CreateMenuButton(string objectName, Transform parent, string textId)
    {
        GameObject buttonObject = CreateRect(objectName, parent, new Vector2(277f, 60f));
        Image image = buttonObject.AddComponent<Image>();
        Button button = buttonObject.AddComponent<Button>();
        button.targetGraphic = image;
        foreach (string part in new[] { "Panel", "Border", "Border (1)" })
        {
            CreateRect(part, buttonObject.transform, Vector2.zero).AddComponent<Image>();
        }

        TextMeshProUGUI text = CreateText("Text", buttonObject.transform, LocalizedText.GetText(textId));
        text.gameObject.AddComponent<LocalizedText>().index = textId;
        return button;
    }

    private static TextMeshProUGUI CreateText(string objectName, Transform parent, string value)
    {
        TextMeshProUGUI text = CreateRect(objectName, parent, Vector2.zero).AddComponent<TextMeshProUGUI>();
        text.text = value;
        return text;
    }

    private static GameObject CreateRect(string objectName, Transform parent, Vector2 size)
    {
        var gameObject = new GameObject(objectName, typeof(RectTransform));
        gameObject.transform.SetParent(parent, false);
        gameObject.GetComponent<RectTransform>().sizeDelta = size;
        return gameObject;
    }

    private static Transform CreatePath(Transform root, string path)
    {
        Transform current = root;
        foreach (string part in path.Split('/'))
        {
            var next = new GameObject(part);
            next.transform.SetParent(current);
            current = next.transform;
        }

        return current;
    }
}

/// <summary>
/// One map segment of a level: its biome, the variant in play, and whether a Mesa's tomb is open.
/// </summary>
public sealed class SegmentSpec
{
    public Biome.BiomeType Biome { get; set; }

    public string Variant { get; set; } = "";

    public bool TombOpen { get; set; }

    public string Title => Biome == global::Biome.BiomeType.Volcano ? "CALDERA" : Biome.ToString().ToUpperInvariant();
}
