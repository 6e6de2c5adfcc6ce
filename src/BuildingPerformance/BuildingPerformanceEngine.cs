/*
 * Coordinates room detection and building performance analysis for the active scene, caching each
 * result as a task tagged with the scene version it was computed for. AnalyzeAsync and
 * DetectRoomsInternalAsync compare the version counters in the shared BuildingPerformanceState
 * with the cached versions, then either return the cached task or cancel the older run and start a
 * new one; an analysis run always awaits detection first. Results are written back to the state so
 * a new engine can restore them, and events report start, progress, detected rooms, completion,
 * errors and cancellation. Stopping the instance or changing the active document source clears all
 * cached tasks and versions, and room names and types flow between view models, the cached
 * detection and the driver.
 */
using Autofac;
using Eltador.BuildingPerformance;
using Eltador.Getters;
using Eltador.Renderer;
using Eltador.RendererApi;
using System.Collections.Immutable;

namespace Eltador.ViewModels.BuildingPerformance;

public class BuildingPerformanceEngine : IBuildingPerformanceEngine
{
    #region Private fields

    /// <summary>
    /// Shared with other components; holds the scene version counters and the persisted detection
    /// and analysis results that the engine restores from and writes to.
    /// </summary>
    private readonly BuildingPerformanceState _state;
    private readonly Func<EltadorScene> _getEltadorScene;
    private readonly Lock _roomDetectionSyncRoot = new();
    /// <summary>
    /// World version that the current or last detection task was started for; -1 means no detection
    /// is cached.
    /// </summary>
    private int _roomDetectionVersion = -1;
    private readonly Lock _analysisSyncRoot = new();
    /// <summary>
    /// Allows only one analysis Run at a time, so a newer run waits until the older, canceled one
    /// has finished.
    /// </summary>
    private readonly SemaphoreSlim _analysisSemaphore = new(1, 1);
    /// <summary>
    /// Serializes public DetectAsync calls; it is independent of the analysis semaphore.
    /// </summary>
    private readonly SemaphoreSlim _detectionSemaphore = new(1, 1);
    private readonly IProgress<double> _progress;
    /// <summary>
    /// Analysis version of the current or last analysis task; -1 means none.
    /// </summary>
    private int _analysisVersion = -1;
    private readonly ILogger _logger;
    private readonly IBuildingPerformanceDriver _buildingPerformanceDriver;

    private CancellationTokenSource? _roomDetectionTokenSource;
    private Task<RoomDetectionResult>? _roomDetectionResultTask;
    private CancellationTokenSource? _analysisTokenSource;
    private Task<AnalysisResult>? _analyzeResultTask;
    /// <summary>
    /// True only while RoomConfigsChanged is being raised for a driver-side update; SaveRooms
    /// checks it.
    /// </summary>
    private bool _isHandlingExternalRoomConfigUpdate;
    #endregion Private fields

    #region Events

    public event EventHandler? AnalysisStarted;

    public event EventHandler<BuildingPerformanceAnalysisProgressEventArgs>? AnalysisProgress;

    public event EventHandler<BuildingPerformanceAnalysisCompletedEventArgs>? AnalysisCompleted;

    public event EventHandler<BuildingPerformanceAnalysisErrorEventArgs>? AnalysisError;

    public event EventHandler? AnalysisCanceled;

    public event EventHandler<BuildingPerformanceRoomDetectionEventArgs>? RoomsDetected;

    public event EventHandler<BuildingPerformanceRoomConfigsEventArgs>? RoomConfigsChanged;

    #endregion Events

    #region Public properties

    public RoomDetectionResult? LastRoomDetection
        => _roomDetectionResultTask is { IsCompletedSuccessfully: true } task ? task.Result : null;

    public AnalysisResult? LastResult
        => _analyzeResultTask is { IsCompletedSuccessfully: true } task ? task.Result : null;

    /// <summary>
    /// Unwraps the AggregateException of a faulted analysis task and returns its first inner
    /// exception.
    /// </summary>
    public Exception? LastException
        => _analyzeResultTask is { IsFaulted: true } task ? task.Exception.InnerExceptions.First() : null;

