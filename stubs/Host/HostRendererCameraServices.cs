// Stand-in for the renderer's host program: the renderer window's camera and sun link (ICameraSyncState, IEltadorCameraProjectionState, ISunSettingsUpdater, IViewportSnapshotProvider, IRendererCameraObserver, IRendererSunAndLocationObserver), working through the renderer's camera and sun APIs.
using System.ComponentModel;
using Eltador.BasicTypes;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Integration;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.ViewManagement;
using Eltador.ViewModels.WorldTransfer;
using GlmSharp;
using CadSunPosition = Eltador.Cad.Views.SunPosition;

namespace Eltador.Host;

/// <summary>Reads and writes the renderer's camera and date through its API.</summary>
internal static class HostRendererAccess
{
    public static bool TryGetCamera(IEltadorInstance eltador, out EltadorAPI.CameraParams camera)
    {
        camera = default;
        if (!eltador.IsRunning)
        {
            return false;
        }

        using var scope = eltador.BeginApiScope();
        return scope.TryGetCameraApi(out var api) && api.GetCamera(out camera) == EltadorResult.OK;
    }

    public static bool TrySetCamera(IEltadorInstance eltador, in EltadorAPI.CameraParams camera, CameraTransitionFlags flags)
    {
        if (!eltador.IsRunning)
        {
            return false;
        }

        using var scope = eltador.BeginApiScope();
        return scope.TryGetCameraApi(out var api) && api.SetCamera(in camera, flags) == EltadorResult.OK;
    }

    public static bool TryGetDate(IEltadorInstance eltador, out EltadorAPI.TimeData date)
    {
        date = default;
        if (!eltador.IsRunning)
        {
            return false;
        }

        using var scope = eltador.BeginApiScope();
        return scope.TryGetSunAndLocationApi(out var api) && api.GetDate(out date) == EltadorResult.OK;
    }

    public static bool TrySetDate(IEltadorInstance eltador, in EltadorAPI.TimeData date)
    {
        if (!eltador.IsRunning)
        {
            return false;
        }

        using var scope = eltador.BeginApiScope();
        return scope.TryGetSunAndLocationApi(out var api) && api.SetFullDate(in date) == EltadorResult.OK;
    }
}

/// <summary>
/// The camera link between the CAD program and the renderer. While the renderer drives the camera
/// (<see cref="SyncHostAppToEltador"/>), the projection values the user set in the renderer
/// (field of view, two-point perspective, orthographic window) overwrite the CAD camera's.
/// </summary>
public sealed class HostCameraSyncState : HostObservableState, ICameraSyncState
{
    private readonly IEltadorInstance _eltador;
    private readonly object _sync = new();
    private bool _requested;
    private FieldOfView? _fieldOfView;
    private bool? _twoPoint;
    private vec4? _orthoWindow;

    public HostCameraSyncState(IEltadorInstance eltador)
    {
        _eltador = eltador;
        _eltador.EltadorStarted += (_, _) => Raise(nameof(SyncHostAppToEltador));
        _eltador.EltadorStopped += (_, _) => Raise(nameof(SyncHostAppToEltador));
    }

    public bool SyncHostAppToEltador => SyncHostAppToEltadorRequested && _eltador.IsRunning;

    public bool SyncHostAppToEltadorRequested
    {
        get { lock (_sync) return _requested; }
        set
        {
            lock (_sync)
            {
                if (_requested == value) return;
                _requested = value;
            }

            Raise(nameof(SyncHostAppToEltadorRequested));
            Raise(nameof(SyncHostAppToEltador));
        }
    }

    public FieldOfView? OverwrittenFieldOfView
    {
        get { lock (_sync) return _fieldOfView; }
    }

    public bool? OverwrittenTwoPointPerspective
    {
        get { lock (_sync) return _twoPoint; }
    }

    public vec4? OverwrittenOrthographicWindow
    {
        get { lock (_sync) return _orthoWindow; }
    }

    /// <summary>The last camera the CAD program sent.</summary>
    public Camera? LastCadCamera { get; private set; }

    /// <summary>The user changes the projection in the renderer: these values overwrite the CAD camera's (null: use the CAD's).</summary>
    public void SetOverwrites(FieldOfView? fieldOfView, bool? twoPointPerspective, vec4? orthographicWindow)
    {
        lock (_sync)
        {
            _fieldOfView = fieldOfView;
            _twoPoint = twoPointPerspective;
            _orthoWindow = orthographicWindow;
        }

        Raise(nameof(OverwrittenFieldOfView));
        Raise(nameof(OverwrittenTwoPointPerspective));
        Raise(nameof(OverwrittenOrthographicWindow));
    }

