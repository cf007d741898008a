/*
 * These tests drive the tracker through a simulated game host and engine, each inside its own
 * disposable Session. Session takes an optional callback for setup, such as changing a config
 * switch or writing a history file before the tracker reads it. Each test then starts, ends or
 * interrupts a climb, or presses buttons on the records page. The assertions read back the
 * persisted history (its ActiveRecord and Records), the latest record's fields, or the text on
 * screen.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ClimbInfoTracker.Tests;

/// <summary>
/// The tracker's branches around the jobs: the config switches, the ways a climb ends without
/// EndGame, and what the records page does to the live climb.
/// </summary>
public class TrackerRuleTests
{
    [Fact]
    public void NothingIsRecordedWhenTheTrackerIsDisabled()
    {
        // With the switch off, a started climb and a second of waiting still leave no history file
        // at all.
        using var session = new Session(() => Session.Configure("General", "Enable Tracker", "false"));
        Session.StartClimb();
        Engine.Wait(1f);

        Assert.False(File.Exists(Session.HistoryPath));
    }

    [Fact]
    public void RunsInTheAirportAreNotRecorded()
    {
        using var session = new Session();
        // A RunManager started with no climb begun must not create the history file.
        new GameObject("RunManager").AddComponent<RunManager>();
        GameHost.StartRun();

        Assert.False(File.Exists(Session.HistoryPath));
    }

    [Fact]
    public void LosingRecordsAFailure()
    {
        using var session = new Session();
        Session.StartClimb();
        GameHost.EndGame(won: false);

        Assert.Equal("Failed", (string)Session.Record["Outcome"]);
    }

    [Theory]
    [InlineData("leave")]
    [InlineData("airport")]
    [InlineData("quit")]
    public void LeavingTheClimbOtherwiseRecordsItAsAbandoned(string how)
    {
        using var session = new Session();
        Session.StartClimb();
        // Each of the three exits that bypass EndGame must clear ActiveRecord and still store the
        // climb as Abandoned.
        if (how == "leave")
        {
            GameHost.LeaveGame();
        }
        else if (how == "airport")
        {
            GameHost.LoadAirport();
        }
        else
        {
            Engine.Quit();
        }

        Assert.Null(Session.History["ActiveRecord"]);
        Assert.Equal("Abandoned", (string)Session.Record["Outcome"]);
    }

    [Fact]
    public void AnInProgressRecordOfAnEarlierProcessIsAbandonedInTheAirport()
    {
        ClimbRecord interrupted = Session.Rec("earlier", "InProgress", 30);
        using var session = new Session(() =>
        {
            // Seed writes a history file, and the interrupted record is then spliced in as its
            // ActiveRecord by inserting text before the closing brace.
            Session.Seed();
            File.WriteAllText(Session.HistoryPath, File.ReadAllText(Session.HistoryPath).Replace("}", ",\"ActiveRecord\":" + Newtonsoft.Json.JsonConvert.SerializeObject(interrupted) + "}"));
        });

        // Constructing the session alone must move that leftover record out of ActiveRecord,
        // keeping its RunId "earlier" and marking it Abandoned.
        Assert.Null(Session.History["ActiveRecord"]);
        Assert.Equal(("earlier", "Abandoned"), ((string)Session.Record["RunId"], (string)Session.Record["Outcome"]));
    }

    [Fact]
    public void AConfirmedRunIdResumesTheStoredRunOfTheSameRoomAndLaterIdsAreIgnored()
    {
        using var session = new Session();
        // Steam plus an enabled randomiser with seed 9 give the first climb a run id and a seed to
        // store.
        GameHost.SetSteam(true);
        GameHost.InstallTerrainRandomiser(new TerrainRandomiser.MapSettings { enableRandomiser = true, seed = 9 });
        var runId = Guid.NewGuid();
        Session.StartClimb("Room");
        GameHost.SetRunIdForLobby(runId);
        GameHost.Climb(250f, 0, 0);
        GameHost.LeaveGame();

        Session.StartClimb("Room");
        // The second climb in the same room waits six seconds before a run id arrives. The first
        // id resumes the stored run, so height 250 and seed 9 come back, while the later id is
        // ignored.
        Engine.Wait(6f);
        GameHost.ReceiveRunId(runId);
        GameHost.ReceiveRunId(Guid.NewGuid());
        Engine.RunFrame();

        // Records stays empty because the resumed climb continues the stored run rather than
        // adding a second one.
        Assert.Empty(Session.History["Records"]);
        Assert.Equal(runId.ToString("D"), (string)Session.Record["RunId"]);
        Assert.Equal(250f, (float)Session.Record["CurrentHeightMeters"]);
        Assert.Equal(9, (int)Session.Record["TerrainRandomiserSeed"]);
    }

    [Fact]
    public void WithoutPlayerIdentitiesOnlyThePlayerCountIsKept()
    {
        using var session = new Session(() => Session.Configure("Privacy", "RecordPlayerIdentities", "false"));
        Session.StartClimb("Room");
        GameHost.AddRemotePlayer("PlayStation", "42", "Bob");

        // Bob is not listed, yet the count is 2: the local player plus Bob.
        Assert.Empty(Session.Record["OtherPlayers"]);
        Assert.Equal(2, (int)Session.Record["PlayerCount"]);
    }

    [Fact]
    public void OpeningTheRecordsPageCapturesTerrainRandomiserSettingsEarly()
    {
        using var session = new Session();
        GameHost.InstallTerrainRandomiser(new TerrainRandomiser.MapSettings { enableRandomiser = true, seed = 9 });
        Session.StartClimb();
        // Opening the page must capture seed 9 with no wait, unlike the six-second wait other
        // tests use.
        Session.OpenRecords();

        Assert.Equal(9, (int)Session.Record["TerrainRandomiserSeed"]);
    }

    [Fact]
    public void ADisabledRandomiserIsNotStored()
    {
        using var session = new Session();
        GameHost.InstallTerrainRandomiser(new TerrainRandomiser.MapSettings { enableRandomiser = false, seed = 9 });
        Session.StartClimb();
        // Even after the wait, a randomiser with enableRandomiser false is recorded only as
        // disabled.
        Engine.Wait(6f);

        Assert.False((bool)Session.Record["TerrainRandomiserEnabled"]);
    }

    [Fact]
    public void DeletingTheLiveClimbsRowEndsItsTracking()
    {
        using var session = new Session();
        Session.StartClimb();
        Session.OpenRecords();
        // Deleting the live climb's row drops its tracking, so the later EndGame(won: true)
        // records nothing.
        Session.Press("Delete");
        GameHost.EndGame(won: true);

        Assert.Null(Session.History["ActiveRecord"]);
        Assert.Empty(Session.History["Records"]);
        Assert.Contains("No climbing records yet", Session.ScreenText);
    }

    [Fact]
    public void AFailedDeletionSaysSoAndKeepsTheRecords()
    {
        using var session = new Session(() => Session.Seed(Session.Rec("a", "Summited", 5)));
        Session.OpenRecords();
        Session.Press("Delete matched (1)");
        // A directory at the .tmp path stands in the way, so the confirmed deletion must fail and
        // leave the one record in place.
        Directory.CreateDirectory(Session.HistoryPath + ".tmp");
        Session.Press("Confirm");

        Assert.Contains("Deletion failed", Session.ScreenText);
        Session.Press("Close");
        Assert.Contains("Showing 1 / 1 records", Session.ScreenText);
        Assert.Single(Session.History["Records"]);
    }

    [Fact]
    public void FellowPlayerRowsScrollIntoViewAndKeepTheirPlace()
    {
        // Twelve fellow players are enough to overflow the list, so selecting the last row must
        // move the content (y > 0).
        ClimbPlayerInfo[] players = Enumerable.Range(1, 12)
            .Select(i => new ClimbPlayerInfo { Platform = "PlayStation", PlatformUserId = i.ToString(), DisplayName = "P" + i })
            .ToArray();
        using var session = new Session(() => Session.Seed(Session.Rec("1", "Summited", 5, players)));
        Session.OpenRecords();
        Session.Press("Fellow Players");
        Button last = Session.Screen.GetComponentsInChildren<Button>().Last(button => button.name.EndsWith("PlayerRecords", StringComparison.Ordinal));
        EventSystem.current.SetSelectedGameObject(last.gameObject);
        ScrollRect scroll = Session.Screen.GetComponentInChildren<ScrollRect>();
        float position = scroll.content.anchoredPosition.y;
        Assert.True(position > 0f);

        // Leaving with Back and reopening must restore exactly the same scroll offset.
        Session.Press("Back");
        Session.Press("Fellow Players");
        Assert.Equal(position, Session.Screen.GetComponentInChildren<ScrollRect>().content.anchoredPosition.y);
    }
}
