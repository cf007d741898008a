/*
 * Drives the plug-in end to end, one test per feature. Each test builds a Session, which boots the
 * game in a temporary folder and loads the plug-in. The test then uses GameHost, Engine and
 * GameInput to play, wait or press buttons. Results are read back as JSON from the history file,
 * or as text from the open pause-menu page. A frame must run, through Engine.RunFrame, Engine.Wait
 * or reading Session.ScreenText, before the plug-in's reaction to a game event can be seen.
 * Disposing the Session also asserts that the engine logged no exceptions.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;
using Xunit;

namespace ClimbInfoTracker.Tests;

/// <summary>
/// One test for each job, run through the game stand-in as a player and the loader would.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Steam ID of the first remote player. Job05 parses it to ulong to key the persona-name table,
    /// and Job17 sets a friend relationship on the same number.
    /// </summary>
    private const string AliceId = "76561198000000001";

    /// <summary>
    /// StartClimb with no room goes offline and loads level 1, hence Level_1. The record must be
    /// open as InProgress right after the run starts, with the route's variant and tomb state
    /// already captured and the run ID not yet confirmed.
    /// </summary>
    [Fact]
    public void Job01_StartingARunOutsideTheAirportOpensAnInProgressRecord()
    {
        using var session = new Session();
        Session.StartClimb(null, Session.Segment(Biome.BiomeType.Mesa, "TumblerHell", tombOpen: true));

        JObject record = Session.Record;
        Assert.Equal("InProgress", (string)record["Outcome"]);
        Assert.Equal("Level_1", (string)record["Level"]);
        Assert.Equal("Offline", (string)record["NetworkMode"]);
        Assert.False((bool)record["RunIdConfirmed"]);
        Assert.Equal("TumblerHell", (string)record["MapBiomes"][0]["Variant"]);
        Assert.True((bool)record["MapBiomes"][0]["OpenTomb"]);
    }

    [Fact]
    public void Job02_SnapshotsSaveProgressEveryIntervalAndNeverLowerIt()
    {
        // The config is written before the plug-in loads, so it reads an auto-save interval of 1
        // second at startup.
        using var session = new Session(() => Session.Configure("General", "AutoSaveInterval", "1"));
        Session.StartClimb();
        GameHost.Climb(300f, 0, 0);
        // Waiting 2.5 seconds at a 1-second interval allows at least two snapshots, so the 300 m
        // climbed is saved while the run is still going.
        Engine.Wait(2.5f);
        Assert.Equal(300f, (float)Session.Record["CurrentHeightMeters"]);

        // Dropping to 100 m afterwards must not lower the stored height, which stays at the 300 m
        // maximum.
        GameHost.Climb(100f, 0, 0);
        Engine.Wait(2.5f);
        Assert.Equal(300f, (float)Session.Record["CurrentHeightMeters"]);
        // Two 2.5-second waits make 5 seconds of run time, and the check allows up to a second of
        // slack for the last snapshot.
        Assert.True((float)Session.Record["DurationSeconds"] >= 4f);
    }

    [Fact]
    public void Job03_WinningTheGameRecordsASummit()
    {
        using var session = new Session();
        Session.StartClimb();
        // Winning closes the run and clears the active slot, so Session.Record falls back to the
        // last stored record, which must be Summited.
        GameHost.EndGame(won: true);

        Assert.Null(Session.History["ActiveRecord"]);
        Assert.Equal("Summited", (string)Session.Record["Outcome"]);
    }

    [Fact]
    public void Job04_TheLobbyRunIdConfirmsTheRecord()
    {
        using var session = new Session();
        Session.StartClimb("Room");
        var runId = Guid.NewGuid();
        // The run starts in a room before the lobby's run ID arrives. The record takes the ID in
        // its hyphenated "D" form and marks it confirmed.
        GameHost.SetRunIdForLobby(runId);

        Assert.Equal(runId.ToString("D"), (string)Session.Record["RunId"]);
        Assert.True((bool)Session.Record["RunIdConfirmed"]);
    }

    [Fact]
    public void Job05_RemotePlayersAreStoredWithTheirIdentity()
    {
        using var session = new Session();
        // Steam is switched on before the run so that the persona-name lookup is used for Steam
        // players.
        GameHost.SetSteam(true);
        SteamState.PersonaNames[ulong.Parse(AliceId)] = "Alice";
        Session.StartClimb("Room");
        // A Steam player is stored under platform Windows with the persona name taken from Steam,
        // so the nickname passed here is not kept.
        GameHost.AddRemotePlayer("Steam", AliceId, "ignored nickname");
        // The expected stored values are 42 and Bob, with the leading zeros and surrounding spaces
        // removed.
        GameHost.AddRemotePlayer("PlayStation", "0042", " Bob ");

        var players = Session.Record["OtherPlayers"];
        Assert.Equal(new[] { "Windows", AliceId, "Alice" }, Values(players[0]));
        Assert.Equal(new[] { "PlayStation", "42", "Bob" }, Values(players[1]));
        // The count is the local player plus the two remote players: 1 + 2 = 3.
        Assert.Equal(3, (int)Session.Record["PlayerCount"]);
    }

    [Fact]
    public void Job06_PllMapsRecordTheSeedAndEachEnteredBiome()
    {
        using var session = new Session();
        GameHost.InstallPll();
        GameHost.GoOffline();
        // Level 2 is loaded with a PLL seed of 777, and generatedOnArrival leaves the second
        // segment's variant unknown until the player reaches it.
        GameHost.LoadLevel(2, new[] { Session.Segment(Biome.BiomeType.Shore, "BlackSand"), Session.Segment(Biome.BiomeType.Mesa, "DynamiteHell", true) }, seed: 777, generatedOnArrival: true);
        Engine.RunFrame();
        GameHost.StartRun();
        GameHost.Climb(10f, 0, 0);
        Engine.RunFrame();
        Assert.Equal(777, (int)Session.Record["PLLMapSeed"]);
        // Only the first biome has been entered so far, so the second one's variant is still
        // empty.
        Assert.Equal("", (string)Session.Record["MapBiomes"][1]["Variant"]);

        // This climb moves the player into the second biome, and the next frame must fill in its
        // variant and open tomb.
        GameHost.Climb(200f, 1, 1);
        Engine.RunFrame();
        Assert.Equal("DynamiteHell", (string)Session.Record["MapBiomes"][1]["Variant"]);
        Assert.True((bool)Session.Record["MapBiomes"][1]["OpenTomb"]);
    }

    [Fact]
    public void Job07_TfaRoutesRecordStagesSeedAndApocalypse()
    {
        using var session = new Session();
        // The record must show this TFA route rather than the level's own Shore segment, together
        // with its seed 4242 and the apocalypse flag.
        GameHost.InstallTfa(new[] { Session.Segment(Biome.BiomeType.Tropics, "Lava"), Session.Segment(Biome.BiomeType.Mesa, "TumblerHell", true) }, 4242, apocalypse: true);
        GameHost.GoOffline();
        GameHost.LoadLevel(1, new[] { Session.Segment(Biome.BiomeType.Shore, "BlackSand") });
        // The single Layout transform under the tomb entrances is detached so that the tomb state
        // can't be judged yet.
        Transform tombLayout = Resources.FindObjectsOfTypeAll<Transform>().Single(transform => transform.name == "Layout");
        Transform entrances = tombLayout.parent;
        tombLayout.SetParent(null);
        GameHost.StartRun();
        Engine.RunFrame();
        Assert.Equal("TumblerHell", (string)Session.Record["MapBiomes"][1]["Variant"]);
        // With the layout missing, OpenTomb is recorded as null rather than false.
        Assert.Null((bool?)Session.Record["MapBiomes"][1]["OpenTomb"]);
        // Reattaching the layout and waiting 1.5 seconds lets a later capture fill in the tomb
        // state, which is then open.
        tombLayout.SetParent(entrances);
        Engine.Wait(1.5f);

        JObject record = Session.Record;
        Assert.True((bool)record["TrueFinalAscentEnabled"]);
        Assert.True((bool)record["TFAApocalypseEnabled"]);
        Assert.Equal(4242, (int)record["TFAMapSeed"]);
        // The two route biomes are followed by Peak, which the record lists even though the TFA
        // route doesn't name it.
        Assert.Equal(new[] { "Tropics", "Mesa", "Peak" }, record["MapBiomes"].Select(biome => (string)biome["BiomeType"]));
        Assert.Equal("Lava", (string)record["MapBiomes"][0]["Variant"]);
        Assert.True((bool)record["MapBiomes"][1]["OpenTomb"]);
    }

    [Fact]
    public void Job08_TerrainRandomiserSettingsAreStoredAfterFiveSeconds()
    {
        using var session = new Session();
        GameHost.InstallTerrainRandomiser(new TerrainRandomiser.MapSettings { enableRandomiser = true, seed = 42 });
        Session.StartClimb();
        // At 4 seconds into the run the randomiser settings are not stored yet.
        Engine.Wait(4f);
        Assert.False((bool)Session.Record["TerrainRandomiserEnabled"]);

        // By 5.5 seconds they are stored.
        Engine.Wait(1.5f);
        Assert.True((bool)Session.Record["TerrainRandomiserEnabled"]);
        Assert.Equal(42, (int)Session.Record["TerrainRandomiserSeed"]);
        // The stored text must decompress back to the same seed of 42.
        Assert.Equal(42, Compatibility.TerrainRandomiserCompatibility.DecompressMapSettings((string)Session.Record["TerrainRandomiserMapSettingsBrotliBase64"]).seed);
    }

    [Fact]
    public void Job09_AnInvalidHistoryIsRestoredFromItsBackupAndKeptAside()
    {
        using var session = new Session(() =>
        {
            // The history is written by Seed, moved to the .bak path, and the main path is then
            // replaced by text that isn't JSON, all before the plug-in loads.
            Session.Seed(Session.Rec("kept", "Summited", 5));
            File.Move(Session.HistoryPath, Session.HistoryPath + ".bak");
            File.WriteAllText(Session.HistoryPath, "{ not json");
        });

        Assert.Equal("kept", (string)Session.History["Records"][0]["RunId"]);
        // Loading restores the backup's records into the main file and keeps the broken main file
        // as exactly one load-failed copy.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Session.HistoryPath), "*.load-failed.*"));
    }

    [Fact]
    public void Job10_TheRecordsPageListsTheHistoryAndBackReturns()
    {
        using var session = new Session(() => Session.Seed(Session.Rec("a", "Summited", 5), Session.Rec("b", "Failed", 10)));
        Session.OpenRecords();

        string screen = Session.ScreenText;
        Assert.Contains("Climb Records", screen);
        // The summary covers two seeded records, of which one is Summited.
        Assert.Contains("Showing 2 / 2 records | 1 summits", screen);
        Assert.Contains("Level_a", screen);
        // Back leaves the records page for the pause menu, where the records button shows in
        // brackets.
        Session.Press("Back");
        Assert.Contains("[CLIMB RECORDS]", Session.ScreenText);
    }

    [Fact]
    public void Job11_FiltersNarrowTheRowsAndResetClearsThem()
    {
        using var session = new Session(() => Session.Seed(Session.Rec("a", "Summited", 5), Session.Rec("b", "Failed", 10)));
        Session.OpenRecords();
        Assert.True(GameInput.Pick(Session.Screen, "Status", "Failed"));
        Assert.Contains("Showing 1 / 2 records", Session.ScreenText);
        Assert.DoesNotContain("Level_a", Session.ScreenText);
        // Adding the PLL map filter on top of Failed matches none of the seeded records, which
        // carry no PLL data.
        Assert.True(GameInput.Pick(Session.Screen, "Map", "PLL"));
        Assert.Contains("No records match these filters", Session.ScreenText);

        // Reset clears both filters at once.
        Session.Press("Reset");
        Assert.Contains("Showing 2 / 2 records", Session.ScreenText);
    }

    [Fact]
    public void Job12_DeleteMatchedKeepsTheRunInProgress()
    {
        using var session = new Session(() => Session.Seed(Session.Rec("a", "Summited", 5), Session.Rec("b", "Failed", 10)));
        Session.StartClimb();
        Session.OpenRecords();
        // The button counts the two seeded records, and the prompt asks about deleting up to 2
        // completed ones.
        Session.Press("Delete matched (2)");
        Assert.Contains("Delete up to 2 completed records?", Session.ScreenText);

        Session.Press("Confirm");
        // After deletion only the in-progress run is still listed, hence 1 / 1, while the stored
        // Records list is empty and ActiveRecord survives.
        Assert.Contains("Showing 1 / 1 records", Session.ScreenText);
        Assert.Empty(Session.History["Records"]);
        Assert.Equal("InProgress", (string)Session.History["ActiveRecord"]["Outcome"]);
    }

    [Fact]
    public void Job13_DetailsShowRouteAndPlayersAndCloseReturnsToTheRow()
    {
        ClimbRecord record = Session.Rec("11111111-2222-3333-4444-555555555555", "Summited", 5, Session.Steam(AliceId, "Alice"));
        record.RunIdConfirmed = true;
        record.MapBiomes.Add(new MapBiomeInfo { BiomeType = Biome.BiomeType.Mesa, Variant = "CactusHell", OpenTomb = false });
        // This is a Volcano entry with no variant, which the screen is expected to show as two
        // route lines, Caldera and The Kiln.
        record.MapBiomes.Add(new MapBiomeInfo { BiomeType = Biome.BiomeType.Volcano });
        using var session = new Session(() => Session.Seed(Session.Rec("old", "Failed", 10), record));
        Session.OpenRecords();
        // The record passed second started 5 minutes ago, so it is newer than the 10-minute-old
        // one, and the test expects the first Details button to open it.
        Session.Press("Details");

        string screen = Session.ScreenText;
        Assert.Contains("1. Mesa (CactusHell, Tomb Closed)", screen);
        Assert.Contains("2. Caldera\n3. The Kiln", screen);
        Assert.Contains("1. Alice\nSteam: " + AliceId, screen);
        Assert.Contains("Run ID: 11111111-2222-3333-4444-555555555555", screen);
        Session.Press("Close");
        // An asterisk marks the focused button, so closing the details must return focus to a
        // Details button.
        Assert.Contains("*[Details]", Session.ScreenText);
    }

    [Fact]
    public void Job14_TerrainRandomiserSettingsAreExportedAndLoaded()
    {
        ClimbRecord record = Session.Rec("tr", "Summited", 5);
        record.TerrainRandomiserEnabled = true;
        record.TerrainRandomiserSeed = 7;
        record.TerrainRandomiserMapSettingsBrotliBase64 = Compatibility.TerrainRandomiserCompatibility.CompressMapSettings(new Compatibility.MapSettings
        {
            enableRandomiser = true,
            seed = 7,
            sectionSettings = { new Compatibility.SectionSettings { overrideEnabled = true, sectionName = "Shore", randomBiome = true, randomVariant = true } }
        });
        using var session = new Session(() => Session.Seed(record));
        // The installed randomiser starts with default settings, so any loaded values can only
        // come from the record.
        GameHost.InstallTerrainRandomiser(new TerrainRandomiser.MapSettings());
        Session.OpenRecords();
        Session.Press("Details");
        Session.Press("Export");
        // Export writes one MapSettings file into the randomiser's folder, and Load applies the
        // record's settings to the running randomiser.
        Session.Press("Load");

        Assert.Single(Directory.GetFiles(Path.Combine(Application.persistentDataPath, "TerrainRandomiser"), "MapSettings_*.json"));
        TerrainRandomiser.MapSettings loaded = TerrainRandomiser.Plugin.Instance.mapSettings;
        Assert.Equal(7, loaded.seed);
        // Under the default configuration, loading clears the random-biome flag of the overridden
        // Shore section, which was saved as true.
        Assert.False(loaded.sectionSettings[0].randomBiome);
    }

    [Fact]
    public void Job15_APlayerQueryShowsThatPlayersRecordsAndExitReturns()
    {
        using var session = new Session(() => Session.Seed(
            Session.Rec("with", "Summited", 5, Session.Steam(AliceId, "Alice")),
            Session.Rec("without", "Failed", 10)));
        Session.OpenRecords();
        Session.Press("Details");
        // The button label carries the player's record count, and pressing it opens a query of
        // that player's records, here 1 out of 2.
        Session.Press("Records 1");

        string screen = Session.ScreenText;
        Assert.Contains("With: Alice", screen);
        Assert.Contains("Showing 1 / 2 records", screen);
        Session.Press("Exit Query");
        Assert.Contains("Showing 2 / 2 records", Session.ScreenText);
    }

    [Fact]
    public void Job16_FellowPlayersListsSearchesAndSorts()
    {
        using var session = new Session(() => Session.Seed(
            Session.Rec("1", "Summited", 5, Session.Steam(AliceId, "Alice")),
            Session.Rec("2", "Failed", 10, Session.Steam(AliceId, "OldAlice"), new ClimbPlayerInfo { Platform = "PlayStation", PlatformUserId = "42", DisplayName = "Bob" }),
            Session.Rec("3", "Failed", 1, new ClimbPlayerInfo { Platform = "PlayStation", PlatformUserId = "42", DisplayName = "Bob" }),
            Session.Rec("4", "Failed", 2, new ClimbPlayerInfo { Platform = "PlayStation", PlatformUserId = "42", DisplayName = "Bob" })));
        Session.OpenRecords();
        Session.Press("Fellow Players");
        // The Steam ID appears in two records and the PlayStation ID in three, which gives two
        // distinct players.
        Assert.Contains("Showing 2 / 2 players", Session.ScreenText);

        // A lowercase partial search matches the Steam player's older name, and the screen reports
        // which past name matched.
        Assert.True(GameInput.Type(Session.Screen, "oldali"));
        string screen = Session.ScreenText;
        Assert.Contains("Matched past name: OldAlice", screen);
        Assert.DoesNotContain("Bob", screen);

        // Typing an empty string clears the search before the sort is changed.
        Assert.True(GameInput.Type(Session.Screen, ""));
        Assert.True(GameInput.Pick(Session.Screen, "Sort", "Record Count"));
        Engine.RunFrame();
        screen = Session.ScreenText;
        // Sorting by record count puts the player with 3 records above the one with 2.
        Assert.True(screen.IndexOf("Records 3", StringComparison.Ordinal) < screen.IndexOf("Records 2", StringComparison.Ordinal));
    }

    [Fact]
    public void Job17_PlayerDetailsShowSteamActionsOrSaySteamIsUnavailable()
    {
        using var session = new Session(() => Session.Seed(Session.Rec("1", "Summited", 5, Session.Steam(AliceId, "Alice"), Session.Steam("76561198000000002", "Carol"))));
        Session.OpenRecords();
        Session.Press("Fellow Players");
        Session.Press("Player Details");
        // With Steam off, the details page falls back to the recorded information.
        Assert.Contains("Steam is unavailable. Showing recorded information.", Session.ScreenText);
        Session.Press("Close");

        GameHost.SetSteam(true);
        SteamState.OverlayEnabled = true;
        // A friend relationship for the first Steam ID turns the friend button into a disabled
        // Already Friends button.
        SteamState.Relationships[76561198000000001UL] = EFriendRelationship.k_EFriendRelationshipFriend;
        Session.Press("Player Details");
        string screen = Session.ScreenText;
        Assert.Contains("[View Steam Profile]", screen);
        Assert.Contains("[Already Friends] (disabled)", screen);
        Session.Press("View Steam Profile");
        // Pressing View Steam Profile must make the first overlay request one with the steamid
        // dialog for that player's 64-bit ID.
        Assert.Equal(("steamid", 76561198000000001UL), (SteamState.OverlayRequests[0].Dialog, SteamState.OverlayRequests[0].SteamId.m_SteamID));
    }

    [Fact]
    public void Job18_SwitchingToSimplifiedChineseRelabelsTheOpenPage()
    {
        using var session = new Session(() => Session.Seed(Session.Rec("a", "Summited", 5)));
        Session.OpenRecords();
        GameHost.SetLanguage(LocalizedText.Language.SimplifiedChinese);
        Assert.Contains("攀爬记录", Session.ScreenText);

        // French has no table of its own, so the open page returns to English.
        GameHost.SetLanguage(LocalizedText.Language.French);
        Assert.Contains("Climb Records", Session.ScreenText);
    }

    [Fact]
    public void Job19_SelectingARowScrollsItIntoViewAndReopeningKeepsFocusAndPlace()
    {
        // There are eight records, and record i started i minutes ago, so the expected row order
        // runs from Level_1 to Level_8.
        using var session = new Session(() => Session.Seed(Enumerable.Range(1, 8).Select(i => Session.Rec(i.ToString(), "Failed", i)).ToArray()));
        Session.OpenRecords();
        Assert.True(GameInput.Select(Session.Screen, "Delete"));
        // Five moves down from the first row's Delete button reach the sixth row, and every move
        // must succeed.
        Assert.True(Enumerable.Range(0, 5).All(_ => GameInput.Move(down: true)));
        // The row's level label sits within the 120 characters before the focused Delete button,
        // so finding Level_6 there shows that the selected row is in view.
        Assert.Contains("Level_6", Session.ScreenText.Substring(Session.ScreenText.IndexOf("*[Delete]", StringComparison.Ordinal) - 120));
        // Going back and reopening the page must keep the same focus and scroll position.
        GameHost.PauseMenu.GoBack();
        Session.Press("CLIMB RECORDS");

        string screen = Session.ScreenText;
        Assert.Contains("Level_6", screen.Substring(screen.IndexOf("*[Delete]", StringComparison.Ordinal) - 120));
    }

    /// <summary>
    /// Gives platform, ID and display name in that order, for comparison with an expected array.
    /// </summary>
    private static string[] Values(JToken player) =>
        new[] { (string)player["Platform"], (string)player["PlatformUserId"], (string)player["DisplayName"] };
}
