/*
 * Persists the climb history as JSON in a main file with a .bak fallback. Load tries the main
 * file, then the backup, and writes a valid backup back as the main file. Files that fail to parse
 * are flagged, then renamed aside with a timestamp before the next write. An I/O read failure
 * blocks every Save for the session, so unread files are not overwritten. Save writes to a .tmp
 * file, then swaps it in and keeps the previous main file as .bak.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ClimbInfoTracker;

internal sealed class ClimbHistoryStorage
{
    private readonly string _path;
    private readonly Func<string, ClimbHistoryData> _deserialize;
    /// <summary>
    /// Set by Load when the main file failed to parse, and cleared once that file has been renamed
    /// aside.
    /// </summary>
    private bool _archiveMain;
    private bool _archiveBackup;
    /// <summary>
    /// Set when either file hit a read error other than "missing"; once set, every later Save
    /// returns false.
    /// </summary>
    private bool _readUnavailable;

    internal ClimbHistoryStorage(string path, Func<string, ClimbHistoryData> deserialize)
    {
        _path = path;
        _deserialize = deserialize;
    }

    internal ClimbHistoryData Load()
    {
        var mainRead = Read(_path, out var data, out _);
        if (mainRead == ReadStatus.Valid)
        {
            return data!;
        }

        // The backup is read only after the main file fails, and its raw JSON is kept so it can be
        // written back as the main file.
        var backupRead = Read(_path + ".bak", out var backupData, out var backupJson);
        _archiveMain = mainRead == ReadStatus.Invalid;
        _archiveBackup = backupRead == ReadStatus.Invalid;
        _readUnavailable = mainRead == ReadStatus.Unavailable || backupRead == ReadStatus.Unavailable;
        if (_readUnavailable)
        {
            Plugin.Logger.LogError("Climb history could not be read; existing files will not be overwritten this session.");
            // backupData is non-null only when the backup parsed, so a valid backup is still used
            // even though saving is blocked.
            return backupData ?? new ClimbHistoryData();
        }

        if (backupRead == ReadStatus.Valid)
        {
            // Save first renames an invalid main file aside, so the restored copy is moved into
            // place and the .bak file stays untouched.
            if (Save(backupJson!, flushToDisk: true))
            {
                Plugin.Logger.LogWarning("Restored climb history from its backup.");
            }

            return backupData!;
        }

        // This point is reached only when neither file parsed and neither had an I/O error.
        if (_archiveMain || _archiveBackup)
        {
            try
            {
                ArchiveInvalidFiles();
                Plugin.Logger.LogError("No readable climb history or backup remains; preserved the invalid files and started a new history.");
            }
            catch (Exception ex) when (IsFileException(ex))
            {
                Plugin.Logger.LogError($"Failed to preserve invalid climb history files: {ex}");
            }
        }

        return new ClimbHistoryData();
    }

    internal bool Save(string json, bool flushToDisk)
    {
        if (_readUnavailable)
        {
            return false;
        }

        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Renaming flagged files first keeps File.Replace from rotating an unparseable main
            // file into .bak.
            ArchiveInvalidFiles();
            var temporaryPath = _path + ".tmp";
            var bytes = Encoding.UTF8.GetBytes(json);
            using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) also asks the OS to commit the bytes to disk, which Load requests
                // when it restores from the backup.
                stream.Flush(flushToDisk);
            }

            if (File.Exists(_path))
            {
                // File.Replace needs an existing destination; it swaps in the temp file and moves
                // the old main file to .bak in one call.
                File.Replace(temporaryPath, _path, _path + ".bak");
            }
            else
            {
                File.Move(temporaryPath, _path);
            }

            return true;
        }
        catch (Exception ex) when (IsFileException(ex))
        {
            Plugin.Logger.LogError($"Failed to save climb history: {ex}");
            return false;
        }
    }

    /// <summary>
    /// A missing file or directory maps to Missing, a JSON error to Invalid, and other file errors
    /// to Unavailable; any other exception propagates to the caller.
    /// </summary>
    private ReadStatus Read(string path, out ClimbHistoryData? data, out string? json)
    {
        data = null;
        json = null;
        try
        {
            json = File.ReadAllText(path);
            data = _deserialize(json);
            return ReadStatus.Valid;
        }
        catch (FileNotFoundException)
        {
            return ReadStatus.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            return ReadStatus.Missing;
        }
        catch (JsonException ex)
        {
            Plugin.Logger.LogWarning($"Invalid climb history file '{path}': {ex.Message}");
            return ReadStatus.Invalid;
        }
        catch (Exception ex) when (IsFileException(ex))
        {
            Plugin.Logger.LogError($"Failed to read climb history file '{path}': {ex}");
            return ReadStatus.Unavailable;
        }
    }

    private void ArchiveInvalidFiles()
    {
        if (_archiveMain)
        {
            Archive(_path);
            _archiveMain = false;
        }

        if (_archiveBackup)
        {
            Archive(_path + ".bak");
            _archiveBackup = false;
        }
    }

    private static void Archive(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        var timestamp = DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfffZ", CultureInfo.InvariantCulture);
        var archivePath = path + ".load-failed." + timestamp;
        // If the timestamped name is already taken, _1, _2 and so on are appended until the name
        // is free.
        var suffix = 1;
        while (File.Exists(archivePath))
        {
            archivePath = path + ".load-failed." + timestamp + "_" + suffix.ToString(CultureInfo.InvariantCulture);
            suffix++;
        }

        File.Move(path, archivePath);
        Plugin.Logger.LogWarning($"Preserved invalid climb history at '{archivePath}'.");
    }

    private static bool IsFileException(Exception exception)
    {
        // Exceptions of any other type are not caught by the callers' filters and propagate out of
        // Load and Save.
        return exception is IOException || exception is UnauthorizedAccessException || exception is NotSupportedException;
    }

    private enum ReadStatus
    {
        Missing,
        Valid,
        Invalid,
        Unavailable
    }
}