    #endregion Public Properties

    /// <summary>
    ///     Flag that indicates whether cached <see cref="LastRoomDetection"/> and <see cref="LastResult"/> are based on the latest scene versions in <see cref="_state"/>.
    /// </summary>
    public bool IsLatestVersion => _state.Versions.World <= _roomDetectionVersion && _state.Versions.Analysis <= _analysisVersion;

    public BuildingPerformanceEngine(
        BuildingPerformanceState state,
        IBuildingPerformanceDriver buildingPerformanceDriver,
        Func<EltadorScene> getEltadorScene,
        IEltadorInstance eltadorInstance,
        IRendererActiveDocumentObserver rendererActiveDocumentObserver,
        ILogger logger)
    {
        _state = state;
        _buildingPerformanceDriver = buildingPerformanceDriver;
        _getEltadorScene = getEltadorScene;

        _logger = logger;
        // Progress<T> captures the synchronization context that is current at construction, so
        // AnalysisProgress is raised on that context, or on the thread pool if there is none.
        _progress = new Progress<double>(OnAnalysisProgress);

        eltadorInstance.EltadorStopped += OnEltadorStopped;
        rendererActiveDocumentObserver.PropertyChanged += RendererActiveDocumentObserver_PropertyChanged;
        _buildingPerformanceDriver.RoomConfigsChanged += OnRoomConfigsChanged;

        // Persisted results are restored only when a document is active. Restoring their versions
        // lets the next analysis or detection reuse them instead of recomputing when the counters
        // have not advanced.
        if (rendererActiveDocumentObserver.Source is not null)
        {
            if (state.RoomDetection is { } roomDetection)
            {
                _roomDetectionResultTask = Task.FromResult(roomDetection.Result);
                _roomDetectionVersion = roomDetection.Version;
            }

            if (state.Analysis is { } analysis)
            {
                _analyzeResultTask = Task.FromResult(analysis.Result);
                _analysisVersion = analysis.Version;
            }
        }
    }

    private void OnRoomConfigsChanged(object? sender, ImmutableArray<RoomConfigUpdate> e)
    {
        // A RoomConfigsChanged handler that calls SaveRooms synchronously sees this flag and
        // returns early, so the driver's own update is not sent back to it.
        _isHandlingExternalRoomConfigUpdate = true;
        _logger.LogInformation($"[ThermalComfort] Updating room configuration for {e.Length} rooms.");
        RoomConfigsChanged?.Invoke(this, new(e));
        _isHandlingExternalRoomConfigUpdate = false;
    }

    public void CancelAnalysis()
    {
        // Exchange takes each source and nulls the field in one step, so concurrent callers cancel
        // a source only once; the run's finally then finds null and leaves the field alone.
        Interlocked.Exchange(ref _roomDetectionTokenSource, null)?.Cancel();
        Interlocked.Exchange(ref _analysisTokenSource, null)?.Cancel();
    }

    public async Task PerformAnalysisAsync(BuildingPerformanceSettings settings)
    {
        // Runs the lock and version check off the caller's thread. Awaiting unwraps the returned
        // analysis task, so cancellation and errors propagate to the caller.
        await Task.Run(() => AnalyzeAsync(settings));
    }

    public void SaveRooms(IEnumerable<RoomViewModel> rooms)
    {
        if (_isHandlingExternalRoomConfigUpdate)
            return;

        // The cache is patched before the driver is told, so a later reuse of the cached detection
        // already shows the new names and types.
        UpdateCachedRoomDetectionResults(rooms);

        _logger.LogInformation($"[ThermalComfort] Saving {rooms.Count()} room configurations.");

        // Fire-and-forget: the returned task is discarded, so the caller is not told whether the
        // driver update succeeded.
        _ = _buildingPerformanceDriver.UpdateRoomConfigsAsync([.. rooms.Select(r => new RoomConfigUpdate(r.Room.Id, r.Name, r.Type))], default);
    }