    public void SetCamera(Camera camera, CameraTransitionFlags transitionFlags)
    {
        ArgumentNullException.ThrowIfNull(camera);
        LastCadCamera = camera;
        var parameters = CameraConverter.ToCameraParams(camera);
        if (SyncHostAppToEltador)
        {
            lock (_sync)
            {
                if (_orthoWindow is { } window)
                {
                    parameters.ProjectionType = EltadorAPI.ProjectionType.Orthographic;
                    parameters.OrthoWindow = window;
                }
                else
                {
                    if (_fieldOfView is { } fov)
                    {
                        parameters.ProjectionType = EltadorAPI.ProjectionType.Mono;
                        parameters.Fov = (float)fov.Radians;
                        parameters.FovType = fov.Type;
                    }

                    if (_twoPoint is { } twoPoint)
                    {
                        parameters.TwoPoint = twoPoint;
                    }
                }
            }
        }

        HostRendererAccess.TrySetCamera(_eltador, in parameters, transitionFlags);
    }

    public ProjectionModes? GetOverwrittenProjectionMode()
    {
        lock (_sync)
        {
            if (_orthoWindow is not null)
            {
                return ProjectionModes.Orthographic;
            }

            if (_twoPoint is { } twoPoint)
            {
                return twoPoint ? ProjectionModes.TwoPoint : ProjectionModes.Perspective;
            }

            return _fieldOfView is not null ? ProjectionModes.Perspective : null;
        }
    }
}

/// <summary>The renderer camera's projection, read from and written to the renderer's camera.</summary>
public sealed class HostCameraProjectionState : HostObservableState, IEltadorCameraProjectionState
{
    private readonly IEltadorInstance _eltador;
    private ProjectionModes _last = ProjectionModes.Perspective;

    public HostCameraProjectionState(IEltadorInstance eltador, IRendererCameraObserver cameraObserver)
    {
        _eltador = eltador;
        cameraObserver.CameraParamsChanged += (_, e) => Update(ToMode(e.CameraParams));
    }

    public bool IsInOrthographicMode => GetProjectionMode() == ProjectionModes.Orthographic;
    public bool IsInTwoPointMode => GetProjectionMode() == ProjectionModes.TwoPoint;
    public bool IsInPerspectiveMode => GetProjectionMode() == ProjectionModes.Perspective;

    public ProjectionModes GetProjectionMode()
        => HostRendererAccess.TryGetCamera(_eltador, out var camera) ? ToMode(camera) : _last;

    public void SetToProjectionMode(ProjectionModes projectionMode)
    {
        if (!HostRendererAccess.TryGetCamera(_eltador, out var camera))
        {
            throw new InvalidOperationException("The renderer is not running.");
        }

        switch (projectionMode)
        {
            case ProjectionModes.Orthographic:
                camera.ProjectionType = EltadorAPI.ProjectionType.Orthographic;
                if (!camera.ActiveFields.HasFlag(EltadorAPI.CameraFlags.Camera_OrthoWindow))
                {
                    camera.OrthoWindow = new vec4(-5, 5, -5, 5);
                }

                break;
            case ProjectionModes.TwoPoint:
                camera.ProjectionType = EltadorAPI.ProjectionType.Mono;
                camera.TwoPoint = true;
                break;
            case ProjectionModes.Perspective:
                camera.ProjectionType = EltadorAPI.ProjectionType.Mono;
                camera.TwoPoint = false;
                break;
            default:
                throw new NotSupportedException($"The renderer window does not switch to {projectionMode}.");
        }

        HostRendererAccess.TrySetCamera(_eltador, in camera, CameraTransitionFlags.Instant);
        Update(projectionMode);
    }

    private static ProjectionModes ToMode(EltadorAPI.CameraParams camera) => camera.ProjectionType switch
    {
        EltadorAPI.ProjectionType.Orthographic => ProjectionModes.Orthographic,
        EltadorAPI.ProjectionType.Fisheye => ProjectionModes.Panorama,
        _ => camera.TwoPoint ? ProjectionModes.TwoPoint : ProjectionModes.Perspective,
    };

    private void Update(ProjectionModes mode)
    {
        if (mode == _last)
        {
            return;
        }

        _last = mode;
        Raise(nameof(IsInOrthographicMode));
        Raise(nameof(IsInTwoPointMode));
        Raise(nameof(IsInPerspectiveMode));
    }
}

/// <summary>
/// Sends the CAD sun and time to the renderer. While live updates are off, a change is only kept
/// (and sent when the caller says to ignore the live-update state).
/// </summary>
public sealed class HostSunSettingsUpdater : ISunSettingsUpdater
{
    private readonly IEltadorInstance _eltador;
    private readonly ILiveUpdatesState _liveUpdatesState;
    private readonly object _sync = new();
    private CadSunPosition _sent = new Eltador.Cad.Views.ExplicitSunPosition();

    public HostSunSettingsUpdater(IEltadorInstance eltador, ILiveUpdatesState liveUpdatesState)
    {
        _eltador = eltador;
        _liveUpdatesState = liveUpdatesState;
    }

    public void SendCadSunPosition(CadSunPosition sunPosition, bool ignoreLiveUpdateState = false)
    {
        ArgumentNullException.ThrowIfNull(sunPosition);
        if (!ignoreLiveUpdateState && !_liveUpdatesState.LiveUpdatesEnabled)
        {
            return;
        }

        var settings = SunPositionConverter.ToSunAndLocationSettings(sunPosition);
        if (HostRendererAccess.TrySetDate(_eltador, settings.ToTimeData()))
        {
            lock (_sync) _sent = sunPosition;
        }
    }

