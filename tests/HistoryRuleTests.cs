/*
 * Checks ClimbHistory's record rules against its JSON history file: most tests seed the file with
 * Store, build a ClimbHistory that reads it, call one method and then reread the file through
 * Stored to see what was saved. Run builds a record from a few settings, so each case states only
 * the id, outcome, room, duration and confirmation it cares about. Several cases mix letter case
 * in run ids to show that ids are matched without regard to case. The Session opened in each test
 * supplies HistoryPath and is disposed when the test ends.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace ClimbInfoTracker.Tests;

public class HistoryRuleTests
{
    /// <summary>
    /// The room shared by the stored and current runs in the multiplayer cases; "Room-2" serves as
    /// the other room.
    /// </summary>
    private const string Room = "Room-1";

    [Fact]
    public void BeginWithTheSameRunIdKeepsTheActiveRecordAndItsProgress()
    {
        using var session = new Session();
        var history = new ClimbHistory();
        history.Begin(Run("a"));
        history.Snapshot(30f, 120f, "Alpine", 2, "Offline", "");

        history.Begin(Run("a"));

        ClimbHistoryData stored = Stored;
        // No record is closed, so beginning the same run again does not count as a new climb.
        Assert.Empty(stored.Records);
        Assert.Equal(30f, stored.ActiveRecord.DurationSeconds);
        Assert.Equal(120f, stored.ActiveRecord.CurrentHeightMeters);
    }

    [Fact]
    public void BeginWithAnotherRunIdClosesTheActiveRecordAsAbandoned()
    {
        using var session = new Session();
        var history = new ClimbHistory();
        history.Begin(Run("a"));
        history.Snapshot(42f, 0f, "", 1, "Offline", "");

        history.Begin(Run("b"));

        ClimbHistoryData stored = Stored;
        ClimbRecord closed = Assert.Single(stored.Records);
        Assert.Equal(("a", "Abandoned", 42f), (closed.RunId, closed.Outcome, closed.DurationSeconds));
        // The closed record gets an end time, while its duration of 42 comes from the last
        // snapshot.
        Assert.NotEqual("", closed.EndedAtUtc);
        Assert.Equal("b", stored.ActiveRecord.RunId);
    }

    [Theory]
    [InlineData("Summited")]
    [InlineData("Failed")]
    public void CompleteStoresTheOutcomeAndTheEndTime(string outcome)
    {
        using var session = new Session();
        var history = new ClimbHistory();
        history.Begin(Run("a", duration: 80f));
        DateTimeOffset before = DateTimeOffset.UtcNow;

        history.Complete(outcome, 50f, 900f, "Peak", 3, "Offline", "");

        ClimbHistoryData stored = Stored;
        Assert.Null(stored.ActiveRecord);
        ClimbRecord record = Assert.Single(stored.Records);
        Assert.Equal((outcome, 80f, 900f, 3), (record.Outcome, record.DurationSeconds, record.CurrentHeightMeters, record.PlayerCount));
        // RoundtripKind keeps the written offset, so the next assertion can check that the end
        // time was written in UTC.
        DateTimeOffset ended = DateTimeOffset.Parse(record.EndedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        Assert.Equal(TimeSpan.Zero, ended.Offset);
        Assert.InRange(ended, before, DateTimeOffset.UtcNow);
    }

    [Theory]
    [InlineData("Summited")]
    [InlineData("Failed")]
    public void AnAbandonedEndIsDroppedWhenTheRunAlreadyHasACompletedRecord(string outcome)
    {
        using var session = new Session();
        // The active "RUN-1" and the completed "run-1" count as the same run, so the abandoned end
        // of the active record is dropped instead of stored beside the completed record.
        Store(Run("RUN-1", duration: 5f), Run("run-1", outcome, duration: 70f));
        var history = new ClimbHistory();

        history.RecoverInterrupted();

        ClimbHistoryData stored = Stored;
        Assert.Null(stored.ActiveRecord);
        ClimbRecord record = Assert.Single(stored.Records);
        Assert.Equal((outcome, 70f), (record.Outcome, record.DurationSeconds));
    }

    /// <summary>
    /// Each row breaks one condition of the success case (Multiplayer, room Room, confirmed id):
    /// offline mode, a blank room, an unconfirmed id, then another room.
    /// </summary>
    [Theory]
    [InlineData("Offline", Room, true)]
    [InlineData("Multiplayer", " ", true)]
    [InlineData("Multiplayer", Room, false)]
    [InlineData("Multiplayer", "Room-2", true)]
    public void TryResumeMultiplayerRunNeedsAConfirmedIdOfAStoredRunInTheSameNamedRoom(string mode, string room, bool confirmed)
    {
        using var session = new Session();
        Store(null, Run("a", "Abandoned", Room, 40f));
        var history = new ClimbHistory();
        // Run sets NetworkMode from the room, and the next line overrides it with the row's mode.
        ClimbRecord current = Run("a", room: room, confirmed: confirmed);
        current.NetworkMode = mode;

        Assert.False(history.TryResumeMultiplayerRun(current));

        Assert.Null(history.ActiveRecord);
        Assert.Equal("Abandoned", Assert.Single(history.GetRecords()).Outcome);
    }

    [Fact]
    public void TryResumeMultiplayerRunMakesTheNewestMatchingStoredRunActive()
    {
        using var session = new Session();
        // Only the records with id "a" or "A" in Room that have not summited are candidates: 10
        // and 20. The later one in the list, 20, is chosen, and the in-progress "b" record is
        // closed.
        Store(Run("b", room: Room, duration: 9f),
            Run("a", "Abandoned", Room, 10f),
            Run("A", "InProgress", Room, 20f),
            Run("a", "Summited", Room, 99f),
            Run("a", "Abandoned", "Room-2", 77f));
        var history = new ClimbHistory();

        Assert.True(history.TryResumeMultiplayerRun(Run("a", room: Room, duration: 5f, confirmed: true)));

        ClimbHistoryData stored = Stored;
        Assert.Equal(("InProgress", 20f, "started 20"),
            (stored.ActiveRecord.Outcome, stored.ActiveRecord.DurationSeconds, stored.ActiveRecord.StartedAtUtc));
        // The resumed record leaves the list, and the stray in-progress "b" record (duration 9)
        // moves to the end as Abandoned, as the next line checks.
        Assert.Equal(new[] { 10f, 99f, 77f, 9f }, stored.Records.Select(record => record.DurationSeconds));
        Assert.Equal("Abandoned", stored.Records.Last().Outcome);
    }

    [Theory]
    [InlineData("run-a", "RUN-A", "run-a")]
    [InlineData("run-a", "run-b", "run-b")]
    public void ConfirmActiveRunIdConfirmsAnUnconfirmedRecord(string activeId, string incoming, string expectedId)
    {
        using var session = new Session();
        Store(Run(activeId, room: Room), Run("run-b", "Summited", Room));
        var history = new ClimbHistory();

        Assert.Equal(RunIdConfirmationResult.Confirmed, history.ConfirmActiveRunId(incoming));

        ClimbHistoryData stored = Stored;
        Assert.Equal((expectedId, true), (stored.ActiveRecord.RunId, stored.ActiveRecord.RunIdConfirmed));
        Assert.Equal("Summited", Assert.Single(stored.Records).Outcome);
    }

    [Theory]
    [InlineData("RUN-A", nameof(RunIdConfirmationResult.NoChange))]
    [InlineData(" ", nameof(RunIdConfirmationResult.NoChange))]
    [InlineData("run-b", nameof(RunIdConfirmationResult.Conflict))]
    public void ConfirmActiveRunIdNeverReplacesAConfirmedId(string incoming, string expected)
    {
        using var session = new Session();
        Store(Run("run-a", room: Room, confirmed: true), Run("run-b", "Abandoned", Room));
        var history = new ClimbHistory();

        Assert.Equal(expected, history.ConfirmActiveRunId(incoming).ToString());

        Assert.Equal("run-a", history.ActiveRecord.RunId);
        Assert.Single(history.GetRecords(), record => record.RunId == "run-b");
    }

    [Fact]
    public void ConfirmActiveRunIdResumesAStoredRunOfTheSameRoom()
    {
        using var session = new Session();
        // The unconfirmed active "random" run is dropped without being stored as abandoned, and
        // the abandoned "run-a" record of the same room takes its place.
        Store(Run("random", room: Room, duration: 5f), Run("run-a", "Abandoned", Room, 60f));
        var history = new ClimbHistory();

        Assert.Equal(RunIdConfirmationResult.Resumed, history.ConfirmActiveRunId("run-a"));

        ClimbHistoryData stored = Stored;
        Assert.Empty(stored.Records);
        ClimbRecord active = stored.ActiveRecord;
        // The resumed run keeps the stored duration and start ("started 60"), and its outcome goes
        // back to InProgress.
        Assert.Equal(("run-a", true, "InProgress", 60f, "started 60"),
            (active.RunId, active.RunIdConfirmed, active.Outcome, active.DurationSeconds, active.StartedAtUtc));
    }

    [Fact]
    public void TryDeleteRecordsKeepsTheActiveRunAndRunsInProgress()
    {
        using var session = new Session();
        // The active run is "c"; the records are a Summited, b InProgress, C Failed, d Abandoned
        // and e Failed.
        Store(Run("c"), Run("a", "Summited"), Run("b"), Run("C", "Failed"), Run("d", "Abandoned"), Run("e", "Failed"));
        var history = new ClimbHistory();

        // Of the requested ids, "A" and "d" delete "a" and "d". "b" is kept because it is in
        // progress, and "c" only matches "C", which shares the active run's id, so the count is 2.
        Assert.True(history.TryDeleteRecords(new[] { "A", "b", "c", "d" }, out int deleted));

        Assert.Equal(2, deleted);
        ClimbHistoryData stored = Stored;
        Assert.Equal(new[] { "b", "C", "e" }, stored.Records.Select(record => record.RunId));
        Assert.Equal("c", stored.ActiveRecord.RunId);
    }

    [Fact]
    public void TryDeleteRecordsLeavesTheHistoryUnchangedWhenTheSaveFails()
    {
        using var session = new Session();
        Store(null, Run("a", "Summited"));
        var history = new ClimbHistory();
        // A directory at the HistoryPath + ".tmp" path makes the save fail, so the delete must
        // roll back both the in-memory list and the file.
        Directory.CreateDirectory(Session.HistoryPath + ".tmp");

        Assert.False(history.TryDeleteRecords(new[] { "a" }, out int deleted));

        Assert.Equal(0, deleted);
        Assert.Equal("a", Assert.Single(history.GetRecords()).RunId);
        Assert.Equal("a", Assert.Single(Stored.Records).RunId);
    }

    [Fact]
    public void SnapshotNeverLowersDurationHeightOrPlayerCount()
    {
        using var session = new Session();
        var history = new ClimbHistory();
        history.Begin(Run("a"));
        history.Snapshot(100f, 500f, "Alpine", 4, "Offline", "");

        // The lower values are ignored and the maxima stay, while the biome takes the newest
        // value.
        history.Snapshot(50f, 200f, "Tropics", 2, "Offline", "");

        ClimbRecord active = Stored.ActiveRecord;
        Assert.Equal((100f, 500f, 4, "Tropics"),
            (active.DurationSeconds, active.CurrentHeightMeters, active.PlayerCount, active.Biome));
    }

    /// <summary>
    /// DateParseHandling.None keeps timestamps as the exact text written; otherwise Json.NET would
    /// read ISO-looking strings as dates and reformat them before they reach the string properties.
    /// </summary>
    private static ClimbHistoryData Stored => JsonConvert.DeserializeObject<ClimbHistoryData>(
        File.ReadAllText(Session.HistoryPath),
        new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

    /// <summary>
    /// A null room means an offline run with an empty room name. StartedAtUtc encodes the duration,
    /// e.g. 20f gives "started 20", so a resumed active record shows which stored record it came
    /// from.
    /// </summary>
    private static ClimbRecord Run(string runId, string outcome = "InProgress", string room = null,
        float duration = 0f, bool confirmed = false) => new ClimbRecord
    {
        RunId = runId,
        Outcome = outcome,
        NetworkMode = room == null ? "Offline" : "Multiplayer",
        PhotonRoomName = room ?? "",
        DurationSeconds = duration,
        RunIdConfirmed = confirmed,
        StartedAtUtc = "started " + duration.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// The first argument becomes ActiveRecord and the rest the Records list. The directory is
    /// created first because the file is written before any ClimbHistory exists.
    /// </summary>
    private static void Store(ClimbRecord active, params ClimbRecord[] records)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Session.HistoryPath));
        var data = new ClimbHistoryData { Records = records.ToList(), ActiveRecord = active };
        File.WriteAllText(Session.HistoryPath, JsonConvert.SerializeObject(data));
    }
}
