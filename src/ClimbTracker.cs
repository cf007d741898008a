/*
 * Records one climb from its start to its end and stores it in a ClimbHistory, filling in data as
 * the game makes it available. Harmony patches on RunManager call BeginRun after StartRun and
 * UpdateRunId after SetRunIdForLobby, and call CompleteRunFromGameEnd before EndGame. The
 * per-frame Update keeps adding data that can appear late: the authoritative run ID, the TFA
 * route, map biomes, the PLL seed and per-biome details, TerrainRandomiser settings and the
 * players present. Update also writes snapshots at the autosave interval. All of this work is
 * gated on _activeInThisProcess, and loading the Airport scene either abandons the active run or
 * asks the history to recover interrupted runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ClimbInfoTracker.Compatibility;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using Zorro.Core;

namespace ClimbInfoTracker
{
    /// <summary>
    /// Holds the capture state for the climb tracked by this process, while ClimbHistory owns the
    /// record itself. Each method that starts, resumes or ends a run resets the one-shot flags, the
    /// PLL state and the TFA state together, so none of them carries over into the next record.
    /// </summary>
    internal sealed class ClimbTracker : IDisposable
    {
        private const string AirportScene = "Airport";
        private const string VoidBiomeTitle = "AREA_VOID";
        /// <summary>
        /// TerrainRandomiser settings are read in Update only once, after at least this much run
        /// time has passed.
        /// </summary>
        private const float TerrainRandomiserCaptureDelaySeconds = 5f;
        /// <summary>
        /// Unscaled seconds between periodic player observations made from Update.
        /// </summary>
        private const float PlayerCaptureIntervalSeconds = 1f;
        /// <summary>
        /// Unscaled seconds between TFA route reads made from Update. Other callers read the route
        /// whenever they run.
        /// </summary>
        private const float TfaCaptureIntervalSeconds = 1f;
        private readonly ClimbHistory _history;
        /// <summary>
        /// Reset together with the TFA fields in ResetTfaCaptureState, on every scene load and at
        /// every run end.
        /// </summary>
        private readonly TrueFinalAscentCompatibility _tfaCompatibility = new TrueFinalAscentCompatibility();
        /// <summary>
        /// NotApplicable means no TFA route was found, and it enables the PLL and TerrainRandomiser
        /// paths. Ready means _tfaProjection holds a usable route. Unknown stops the normal biome
        /// capture until the route can be read.
        /// </summary>
        private TfaRouteStatus _tfaStatus;
        private TfaRouteProjection _tfaProjection;
        /// <summary>
        /// Index into _tfaProjection.Stages for the stage the player is in. A value of -1 means no
        /// stage; GetBiomeName checks the range before using it.
        /// </summary>
        private int _currentTfaStageIndex = -1;
        private float _nextTfaCaptureTime;
        /// <summary>
        /// True from BeginRun until the run completes or its record is deleted. Most capture
        /// methods and Update return early while it is false.
        /// </summary>
        private bool _activeInThisProcess;
        /// <summary>
        /// One-shot guard, so the elapsed-time TerrainRandomiser capture is attempted once per run
        /// even when it captures nothing.
        /// </summary>
        private bool _delayedTerrainRandomiserCaptureAttempted;
        /// <summary>
        /// One-shot guard for the TerrainRandomiser capture triggered from SnapshotActiveRun.
        /// </summary>
        private bool _uiTerrainRandomiserCaptureAttempted;
        /// <summary>
        /// Once set, stays set until a reset. It turns on PLL seed capture and per-biome detail
        /// capture.
        /// </summary>
        private bool _activePLLMap;
        /// <summary>
        /// True when the details for _currentPLLMapBiomeIndex were stored completely, so they are
        /// not captured again until the player moves to another biome.
        /// </summary>
        private bool _currentPLLMapBiomeDetailsComplete;
        private int _currentPLLMapBiomeIndex = -1;
        /// <summary>
        /// A value of 0 means no snapshot is scheduled: either autosave is disabled or Update has
        /// not armed it yet.
        /// </summary>
        private float _nextSnapshotTime;
        private float _nextPlayerCaptureTime;

        internal ClimbTracker(ClimbHistory history)
        {
            _history = history;
            // Unsubscribed in Dispose. The handler ends or recovers runs whenever the Airport
            // scene loads.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Begins tracking when a run starts. It does nothing when the tracker is disabled, when a
        /// run is already active in this process, or in the Airport scene.
        /// </summary>
        internal void BeginRun()
        {
            if (!PluginConfig.EnableTracker.Value)
            {
                return;
            }

            // A second StartRun while a climb is tracked must not replace the record that is in
            // progress.
            if (_activeInThisProcess)
            {
                return;
            }

            if (SceneManager.GetActiveScene().name == AirportScene)
            {
                return;
            }

            // The TFA route is read before the record is built, because _tfaStatus decides which
            // map-biome and seed fields get filled.
            ResetTfaCaptureState();
            ReadTfaMap();
            RunManager runManager = RunManager.Instance;
            float elapsedSeconds = GetElapsedSeconds(runManager);
            (string networkMode, string photonRoomName) = GetNetworkState();
            // An empty RunManager.RunId means the ID is not known yet. A random GUID stands in,
            // unconfirmed, until UpdateRunId receives the real one.
            Guid authoritativeRunId = runManager?.RunId ?? Guid.Empty;
            bool runIdConfirmed = authoritativeRunId != Guid.Empty;
            string runId = runIdConfirmed ? authoritativeRunId.ToString("D") : Guid.NewGuid().ToString("D");
            ClimbRecord activeRecord = _history.ActiveRecord;
            // When the confirmed ID equals the history's active record, the run is continued on
            // that record, and only the in-memory capture state is rebuilt instead of a new record
            // being created.
            if (runIdConfirmed
                && activeRecord != null
                && string.Equals(activeRecord.RunId, runId, StringComparison.OrdinalIgnoreCase))
            {
                _history.ConfirmActiveRunId(runId);
                _activeInThisProcess = true;
                _delayedTerrainRandomiserCaptureAttempted = false;
                _uiTerrainRandomiserCaptureAttempted = false;
                // PLL capture is re-enabled if the stored record already has a PLL seed or a PLL
                // map is loaded now, but only when there is no TFA route.
                ResetPLLMapCaptureState(_tfaStatus == TfaRouteStatus.NotApplicable
                                        && (activeRecord.PLLMapSeed.HasValue || PLLCompatibility.IsMapActive()));
                TryCaptureActiveTfaMap();
                TryCaptureActiveMapBiomes();
                TryCaptureActivePLLMapSeed();
                TryCaptureCurrentPLLMapBiomeDetails();
                TryCaptureActivePlayers();
                ScheduleNextSnapshot();
                ScheduleNextPlayerCapture();
                return;
            }

            // PLL and TFA exclude each other here. A PLL map is only considered when no TFA route
            // was found.
            bool activePLLMap = _tfaStatus == TfaRouteStatus.NotApplicable
                                && PLLCompatibility.IsMapActive();
            int? pllMapSeed = activePLLMap ? GetPLLMapSeed() : null;
            // When a TFA route applies, scene-based biome capture is skipped. The list starts
            // empty and is filled from the projection only if the route is Ready and the TFA seed
            // can be read.
            MapBiomeCapture mapBiomeCapture = _tfaStatus == TfaRouteStatus.NotApplicable
                ? CaptureCurrentMapBiomes(activePLLMap)
                : new MapBiomeCapture(0);
            int? tfaMapSeed = null;
            if (_tfaStatus == TfaRouteStatus.Ready)
            {
                if (_tfaCompatibility.TryGetMapSeed(out int tfaSeed))
                {
                    tfaMapSeed = tfaSeed;
                    mapBiomeCapture.MapBiomes.AddRange(BuildTfaMapBiomes(_tfaProjection));
                }
            }

            // False when the apocalypse flag cannot be read. Later TFA captures can still turn it
            // on.
            bool tfaApocalypseEnabled = _tfaCompatibility.TryGetApocalypseEnabled(out bool tfaApocalypse) && tfaApocalypse;
            List<ClimbPlayerInfo> otherPlayers = PluginConfig.RecordPlayerIdentities.Value
                ? PlayerIdentityCollector.CaptureCurrent()
                : new List<ClimbPlayerInfo>();

            // StartedAtUtc is back-dated by the run's elapsed time. For example, a record created
            // 30 s into a run gets the current UTC time minus 30 s, written in round-trip "O"
            // format.
            ClimbRecord record = new ClimbRecord
            {
                RunId = runId,
                StartedAtUtc = DateTimeOffset.UtcNow.Subtract(TimeSpan.FromSeconds(elapsedSeconds))
                    .ToString("O", CultureInfo.InvariantCulture),
                Outcome = ClimbOutcome.InProgress,
                DurationSeconds = elapsedSeconds,
                CurrentHeightMeters = GetCurrentHeightMeters(),
                Ascent = Ascents.currentAscent,
                PlayerCount = GetPlayerCount(),
                IsCustomRun = RunSettings.IsCustomRun,
                IsMiniRun = RunSettings.isMiniRun,
                Level = GetLevelName(),
                Biome = GetBiomeName(),
                NetworkMode = networkMode,
                PhotonRoomName = photonRoomName,
                MapBiomes = mapBiomeCapture.MapBiomes,
                MapSegmentBiomeIndices = mapBiomeCapture.SegmentBiomeIndices,
                PLLMapSeed = pllMapSeed,
                OtherPlayers = otherPlayers,
                RunIdConfirmed = runIdConfirmed,
                TrueFinalAscentEnabled = _tfaStatus != TfaRouteStatus.NotApplicable,
                TFAMapSeed = tfaMapSeed,
                TFAApocalypseEnabled = tfaApocalypseEnabled
            };

            bool resumed = runIdConfirmed && _history.TryResumeMultiplayerRun(record);
            if (!resumed)
            {
                _history.Begin(record);
            }

            _activeInThisProcess = true;
            _delayedTerrainRandomiserCaptureAttempted = false;
            _uiTerrainRandomiserCaptureAttempted = false;
            // PLL capture stays on if a seed was already read even when IsMapActive is false now.
            ResetPLLMapCaptureState(activePLLMap || pllMapSeed != null);
            TryCaptureActiveTfaMap();
            TryCaptureCurrentPLLMapBiomeDetails();
            TryCaptureActivePlayers();
            ScheduleNextSnapshot();
            ScheduleNextPlayerCapture();
            // Logs the run ID from the history after a resume, because the resumed record, not the
            // freshly built one, is now active.
            Plugin.Logger.LogInfo(resumed
                                    ? "Resumed climb tracking from confirmed multiplayer run. "
                                      + "room=" + photonRoomName + ", runId=" + _history.ActiveRecord?.RunId + "."
                                    : "Started tracking climb " + runId + ".");
        }

        /// <summary>
        /// Per-frame driver. It runs the late-data captures every frame, players every
        /// PlayerCaptureIntervalSeconds, TFA every TfaCaptureIntervalSeconds, and snapshots every
        /// AutoSaveInterval seconds.
        /// </summary>
        internal void Update()
        {
            if (!_activeInThisProcess)
            {
                return;
            }

            // Polls the RunManager in case the run ID became known without the SetRunIdForLobby
            // postfix firing.
            TryConfirmAuthoritativeRunId();
            if (Time.unscaledTime >= _nextTfaCaptureTime)
            {
                TryCaptureActiveTfaMap();
            }
            // Elapsed time is the run's own timer, clamped at 0. The schedules below use
            // Time.unscaledTime instead, so pausing or time scaling does not stall them.
            float elapsedSeconds = GetElapsedSeconds(RunManager.Instance);
            // Waits on the run's elapsed time rather than the frame clock, so the first attempt
            // comes 5 s into the run, including for a resumed run.
            TryCaptureDelayedTerrainRandomiserMapSettings(elapsedSeconds);
            TryCaptureActiveMapBiomes();
            TryCaptureActivePLLMapSeed();
            TryCaptureCurrentPLLMapBiomeDetails();
            TryCapturePlayersOnInterval();

            float interval = PluginConfig.AutoSaveInterval.Value;
            // An interval of 0 or less turns autosave off and clears any pending schedule, so
            // re-enabling it starts a fresh wait.
            if (interval <= 0f)
            {
                _nextSnapshotTime = 0f;
                return;
            }

            // The first frame after autosave is enabled only arms the timer. For example, with an
            // interval of 30, the first snapshot happens 30 unscaled seconds later.
            if (_nextSnapshotTime <= 0f)
            {
                _nextSnapshotTime = Time.unscaledTime + interval;
                return;
            }

            if (Time.unscaledTime < _nextSnapshotTime)
            {
                return;
            }

            // Players and the TFA route are refreshed before the snapshot so the snapshot includes
            // them. The map captures after it only fill in fields that are still missing.
            TryCaptureActivePlayers();
            TryCaptureActiveTfaMap();
            _history.Snapshot(elapsedSeconds,
                              GetCurrentHeightMeters(),
                              GetBiomeName(),
                              GetPlayerCount(),
                              GetNetworkMode(),
                              GetPhotonRoomName());
            TryCaptureActiveMapBiomes();
            TryCaptureActivePLLMapSeed();
            TryCaptureCurrentPLLMapBiomeDetails();
            _nextSnapshotTime = Time.unscaledTime + interval;
        }

        /// <summary>
        /// Writes an immediate snapshot outside the autosave schedule. It is also the only place
        /// that triggers the "ui" TerrainRandomiser capture, which ignores the elapsed-time delay.
        /// </summary>
        internal void SnapshotActiveRun()
        {
            if (!_activeInThisProcess || _history.ActiveRecord == null)
            {
                return;
            }

            float elapsedSeconds = GetElapsedSeconds(RunManager.Instance);
            TryCaptureActivePlayers();
            TryCaptureActiveTfaMap();
            _history.Snapshot(elapsedSeconds,
                              GetCurrentHeightMeters(),
                              GetBiomeName(),
                              GetPlayerCount(),
                              GetNetworkMode(),
                              GetPhotonRoomName());
            TryCaptureActiveMapBiomes();
            TryCaptureActivePLLMapSeed();
            TryCaptureCurrentPLLMapBiomeDetails();
            TryCaptureUiTerrainRandomiserMapSettings(elapsedSeconds);
        }

        /// <summary>
        /// Called from the SetRunIdForLobby postfix and from TryConfirmAuthoritativeRunId. Empty
        /// GUIDs and calls made while no run is active are ignored.
        /// </summary>
        internal void UpdateRunId(Guid runId)
        {
            if (!_activeInThisProcess || runId == Guid.Empty)
            {
                return;
            }

            string runIdText = runId.ToString("D");
            // Resumed means the history switched to a stored run with this ID, so PLL, TFA and
            // TerrainRandomiser capture state are rebuilt for that record. Conflict means an
            // already-confirmed ID differs, and the new one is dropped.
            RunIdConfirmationResult result = _history.ConfirmActiveRunId(runIdText);
            if (result == RunIdConfirmationResult.Resumed)
            {
                ClimbRecord activeRecord = _history.ActiveRecord;
                _delayedTerrainRandomiserCaptureAttempted = false;
                _uiTerrainRandomiserCaptureAttempted = false;
                // Checks the PLL seed on the record the history switched to, not on the record
                // that was active before.
                ResetPLLMapCaptureState(_tfaStatus == TfaRouteStatus.NotApplicable
                                        && (activeRecord?.PLLMapSeed != null || PLLCompatibility.IsMapActive()));
                TryCaptureActiveTfaMap();
                TryCaptureCurrentPLLMapBiomeDetails();
                TryCaptureActivePlayers();
                Plugin.Logger.LogInfo("Resumed climb tracking from confirmed multiplayer run. "
                                      + "room=" + activeRecord?.PhotonRoomName
                                      + ", runId=" + runIdText + ".");
            }
            else if (result == RunIdConfirmationResult.Conflict)
            {
                Plugin.Logger.LogWarning("Ignored conflicting run ID '" + runIdText
                                         + "' because active climb '" + _history.ActiveRecord?.RunId
                                         + "' is already confirmed.");
            }
        }

        internal void AbandonActiveRun()
        {
            CompleteActiveRun(ClimbOutcome.Abandoned);
        }

        /// <summary>
        /// The outcome comes from the local character's stats. If there is no local character or
        /// stats, the run counts as Failed rather than Summited.
        /// </summary>
        internal void CompleteRunFromGameEnd(RunManager runManager)
        {
            if (!_activeInThisProcess || _history.ActiveRecord == null)
            {
                return;
            }

            // Reads the RunManager passed from the EndGame prefix, so the elapsed time comes from
            // the instance that is ending.
            CharacterStats stats = Character.localCharacter?.refs?.stats;
            bool won = stats?.won == true;
            CompleteActiveRun(won ? ClimbOutcome.Summited : ClimbOutcome.Failed, runManager);
        }

        internal void DeleteRecord(string runId)
        {
            // Must be checked before deletion, because afterwards the history's ActiveRecord may
            // no longer identify the run.
            bool deletedActiveRecord = _history.ActiveRecord?.RunId == runId;
            if (!_history.DeleteRecord(runId))
            {
                return;
            }

            // After the active record is deleted, all capture state is cleared so that Update and
            // the capture methods stop touching the history.
            if (deletedActiveRecord)
            {
                _activeInThisProcess = false;
                _delayedTerrainRandomiserCaptureAttempted = false;
                _uiTerrainRandomiserCaptureAttempted = false;
                ResetPLLMapCaptureState(false);
                ResetTfaCaptureState();
                _nextSnapshotTime = 0f;
                _nextPlayerCaptureTime = 0f;
            }
        }

        internal bool TryDeleteRecords(IReadOnlyCollection<string> runIds, out int deletedCount)
        {
            return _history.TryDeleteRecords(runIds, out deletedCount);
        }

        /// <summary>
        /// Unsubscribes first so no scene load can act during teardown, then closes any open run as
        /// Abandoned.
        /// </summary>
        internal void Dispose()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            CompleteActiveRun(ClimbOutcome.Abandoned);
        }

        void IDisposable.Dispose()
        {
            Dispose();
        }

        /// <summary>
        /// TFA state is reset on every scene load, because a route read in a previous scene does
        /// not apply to the new one.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ResetTfaCaptureState();
            if (scene.name != AirportScene)
            {
                return;
            }

            // Returning to the Airport while a climb is still tracked means the run ended without
            // EndGame, so it is recorded as Abandoned.
            if (_activeInThisProcess)
            {
                CompleteActiveRun(ClimbOutcome.Abandoned);
                return;
            }

            // With no run active in this process, the history is asked to recover records left
            // unfinished, for example by an earlier process.
            _history.RecoverInterrupted();
        }

        /// <summary>
        /// Runs every capture pass one last time, hands the final values to history.Complete, and
        /// then clears all capture state. It does nothing when the history has no active record.
        /// </summary>
        private void CompleteActiveRun(string outcome, RunManager runManager = null)
        {
            if (_history.ActiveRecord == null)
            {
                return;
            }

            // The RunManager from the EndGame prefix is used when given, otherwise the current
            // instance. Without either, the elapsed time is 0.
            float elapsedSeconds = GetElapsedSeconds(runManager ?? RunManager.Instance);
            TryCaptureActivePlayers();
            TryCaptureActiveTfaMap();
            TryCaptureActiveMapBiomes();
            TryCaptureActivePLLMapSeed();
            TryCaptureCurrentPLLMapBiomeDetails();
            _history.Complete(outcome,
                              elapsedSeconds,
                              GetCurrentHeightMeters(),
                              GetBiomeName(),
                              GetPlayerCount(),
                              GetNetworkMode(),
                              GetPhotonRoomName());
            _activeInThisProcess = false;
            _delayedTerrainRandomiserCaptureAttempted = false;
            _uiTerrainRandomiserCaptureAttempted = false;
            ResetPLLMapCaptureState(false);
            ResetTfaCaptureState();
            _nextPlayerCaptureTime = 0f;
            Plugin.Logger.LogInfo("Recorded climb result: " + outcome + ".");
        }

        /// <summary>
        /// Attempts the capture at most once per run, at the first Update where elapsed time
        /// reaches 5 s. For example, at 4.9 s nothing happens and at 5.0 s one attempt is made.
        /// </summary>
        private void TryCaptureDelayedTerrainRandomiserMapSettings(float elapsedSeconds)
        {
            if (_delayedTerrainRandomiserCaptureAttempted)
            {
                return;
            }

            if (elapsedSeconds < TerrainRandomiserCaptureDelaySeconds)
            {
                return;
            }

            // The flag is set before the record and payload checks, so a failed or skipped capture
            // is not retried each frame.
            _delayedTerrainRandomiserCaptureAttempted = true;
            ClimbRecord record = _history.ActiveRecord;
            // Settings that are already stored are never overwritten, whichever trigger stored
            // them.
            if (record == null || !string.IsNullOrWhiteSpace(record.TerrainRandomiserMapSettingsBrotliBase64))
            {
                return;
            }

            TryCaptureTerrainRandomiserMapSettings("delayed", elapsedSeconds);
        }

        private void TryCaptureUiTerrainRandomiserMapSettings(float elapsedSeconds)
        {
            if (_uiTerrainRandomiserCaptureAttempted)
            {
                return;
            }

            _uiTerrainRandomiserCaptureAttempted = true;
            ClimbRecord record = _history.ActiveRecord;
            if (record == null || !string.IsNullOrWhiteSpace(record.TerrainRandomiserMapSettingsBrotliBase64))
            {
                return;
            }

            TryCaptureTerrainRandomiserMapSettings("ui", elapsedSeconds);
        }

        /// <summary>
        /// Stores compressed TerrainRandomiser settings on the active record. It is skipped when
        /// the mod is not loaded, when any TFA route was seen, or when the randomiser is off. It
        /// returns whether anything was stored.
        /// </summary>
        private bool TryCaptureTerrainRandomiserMapSettings(string trigger, float elapsedSeconds)
        {
            ClimbRecord record = _history.ActiveRecord;
            if (record == null
                || !string.IsNullOrWhiteSpace(record.TerrainRandomiserMapSettingsBrotliBase64)
                || !TerrainRandomiserCompatibility.Loaded
                || record.TrueFinalAscentEnabled
                || _tfaStatus != TfaRouteStatus.NotApplicable)
            {
                return false;
            }

            MapSettings settings = TerrainRandomiserCompatibility.GetMapSettings();
            if (!TerrainRandomiserCompatibility.IsRandomiserEnabled(settings))
            {
                return false;
            }

            // A null settings object gives an empty payload, which the check below rejects, so
            // nothing is stored.
            string payload = settings == null
                                 ? ""
                                 : TerrainRandomiserCompatibility.CompressMapSettings(settings);
            if (string.IsNullOrWhiteSpace(payload))
            {
                return false;
            }

            _history.UpdateActiveTerrainRandomiser(true,
                                                  TerrainRandomiserCompatibility.GetMapSeed(settings),
                                                  payload);
            Plugin.Logger.LogInfo(
                "Captured TerrainRandomiser map settings for active climb. trigger=" + trigger
                + ", elapsedSeconds=" + elapsedSeconds.ToString(
                    "0.##",
                    CultureInfo.InvariantCulture)
                + ".");
            return true;
        }

        /// <summary>
        /// Scene-based biome capture, used only while no TFA route is Ready or Unknown. It stops
        /// once both the biome list and the segment index list are non-empty.
        /// </summary>
        private void TryCaptureActiveMapBiomes()
        {
            ClimbRecord record = _history.ActiveRecord;
            if (record == null || record.TrueFinalAscentEnabled
                || _tfaStatus == TfaRouteStatus.Ready || _tfaStatus == TfaRouteStatus.Unknown
                || (record.MapBiomes.Count > 0 && record.MapSegmentBiomeIndices.Count > 0))
            {
                return;
            }

            _history.EnsureActiveMapBiomeCapture(CaptureCurrentMapBiomes(_activePLLMap && !record.TrueFinalAscentEnabled));
        }

        /// <summary>
        /// The pllMap flag is passed through to the collector so it can capture the scene as a PLL
        /// map.
        /// </summary>
        private static MapBiomeCapture CaptureCurrentMapBiomes(bool pllMap)
        {
            return MapBiomeCollector.Capture(SceneManager.GetActiveScene(), pllMap);
        }

        /// <summary>
        /// A stored seed marks the PLL map as active even after a reload, which re-enables detail
        /// capture. IsMapActive is only polled until it first returns true.
        /// </summary>
        private void TryCaptureActivePLLMapSeed()
        {
            ClimbRecord record = _history.ActiveRecord;
            if (record == null || record.TrueFinalAscentEnabled || _tfaStatus != TfaRouteStatus.NotApplicable)
            {
                return;
            }

            if (record.PLLMapSeed != null)
            {
                _activePLLMap = true;
                return;
            }

            if (!_activePLLMap)
            {
                _activePLLMap = PLLCompatibility.IsMapActive();
            }

            if (!_activePLLMap)
            {
                return;
            }

            if (PLLCompatibility.TryGetMapSeed(out int seed))
            {
                _history.EnsureActivePLLMapSeed(seed);
            }
        }

        /// <summary>
        /// Captures details for the biome the player is in on a PLL map, using the stored segment
        /// indices to locate it. It does nothing until those indices exist.
        /// </summary>
        private void TryCaptureCurrentPLLMapBiomeDetails()
        {
            ClimbRecord record = _history.ActiveRecord;
            if (!_activePLLMap || record == null || record.TrueFinalAscentEnabled
                || _tfaStatus != TfaRouteStatus.NotApplicable || record.MapSegmentBiomeIndices.Count == 0)
            {
                return;
            }

            Scene scene = SceneManager.GetActiveScene();
            if (!MapBiomeCollector.TryGetCurrentMapBiomeIndex(scene,
                                                              record.MapSegmentBiomeIndices,
                                                              out int currentIndex))
            {
                return;
            }

            // Moving to another biome clears the complete flag, so the new biome's details are
            // captured.
            if (_currentPLLMapBiomeIndex != currentIndex)
            {
                _currentPLLMapBiomeIndex = currentIndex;
                _currentPLLMapBiomeDetailsComplete = false;
            }

            if (_currentPLLMapBiomeDetailsComplete)
            {
                return;
            }

            if (MapBiomeCollector.TryCaptureCurrentDetails(scene,
                                                           record.MapSegmentBiomeIndices,
                                                           currentIndex,
                                                           out MapBiomeInfo details,
                                                           out bool detailsComplete))
            {
                bool updated = _history.UpdateActiveMapBiomeDetails(currentIndex, details);
                // A biome is only marked done when the history accepted the update and the
                // collector reported complete details. Partial results are captured again on later
                // calls.
                _currentPLLMapBiomeDetailsComplete = updated && detailsComplete;
            }
        }

        /// <summary>
        /// Refreshes _tfaStatus, _tfaProjection and _currentTfaStageIndex together from the current
        /// scene. The peak counts as reached only when a MapHandler exists and either it is in the
        /// nadir or the single Peak progress point is reached.
        /// </summary>
        private void ReadTfaMap()
        {
            MapHandler mapHandler = MapHandler.Exists ? Singleton<MapHandler>.Instance : null;
            MountainProgressHandler.ProgressPoint uniquePeakProgressPoint = GetUniquePeakProgressPoint();
            bool reachedPeak = mapHandler != null
                               && (mapHandler.inNadir || uniquePeakProgressPoint?.Reached == true);
            _tfaStatus = _tfaCompatibility.ReadRoute(SceneManager.GetActiveScene(),
                                                     mapHandler,
                                                     reachedPeak,
                                                     out _tfaProjection,
                                                     out _currentTfaStageIndex);
        }

        /// <summary>
        /// Syncs the active record with the TFA route: the apocalypse flag, whether TFA applies,
        /// the route with its seed, and missing per-stage details. It returns before scheduling
        /// while no run is active or in the Airport scene.
        /// </summary>
        private void TryCaptureActiveTfaMap()
        {
            if (!_activeInThisProcess || SceneManager.GetActiveScene().name == AirportScene)
            {
                return;
            }
            // Scheduled before the record check, so Update retries no sooner than one interval
            // later, even if this call returns early.
            _nextTfaCaptureTime = Time.unscaledTime + TfaCaptureIntervalSeconds;

            ClimbRecord record = _history.ActiveRecord;
            if (record == null)
            {
                return;
            }

            // The apocalypse flag is only ever raised here, never cleared, once it is seen as
            // true.
            if (!record.TFAApocalypseEnabled
                && _tfaCompatibility.TryGetApocalypseEnabled(out bool apocalypseEnabled)
                && apocalypseEnabled)
            {
                _history.EnsureActiveTfaApocalypseEnabled();
            }

            ReadTfaMap();
            if (_tfaStatus == TfaRouteStatus.NotApplicable)
            {
                // TFA is switched off only if the record holds no TFA seed and no biomes. A route
                // that was captured earlier is not discarded when it temporarily cannot be read.
                if (record.TFAMapSeed == null && record.MapBiomes.Count == 0)
                {
                    _history.SetActiveTfaEnabled(false);
                }
                return;
            }
            _history.SetActiveTfaEnabled(true);

            if (_tfaStatus != TfaRouteStatus.Ready || _tfaProjection == null
                || !_tfaCompatibility.TryGetMapSeed(out int mapSeed))
            {
                return;
            }

            _history.UpdateActiveTfaRoute(mapSeed, BuildTfaMapBiomes(_tfaProjection));
            // Stage i is paired with record.MapBiomes[i], because BuildTfaMapBiomes adds stage
            // entries first and in stage order. Only stages that lack a variant or, for Mesa, the
            // open-tomb state are examined.
            for (int i = 0; i < _tfaProjection.Stages.Count; i++)
            {
                TfaRouteStage stage = _tfaProjection.Stages[i];
                MapBiomeInfo existing = record.MapBiomes[i];
                bool needsVariant = MapBiomeCollector.HasVariant(stage.BiomeType)
                                    && string.IsNullOrWhiteSpace(existing.Variant);
                bool needsTomb = stage.BiomeType == Biome.BiomeType.Mesa
                                 && existing.OpenTomb == null;
                if (!needsVariant && !needsTomb)
                {
                    continue;
                }

                if (MapBiomeCollector.TryCaptureTfaTerrainDetails(stage.BiomeType,
                                                                  stage.Terrain,
                                                                  out MapBiomeInfo details))
                {
                    // Fields the record already has are blanked in the captured details, so that
                    // only the missing field is offered to the history.
                    if (!string.IsNullOrWhiteSpace(existing.Variant))
                    {
                        details.Variant = "";
                    }
                    if (existing.OpenTomb != null)
                    {
                        details.OpenTomb = null;
                    }
                    _history.UpdateActiveMapBiomeDetails(i, details);
                }
            }
        }

        /// <summary>
        /// Builds the biome list from the route's stages, then appends a Peak entry and a Void
        /// entry when they apply. For example, two stages, no Peak stage, a single Peak progress
        /// point and being in the nadir give four entries.
        /// </summary>
        private static List<MapBiomeInfo> BuildTfaMapBiomes(TfaRouteProjection projection)
        {
            // The extra capacity of 2 covers the optional Peak and Void entries.
            var result = new List<MapBiomeInfo>(projection.Stages.Count + 2);
            bool hasPeak = false;
            foreach (TfaRouteStage stage in projection.Stages)
            {
                result.Add(new MapBiomeInfo
                {
                    BiomeType = stage.BiomeType,
                    TitleKey = stage.TitleKey,
                    TfaSegmentIndex = stage.SegmentIndex,
                    TfaChainIndex = stage.ChainIndex
                });
                hasPeak |= stage.BiomeType == Biome.BiomeType.Peak;
            }

            MountainProgressHandler.ProgressPoint uniquePeak = GetUniquePeakProgressPoint();
            if (!hasPeak && uniquePeak != null)
            {
                result.Add(new MapBiomeInfo
                {
                    BiomeType = Biome.BiomeType.Peak,
                    TitleKey = string.IsNullOrWhiteSpace(uniquePeak.title) ? "PEAK" : uniquePeak.title
                });
            }

            if (MapHandler.ExistsAndInitialized && Singleton<MapHandler>.Instance.inNadir)
            {
                result.Add(new MapBiomeInfo
                {
                    BiomeType = Biome.BiomeType.Void,
                    TitleKey = VoidBiomeTitle
                });
            }

            return result;
        }

        /// <summary>
        /// Returns the Peak progress point only when exactly one exists. With none, or with two or
        /// more, it returns null; null entries are skipped because their biome compares unequal to
        /// Peak.
        /// </summary>
        private static MountainProgressHandler.ProgressPoint GetUniquePeakProgressPoint()
        {
            MountainProgressHandler progress = Singleton<MountainProgressHandler>.Instance;
            if (progress?.progressPoints == null)
            {
                return null;
            }

            MountainProgressHandler.ProgressPoint found = null;
            foreach (MountainProgressHandler.ProgressPoint point in progress.progressPoints)
            {
                if (point?.biome != Biome.BiomeType.Peak)
                {
                    continue;
                }
                if (found != null)
                {
                    return null;
                }
                found = point;
            }
            return found;
        }

        /// <summary>
        /// Sets _nextTfaCaptureTime to 0, so the next Update reads the route immediately.
        /// </summary>
        private void ResetTfaCaptureState()
        {
            _tfaCompatibility.Reset();
            _tfaStatus = TfaRouteStatus.NotApplicable;
            _tfaProjection = null;
            _currentTfaStageIndex = -1;
            _nextTfaCaptureTime = 0f;
        }

        /// <summary>
        /// Clears the tracked biome index and its complete flag, so detail capture restarts from
        /// the current biome.
        /// </summary>
        private void ResetPLLMapCaptureState(bool activePLLMap)
        {
            _activePLLMap = activePLLMap;
            _currentPLLMapBiomeIndex = -1;
            _currentPLLMapBiomeDetailsComplete = false;
        }

        private static int? GetPLLMapSeed()
        {
            return PLLCompatibility.TryGetMapSeed(out int seed) ? seed : (int?)null;
        }

        /// <summary>
        /// Clamps negative run timers to 0. A missing RunManager also gives 0.
        /// </summary>
        private static float GetElapsedSeconds(RunManager runManager)
        {
            return runManager == null ? 0f : Math.Max(0f, runManager.timeSinceRunStarted);
        }

        private void ScheduleNextSnapshot()
        {
            float interval = PluginConfig.AutoSaveInterval.Value;
            // With autosave disabled the schedule is 0, which Update treats as not armed.
            _nextSnapshotTime = interval <= 0f ? 0f : Time.unscaledTime + interval;
        }

        /// <summary>
        /// Polls the RunManager for the real run ID while the active record is still unconfirmed,
        /// and routes it through UpdateRunId so a resume or conflict is handled the same way.
        /// </summary>
        private void TryConfirmAuthoritativeRunId()
        {
            ClimbRecord record = _history.ActiveRecord;
            if (record == null || record.RunIdConfirmed)
            {
                return;
            }

            RunManager runManager = RunManager.Instance;
            if (runManager != null && runManager.RunId != Guid.Empty)
            {
                UpdateRunId(runManager.RunId);
            }
        }

        private void ScheduleNextPlayerCapture()
        {
            _nextPlayerCaptureTime = Time.unscaledTime + PlayerCaptureIntervalSeconds;
        }

        private void TryCapturePlayersOnInterval()
        {
            if (Time.unscaledTime < _nextPlayerCaptureTime)
            {
                return;
            }

            TryCaptureActivePlayers();
            ScheduleNextPlayerCapture();
        }

        /// <summary>
        /// Reports players to the history only for Multiplayer records. With identity recording
        /// off, it still passes the current player count along with an empty list.
        /// </summary>
        private void TryCaptureActivePlayers()
        {
            ClimbRecord record = _history.ActiveRecord;
            if (!_activeInThisProcess || record == null || record.NetworkMode != "Multiplayer")
            {
                return;
            }

            IReadOnlyList<ClimbPlayerInfo> players = PluginConfig.RecordPlayerIdentities.Value
                ? PlayerIdentityCollector.CaptureCurrent()
                : Array.Empty<ClimbPlayerInfo>();
            _history.ObservePlayers(players, GetPlayerCount());
        }

        /// <summary>
        /// Reports a single newly registered player, with the same Multiplayer and config checks as
        /// the periodic capture.
        /// </summary>
        internal void OnPlayerRegistered(Player player)
        {
            ClimbRecord record = _history.ActiveRecord;
            if (!_activeInThisProcess || record == null || record.NetworkMode != "Multiplayer")
            {
                return;
            }

            IReadOnlyList<ClimbPlayerInfo> players = Array.Empty<ClimbPlayerInfo>();
            if (PluginConfig.RecordPlayerIdentities.Value
                && PlayerIdentityCollector.TryCapture(player, out ClimbPlayerInfo playerInfo))
            {
                players = new[] { playerInfo };
            }
            _history.ObservePlayers(players, GetPlayerCount());
        }

        private static float GetCurrentHeightMeters()
        {
            CharacterStats stats = Character.localCharacter?.refs?.stats;
            // A missing character gives 0 metres, and negative heights are clamped to 0.
            return stats == null ? 0f : Math.Max(0f, stats.heightInMeters);
        }

        /// <summary>
        /// Counts 1 when not in a Photon room. Inside a room it counts the enumerated players, with
        /// a minimum of 1, so an empty enumeration still reports 1.
        /// </summary>
        private static int GetPlayerCount()
        {
            if (!PhotonNetwork.InRoom)
            {
                return 1;
            }

            int count = 0;
            foreach (Player ignored in PlayerHandler.GetAllPlayers())
            {
                count++;
            }
            return Math.Max(1, count);
        }

        private static (string NetworkMode, string PhotonRoomName) GetNetworkState()
        {
            string networkMode = GetNetworkMode();
            // The room name is only recorded for Multiplayer. Offline and no-room states store an
            // empty string.
            return (networkMode, networkMode == "Multiplayer" ? GetPhotonRoomName() : "");
        }

        /// <summary>
        /// Offline mode takes precedence over the room check. Online but outside a room gives an
        /// empty string, which disables the Multiplayer-only player capture.
        /// </summary>
        private static string GetNetworkMode()
        {
            if (PhotonNetwork.OfflineMode)
            {
                return "Offline";
            }

            if (!PhotonNetwork.InRoom)
            {
                return "";
            }

            return "Multiplayer";
        }

        private static string GetPhotonRoomName()
        {
            if (!PhotonNetwork.InRoom)
            {
                return "";
            }

            return PhotonNetwork.CurrentRoom?.Name ?? "";
        }

        /// <summary>
        /// Matches the active scene name against MapBaker's scene paths. If none match, the raw
        /// scene name is returned unchanged.
        /// </summary>
        private static string GetLevelName()
        {
            string activeSceneName = SceneManager.GetActiveScene().name;
            int levelIndex = LevelNameToIndex(activeSceneName);
            return levelIndex == -1 ? activeSceneName : GetLevelName(levelIndex);
        }

        /// <summary>
        /// Checks in order: for a Ready TFA route, the nadir, a reached unique peak, then the
        /// current stage title. After that it checks the Void biome, then the title of the furthest
        /// progress point reached. It returns an empty string when no progress data exists.
        /// </summary>
        private string GetBiomeName()
        {
            if (_tfaStatus == TfaRouteStatus.Ready)
            {
                if (MapHandler.ExistsAndInitialized && Singleton<MapHandler>.Instance.inNadir)
                {
                    return VoidBiomeTitle;
                }

                MountainProgressHandler.ProgressPoint peak = GetUniquePeakProgressPoint();
                if (peak?.Reached == true)
                {
                    return string.IsNullOrWhiteSpace(peak.title) ? "PEAK" : peak.title;
                }

                if (_tfaProjection != null
                    && _currentTfaStageIndex >= 0 && _currentTfaStageIndex < _tfaProjection.Stages.Count)
                {
                    string stageTitle = _tfaProjection.Stages[_currentTfaStageIndex].TitleKey;
                    if (!string.IsNullOrWhiteSpace(stageTitle))
                    {
                        return stageTitle;
                    }
                }
            }

            if (MapHandler.ExistsAndInitialized && Singleton<MapHandler>.Instance.GetCurrentBiome() == Biome.BiomeType.Void)
            {
                return VoidBiomeTitle;
            }

            MountainProgressHandler progress = Singleton<MountainProgressHandler>.Instance;
            if (progress == null)
            {
                return "";
            }

            MountainProgressHandler.ProgressPoint[] points = progress.progressPoints;
            if (points == null || points.Length == 0)
            {
                return "";
            }

            // The clamp keeps the index inside the array. For example, maxProgressPointReached 9
            // with 4 points reads index 3, and -1 reads index 0.
            int index = Mathf.Clamp(progress.maxProgressPointReached, 0, points.Length - 1);
            return points[index].title;
        }

        /// <summary>
        /// The index wraps by the number of scene paths: with 5 paths, index 7 reads path 2. It
        /// returns that path's file name after PathUtil.WithoutExtensions.
        /// </summary>
        private static string GetLevelName(int levelIndex)
        {
            levelIndex %= SingletonAsset<MapBaker>.Instance.ScenePaths.Length;
            return PathUtil.WithoutExtensions(PathUtil.GetFileName(SingletonAsset<MapBaker>.Instance.ScenePaths[levelIndex]));
        }

        /// <summary>
        /// Linear, case-insensitive search that returns the first matching index, or -1 when no
        /// scene path matches.
        /// </summary>
        private static int LevelNameToIndex(string levelName)
        {
            for (int i = 0; i < SingletonAsset<MapBaker>.Instance.ScenePaths.Length; i++)
            {
                string candidateLevelName = GetLevelName(i);
                if (string.Equals(candidateLevelName, levelName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }
    }

    /// <summary>
    /// Begins tracking after the game's StartRun has run, so RunManager state from that call is
    /// visible.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), "StartRun")]
    internal static class RunManagerStartRunPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            Plugin.Tracker.BeginRun();
        }
    }

    /// <summary>
    /// Passes the lobby's run ID after the game has set it, so it can confirm or resume the tracked
    /// record.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), "SetRunIdForLobby")]
    internal static class RunManagerSetRunIdPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Guid guid)
        {
            Plugin.Tracker.UpdateRunId(guid);
        }
    }

    /// <summary>
    /// A prefix, so the result is recorded from the character stats and run timer before EndGame
    /// itself runs.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), "EndGame")]
    internal static class RunManagerEndGamePatch
    {
        [HarmonyPrefix]
        private static void Prefix(RunManager __instance)
        {
            Plugin.Tracker.CompleteRunFromGameEnd(__instance);
        }
    }
}
