using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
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
        new HarmonyLib.Harmony(Plugin.Id).UnpatchSelf();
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