    private void UpdateCachedRoomDetectionResults(IEnumerable<RoomViewModel> rooms)
    {
        _logger.LogInformation("[ThermalComfort] Updating cached room detection results.");

        // Update cached rooms.
        if (_state.RoomDetection is { } cachedRoomDetection)
        {
            var (result, version) = cachedRoomDetection;

            var cachedRooms = result.Rooms.ToList();
            // ToDictionary throws if two view models share a room Id.
            var roomsById = rooms.ToDictionary(room => room.Room.Id);

            for (var i = 0; i < cachedRooms.Count; i++)
            {
                var cachedRoom = cachedRooms[i];
                // Cached rooms without a matching view model keep their old name and type; view
                // models for rooms not in the cache are ignored.
                if (roomsById.TryGetValue(cachedRoom.Id, out var roomViewModel))
                {
                    cachedRooms[i] = cachedRoom with { Name = roomViewModel.Name, Type = roomViewModel.Type };
                }
            }

            result = result with { Rooms = [.. cachedRooms] };

            // Keeps the original version, so the patched result still counts as current for that
            // world version.
            _state.RoomDetection = new(result, version);
        }
    }

    private Task<AnalysisResult> AnalyzeAsync(BuildingPerformanceSettings settings)
    {
        // Clearing the persisted results first means a canceled or failed run leaves nothing stale
        // to restore.
        _state.RoomDetection = null;
        _state.Analysis = null;
        var nextAnalysisVersion = _state.Versions.Analysis;

        var analysisTokenSource = new CancellationTokenSource();

        using var _ = _analysisSyncRoot.EnterScope();

        var previousAnalysisVersion = _analysisVersion;

        // Example: with Versions.Analysis at 5 and _analysisVersion at 5, the existing task is
        // returned; at 6, the old run is canceled and a new one is started.
        if (nextAnalysisVersion <= previousAnalysisVersion)
        {
            return _analyzeResultTask!;
        }

        // Cancels the previous run's token, so that run ends with OperationCanceledException while
        // this one waits on the semaphore.
        _analysisTokenSource?.Cancel();
        _analysisVersion = nextAnalysisVersion;
        _analysisTokenSource = analysisTokenSource;

        return _analyzeResultTask = Run();

        async Task<AnalysisResult> Run()
        {
            // Waiting with this token lets a run that is queued behind an older one be canceled
            // before it starts.
            await _analysisSemaphore.WaitAsync(analysisTokenSource.Token);
            try
            {
                OnAnalysisStarted();

                // WaitAsync only stops waiting on cancellation; the detection task itself is
                // canceled only through its own token source.
                var roomDetectionResult = await DetectRoomsInternalAsync().WaitAsync(analysisTokenSource.Token);

                OnRoomsDetected(roomDetectionResult);

                var result = await _buildingPerformanceDriver.RunAnalysisAsync(settings, _progress.CreateRange(0.4, 1), analysisTokenSource.Token);

                OnAnalysisCompleted(result);

                _state.Analysis = new(result, _state.Versions.Analysis);
                _state.RoomTypeChangedNotificationShown = false;

                return result;
            }
            catch (OperationCanceledException)
            {
                // Restores the previous version only if no newer run has replaced it, so the next
                // call with the same counter starts again instead of returning this canceled task.
                Interlocked.CompareExchange(ref _analysisVersion, previousAnalysisVersion, nextAnalysisVersion);
                OnAnalysisCancelled();
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                // Listeners receive an empty detection result so they drop rooms from the failed
                // run.
                OnRoomsDetected(new(
                    ImmutableArray<DetectedRoom>.Empty,
                    ImmutableArray<DetectedFloor>.Empty,
                    ImmutableArray<DetectedBuilding>.Empty));
                OnAnalysisError(ex);
                throw;
            }
            finally
            {
                _analysisSemaphore.Release();
                // Clears the field only if it still holds this run's source, leaving a newer run's
                // source in place.
                Interlocked.CompareExchange(ref _analysisTokenSource, null, analysisTokenSource);
                analysisTokenSource.Dispose();
            }
        }
    }

