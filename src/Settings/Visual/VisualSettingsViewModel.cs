using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Eltador.EltadorSettings;
using Eltador.Renderer;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.ViewManagement;

namespace Eltador.ViewModels.Settings.Visual;

/// <summary>
/// Provides access to all visual settings
/// </summary>
public class VisualSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Weak handler registrations below keep this view model collectable while the manager and
    /// capture state outlive it.
    /// </summary>
    private readonly VisualSettingsManager _visualSettingsManager;
    private readonly IApiCaptureState _apiCaptureState;
    private readonly IViewExportManager _viewExportManager;
    private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
    private readonly IShutdownManager _shutdownManager;
    private readonly ILogger _logger;
    private readonly IDispatcher _dispatcher;

    /// <summary>
    /// Initializes a new instance of the <see cref="VisualSettingsViewModel"/> class.
    /// </summary>
    public VisualSettingsViewModel(VisualSettingsManager visualSettingsManager,
        IDispatcher dispatcher,
        IApiCaptureState apiCaptureState,
        IViewExportManager viewExportManager,
        RenderingSettingsViewModel renderingSettingsViewModel,
        IRendererActiveDocumentObserver rendererActiveDocumentObserver,
        ImageSettingsViewModel imageSettingsViewModel, AtmosphereSettingsViewModel atmosphereSettingsViewModel,
        SkySettingsViewModel skySettingsViewModel,
        CaptureSettingsViewModel captureSettingsViewModel,
        IShutdownManager shutdownManager,
        ILogger logger)
    {
        _visualSettingsManager = visualSettingsManager;
        // Only ActivePreset changes matter here; every other manager property change is ignored.
        PropertyChangedWeakEventManager.AddHandler(_visualSettingsManager, VisualSettingsManager_OnPropertyChanged, this);
        _dispatcher = dispatcher;
        RenderingSettingsViewModel = renderingSettingsViewModel;
        _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
        ImageSettingsViewModel = imageSettingsViewModel;
        AtmosphereSettingsViewModel = atmosphereSettingsViewModel;
        SkySettingsViewModel = skySettingsViewModel;
        CaptureSettingsViewModel = captureSettingsViewModel;
        _shutdownManager = shutdownManager;
        _logger = logger;

        _apiCaptureState = apiCaptureState;
        _viewExportManager = viewExportManager;

        // Both sources feed IsEnabled, and their events may arrive off the UI thread, so the
        // handler marshals through the dispatcher.
        PropertyChangedWeakEventManager.AddHandler(_apiCaptureState, EnableDependency_OnPropertyChanged, this, nameof(_apiCaptureState.State));
        PropertyChangedWeakEventManager.AddHandler(_viewExportManager, EnableDependency_OnPropertyChanged, this, nameof(_viewExportManager.IsExportInProgress));
    }

    private void VisualSettingsManager_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if(e.PropertyName == nameof(_visualSettingsManager.ActivePreset))
        {
            RaisePropertyChanged(nameof(ActivePresetName));
        }
    }

    /// <summary>
    /// Posted asynchronously rather than raised inline, so bindings read IsEnabled on the
    /// dispatcher thread.
    /// </summary>
    private void EnableDependency_OnPropertyChanged(object sender, EventArgs e)
        => _dispatcher.InvokeAsync(() => RaisePropertyChanged(nameof(IsEnabled)));

    /// <summary>
    /// Saves the settings
    /// </summary>
    public async Task SaveSettingsAsync()
    {
        // The keep-alive scope spans the whole method, including the awaited save, so shutdown
        // waits for an in-flight write.
        using var keepAlive = _shutdownManager.BeginKeepAliveScope($"{nameof(VisualSettingsViewModel)}.{nameof(SaveSettingsAsync)}");
        // do nothing if the settings have not been changed
        if(!_visualSettingsManager.HasUnsavedChanges)
        {
            return;
        }

        // A missing document is logged as a warning, while a document that cannot hold embedded
        // data is an expected case and only logged at debug level.
        if(_rendererActiveDocumentObserver.Source is null)
        {
            _logger.LogWarning("Could not save visual settings: renderer has no document.");
            return;
        }

        if(!_rendererActiveDocumentObserver.Source.SupportsEmbeddedData)
        {
            _logger.LogDebug("Could not save visual settings: document is not writeable.");
            return;
        }
        // Reached only when there are unsaved changes and the active document accepts embedded
        // data.
        await _visualSettingsManager.SaveVisualSettingsIntoActivePresetAsync();
    }

    /// <summary>
    /// Returns whether the visual settings can be edited or not.
    /// </summary>
    public bool IsEnabled => _apiCaptureState.IsAvailable && !_viewExportManager.IsExportInProgress;

    /// <summary>
    /// Gets the rendering <see cref="ViewModel"/> settings.
    /// </summary>
    public RenderingSettingsViewModel RenderingSettingsViewModel { get; }

    /// <summary>
    /// Gets the image <see cref="ViewModel"/> settings.
    /// </summary>
    public ImageSettingsViewModel ImageSettingsViewModel { get; }

    /// <summary>
    /// Gets the atmosphere <see cref="ViewModel"/> settings.
    /// </summary>
    public AtmosphereSettingsViewModel AtmosphereSettingsViewModel { get; }

    /// <summary>
    /// Gets the sky <see cref="ViewModel"/> settings.
    /// </summary>
    public SkySettingsViewModel SkySettingsViewModel { get; }

    /// <summary>
    /// Gets the capture <see cref="ViewModel"/> settings
    /// </summary>
    public CaptureSettingsViewModel CaptureSettingsViewModel { get; }

    /// <summary>
    /// Gets the name of the active visual settings preset.
    /// </summary>
    public string ActivePresetName => _visualSettingsManager.ActivePreset.Name;
}
