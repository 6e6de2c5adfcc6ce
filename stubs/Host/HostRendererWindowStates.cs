// Stand-in for the renderer's host program: the renderer window's states that the host keeps (IApiCaptureState, ILiveUpdatesState, IRendererRayTracedArtificialLightsState, IRendererRayTracedSunShadowsState, IDocumentExportMonitor).
using System.ComponentModel;
using Eltador.Cad.Documents;
using Eltador.ViewModels;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.WorldTransfer;
using Microsoft.Extensions.Logging;

namespace Eltador.Host;

/// <summary>Base for the small observable states below.</summary>
public abstract class HostObservableState : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Which capture (screenshot, video, panorama, export...) holds the renderer. One at a time: the
/// renderer is available for a capture only while none runs.
/// </summary>
public sealed class HostApiCaptureState : HostObservableState, IApiCaptureState
{
    private readonly object _sync = new();
    private CaptureStates _state = CaptureStates.NotCapturing;

    public bool IsAvailable => State == CaptureStates.NotCapturing;

    public CaptureStates State
    {
        get { lock (_sync) return _state; }
        set
        {
            bool wasAvailable;
            lock (_sync)
            {
                if (_state == value)
                {
                    return;
                }

                wasAvailable = _state == CaptureStates.NotCapturing;
                _state = value;
            }

            Raise(nameof(State));
            Raise(nameof(StateName));
            if (wasAvailable != (value == CaptureStates.NotCapturing))
            {
                Raise(nameof(IsAvailable));
            }
        }
    }

    public string StateName => State.ToString();

    public void Occupy(CaptureStates state)
    {
        if (state == CaptureStates.NotCapturing)
        {
            throw new ArgumentException("NotCapturing cannot occupy the renderer.", nameof(state));
        }

        lock (_sync)
        {
            if (_state != CaptureStates.NotCapturing && _state != state)
            {
                throw new InvalidOperationException($"The renderer is busy with {_state}.");
            }
        }

        State = state;
    }

    public void Release(CaptureStates state)
    {
        lock (_sync)
        {
            if (_state != state)
            {
                return;
            }
        }

        State = CaptureStates.NotCapturing;
    }
}

/// <summary>
/// Live updates from the CAD program: on while requested (or enforced) and nothing blocks them
/// (a blocking reason, or the CAD program itself).
/// </summary>
public sealed class HostLiveUpdatesState : HostObservableState, ILiveUpdatesState
{
    private static readonly string[] DerivedProperties =
    {
        nameof(LiveUpdatesEnabled), nameof(AreLiveUpdateChangesPossible), nameof(AreLiveUpdatesEnforced),
    };

    private readonly object _sync = new();
    private readonly HashSet<LiveUpdateBlockingReason> _reasons = new();
    private bool _requested = true;
    private bool _blockedByCad;
    private int _enforcedCount;

    public bool LiveUpdatesEnabled
    {
        get { lock (_sync) return (_requested || _enforcedCount > 0) && _reasons.Count == 0 && !_blockedByCad; }
    }

    public bool AreLiveUpdatesRequested
    {
        get { lock (_sync) return _requested; }
        set => Change(() =>
        {
            if (_requested == value) return false;
            _requested = value;
            return true;
        }, nameof(AreLiveUpdatesRequested));
    }

    public bool AreLiveUpdateChangesPossible
    {
        get { lock (_sync) return _enforcedCount == 0 && _reasons.Count == 0 && !_blockedByCad; }
    }

    public bool AreLiveUpdatesEnforced
    {
        get { lock (_sync) return _enforcedCount > 0; }
    }

    public bool AreLiveUpdatesBlockedByCad
    {
        get { lock (_sync) return _blockedByCad; }
        set => Change(() =>
        {
            if (_blockedByCad == value) return false;
            _blockedByCad = value;
            return true;
        }, nameof(AreLiveUpdatesBlockedByCad));
    }

    public void AddBlockingReason(LiveUpdateBlockingReason reason) => Change(() => _reasons.Add(reason), null);

    public void RemoveBlockingReason(LiveUpdateBlockingReason reason) => Change(() => _reasons.Remove(reason), null);

