using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClimbInfoTracker.Tests;

/// <summary>
/// One run of the game in a fresh folder: the game stand-in boots, the plug-in is loaded as the
/// loader loads it, and the game starts in the Airport. Disposing quits the game.
/// </summary>
internal sealed class Session : IDisposable
{
    private readonly string _previousDirectory = Environment.CurrentDirectory;

    internal Session(Action beforeLoad = null)
    {
        Folder = Path.Combine(Path.GetTempPath(), "cit-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Environment.CurrentDirectory = Folder;
        GameHost.Boot();
        beforeLoad?.Invoke();
        Loader.LoadPlugin(typeof(Plugin));
        Engine.RunFrame();
        GameHost.LoadAirport();
        Engine.RunFrame();
    }

    internal string Folder { get; }

    /// <summary>
    /// Writes a history file holding these records, to be read when the plug-in loads.
    /// </summary>
    internal static void Seed(params ClimbRecord[] records)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath));
        File.WriteAllText(HistoryPath, JsonConvert.SerializeObject(new ClimbHistoryData { Records = records.ToList() }, new StringEnumConverter()));
    }

    /// <summary>
    /// A finished record that started the given minutes ago.
    /// </summary>
    internal static ClimbRecord Rec(string runId, string outcome, int minutesAgo, params ClimbPlayerInfo[] players) => new ClimbRecord
    {
        RunId = runId,
        Outcome = outcome,
        StartedAtUtc = DateTimeOffset.UtcNow.AddMinutes(-minutesAgo).ToString("O"),
        Level = "Level_" + runId,
        NetworkMode = players.Length > 0 ? "Multiplayer" : "Offline",
        PhotonRoomName = players.Length > 0 ? "Room" : "",
        OtherPlayers = players.ToList()
    };

    internal static ClimbPlayerInfo Steam(string id, string name) => new ClimbPlayerInfo { Platform = "Windows", PlatformUserId = id, DisplayName = name };

    /// <summary>
    /// Writes settings into the plug-in's config file before it loads, as a user edits it.
    /// </summary>
    internal static void Configure(string section, string key, string value)
    {
        string path = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", Plugin.Id + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.AppendAllText(path, $"[{section}]\n{key} = {value}\n");
    }

    internal static string HistoryPath => Path.Combine(Application.persistentDataPath, "ClimbInfoTracker", "ClimbInfoTracker.json");

    internal static JObject History => JObject.Parse(File.ReadAllText(HistoryPath));

    /// <summary>
    /// The record in progress, else the last stored one.
    /// </summary>
    internal static JObject Record => (JObject)(History["ActiveRecord"] ?? History["Records"].Last());

    internal static Transform Screen => GameHost.PauseMenu.currentPage.transform;

    /// <summary>
    /// A level with the given route, offline unless a room is named, and the run started.
    /// </summary>
    internal static void StartClimb(string room = null, params SegmentSpec[] route)
    {
        if (room == null)
        {
            GameHost.GoOffline();
        }
        else
        {
            GameHost.JoinRoom(room);
        }

        GameHost.LoadLevel(1, route.Length > 0 ? route : new[] { Segment(Biome.BiomeType.Shore, "BlackSand") });
        Engine.RunFrame();
        GameHost.StartRun();
        Engine.RunFrame();
    }

    internal static SegmentSpec Segment(Biome.BiomeType biome, string variant = "", bool tombOpen = false) =>
        new SegmentSpec { Biome = biome, Variant = variant, TombOpen = tombOpen };

    /// <summary>
    /// Opens the pause menu and the records page.
    /// </summary>
    internal static void OpenRecords()
    {
        GameHost.OpenPauseMenu();
        Engine.RunFrame();
        Press("CLIMB RECORDS");
    }

    internal static void Press(string label)
    {
        Assert.True(GameInput.Press(Screen, label), "no button " + label + " in " + string.Join(" / ", GameInput.Screen(Screen)));
        Engine.RunFrame();
    }

    internal static string ScreenText
    {
        get
        {
            Engine.RunFrame();
            return string.Join("\n", GameInput.Screen(Screen));
        }
    }

    public void Dispose()
    {
        Engine.Quit();
        // The game's process ends at quit, and its patches with it.
        new HarmonyLib.Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
        Environment.CurrentDirectory = _previousDirectory;
        Assert.Empty(Engine.Exceptions.ToList());
        try
        {
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }
}