    public CadSunPosition GetSentCadSunPosition()
    {
        lock (_sync) return _sent;
    }

    public void SendSunAndLocation(SunAndLocationSettings sunPosition, bool ignoreLiveUpdateState = false)
    {
        ArgumentNullException.ThrowIfNull(sunPosition);
        SendTimeData(sunPosition.ToTimeData(), ignoreLiveUpdateState);
    }

    public void SendTimeData(EltadorAPI.TimeData timeData, bool ignoreLiveUpdateState = false)
    {
        if (!ignoreLiveUpdateState && !_liveUpdatesState.LiveUpdatesEnabled)
        {
            return;
        }

        if (HostRendererAccess.TrySetDate(_eltador, timeData))
        {
            lock (_sync) _sent = SunPositionConverter.FromTimeData(timeData);
        }
    }
}

/// <summary>What the viewport shows now: its document, the renderer's camera and the sun last sent.</summary>
public sealed class HostViewportSnapshotProvider : IViewportSnapshotProvider
{
    private readonly IEltadorInstance _eltador;
    private readonly IViewportContextProvider _viewportContextProvider;
    private readonly ISunSettingsUpdater _sunSettingsUpdater;

    public HostViewportSnapshotProvider(IEltadorInstance eltador, IViewportContextProvider viewportContextProvider, ISunSettingsUpdater sunSettingsUpdater)
    {
        _eltador = eltador;
        _viewportContextProvider = viewportContextProvider;
        _sunSettingsUpdater = sunSettingsUpdater;
    }

    public ViewportSnapshot CaptureCurrentViewport()
    {
        var document = _viewportContextProvider.Context?.Document
                       ?? throw new InvalidOperationException("The viewport shows no document.");
        if (!HostRendererAccess.TryGetCamera(_eltador, out var camera))
        {
            throw new InvalidOperationException("The renderer's camera cannot be read (is it running?).");
        }

        CadSunPosition sun = _sunSettingsUpdater.GetSentCadSunPosition();
        if (HostRendererAccess.TryGetDate(_eltador, out var date))
        {
            try
            {
                sun = SunPositionConverter.FromTimeData(date);
            }
            catch (ArgumentOutOfRangeException)
            {
                // The renderer has no sun of its own yet (no sun mode set): the sun last sent stands.
            }
        }
        return new ViewportSnapshot(document, CameraConverter.FromCameraParams(camera), sun);
    }
}

/// <summary>
/// Watches the renderer's camera (or date) by reading it at an interval and raising the event when
/// it changed; the host can also report a change at once with <c>Refresh</c>.
/// </summary>
public abstract class HostRendererPollingObserver<T> : IDisposable where T : struct
{
    private readonly Timer _timer;
    private readonly object _sync = new();
    private T? _last;

    protected HostRendererPollingObserver(TimeSpan interval)
    {
        _timer = new Timer(_ => Refresh(), null, interval, interval);
    }

    protected abstract bool TryRead(out T value);

    protected abstract void OnChanged(T value);

    public void Refresh()
    {
        if (!TryRead(out var value))
        {
            return;
        }

        lock (_sync)
        {
            if (_last is { } last && EqualityComparer<T>.Default.Equals(last, value))
            {
                return;
            }

            _last = value;
        }

        OnChanged(value);
    }

    public void Dispose() => _timer.Dispose();
}

public sealed class HostRendererCameraObserver : HostRendererPollingObserver<EltadorAPI.CameraParams>, IRendererCameraObserver
{
    private readonly IEltadorInstance _eltador;

    public HostRendererCameraObserver(IEltadorInstance eltador, TimeSpan interval)
        : base(interval)
    {
        _eltador = eltador;
    }

    public event EventHandler<CameraParamsChangedEventArgs>? CameraParamsChanged;

    protected override bool TryRead(out EltadorAPI.CameraParams value) => HostRendererAccess.TryGetCamera(_eltador, out value);

    protected override void OnChanged(EltadorAPI.CameraParams value) => CameraParamsChanged?.Invoke(this, new CameraParamsChangedEventArgs(value));
}

public sealed class HostRendererSunAndLocationObserver : HostRendererPollingObserver<EltadorAPI.TimeData>, IRendererSunAndLocationObserver
{
    private readonly IEltadorInstance _eltador;

    public HostRendererSunAndLocationObserver(IEltadorInstance eltador, TimeSpan interval)
        : base(interval)
    {
        _eltador = eltador;
    }

    public event EventHandler<DateParamsChangedEventArgs>? DateParamsChanged;

    protected override bool TryRead(out EltadorAPI.TimeData value) => HostRendererAccess.TryGetDate(_eltador, out value);

    protected override void OnChanged(EltadorAPI.TimeData value) => DateParamsChanged?.Invoke(this, new DateParamsChangedEventArgs(value));
}
