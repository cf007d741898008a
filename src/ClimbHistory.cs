/*
 * Keeps one active climb record and a list of finished records, loads them through a storage
 * object that parses JSON with Deserialize, and writes the whole document back after changes.
 * Gameplay calls such as Snapshot, ObservePlayers and the map and mode updates change only the
 * active record and then save. Begin, Complete, run-id confirmation and the resume paths pass
 * flushToDisk as true. FinalizeActive moves the active record into Records, replacing any entry
 * with the same run id. Multiplayer resumes bring an InProgress or Abandoned record from the same
 * room back into the active slot and merge the newly observed state into it through
 * RefreshResumedRecord.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ClimbInfoTracker;

internal sealed class ClimbHistory
{
    /// <summary>
    /// Deserialize writes this value onto every loaded document, whatever version the file held, so
    /// the next save stores this number.
    /// </summary>
    private const int CurrentSchemaVersion = 13;

    /// <summary>
    /// Shared by loading and saving. Because dates are not parsed, timestamp strings such as
    /// StartedAtUtc survive the JObject step of Deserialize as the exact text that was stored.
    /// Enums are read and written by name.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        DateParseHandling = DateParseHandling.None,
        Converters = { new StringEnumConverter() }
    };

    private readonly ClimbHistoryStorage _storage;
    /// <summary>
    /// The whole in-memory document. TryDeleteRecords swaps its Records list only after the trimmed
    /// version has been written.
    /// </summary>
    private ClimbHistoryData _data;

    internal ClimbHistory()
    {
        // The file sits in a ClimbInfoTracker folder under Unity's persistentDataPath.
        var storePath = Path.Combine(Application.persistentDataPath, "ClimbInfoTracker",
            "ClimbInfoTracker.json");
        // Storage is given Deserialize as its parser, so a loaded file must pass the object and
        // Records-array checks there.
        _storage = new ClimbHistoryStorage(storePath, Deserialize);
        _data = _storage.Load();
    }

    internal ClimbRecord ActiveRecord => _data.ActiveRecord;

    /// <summary>
    /// Always returns a new collection: an array copy of Records when no run is active, otherwise
    /// the finished records followed by the active one last. The ClimbRecord objects inside are the
    /// live instances, not copies.
    /// </summary>
    internal IReadOnlyList<ClimbRecord> GetRecords()
    {
        ClimbRecord activeRecord = _data.ActiveRecord;
        if (activeRecord == null)
        {
            return _data.Records.ToArray();
        }

        var snapshot = new List<ClimbRecord>(_data.Records.Count + 1);
        snapshot.AddRange(_data.Records);
        snapshot.Add(activeRecord);
        return snapshot;
    }

    /// <summary>
    /// A record with the same RunId as the active one, compared with exact ordinal equality, is
    /// ignored. A different active run is first closed as Abandoned with its own duration, and
    /// FinalizeActive may simply drop it if history already holds a Summited or Failed entry for
    /// that id.
    /// </summary>
    internal void Begin(ClimbRecord record)
    {
        if (_data.ActiveRecord != null)
        {
            if (_data.ActiveRecord.RunId == record.RunId)
            {
                return;
            }

            FinalizeActive(ClimbOutcome.Abandoned, _data.ActiveRecord.DurationSeconds);
        }

        // Normalizing before the record is stored guarantees non-null MapBiomes,
        // MapSegmentBiomeIndices and OtherPlayers, which later methods such as
        // UpdateActiveTfaRoute use without null checks.
        NormalizeRecord(record);
        _data.ActiveRecord = record;
        Save(true);
    }

    /// <summary>
    /// Applies only to a multiplayer record with a room name and a confirmed run id. The current
    /// active record is tried first and refreshed in place. Otherwise the newest matching history
    /// entry is revived. Returns false when nothing matches.
    /// </summary>
    internal bool TryResumeMultiplayerRun(ClimbRecord currentRecord)
    {
        if (currentRecord.NetworkMode != "Multiplayer" ||
            string.IsNullOrWhiteSpace(currentRecord.PhotonRoomName) ||
            !currentRecord.RunIdConfirmed)
        {
            return false;
        }

        ClimbRecord activeRecord = _data.ActiveRecord;
        if (IsRunResumeCandidate(activeRecord, currentRecord.PhotonRoomName, currentRecord.RunId))
        {
            RefreshResumedRecord(activeRecord, currentRecord);
            Save(true);
            return true;
        }

        // FinalizeActive appends each finished record at the end, so scanning backwards picks the
        // most recently finalized match.
        for (int i = _data.Records.Count - 1; i >= 0; i--)
        {
            ClimbRecord historical = _data.Records[i];
            if (!IsRunResumeCandidate(historical, currentRecord.PhotonRoomName, currentRecord.RunId))
            {
                continue;
            }

            // An active record that did not match is closed as Abandoned before the revived record
            // takes the active slot.
            if (activeRecord != null)
            {
                FinalizeActive(ClimbOutcome.Abandoned, activeRecord.DurationSeconds);
            }

            // Removal is by reference, so the revived object is no longer in Records when it
            // becomes ActiveRecord.
            _data.Records.Remove(historical);
            RefreshResumedRecord(historical, currentRecord);
            _data.ActiveRecord = historical;
            Save(true);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Values only grow. Duration, height and player count (counted as at least 1) keep the larger
    /// of the stored and given values, while a blank biome or network mode leaves the stored value
    /// alone. The save is not flushed.
    /// </summary>
    internal void Snapshot(float durationSeconds, float currentHeightMeters, string biome,
        int playerCount, string networkMode, string photonRoomName)
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record == null)
        {
            return;
        }

        // For example, a stored duration of 300 and a reported 250 keep 300.
        record.DurationSeconds = Math.Max(record.DurationSeconds, durationSeconds);
        record.CurrentHeightMeters = Math.Max(record.CurrentHeightMeters, currentHeightMeters);
        UpdateBiome(record, biome);
        record.PlayerCount = Math.Max(record.PlayerCount, Math.Max(1, playerCount));
        UpdateNetworkState(record, networkMode, photonRoomName);
        Save();
    }

    /// <summary>
    /// The player count never drops, and new or renamed players are merged into OtherPlayers. The
    /// file is written only when one of these actually changed, so an unchanged observation writes
    /// nothing.
    /// </summary>
    internal void ObservePlayers(IReadOnlyList<ClimbPlayerInfo> players, int playerCount)
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record == null)
        {
            return;
        }

        var changed = false;
        int normalizedCount = Math.Max(record.PlayerCount, Math.Max(1, playerCount));
        if (normalizedCount != record.PlayerCount)
        {
            record.PlayerCount = normalizedCount;
            changed = true;
        }

        // Guards records whose OtherPlayers list was set to null after normalization.
        record.OtherPlayers ??= new List<ClimbPlayerInfo>();
        changed |= MergePlayers(record.OtherPlayers, players);

        if (changed)
        {
            Save();
        }
    }

    /// <summary>
    /// Fills in data only when it is missing. The biome list is copied only if the record has none.
    /// Segment indices are copied only if the record has none and its route is the same as the
    /// capture's, so indices are never stored against a different route than the one they index.
    /// </summary>
    internal void EnsureActiveMapBiomeCapture(MapBiomeCapture capture)
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record == null || capture.MapBiomes.Count == 0)
        {
            return;
        }

        var changed = false;
        if (record.MapBiomes == null || record.MapBiomes.Count == 0)
        {
            record.MapBiomes = CopyMapBiomes(capture.MapBiomes);
            changed = true;
        }

        if ((record.MapSegmentBiomeIndices == null || record.MapSegmentBiomeIndices.Count == 0) &&
            SameMapBiomeRoute(record.MapBiomes, capture.MapBiomes))
        {
            record.MapSegmentBiomeIndices = CopyMapSegmentBiomeIndices(capture.SegmentBiomeIndices);
            changed = true;
        }

        if (changed)
        {
            Save();
        }
    }

    /// <summary>
    /// Returns true whenever the index is in range and the biome type matches, even if nothing
    /// changed. A blank Variant or a null OpenTomb in details never clears a stored value.
    /// </summary>
    internal bool UpdateActiveMapBiomeDetails(int index, MapBiomeInfo details)
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record == null || record.MapBiomes == null || index < 0 || index >= record.MapBiomes.Count)
        {
            return false;
        }

        MapBiomeInfo biome = record.MapBiomes[index];
        if (biome.BiomeType != details.BiomeType)
        {
            return false;
        }

        var changed = false;
        if (!string.IsNullOrWhiteSpace(details.Variant) &&
            !string.Equals(biome.Variant, details.Variant, StringComparison.Ordinal))
        {
            biome.Variant = details.Variant;
            changed = true;
        }

        if (details.OpenTomb.HasValue && biome.OpenTomb != details.OpenTomb)
        {
            biome.OpenTomb = details.OpenTomb;
            changed = true;
        }

        if (changed)
        {
            Save();
        }
        return true;
    }

    /// <summary>
    /// When the randomiser is disabled, the seed is stored as -1 and the settings as an empty
    /// string. A save happens on every call with an active record.
    /// </summary>
    internal void UpdateActiveTerrainRandomiser(bool enabled, int seed, string mapSettingsBrotliBase64)
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record == null)
        {
            return;
        }

        record.TerrainRandomiserEnabled = enabled;
        record.TerrainRandomiserSeed = enabled ? seed : -1;
        record.TerrainRandomiserMapSettingsBrotliBase64 = enabled ? mapSettingsBrotliBase64 : "";
        Save();
    }

    /// <summary>
    /// Only the first seed is kept. Later calls never overwrite it, but SetActiveTfaEnabled(true)
    /// and the TFA route update clear it.
    /// </summary>
    internal void EnsureActivePLLMapSeed(int seed)
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record == null || record.PLLMapSeed.HasValue)
        {
            return;
        }

        record.PLLMapSeed = seed;
        Save();
    }

    /// <summary>
    /// Nothing in this class sets the flag back to false.
    /// </summary>
    internal void EnsureActiveTfaApocalypseEnabled()
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record == null || record.TFAApocalypseEnabled)
        {
            return;
        }

        record.TFAApocalypseEnabled = true;
        Save();
    }

    /// <summary>
    /// Enabling TFA clears the PLL seed and all randomiser fields. Disabling it leaves those fields
    /// as they are.
    /// </summary>
    internal void SetActiveTfaEnabled(bool enabled)
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record == null || record.TrueFinalAscentEnabled == enabled)
        {
            return;
        }

        record.TrueFinalAscentEnabled = enabled;
        if (enabled)
        {
            record.PLLMapSeed = null;
            record.TerrainRandomiserEnabled = false;
            record.TerrainRandomiserSeed = -1;
            record.TerrainRandomiserMapSettingsBrotliBase64 = "";
        }

        Save();
    }

    /// <summary>
    /// If the record already holds a TFA route with the same seed and the same non-terminal
    /// entries, stored terminal entries and per-position Variant and OpenTomb values are carried
    /// onto the copy. Nothing is saved when the result equals the stored route. Any other case
    /// replaces the route and resets the segment indices and the other map sources.
    /// </summary>
    internal void UpdateActiveTfaRoute(int seed, IReadOnlyList<MapBiomeInfo> route)
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record == null || route.Count == 0)
        {
            return;
        }

        List<MapBiomeInfo> copiedRoute = CopyMapBiomes(route);
        if (record.TrueFinalAscentEnabled &&
            record.TFAMapSeed == seed &&
            SameTfaRoute(record.MapBiomes, copiedRoute))
        {
            PreserveTfaTerminalEntries(record.MapBiomes, copiedRoute);
            // Details are copied by position, up to the shorter list's length.
            for (int i = 0; i < Math.Min(record.MapBiomes.Count, copiedRoute.Count); i++)
            {
                copiedRoute[i].Variant = record.MapBiomes[i].Variant;
                copiedRoute[i].OpenTomb = record.MapBiomes[i].OpenTomb;
            }
            if (SameMapBiomeRoute(record.MapBiomes, copiedRoute))
            {
                return;
            }
        }

        record.TrueFinalAscentEnabled = true;
        record.TFAMapSeed = seed;
        record.MapBiomes = copiedRoute;
        // Clear expects a non-null list, which NormalizeRecord provides for records that were
        // begun or loaded.
        record.MapSegmentBiomeIndices.Clear();
        record.PLLMapSeed = null;
        record.TerrainRandomiserEnabled = false;
        record.TerrainRandomiserSeed = -1;
        record.TerrainRandomiserMapSettingsBrotliBase64 = "";
        Save();
    }

    /// <summary>
    /// Possible results: NoChange for no active record, a blank id, or an already confirmed
    /// matching id. Conflict for an already confirmed different id. Confirmed when the provisional
    /// id matches or is replaced. Resumed when, in multiplayer, a history entry from the same room
    /// carries the new id. Ids are compared case-insensitively.
    /// </summary>
    internal RunIdConfirmationResult ConfirmActiveRunId(string runId)
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record == null || string.IsNullOrWhiteSpace(runId))
        {
            return RunIdConfirmationResult.NoChange;
        }

        if (record.RunIdConfirmed)
        {
            return string.Equals(record.RunId, runId, StringComparison.OrdinalIgnoreCase)
                ? RunIdConfirmationResult.NoChange
                : RunIdConfirmationResult.Conflict;
        }

        if (string.Equals(record.RunId, runId, StringComparison.OrdinalIgnoreCase))
        {
            record.RunIdConfirmed = true;
            Save(true);
            return RunIdConfirmationResult.Confirmed;
        }

        if (record.NetworkMode == "Multiplayer" && !string.IsNullOrWhiteSpace(record.PhotonRoomName))
        {
            for (int i = _data.Records.Count - 1; i >= 0; i--)
            {
                ClimbRecord historical = _data.Records[i];
                if (!IsRunResumeCandidate(historical, record.PhotonRoomName, runId))
                {
                    continue;
                }

                // Setting confirmation on the provisional record first matters because
                // RefreshResumedRecord combines both records' confirmation with OR, so the revived
                // record comes out confirmed.
                record.RunId = runId;
                record.RunIdConfirmed = true;
                _data.Records.RemoveAt(i);
                RefreshResumedRecord(historical, record);
                // The provisional active record is then dropped, not added to Records; its data
                // lives on only through the merge into historical.
                _data.ActiveRecord = historical;
                Save(true);
                return RunIdConfirmationResult.Resumed;
            }
        }

        record.RunId = runId;
        record.RunIdConfirmed = true;
        Save(true);
        return RunIdConfirmationResult.Confirmed;
    }

    /// <summary>
    /// Matches RunId with exact ordinal equality, removes every matching history entry and clears a
    /// matching active record. It flushes only when something was removed and reports whether it
    /// was.
    /// </summary>
    internal bool DeleteRecord(string runId)
    {
        if (string.IsNullOrWhiteSpace(runId))
        {
            return false;
        }

        var changed = _data.Records.RemoveAll(record => record.RunId == runId) > 0;

        if (_data.ActiveRecord?.RunId == runId)
        {
            _data.ActiveRecord = null;
            changed = true;
        }

        if (changed)
        {
            Save(true);
        }

        return changed;
    }

    internal bool TryDeleteRecords(IReadOnlyCollection<string> runIds, out int deletedCount)
    {
        deletedCount = 0;
        var candidates = new HashSet<string>(runIds, StringComparer.OrdinalIgnoreCase);
        // A record survives unless it was requested, has a completed outcome and is not the active
        // run, so in-progress and active runs are never deleted here.
        var remainingRecords = _data.Records.FindAll(record =>
            !candidates.Contains(record.RunId) || !ClimbOutcome.IsCompleted(record.Outcome) ||
            string.Equals(record.RunId, _data.ActiveRecord?.RunId, StringComparison.OrdinalIgnoreCase));
        // For example, five records with three ids requested, one of them still in progress, gives
        // a removed count of 2.
        int removed = _data.Records.Count - remainingRecords.Count;
        // Nothing to delete counts as success, with deletedCount left at 0.
        if (removed == 0)
        {
            return true;
        }

        // The trimmed document is written before memory changes. A failed write or serialization
        // returns false and leaves _data and deletedCount untouched.
        var committedData = new ClimbHistoryData
        {
            SchemaVersion = _data.SchemaVersion,
            Records = remainingRecords,
            ActiveRecord = _data.ActiveRecord
        };

        try
        {
            string json = JsonConvert.SerializeObject(committedData, Formatting.None, JsonSettings);
            if (!_storage.Save(json, true))
            {
                return false;
            }
        }
        catch (JsonException exception)
        {
            Plugin.Logger.LogError($"Failed to serialize climb history: {exception}");
            return false;
        }

        _data.Records = remainingRecords;
        deletedCount = removed;
        return true;
    }

    /// <summary>
    /// Brings the final height, biome, players and network state into the active record the same
    /// way Snapshot does, then hands the outcome string and duration to FinalizeActive, which
    /// applies the max rule to the duration.
    /// </summary>
    internal void Complete(string outcome, float durationSeconds, float currentHeightMeters,
        string biome, int playerCount, string networkMode, string photonRoomName)
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record == null)
        {
            return;
        }

        record.CurrentHeightMeters = Math.Max(record.CurrentHeightMeters, currentHeightMeters);
        UpdateBiome(record, biome);
        record.PlayerCount = Math.Max(record.PlayerCount, Math.Max(1, playerCount));
        UpdateNetworkState(record, networkMode, photonRoomName);
        FinalizeActive(outcome, durationSeconds);
    }

    private static void UpdateBiome(ClimbRecord record, string biome)
    {
        if (!string.IsNullOrWhiteSpace(biome))
        {
            record.Biome = biome;
        }
    }

    /// <summary>
    /// A null record never qualifies. The room name must match exactly (ordinal) and the run id
    /// case-insensitively. Summited and Failed records can never be resumed.
    /// </summary>
    private static bool IsRunResumeCandidate(ClimbRecord record, string photonRoomName, string runId)
    {
        return record != null &&
               record.NetworkMode == "Multiplayer" &&
               string.Equals(record.PhotonRoomName, photonRoomName, StringComparison.Ordinal) &&
               string.Equals(record.RunId, runId, StringComparison.OrdinalIgnoreCase) &&
               (record.Outcome == ClimbOutcome.InProgress || record.Outcome == ClimbOutcome.Abandoned);
    }

    /// <summary>
    /// record is the stored run being revived and currentRecord is the newly observed state. The
    /// stored RunId and StartedAtUtc are kept, the end time is cleared, and the outcome is set back
    /// to InProgress. Duration, height and player count take the larger value, and run settings
    /// come from currentRecord.
    /// </summary>
    private static void RefreshResumedRecord(ClimbRecord record, ClimbRecord currentRecord)
    {
        string runId = record.RunId;
        string startedAtUtc = record.StartedAtUtc;
        bool runIdConfirmed = record.RunIdConfirmed || currentRecord.RunIdConfirmed;
        float previousDurationSeconds = record.DurationSeconds;
        float previousHeightMeters = record.CurrentHeightMeters;
        int previousPlayerCount = record.PlayerCount;
        // The old route and mapping are captured before record.MapBiomes is replaced, because the
        // segment-index check below must validate against the previous route length.
        IReadOnlyList<MapBiomeInfo> previousMapBiomes = record.MapBiomes;
        List<MapBiomeInfo> currentMapBiomes = CopyMapBiomes(currentRecord.MapBiomes);
        IReadOnlyList<int> previousMapSegmentBiomeIndices = record.MapSegmentBiomeIndices;
        IReadOnlyList<ClimbPlayerInfo> existingOtherPlayers = record.OtherPlayers;
        bool mapRouteMatches = SameMapBiomeRoute(previousMapBiomes, currentMapBiomes);
        // When both sides are TFA but the current side has no seed and no route yet, the stored
        // route and TFA seed are kept unchanged.
        bool keepPreviousTfaRoute = record.TrueFinalAscentEnabled &&
                                    currentRecord.TrueFinalAscentEnabled &&
                                    currentRecord.TFAMapSeed == null &&
                                    currentRecord.MapBiomes.Count == 0;
        // If either side is TFA, a match requires both to be TFA with the same non-null seed and
        // the same route apart from terminal entries. Mixing TFA and non-TFA therefore never
        // matches, and the current route is used.
        if (record.TrueFinalAscentEnabled || currentRecord.TrueFinalAscentEnabled)
        {
            mapRouteMatches = record.TrueFinalAscentEnabled && currentRecord.TrueFinalAscentEnabled &&
                              record.TFAMapSeed != null &&
                              record.TFAMapSeed == currentRecord.TFAMapSeed &&
                              SameTfaRoute(previousMapBiomes, currentMapBiomes);
            if (mapRouteMatches)
            {
                PreserveTfaTerminalEntries(previousMapBiomes, currentMapBiomes);
            }
        }

        record.RunId = runId;
        record.RunIdConfirmed = runIdConfirmed;
        record.StartedAtUtc = startedAtUtc;
        record.EndedAtUtc = "";
        record.Outcome = ClimbOutcome.InProgress;
        record.DurationSeconds = Math.Max(previousDurationSeconds, currentRecord.DurationSeconds);
        record.CurrentHeightMeters = Math.Max(previousHeightMeters, currentRecord.CurrentHeightMeters);
        record.Ascent = currentRecord.Ascent;
        record.PlayerCount = Math.Max(previousPlayerCount, currentRecord.PlayerCount);
        record.IsCustomRun = currentRecord.IsCustomRun;
        record.IsMiniRun = currentRecord.IsMiniRun;
        record.Level = currentRecord.Level;
        record.Biome = currentRecord.Biome;
        // For example, a stored route [A with variant x, B] and a matching current route [A, B]
        // become [A with variant x, B].
        record.MapBiomes = keepPreviousTfaRoute
            ? CopyMapBiomes(previousMapBiomes)
            : mapRouteMatches
                ? MergeResumedMapBiomes(previousMapBiomes, currentMapBiomes)
                : currentMapBiomes;
        // The stored mapping is kept only if the route matches, the mapping is valid for the
        // previous route, and the current mapping is either empty or the same length. Otherwise
        // the current mapping is copied.
        record.MapSegmentBiomeIndices = (mapRouteMatches && IsValidMapSegmentBiomeMapping(
                                             previousMapSegmentBiomeIndices,
                                             previousMapBiomes.Count) &&
                                         (currentRecord.MapSegmentBiomeIndices.Count == 0 ||
                                          previousMapSegmentBiomeIndices.Count ==
                                          currentRecord.MapSegmentBiomeIndices.Count))
            ? CopyMapSegmentBiomeIndices(previousMapSegmentBiomeIndices)
            : CopyMapSegmentBiomeIndices(currentRecord.MapSegmentBiomeIndices);
        // Randomiser data is always cleared on resume, while the PLL seed comes from the current
        // state.
        record.TerrainRandomiserEnabled = false;
        record.TerrainRandomiserSeed = -1;
        record.TerrainRandomiserMapSettingsBrotliBase64 = "";
        record.PLLMapSeed = currentRecord.PLLMapSeed;
        record.TrueFinalAscentEnabled = currentRecord.TrueFinalAscentEnabled;
        // The apocalypse flag only ever switches on through a resume.
        record.TFAApocalypseEnabled |= currentRecord.TFAApocalypseEnabled;
        if (!keepPreviousTfaRoute)
        {
            record.TFAMapSeed = currentRecord.TFAMapSeed;
        }

        record.NetworkMode = currentRecord.NetworkMode;
        record.PhotonRoomName = currentRecord.PhotonRoomName;
        // The stored players are copied and normalized first, then the current players are merged
        // in, so a newer non-empty display name wins.
        record.OtherPlayers = CopyPlayers(existingOtherPlayers);
        MergePlayers(record.OtherPlayers, currentRecord.OtherPlayers);
    }

    /// <summary>
    /// A blank mode changes nothing. The room name is kept only when the mode is exactly
    /// "Multiplayer" and is cleared for any other mode.
    /// </summary>
    private static void UpdateNetworkState(ClimbRecord record, string networkMode, string photonRoomName)
    {
        if (string.IsNullOrWhiteSpace(networkMode))
        {
            return;
        }

        record.NetworkMode = networkMode;
        record.PhotonRoomName = networkMode == "Multiplayer" ? photonRoomName : "";
    }

    /// <summary>
    /// Closes any active record as Abandoned and keeps its stored duration.
    /// </summary>
    internal void RecoverInterrupted()
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record != null)
        {
            FinalizeActive(ClimbOutcome.Abandoned, record.DurationSeconds);
        }
    }

    /// <summary>
    /// Unless the abandoned case below applies, the record gets its outcome, a non-negative
    /// duration that never shrinks and a UTC end time. It replaces history entries with the same id
    /// and is appended last, and the active slot is cleared with a flushed save.
    /// </summary>
    private void FinalizeActive(string outcome, float durationSeconds)
    {
        ClimbRecord record = _data.ActiveRecord;
        if (record == null)
        {
            return;
        }

        // An already recorded Summited/Failed outcome wins over a speculative Abandoned.
        if (outcome == ClimbOutcome.Abandoned)
        {
            foreach (ClimbRecord historical in _data.Records)
            {
                // In this case the history entry is left exactly as it was and the active record
                // is discarded.
                if (string.Equals(historical.RunId, record.RunId, StringComparison.OrdinalIgnoreCase) &&
                    IsSummitedOrFailed(historical.Outcome))
                {
                    _data.ActiveRecord = null;
                    Save(true);
                    return;
                }
            }
        }

        DateTimeOffset endedAt = DateTimeOffset.UtcNow;
        record.Outcome = outcome;
        // For example, a stored duration of 300 and a passed duration of -5 keep 300.
        record.DurationSeconds = Math.Max(record.DurationSeconds, Math.Max(0f, durationSeconds));
        // The round-trip "O" format keeps full precision and the +00:00 offset.
        record.EndedAtUtc = endedAt.ToString("O", CultureInfo.InvariantCulture);
        // This keeps at most one history entry per run id, compared case-insensitively, with the
        // newest one at the end.
        _data.Records.RemoveAll(historical =>
            string.Equals(historical.RunId, record.RunId, StringComparison.OrdinalIgnoreCase));
        _data.Records.Add(record);
        _data.ActiveRecord = null;
        Save(true);
    }

    private static bool IsSummitedOrFailed(string outcome)
    {
        return outcome == ClimbOutcome.Summited || outcome == ClimbOutcome.Failed;
    }

    /// <summary>
    /// Parses to a JObject first so the input can be checked to be an object holding a Records
    /// array (property name matched case-insensitively) before binding. Null data, a missing or
    /// null Records list, or a null entry throws JsonSerializationException. Every record that
    /// passes is normalized.
    /// </summary>
    private static ClimbHistoryData Deserialize(string json)
    {
        JObject root = JsonConvert.DeserializeObject<JObject>(json, JsonSettings)
                       ?? throw new JsonSerializationException("Climb history must be a JSON object.");
        if (!root.TryGetValue(nameof(ClimbHistoryData.Records), StringComparison.OrdinalIgnoreCase,
                out JToken recordsToken) || recordsToken is not JArray)
        {
            throw new JsonSerializationException("Climb history must contain a Records array.");
        }

        // The serializer is built from the same settings, so enum names and non-public
        // constructors bind the same way as on save.
        var data = root.ToObject<ClimbHistoryData>(JsonSerializer.Create(JsonSettings));
        if (data == null || data.Records == null || data.Records.Exists(record => record == null))
        {
            throw new JsonSerializationException("Climb history contains invalid records.");
        }

        data.SchemaVersion = CurrentSchemaVersion;
        NormalizeRecords(data.Records);
        if (data.ActiveRecord != null)
        {
            NormalizeRecord(data.ActiveRecord);
        }

        return data;
    }

    /// <summary>
    /// Serializes the whole document on every call and passes the flush flag to storage.
    /// Serialization errors are logged and swallowed, and the storage result is ignored here,
    /// unlike in TryDeleteRecords.
    /// </summary>
    private void Save(bool flushToDisk = false)
    {
        try
        {
            string json = JsonConvert.SerializeObject(_data, Formatting.None, JsonSettings);
            _storage.Save(json, flushToDisk);
        }
        catch (JsonException exception)
        {
            Plugin.Logger.LogError($"Failed to serialize climb history: {exception}");
        }
    }

    /// <summary>
    /// Deep-copies each entry, so later edits to Variant or OpenTomb on a record never reach the
    /// caller's list, such as a capture's.
    /// </summary>
    private static List<MapBiomeInfo> CopyMapBiomes(IReadOnlyList<MapBiomeInfo> mapBiomes)
    {
        var copy = new List<MapBiomeInfo>(mapBiomes.Count);
        foreach (MapBiomeInfo biome in mapBiomes)
        {
            copy.Add(CopyMapBiome(biome));
        }

        return copy;
    }

    private static MapBiomeInfo CopyMapBiome(MapBiomeInfo biome)
    {
        return new MapBiomeInfo
        {
            BiomeType = biome.BiomeType,
            Variant = biome.Variant,
            OpenTomb = biome.OpenTomb,
            TitleKey = biome.TitleKey,
            TfaSegmentIndex = biome.TfaSegmentIndex,
            TfaChainIndex = biome.TfaChainIndex
        };
    }

    /// <summary>
    /// Starts from a copy of the current route and carries over each stored non-blank Variant and
    /// non-null OpenTomb at the same position, so stored details win. Indexing merged[i] requires
    /// currentMapBiomes to be at least as long as existingMapBiomes.
    /// </summary>
    private static List<MapBiomeInfo> MergeResumedMapBiomes(
        IReadOnlyList<MapBiomeInfo> existingMapBiomes,
        IReadOnlyList<MapBiomeInfo> currentMapBiomes)
    {
        var merged = CopyMapBiomes(currentMapBiomes);
        for (int i = 0; i < existingMapBiomes.Count; i++)
        {
            MapBiomeInfo previous = existingMapBiomes[i];
            MapBiomeInfo current = merged[i];
            if (!string.IsNullOrWhiteSpace(previous.Variant))
            {
                current.Variant = previous.Variant;
            }
            if (previous.OpenTomb.HasValue)
            {
                current.OpenTomb = previous.OpenTomb;
            }
        }

        return merged;
    }

    /// <summary>
    /// Compares only the route's identity fields, not Variant or OpenTomb, so details filled in
    /// later never break a match. Two empty lists count as the same route.
    /// </summary>
    private static bool SameMapBiomeRoute(IReadOnlyList<MapBiomeInfo> first,
        IReadOnlyList<MapBiomeInfo> second)
    {
        if (first.Count != second.Count)
        {
            return false;
        }

        for (int i = 0; i < first.Count; i++)
        {
            if (first[i].BiomeType != second[i].BiomeType ||
                first[i].TitleKey != second[i].TitleKey ||
                first[i].TfaSegmentIndex != second[i].TfaSegmentIndex ||
                first[i].TfaChainIndex != second[i].TfaChainIndex)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Trailing terminal entries are trimmed from both lists before comparing. For example, [T1,
    /// T2, Surface, Approach] against [T1, T2] compares two entries each. A list that is empty
    /// after trimming never matches.
    /// </summary>
    private static bool SameTfaRoute(IReadOnlyList<MapBiomeInfo> first,
        IReadOnlyList<MapBiomeInfo> second)
    {
        int firstCount = first.Count;
        int secondCount = second.Count;
        while (firstCount > 0 && IsTfaTerminalEntry(first[firstCount - 1]))
        {
            firstCount--;
        }

        while (secondCount > 0 && IsTfaTerminalEntry(second[secondCount - 1]))
        {
            secondCount--;
        }

        if (firstCount == 0 || firstCount != secondCount)
        {
            return false;
        }

        for (int i = 0; i < firstCount; i++)
        {
            if (first[i].BiomeType != second[i].BiomeType ||
                first[i].TitleKey != second[i].TitleKey ||
                first[i].TfaSegmentIndex != second[i].TfaSegmentIndex ||
                first[i].TfaChainIndex != second[i].TfaChainIndex)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Surface and Approach entries without a TFA segment index count as terminal.
    /// </summary>
    private static bool IsTfaTerminalEntry(MapBiomeInfo biome)
    {
        return !biome.TfaSegmentIndex.HasValue &&
               biome.BiomeType is Biome.BiomeType.Surface or Biome.BiomeType.Approach;
    }

    /// <summary>
    /// Adds stored terminal entries whose biome type is missing from current. A Surface entry goes
    /// before an existing Approach entry; anything else is appended. For example, stored [T1,
    /// Surface, Approach] and current [T1] become [T1, Surface, Approach].
    /// </summary>
    private static void PreserveTfaTerminalEntries(IReadOnlyList<MapBiomeInfo> existing,
        List<MapBiomeInfo> current)
    {
        foreach (MapBiomeInfo biome in existing)
        {
            if (!IsTfaTerminalEntry(biome) ||
                current.Exists(item => item.BiomeType == biome.BiomeType))
            {
                continue;
            }

            MapBiomeInfo copy = CopyMapBiome(biome);
            int approachIndex = current.FindIndex(item => item.BiomeType == Biome.BiomeType.Approach);
            if (biome.BiomeType == Biome.BiomeType.Surface && approachIndex >= 0)
            {
                current.Insert(approachIndex, copy);
            }
            else
            {
                current.Add(copy);
            }
        }
    }

    /// <summary>
    /// Each entry must be -1 or an index into the biome list, and at least one must be an index.
    /// With three biomes, [0, -1, 2] is valid, while [-1, -1] and [0, 3] are not.
    /// </summary>
    private static bool IsValidMapSegmentBiomeMapping(IReadOnlyList<int> mapping, int mapBiomeCount)
    {
        if (mapping.Count == 0 || mapBiomeCount == 0)
        {
            return false;
        }

        var hasSegment = false;
        foreach (int biomeIndex in mapping)
        {
            if (biomeIndex < -1 || biomeIndex >= mapBiomeCount)
            {
                return false;
            }
            if (biomeIndex >= 0)
            {
                hasSegment = true;
            }
        }

        return hasSegment;
    }

    private static List<int> CopyMapSegmentBiomeIndices(IReadOnlyList<int> mapping)
    {
        return new List<int>(mapping);
    }

    /// <summary>
    /// MergePlayers builds a list with one entry per normalized identity. A second pass then writes
    /// the raw DisplayName back for players accepted by TryNormalizeIdentity, IsLegacySteamIdentity
    /// and IsValidSteamName, finding each one by its normalized identity.
    /// </summary>
    private static List<ClimbPlayerInfo> CopyPlayers(IReadOnlyList<ClimbPlayerInfo> players)
    {
        var copy = new List<ClimbPlayerInfo>(players.Count);
        MergePlayers(copy, players);
        foreach (ClimbPlayerInfo player in players)
        {
            if (PlayerIdentityCollector.TryNormalizeIdentity(player.Platform, player.PlatformUserId,
                    out string platform, out string platformUserId) &&
                PlayerIdentityCollector.IsLegacySteamIdentity(player) &&
                PlayerIdentityCollector.IsValidSteamName(player.DisplayName))
            {
                int index = copy.FindIndex(item => PlayerIdentityCollector.MatchesIdentity(item, platform,
                    platformUserId));
                copy[index].DisplayName = player.DisplayName;
            }
        }

        return copy;
    }

    /// <summary>
    /// Players whose identity cannot be normalized are skipped. A new identity is appended with its
    /// normalized platform and id, while a known one is renamed only to a non-empty, different
    /// name. The list is changed in place and the return value reports whether anything changed.
    /// </summary>
    private static bool MergePlayers(List<ClimbPlayerInfo> targetPlayers,
        IReadOnlyList<ClimbPlayerInfo> observedPlayers)
    {
        var changed = false;
        foreach (ClimbPlayerInfo observed in observedPlayers)
        {
            if (!PlayerIdentityCollector.TryNormalizeIdentity(observed.Platform,
                    observed.PlatformUserId, out string platform, out string platformUserId))
            {
                continue;
            }

            string displayName = PlayerIdentityCollector.GetValidDisplayName(observed);
            ClimbPlayerInfo existing = targetPlayers.Find(player =>
                PlayerIdentityCollector.MatchesIdentity(player, platform, platformUserId));
            if (existing == null)
            {
                targetPlayers.Add(new ClimbPlayerInfo
                {
                    Platform = platform,
                    PlatformUserId = platformUserId,
                    DisplayName = displayName
                });
                changed = true;
            }
            else if (displayName.Length > 0 &&
                     !string.Equals(existing.DisplayName, displayName, StringComparison.Ordinal))
            {
                existing.DisplayName = displayName;
                changed = true;
            }
        }

        return changed;
    }

    private static void NormalizeRecords(List<ClimbRecord> records)
    {
        foreach (ClimbRecord record in records)
        {
            NormalizeRecord(record);
        }
    }

    /// <summary>
    /// Replaces null lists with empty ones and null TitleKeys with "". OtherPlayers is always
    /// rebuilt through CopyPlayers, which removes duplicate identities and drops entries whose
    /// identity cannot be normalized.
    /// </summary>
    private static void NormalizeRecord(ClimbRecord record)
    {
        record.MapBiomes ??= new List<MapBiomeInfo>();
        foreach (MapBiomeInfo biome in record.MapBiomes)
        {
            biome.TitleKey ??= "";
        }

        record.MapSegmentBiomeIndices ??= new List<int>();

        record.OtherPlayers = record.OtherPlayers != null
            ? CopyPlayers(record.OtherPlayers)
            : new List<ClimbPlayerInfo>();
    }
}
