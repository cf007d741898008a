/*
 * Tests ClimbHistoryStorage directly on a file inside the session folder, using a Parse function
 * that fails on invalid or empty JSON. Saving writes through a .tmp file and keeps the previous
 * main file as .bak. Loading falls back from an invalid main file to the backup and moves unusable
 * files aside as timestamped load-failed copies.
 */
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace ClimbInfoTracker.Tests;

public class StorageRuleTests
{
    [Fact]
    public void SavingReplacesTheMainFileAndKeepsThePreviousOneAsBackup()
    {
        using var session = new Session();
        string path = HistoryIn(session);
        var storage = new ClimbHistoryStorage(path, Parse);
        storage.Load();

        Assert.True(storage.Save(Json("first"), true));
        // The second save moves the first file to .bak and leaves no .tmp file behind.
        Assert.True(storage.Save(Json("second"), false));

        Assert.Equal(Json("second"), File.ReadAllText(path));
        Assert.Equal(Json("first"), File.ReadAllText(path + ".bak"));
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void SavingGoesThroughTheTemporaryFile()
    {
        using var session = new Session();
        string path = HistoryIn(session);
        var storage = new ClimbHistoryStorage(path, Parse);
        storage.Load();
        storage.Save(Json("first"), true);
        // A directory at the .tmp path makes the write fail, so Save returns false and the main
        // file keeps the first content.
        Directory.CreateDirectory(path + ".tmp");

        Assert.False(storage.Save(Json("second"), true));

        Assert.Equal(Json("first"), File.ReadAllText(path));
    }

    [Fact]
    public void AnInvalidMainFileIsRestoredFromAValidBackup()
    {
        using var session = new Session();
        string path = HistoryIn(session);
        File.WriteAllText(path, "{ broken");
        File.WriteAllText(path + ".bak", Json("saved"));

        ClimbHistoryData data = new ClimbHistoryStorage(path, Parse).Load();

        Assert.Equal("saved", Assert.Single(data.Records).RunId);
        // The backup's content is written back to the main path, and the broken text survives in
        // exactly one load-failed copy.
        Assert.Equal(Json("saved"), File.ReadAllText(path));
        Assert.Equal("{ broken", File.ReadAllText(Assert.Single(Archives(path))));
    }

    [Fact]
    public void InvalidFilesAreKeptAsLoadFailedCopies()
    {
        using var session = new Session();
        string path = HistoryIn(session);
        File.WriteAllText(path, "main?");
        // An array is valid JSON but can't become a ClimbHistoryData, so the backup is invalid
        // too.
        File.WriteAllText(path + ".bak", "[1]");

        ClimbHistoryData data = new ClimbHistoryStorage(path, Parse).Load();

        Assert.Empty(data.Records);
        Assert.False(File.Exists(path));
        Assert.False(File.Exists(path + ".bak"));
        string main = Assert.Single(Archives(path));
        // Copies are named after the original file, followed by load-failed and a stamp of 8
        // digits, T, 9 digits and Z.
        Assert.Matches(@"\.json\.load-failed\.\d{8}T\d{9}Z$", main);
        Assert.Equal("main?", File.ReadAllText(main));
        Assert.Equal("[1]", File.ReadAllText(Assert.Single(Archives(path + ".bak"))));
    }

    [Fact]
    public void AFileThatExistsButCannotBeReadBlocksSavingForTheSession()
    {
        using var session = new Session();
        string path = HistoryIn(session);
        File.WriteAllText(path, "{ broken");
        // A directory at the .bak path can't be read as a file. This blocks saving for the rest of
        // the session, nothing is archived and the main file is left untouched.
        Directory.CreateDirectory(path + ".bak");
        var storage = new ClimbHistoryStorage(path, Parse);

        Assert.Empty(storage.Load().Records);

        Assert.False(storage.Save(Json("new"), true));
        Assert.Equal("{ broken", File.ReadAllText(path));
        Assert.Empty(Archives(path));
    }

    private static string HistoryIn(Session session)
    {
        string folder = Path.Combine(session.Folder, "store");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "history.json");
    }

    private static string[] Archives(string path) =>
        Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path) + ".load-failed.*");

    /// <summary>
    /// A null result from the deserializer, as for empty text, becomes an exception so that it
    /// counts as invalid.
    /// </summary>
    private static ClimbHistoryData Parse(string json) =>
        JsonConvert.DeserializeObject<ClimbHistoryData>(json) ?? throw new JsonSerializationException("Empty history.");

    private static string Json(string runId) =>
        JsonConvert.SerializeObject(new ClimbHistoryData { Records = { new ClimbRecord { RunId = runId } } });
}