    public async Task<RoomDetectionResult> DetectAsync()
    {
        await _detectionSemaphore.WaitAsync();

        _state.RoomDetection = null;
        _state.Analysis = null;

        try
        {
            OnAnalysisStarted();

            var result = await DetectRoomsInternalAsync();

            OnRoomsDetected(result);

            OnAnalysisCancelled();

            return result;
        }
        catch (OperationCanceledException)
        {
            OnAnalysisCancelled();
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            OnAnalysisError(ex);
            throw;
        }
        finally
        {
            _detectionSemaphore.Release();
        }
    }

    private Task<RoomDetectionResult> DetectRoomsInternalAsync()
    {
        // Detection is keyed on the world version, not on the analysis version.
        var nextVersion = _state.Versions.World;

        var roomDetectionTokenSource = new CancellationTokenSource();

        using var _ = _roomDetectionSyncRoot.EnterScope();

        var previousDetectionVersion = _roomDetectionVersion;

        // The driver can force a new detection even when the world version has not advanced.
        if (nextVersion <= previousDetectionVersion && !_buildingPerformanceDriver.RoomDetectionRunRequired)
        {
            return _roomDetectionResultTask!;
        }

        _roomDetectionTokenSource?.Cancel();
        _roomDetectionVersion = nextVersion;
        _roomDetectionTokenSource = roomDetectionTokenSource;

        return _roomDetectionResultTask = Task.Run(async () =>
        {
            try
            {
                // Faults the detection task when the scene has no CAD world handle.
                var worldHandle = _getEltadorScene().GetCadWorldState().WorldHandle
                    ?? throw new InvalidOperationException("No CAD data available.");

                var snapshot = await worldHandle.GetWorldSnapshotAsync();
                var result = await _buildingPerformanceDriver.DetectRoomsAsync(snapshot, _progress.CreateRange(0.0, 0.4), roomDetectionTokenSource.Token);

                // Tagged with the world version read at completion; the constructor later restores
                // this value.
                _state.RoomDetection = new(result, _state.Versions.World);

                return result;
            }
            catch (OperationCanceledException)
            {
                // As in analysis, rolls back the version only if it is still this run's, so a
                // retry is not skipped.
                Interlocked.CompareExchange(ref _roomDetectionVersion, previousDetectionVersion, nextVersion);
                throw;
            }
            finally
            {
                Interlocked.CompareExchange(ref _roomDetectionTokenSource, null, roomDetectionTokenSource);
                roomDetectionTokenSource.Dispose();
            }
        });
    }

    private void OnEltadorStopped(object? sender, EventArgs e)
    {
        ResetValues();
    }

    private void RendererActiveDocumentObserver_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not nameof(IRendererActiveDocumentObserver.Source))
            return;

        ResetValues();
    }

    private void ResetValues()
    {
        // Cancels in-flight runs before the engine drops its references to them.
        _analysisTokenSource?.Cancel();
        _roomDetectionTokenSource?.Cancel();

        // With both versions at -1, the next detection and analysis compare the scene counters
        // against -1 and start fresh.
        _roomDetectionVersion = -1;
        _roomDetectionResultTask = null;
        _roomDetectionTokenSource = null;

        _analysisVersion = -1;
        _analyzeResultTask = null;
        _analysisTokenSource = null;
    }

    private void OnAnalysisStarted()
    {
        AnalysisStarted?.Invoke(this, EventArgs.Empty);
    }

    private void OnAnalysisError(Exception exception)
    {
        AnalysisError?.Invoke(this, new(exception));
    }

    private void OnAnalysisCancelled()
    {
        AnalysisCanceled?.Invoke(this, EventArgs.Empty);
    }

    private void OnAnalysisCompleted(AnalysisResult result)
    {
        AnalysisCompleted?.Invoke(this, new(result));
    }

    private void OnAnalysisProgress(double progress)
    {
        AnalysisProgress?.Invoke(this, new(progress));
    }

    private void OnRoomsDetected(RoomDetectionResult detectionResult)
    {
        RoomsDetected?.Invoke(this, new(detectionResult));
    }
}
