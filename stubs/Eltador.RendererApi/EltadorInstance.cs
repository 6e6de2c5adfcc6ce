// Stand-in for the renderer (Eltador.RendererApi): the renderer instance. There is no engine; Start/Stop switch the running
// state and raise the events, and every API keeps what it is sent in EltadorRendererState, so that the code's effect can be
// read back. User input in the viewport is started by the Simulate* calls of EltadorRendererState.
using System.Runtime.CompilerServices;

namespace Eltador.RendererApi;

public class EltadorInstance : IEltadorInstance
{
    private readonly object _gate = new();
    private readonly List<WeakReference<object>> _startedSubscribers = [];
    private readonly List<WeakReference<object>> _stoppedSubscribers = [];
    private readonly ConditionalWeakTable<object, List<EventHandler>> _startedHandlers = new();
    private readonly ConditionalWeakTable<object, List<EventHandler>> _stoppedHandlers = new();

    public EltadorInstance()
        : this(new StartupParameters())
    {
    }

    public EltadorInstance(StartupParameters startupParameters)
    {
        StartupParameters = startupParameters;
        State = new EltadorRendererState(this);
    }

    /// <summary>A renderer instance on the given native interface, logging through the given logger.</summary>
    public EltadorInstance(EltadorNativeApi nativeApi, IRendererLogger? rendererLogger)
        : this(new StartupParameters())
    {
        NativeApi = nativeApi;
        RendererLogger = rendererLogger;
    }

    public EltadorNativeApi? NativeApi { get; }
    public IRendererLogger? RendererLogger { get; }
    public bool IsHeadless { get; private set; }

    /// <summary>Everything the renderer was sent, for reading back.</summary>
    public EltadorRendererState State { get; }

    public bool IsRunning { get; private set; }

    public StartupParameters? StartupParameters { get; private set; }

    public event EventHandler? EltadorStarted;
    public event EventHandler? EltadorStopped;
    public event EventHandler<RendererErrorEventArgs>? OnRendererError;

    /// <summary>Starts the renderer: from now on the APIs are available.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (IsRunning)
                return;
            IsRunning = true;
        }

        EltadorStarted?.Invoke(this, EventArgs.Empty);
        Raise(_startedSubscribers, _startedHandlers);
    }

    /// <summary>Starts the renderer without a window (for offscreen captures); the pre-init commands run first.</summary>
    public void StartHeadless(StartupParameters startupParameters)
    {
        StartupParameters = startupParameters;
        IsHeadless = true;
        foreach (var command in startupParameters.PreInitCommands)
            State.ExecuteConsoleCommand(command, false);
        Start();
    }

    /// <summary>Stops the renderer; the world it held is gone.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (!IsRunning)
                return;
            IsRunning = false;
        }

        State.Reset();
        EltadorStopped?.Invoke(this, EventArgs.Empty);
        Raise(_stoppedSubscribers, _stoppedHandlers);
    }

    /// <summary>Reports a renderer error to the listeners; a fatal one stops the renderer.</summary>
    public void ReportError(string errorState, bool shouldCloseRenderer)
    {
        OnRendererError?.Invoke(this, new RendererErrorEventArgs(errorState, shouldCloseRenderer));
        if (shouldCloseRenderer)
            Stop();
    }

    public IEltadorApiScope BeginApiScope() => new EltadorApiScope(this);

    public void AddStartedWeakEventHandler(EventHandler handler, object subscriber) =>
        AddWeak(_startedSubscribers, _startedHandlers, handler, subscriber);

    public void AddStoppedWeakEventHandler(EventHandler handler, object subscriber) =>
        AddWeak(_stoppedSubscribers, _stoppedHandlers, handler, subscriber);

    private void AddWeak(List<WeakReference<object>> subscribers, ConditionalWeakTable<object, List<EventHandler>> handlers,
        EventHandler handler, object subscriber)
    {
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(subscriber);
        lock (_gate)
        {
            var list = handlers.GetOrCreateValue(subscriber);
            if (list.Count == 0)
                subscribers.Add(new WeakReference<object>(subscriber));
            list.Add(handler);
        }
    }

    private void Raise(List<WeakReference<object>> subscribers, ConditionalWeakTable<object, List<EventHandler>> handlers)
    {
        List<EventHandler> toCall = [];
        lock (_gate)
        {
            subscribers.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var weak in subscribers)
            {
                if (weak.TryGetTarget(out var subscriber) && handlers.TryGetValue(subscriber, out var list))
                    toCall.AddRange(list);
            }
        }

        foreach (var handler in toCall)
            handler(this, EventArgs.Empty);
    }
}

/// <summary>One API scope: hands out the APIs while the renderer runs (the utilities API always).</summary>
internal sealed class EltadorApiScope : IEltadorApiScope
{
    private readonly EltadorInstance _instance;
    private bool _disposed;

    public EltadorApiScope(EltadorInstance instance) => _instance = instance;

    private bool TryGet<T>(out T api) where T : class
    {
        if (!_disposed && _instance.IsRunning && _instance.State is T state)
        {
            api = state;
            return true;
        }

        api = null!;
        return false;
    }

    public bool TryGetWorldApi(out IEltadorWorldApi worldApi) => TryGet(out worldApi);
    public bool TryGetEntityGroupApi(out IEltadorEntityGroupApi entityGroupApi) => TryGet(out entityGroupApi);
    public bool TryGetPlaceholderApi(out IEltadorPlaceholderApi placeholderApi) => TryGet(out placeholderApi);
    public bool TryGetCaptureApi(out IEltadorCaptureApi captureApi) => TryGet(out captureApi);
    public bool TryGetVideoEditorApi(out IEltadorVideoEditorApi videoEditorApi) => TryGet(out videoEditorApi);
    public bool TryGetCameraApi(out IEltadorCameraApi cameraApi) => TryGet(out cameraApi);
    public bool TryGetInteractionApi(out IEltadorInteractionApi interactionApi) => TryGet(out interactionApi);
    public bool TryGetSettingsApi(out IEltadorSettingsApi settingsApi) => TryGet(out settingsApi);
    public bool TryGetAnnotationApi(out IEltadorAnnotationApi annotationApi) => TryGet(out annotationApi);
    public bool TryGetSunAndLocationApi(out IEltadorSunAndLocationApi sunAndLocationApi) => TryGet(out sunAndLocationApi);
    public bool TryGetBuildingPerformanceApi(out IEltadorBuildingPerformanceApi buildingPerformanceApi) => TryGet(out buildingPerformanceApi);
    public bool TryGetSelectionApi(out IEltadorSelectionApi selectionApi) => TryGet(out selectionApi);
    public bool TryGetRpcApi(out IEltadorRpcApi rpcApi) => TryGet(out rpcApi);
    public bool TryGetHeadlessApi(out IEltadorHeadlessApi headlessApi) => TryGet(out headlessApi);
    public bool TryGetIntersectionQueryApi(out IEltadorIntersectionQueryApi intersectionQueryApi) => TryGet(out intersectionQueryApi);
    public bool TryGetUpdateIndicatorApi(out IEltadorUpdateIndicatorApi updateIndicatorApi) => TryGet(out updateIndicatorApi);
    public bool TryGetFootprintImageApi(out IEltadorFootprintImageApi footprintImageApi) => TryGet(out footprintImageApi);
    public bool TryGetViewsApi(out IEltadorViewsApi viewsApi) => TryGet(out viewsApi);

    public IEltadorUtilitiesApi GetUtilitiesApi()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _instance.State;
    }

    public void Dispose() => _disposed = true;
}
