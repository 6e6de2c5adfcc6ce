using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Autofac;
using Eltador.EltadorSettings;
using Eltador.LoggingNet;
using Eltador.Renderer;
using Eltador.ViewManagement;

namespace Eltador.ViewModels
{
    /// <summary>
    /// Provides access to <see cref="VisualSettingsManager" />, interfacing with the UI.
    /// </summary>
    public class VisualSettingsViewModel : ObservableObject
    {
        #region managers

        /// <summary>
        /// The manager which is controlling the visual settings.
        /// </summary>
        private readonly VisualSettingsManager _visualSettingsManager;

        /// <summary>
        /// The manager which is responsible for command queue system handling.
        /// </summary>
        private readonly IApiCaptureState _apiCaptureState;


        /// <summary>
        /// The utility for handling the view export state.
        /// </summary>
        private readonly IViewExportManager _viewExportManager;
       
        /// <summary>
        /// The manager storing the current document
        /// </summary>
        private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;

        /// <summary>
        /// The manager controlling the shutdown process.
        /// </summary>
        private readonly IShutdownManager _shutdownManager;

        /// <summary>
        /// Logger and dispatcher carry no summaries; the dispatcher is used to raise IsEnabled from
        /// state events.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IDispatcher _dispatcher;

        #endregion

        /// <summary>
        /// Gets whether this instance is enabled.
        /// </summary>
        public bool IsEnabled => _apiCaptureState.IsAvailable && !_viewExportManager.IsExportInProgress;
        

        #region submodels

        /// <summary>
        /// Gets the view model for access to rendering settings.
        /// </summary>
        public RenderingSettingsViewModel RenderingSettingsViewModel { get; }

        /// <summary>
        /// Gets the view model for access to image settings.
        /// </summary>
        public ImageSettingsViewModel ImageSettingsViewModel { get; }

        /// <summary>
        /// Gets the view model for access to atmosphere settings.
        /// </summary>
        public AtmosphereSettingsViewModel AtmosphereSettingsViewModel { get; }

        /// <summary>
        /// Gets the view model for access to sky settings.
        /// </summary>
        public SkySettingsViewModel SkySettingsViewModel { get; }

        /// <summary>
        /// Gets the view model to access the capture settings like resolution and crops.
        /// </summary>
        public CaptureSettingsViewModel CaptureSettingsViewModel { get; }

        #endregion

        /// <summary>
        /// Gets the name of the active visual settings preset.
        /// </summary>
        public string ActivePresetName => _visualSettingsManager.ActivePreset.Name;

        /// <summary>
        /// Initializes a new instance of the <see cref="VisualSettingsViewModel" /> class.
        /// </summary>
        /// <param name="visualSettingsManager">The manager controlling the visual settings.</param>
        /// <param name="dispatcher">The dispatcher.</param>
        /// <param name="apiCaptureState">The manager which is responsible for command queue system handling.</param>
        /// <param name="viewExportManager">The utility for handling the export state of the view.</param>
        /// <param name="renderingSettingsViewModel">The view model containing rendering settings.</param>
        /// <param name="rendererActiveDocumentObserver">The observer for knowing active document of the renderer</param>
        /// <param name="imageSettingsViewModel">The view model containing image settings.</param>
        /// <param name="atmosphereSettingsViewModel">The view model containing atmosphere settings.</param>
        /// <param name="skySettingsViewModel">The manager containing sky settings.</param>
        /// <param name="captureSettingsViewModel">The view model containing the settings about the current capture resolution and crops.</param>
        /// <param name="shutdownManager">The manager controlling the shutdown process.</param>
        /// <param name="logger">logger</param>
        public VisualSettingsViewModel(
            VisualSettingsManager visualSettingsManager,
            IDispatcher dispatcher,
            IApiCaptureState apiCaptureState,
            IViewExportManager viewExportManager,
            RenderingSettingsViewModel renderingSettingsViewModel,
            IRendererActiveDocumentObserver rendererActiveDocumentObserver,
            ImageSettingsViewModel imageSettingsViewModel,
            AtmosphereSettingsViewModel atmosphereSettingsViewModel,
            SkySettingsViewModel skySettingsViewModel,
            CaptureSettingsViewModel captureSettingsViewModel, IShutdownManager shutdownManager, ILogger logger)
        {
            _visualSettingsManager = visualSettingsManager;
            // Weak subscription, so the manager does not keep this view model alive; it only
            // listens for preset switches.
            PropertyChangedWeakEventManager.AddHandler(_visualSettingsManager, VisualSettingsManager_OnPropertyChanged, this);
            _dispatcher = dispatcher;

            // submodels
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
            // Filtered to the State and IsExportInProgress properties, the only changes that can
            // alter IsEnabled.
            PropertyChangedWeakEventManager.AddHandler(_apiCaptureState, EnableDependency_OnPropertyChanged, this, nameof(_apiCaptureState.State));
            PropertyChangedWeakEventManager.AddHandler(_viewExportManager, EnableDependency_OnPropertyChanged, this, nameof(_viewExportManager.IsExportInProgress));
        }

        private void VisualSettingsManager_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a preset switch changes the shown name; other manager changes are ignored.
            if (e.PropertyName == nameof(VisualSettingsManager.ActivePreset))
            {
                RaisePropertyChanged(nameof(ActivePresetName));
            }
        }

        private void EnableDependency_OnPropertyChanged(object sender, EventArgs e)
        {
            // Events may come from off the UI thread, so the notification is posted through the
            // dispatcher. The task is discarded on purpose: fire and forget.
            _ = _dispatcher.InvokeAsync(() => { RaisePropertyChanged(nameof(IsEnabled)); });
        }

        /// <summary>
        /// Saves the settings asynchronous.
        /// </summary>
        public async Task SaveSettingsAsync()
        {
            using IDisposable keepAlive = _shutdownManager.BeginKeepAliveScope($"{nameof(VisualSettingsViewModel)}.{nameof(SaveSettingsAsync)}");
            // The keep-alive scope is opened before these early exits, and it is disposed on every
            // return path, including after the awaited save.
            if (!_visualSettingsManager.HasUnsavedChanges)
            {
               return; //nothing to save
            }

            // No document means there is nowhere to embed the preset; it is logged as a warning
            // and unsaved changes stay pending.
            if (_rendererActiveDocumentObserver.Source == null)
            {
                _logger.LogWarning($"Could not save visual settings: renderer has no document.");
                return;
            }
            // Documents without embedded data support are skipped quietly, at debug level only.
            if (!_rendererActiveDocumentObserver.Source.SupportsEmbeddedData)
            {
                _logger.LogDebug($"Could not save visual settings: document is not writeable.");
                return;
            }

            // Awaited inside the keep-alive scope, so shutdown waits for the write to finish.
            await _visualSettingsManager.SaveVisualSettingsIntoActivePresetAsync();
        }
        
    }
}