    public void ClearBlockingReasons() => Change(() =>
    {
        if (_reasons.Count == 0) return false;
        _reasons.Clear();
        return true;
    }, null);

    public bool IsBlockingReason(LiveUpdateBlockingReason reason)
    {
        lock (_sync) return _reasons.Contains(reason);
    }

    /// <summary>Enforcing nests: live updates stay enforced until every start has its stop.</summary>
    public void StartEnforcedLiveUpdates() => Change(() =>
    {
        _enforcedCount++;
        return true;
    }, null);

    public void StopEnforcedLiveUpdates() => Change(() =>
    {
        if (_enforcedCount == 0) return false;
        _enforcedCount--;
        return true;
    }, null);

    private void Change(Func<bool> change, string? property)
    {
        bool changed;
        lock (_sync)
        {
            changed = change();
        }

        if (!changed)
        {
            return;
        }

        if (property is not null)
        {
            Raise(property);
        }

        foreach (var name in DerivedProperties)
        {
            Raise(name);
        }
    }
}

/// <summary>Whether ray-traced artificial lights can be used: the primary graphics card's ability, as the host's GPU query reports it.</summary>
public sealed class HostRayTracedArtificialLightsState : HostObservableState, IRendererRayTracedArtificialLightsState
{
    private volatile bool _isAvailable;

    public HostRayTracedArtificialLightsState(IGpuProfileProvider gpuProfileProvider, ILogger logger)
    {
        _ = QueryAsync(gpuProfileProvider, logger);
    }

    public bool IsAvailable => _isAvailable;

    private async Task QueryAsync(IGpuProfileProvider gpuProfileProvider, ILogger logger)
    {
        try
        {
            var gpu = await gpuProfileProvider.GetPrimaryGpuProfileAsync().ConfigureAwait(false);
            _isAvailable = gpu.IsHardwareRaytracingSupported && gpu.IsRtArtificialLightsSupported;
        }
        catch (Exception e)
        {
            logger.LogInformation("Ray-traced artificial lights stay off: {Reason}", e.Message);
            _isAvailable = false;
        }

        Raise(nameof(IsAvailable));
    }
}

/// <summary>Whether ray-traced sun shadows can be used: the primary graphics card's hardware ray tracing, as the host's GPU query reports it.</summary>
public sealed class HostRayTracedSunShadowsState : HostObservableState, IRendererRayTracedSunShadowsState
{
    private volatile bool _isAvailable;

    public HostRayTracedSunShadowsState(IGpuProfileProvider gpuProfileProvider, ILogger logger)
    {
        _ = QueryAsync(gpuProfileProvider, logger);
    }

    public bool IsAvailable => _isAvailable;

    private async Task QueryAsync(IGpuProfileProvider gpuProfileProvider, ILogger logger)
    {
        try
        {
            var gpu = await gpuProfileProvider.GetPrimaryGpuProfileAsync().ConfigureAwait(false);
            _isAvailable = gpu.IsHardwareRaytracingSupported;
        }
        catch (Exception e)
        {
            logger.LogInformation("Ray-traced sun shadows stay off: {Reason}", e.Message);
            _isAvailable = false;
        }

        Raise(nameof(IsAvailable));
    }
}

/// <summary>Watches document exports the host starts and reports the ones that fail.</summary>
public sealed class HostDocumentExportMonitor : IDocumentExportMonitor
{
    private readonly ILogger _logger;

    public HostDocumentExportMonitor(ILogger logger)
    {
        _logger = logger;
    }

    public event EventHandler<DocumentExportErrorEventArgs>? DocumentExportError;

    public void RegisterDocumentExport(ICadDocument document, Task exportTask)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(exportTask);
        exportTask.ContinueWith(t =>
        {
            var exception = t.Exception!.InnerExceptions.Count == 1 ? t.Exception.InnerException! : t.Exception;
            _logger.LogError(exception, "Exporting the document {Document} failed.", document.Name);
            DocumentExportError?.Invoke(this, new DocumentExportErrorEventArgs(document, exception));
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }
}
