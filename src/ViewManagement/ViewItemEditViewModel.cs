/*
 * Holds the editable state of one saved view, or of a view about to be created, while the user
 * changes it: its name, favorite flag, linked visual and light presets, camera pose and sun
 * direction. The constructors read the starting camera and sun from the renderer API, or from the
 * host view's camera for existing views, and keep them as the baseline for change tracking and
 * reset. Renderer events update the view model through the dispatcher, and edits to the angle or
 * position properties are pushed back to the renderer. A queued background check then works out
 * the projection-mode and locked-property errors shown to the user. Name validation, range checks
 * and dirty flags decide whether saving is allowed, and Dispose undoes every event subscription
 * and the renderer reporting interval.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Eltador.BasicTypes;
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.Views;
using Eltador.ExtensionMethods;
using Eltador.Localization;
using Eltador.RendererApi;
using Eltador.ViewModels.LightManagement;
using Eltador.ViewModels.Renderer;
using GlmSharp;
using GlmSharp.Swizzle;
using EltadorAPI = Eltador.RendererApi.EltadorAPI;

namespace Eltador.ViewModels.ViewManagement
{
    public class ViewItemEditViewModel : ObservableObject, IDisposable, INotifyDataErrorInfo
    {
        /// <summary>
        /// Its AllPresets and ActivePreset notifications are observed, so the preset list and, for
        /// new views, the linked visual preset follow the manager.
        /// </summary>
        private readonly EltadorSettings.VisualSettingsManager _visualSettingsManager;
        private readonly EltadorSettings.ObservableSettingsData _settingsData;
        /// <summary>
        /// Each renderer call opens a fresh API scope from this instance and disposes it right
        /// after use.
        /// </summary>
        private readonly IEltadorInstance _eltador;
        private readonly IRendererCameraObserver _rendererCameraObserver;
        private readonly IEltadorCameraProjectionState _cameraProjectionState;
        private readonly IRendererSunAndLocationObserver _rendererSunAndLocationObserver;
        private readonly IDispatcher _dispatcher;
        private readonly ICameraSyncState _cameraSyncState;
        private readonly ICadEnvironment _cadEnvironment;
        private readonly IEltadorViewDataManager _eltadorViewdataManager;
        private readonly ICadViews _cadViews;
        private readonly IDataValidator _dataValidator;
        private readonly ILogger _logger;
        private readonly ILightManagement _lightManagement;
        /// <summary>
        /// Stays false until the end of a public constructor, so property changes made during
        /// construction cannot queue an error check before the starting camera state is known.
        /// </summary>
        private readonly bool _initialized;
        /// <summary>
        /// Already completed for new views; for existing views it finishes once the host view's
        /// camera has been read into _initialCameraDefinition, and error checks and camera reset
        /// await it before comparing against that baseline.
        /// </summary>
        private readonly Task _extractInitialCameraStateTask;

        /// <summary>
        /// Baseline for change detection and reset; null until a camera could be read, and while
        /// null no camera change is reported and reset does nothing.
        /// </summary>
        private CameraDefinition? _initialCameraDefinition;
        /// <summary>
        /// A field of a mutable struct, so its properties can be assigned one by one in place as
        /// renderer updates arrive with only some fields set.
        /// </summary>
        private CameraDefinition _currentCameraDefinition;
        /// <summary>
        /// OrthoWindow is only meaningful in orthographic mode; perspective definitions keep it at
        /// zero so comparisons between two perspective cameras ignore it.
        /// </summary>
        private struct CameraDefinition
        {
            public vec3 Position { get; set; }
            public quat Orientation { get; set; }
            public vec4 OrthoWindow { get; set; }
            public ProjectionModes ProjectionMode { get; set; }
        }
        /// <summary>
        /// Readonly, so only the constructors set it; for existing views a sun position stored with
        /// the view replaces the one read from the renderer.
        /// </summary>
        private readonly EltadorAPI.TimeData? _initialSunPosition;
        private EltadorAPI.TimeData _currentSunPosition;
        /// <summary>
        /// Set while renderer-reported sun data is copied into the angle properties, so
        /// UpdateRendererSunPosition does not send the same values straight back.
        /// </summary>
        private bool _isUpdatingViewModelSunPosition;
        /// <summary>
        /// The last queued error-state check; a new one is only started once it has completed.
        /// </summary>
        private Task? _updateErrorStateTask;
        /// <summary>
        /// Last answer of the asynchronous host name check, kept so GetErrors can report it and so
        /// an unchanged answer raises no new error notification.
        /// </summary>
        private ViewNameValidationResult? _viewNameValidationResult;
        private bool _viewErrorBlocksAllInput;
        private bool _showCameraError;
        private bool _showTimeOfDayError;
        private IEnumerable<ViewError>? _errorItems;
        private ViewErrorType _viewErrorType;                
        /// <summary>
        /// Set only through SetBlockedSaveState, by the projection-mode checks in
        /// QueueUpdateErrorStates.
        /// </summary>
        private bool _projectionConflictBlocksSave;
        
        /// <summary>
        /// True only when no light preset is linked and light management offers none to pick.
        /// </summary>
        public bool NoLightPresets => LinkedLightPreset == null && LightPresets.Count == 0;
        public bool ShowNoLightPresetSelectedInfoText => LinkedLightPreset == null;

        public ICommand ResetCameraCommand { get; }
        public ICommand ResetSunPositionCommand { get; }

        /// <summary>
        /// Creation of new views. Doesn't initialize all properties, defaults to save settings.
        /// </summary>
        public ViewItemEditViewModel(ICadDocument document, string name, IEnumerable<string> viewNamesForValidation,
                                     EltadorSettings.VisualSettingsManager visualSettingsManager, EltadorSettings.ISettingsDataProvider settingsDataProvider,
                                     IEltadorInstance eltadorInstance, IRendererCameraObserver rendererCameraObserver, IRendererSunAndLocationObserver rendererSunAndLocationObserver, 
                                     IEltadorCameraProjectionState cameraProjectionState, ICameraSyncState cameraSyncState,
                                     Eltador.Cad.ICadEnvironment cadEnvironment, IEltadorViewDataManager eltadorViewdataManager, IDispatcher dispatcher, ICadViews cadViews, IDataValidator dataValidator, ILogger logger,
                                     ILightManagement lightManagement
            )
            : this(document, name, visualSettingsManager, settingsDataProvider, eltadorInstance, rendererCameraObserver, rendererSunAndLocationObserver, cameraProjectionState, cameraSyncState, cadEnvironment, eltadorViewdataManager, dispatcher, cadViews, dataValidator, logger, lightManagement)
        {
            // The new view starts linked to whichever visual preset is active; this marks the item
            // as changed, which is intended since a new item is unsaved anyway.
            LinkedVisualPreset = _visualSettingsManager.ActivePreset;

            ViewNamesForValidation = viewNamesForValidation;

            // Get initial camera position, orientation and projection mode
            using (IEltadorApiScope scope  = _eltador.BeginApiScope())
            {
                // For a new view the baseline is the renderer's current camera; a camera without a
                // readable projection mode is treated as perspective.
                if (scope.TryGetCameraApi(out IEltadorCameraApi cameraApi))
                {
                    if (cameraApi.GetCamera(out var cameraParams) == EltadorResult.Success)
                    {
                        if (!CameraParamsExtensions.TryGetProjectionMode(cameraParams, out var projectionMode))
                            projectionMode = ProjectionModes.Perspective;

                        _initialCameraDefinition = new CameraDefinition { Position = cameraParams.Position, Orientation = cameraParams.Orientation, OrthoWindow = cameraParams.OrthoWindow, ProjectionMode = projectionMode };
                    }
                }
                // Set inside the scope and only after the baseline is assigned, so later error
                // checks can compare against it.
                _initialized = true;
            }
        }

        /// <summary>
        /// Edit existing views based on their settings files.
        /// </summary>
        public ViewItemEditViewModel(ViewItemViewModel view, IEnumerable<string> allViewNames,
                                     EltadorSettings.VisualSettingsManager visualSettingsManager, EltadorSettings.ISettingsDataProvider settingsDataProvider,
                                     IEltadorInstance eltadorInstance, IRendererCameraObserver rendererCameraObserver, IRendererSunAndLocationObserver rendererSunAndLocationObserver, 
                                     IEltadorCameraProjectionState cameraProjectionState, ICameraSyncState cameraSyncState, Eltador.Cad.ICadEnvironment cadEnvironment,
                                     IEltadorViewDataManager eltadorViewdataManager, IDispatcher dispatcher, ICadViews cadViews, IDataValidator dataValidator, ILogger logger,
                                     ILightManagement lightManagement
                                    )
                                    : this(view.Document, view.Name, visualSettingsManager, settingsDataProvider, eltadorInstance, rendererCameraObserver, rendererSunAndLocationObserver,
                                           cameraProjectionState, cameraSyncState, cadEnvironment, eltadorViewdataManager, dispatcher, cadViews, dataValidator, logger, lightManagement)
        {
            // Setting these properties fires OnPropertyChanged and marks the item dirty; linking
            // the light preset also applies it to light management right away.
            View = view.View;
            IsFavorite = view.IsFavorite;
            LinkedVisualPreset = view.LinkedPreset;
            LinkedLightPreset = view.LinkedLightPreset;
            HasSunPosition = _hasSunPositionInitial = view.HasExplicitSunPosition; // Interior Scene certainly has a sun position in .eltador file
            UpdateAllOtherViewNames(allViewNames);
            // Clears the dirty flags that the assignments above set, so a freshly opened view
            // shows no unsaved changes.
            MarkSaved();
            
            // The host view's camera arrives asynchronously; a cancelled task is neither extracted
            // nor logged, which leaves the baseline unset.
            _extractInitialCameraStateTask = View.GetCameraAsync().ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                    ExtractInitialCameraParams(t);
                else if (t.Exception != null)
                    _logger.LogException(t.Exception);
            });
            
            // A sun position stored with the view overrides the one the shared constructor read
            // from the renderer, for both the baseline and the angle properties.
            if (view.SunPosition is { } sunTimeData)
            {
                // sun position loaded from View
                _initialSunPosition = sunTimeData;
                SetViewModelSunPositionFromTimeData(sunTimeData);
            }
            
            // Reset is offered only when there is a baseline, the camera differs from it, and no
            // camera error is showing.
            ResetCameraCommand = new RelayCommand(_ => ResetCamera(), _ => !ShowCameraError && _initialCameraDefinition.HasValue && _cameraPropertiesHaveChanged);
            ResetSunPositionCommand = new RelayCommand(_ => ResetSunPosition(), _ => _initialSunPosition.HasValue && _sunPositionPropertiesHaveChanged);
            
            // From here on property changes may queue error checks.
            _initialized = true;
        }

        /// <summary>
        /// Converts the host view's camera into the baseline: perspective cameras keep a zero ortho
        /// window and record whether they are two-point, orthogonal cameras keep their window, and
        /// any other camera type leaves the baseline unset. The camera then counts as changed when
        /// its projection kind disagrees with the renderer's current projection state.
        /// </summary>
        private void ExtractInitialCameraParams(Task<Camera> task)
        {
            var camera = task.Result;
            ProjectionModes projectionMode;

            if (camera is PerspectiveCamera perspectiveCamera)
            {
                projectionMode = perspectiveCamera.IsTwoPointPerspective ? ProjectionModes.TwoPointPerspective : ProjectionModes.Perspective;
                _initialCameraDefinition = new CameraDefinition { Position = (vec3)perspectiveCamera.Position, Orientation = (quat)perspectiveCamera.Orientation, ProjectionMode = projectionMode };
            }
            else if (camera is OrthogonalCamera orthographicCamera)
            {
                _initialCameraDefinition = new CameraDefinition { Position = (vec3)orthographicCamera.Position, Orientation = (quat)orthographicCamera.Orientation, OrthoWindow = (vec4)orthographicCamera.OrthoWindow, ProjectionMode = ProjectionModes.Orthographic };
            }

            _cameraPropertiesHaveChanged = !ViewProjectionModeMatchesCameraState(task.Result);

            // May run off the UI thread, so the notification is marshalled through the dispatcher.
            RaisePropertyChangedAsync(nameof(CameraChanged));
            QueueUpdateErrorStates();
        }

        /// <summary>
        /// Shared setup for both public constructors: stores dependencies, subscribes to every
        /// event that Dispose later removes, raises the renderer's camera report rate, and reads
        /// the current camera and sun from the renderer.
        /// </summary>
        private ViewItemEditViewModel(ICadDocument document, string name, EltadorSettings.VisualSettingsManager visualSettingsManager, EltadorSettings.ISettingsDataProvider settingsDataProvider,
                                      IEltadorInstance eltadorInstance, IRendererCameraObserver rendererCameraObserver, IRendererSunAndLocationObserver rendererSunAndLocationObserver, 
                                      IEltadorCameraProjectionState cameraProjectionState, ICameraSyncState cameraSyncState, Eltador.Cad.ICadEnvironment cadEnvironment, IEltadorViewDataManager eltadorViewdataManager, 
                                      IDispatcher dispatcher, ICadViews cadViews, IDataValidator dataValidator, ILogger logger, ILightManagement lightManagement)
        {
            // When importing a Vectorworks Collection View, we ignore the camera and sun position,
            // but still want to show the settings in the UI
            _hasSunPositionInitial = true;
            _hasSunPosition = true;
            
            Document = document;
            _name = InitialName = name;

            // Replaced by the host-camera task in the edit constructor; new views have nothing to
            // wait for.
            _extractInitialCameraStateTask = Task.CompletedTask;

            _visualSettingsManager = visualSettingsManager;
            _lightManagement = lightManagement;
            _settingsData = settingsDataProvider.CurrentSettingsData;
            _eltador = eltadorInstance;
            _rendererCameraObserver = rendererCameraObserver;
            _rendererSunAndLocationObserver = rendererSunAndLocationObserver;
            _cameraProjectionState = cameraProjectionState;
            _cameraSyncState = cameraSyncState;
            _cadEnvironment = cadEnvironment;
            _eltadorViewdataManager = eltadorViewdataManager;
            // Each subscription here has a matching removal in Dispose, so instances that are
            // never disposed stay reachable from these long-lived sources.
            _visualSettingsManager.PropertyChanged += VisualSettingsManager_PropertyChanged;
            _lightManagement.PropertyChanged += LightManagement_PropertyChanged;
            ((INotifyCollectionChanged)_lightManagement.Presets).CollectionChanged += LightManagement_PresetsCollectionChanged;
            _rendererCameraObserver.CameraParamsChanged += OnCameraParamsChanged;
            _rendererSunAndLocationObserver.DateParamsChanged += OnDateParamsChanged;
            _cameraSyncState.PropertyChanged += CameraSyncState_PropertyChanged;
            _dispatcher = dispatcher;
            _cadViews = cadViews;
            _dataValidator = dataValidator;
            _logger = logger;

            // The edit constructor clears this again with MarkSaved.
            _propertiesHaveChanged = true; // new item is always considered to be changed by def.

            // Retrieve initial sun and camera settings
            using (IEltadorApiScope scope = _eltador.BeginApiScope())
            {
                if (scope.TryGetSettingsApi(out IEltadorSettingsApi settingsApi))
                {
                    // Warning: the camera updating may slow down rendering in some conditions - and eventually lead to whiteout in case of very low
                    // rendering speed, so after use it's essential to reset the console command to a high enough value.
                    // Exiting the Eltador plugin should reset the interval to -1 by default.
                    settingsApi.ExecuteConsoleCommand(RendererSettingsCommandHelper.ParseAsCommand("api_cameraHeavyReportInterval", "400"), false);
                }
                // Fills the current camera definition and the position and angle properties; since
                // no baseline exists yet, no camera change is reported.
                if (scope.TryGetCameraApi(out IEltadorCameraApi cameraApi) && cameraApi.GetCamera(out EltadorAPI.CameraParams cameraParams) == EltadorResult.Success)
                {
                    UpdateViewModelState(cameraParams);
                }

                // When a sun date is available it becomes both the baseline and the shown azimuth
                // and altitude.
                if (_initialSunPosition is null && scope.TryGetSunAndLocationApi(out IEltadorSunAndLocationApi sunAndLocationApi) && sunAndLocationApi.GetDate(out EltadorAPI.TimeData timeData) == EltadorResult.Success)
                {
                    //sun position is available, which means there are explicit sun settings. Not the case for Revit/Sketchup, the only way to use implicit sun settings in Vectorworks
                    _initialSunPosition = timeData;
                    SetViewModelSunPositionFromTimeData(timeData);
                }
            }
        }
        /// <summary>
        /// Only views being created have no host view; the attribute lets callers use View without
        /// a null check once IsNew is false.
        /// </summary>
        [MemberNotNullWhen(false, "View")] public bool IsNew => View == null;
        /// <summary>
        /// Both sun flags start true in the shared constructor; existing views overwrite them with
        /// the view's own explicit-sun flag.
        /// </summary>
        private readonly bool _hasSunPositionInitial;
        private bool _hasSunPosition;

        /// <summary>
        /// When true, QueueUpdateErrorStates leaves the current errors untouched.
        /// </summary>
        public bool ViewErrorBlocksAllInput
        {
            get => _viewErrorBlocksAllInput;
            set => SetProperty(ref _viewErrorBlocksAllInput, value);
        }

        /// <summary>
        /// Cleared by every error reset; the sync-conflict branch and locked camera properties set
        /// it again after the reset.
        /// </summary>
        public bool ShowCameraError
        {
            get => _showCameraError;
            private set => SetProperty(ref _showCameraError, value);
        }

        public bool ShowTimeOfDayError
        {
            get => _showTimeOfDayError;
            private set => SetProperty(ref _showTimeOfDayError, value);
        }

        public IEnumerable<ViewError>? ErrorItems 
        {
            get => _errorItems;
            private set => SetProperty(ref _errorItems, value);
        }

        public ViewErrorType ViewErrorType
        {
            get => _viewErrorType;
            private set => SetProperty(ref _viewErrorType, value);
        }

        /// <summary>
        /// Combines validation errors with a projection conflict between camera sync and the linked
        /// preset.
        /// </summary>
        public bool ErrorBlocksSave => HasErrors || _projectionConflictBlocksSave;

        /// <summary>
        /// Recomputed on each read, so listeners are notified explicitly once the baseline arrives
        /// or the preset changes.
        /// </summary>
        public bool HasProjectionModeMismatch => VisualSettingsPresetAndInitialCameraProjectionMismatch();
        
        /// <summary>
        /// Compares the projection mode stored in the linked or active visual preset with the
        /// projection of the view's own camera.
        /// </summary>
        private bool VisualSettingsPresetAndInitialCameraProjectionMismatch()
        {
            // makes no sense for new cameras because the projection mode of the initial camera is not determined yet
            if (IsNew || !_initialCameraDefinition.HasValue)
                return false;
            
            return PresetProjectionMode != _initialCameraDefinition.Value.ProjectionMode;
        }
        
        /// <summary>
        /// Projection mode the preset would apply: the linked preset, else the active one, falling
        /// back to the setting's default when the preset or value cannot be found.
        /// </summary>
        private ProjectionModes PresetProjectionMode
        {
            get
            {
                var mode = new EltadorSettings.Setting.ProjectionMode().DefaultValue;
                var presetId = LinkedVisualPreset?.Id ?? _visualSettingsManager.ActivePreset.Id;
                if (_visualSettingsManager.TryGetPresetSettingsById(presetId, out var settingsData) && settingsData.TryGetValue<EltadorSettings.Setting.ProjectionMode>(out var projectionMode))
                {
                    mode = projectionMode.Value;
                }
                return mode;
            }
        }

        /// <summary>
        /// Also notifies ErrorBlocksSave, since that property is computed from this flag.
        /// </summary>
        private void SetBlockedSaveState(bool saveIsBlocked)
        {
            _projectionConflictBlocksSave = saveIsBlocked;
            RaisePropertyChanged(nameof(ErrorBlocksSave));
        }

        /// <summary>
        /// Wraps a single error in a list and replaces any previous error state.
        /// </summary>
        public void SetErrorState(ViewError error, ViewErrorType type, bool viewErrorBlocksAllInput = false)
        {
            SetErrorState(new List<ViewError> { error }, type, viewErrorBlocksAllInput);
        }

        /// <summary>
        /// Resetting first clears the camera and time-of-day flags, so callers that want them set
        /// must do so after this call.
        /// </summary>
        public void SetErrorState(IEnumerable<ViewError> errors, ViewErrorType type, bool viewErrorBlocksAllInput = false)
        {
            ResetErrorState();
            ErrorItems = errors;
            ViewErrorBlocksAllInput = viewErrorBlocksAllInput;
            ViewErrorType = type;
        }

        /// <summary>
        /// Orders the failed properties by their enum value and maps each to a message; the mapped
        /// sequence is evaluated lazily, so GetErrorMessage runs, and may throw, when ErrorItems is
        /// enumerated.
        /// </summary>
        public void SetErrorState(IEnumerable<ViewProperty> failedProperties)
        {
            failedProperties = failedProperties.OrderBy(fp => fp);
            SetErrorState(failedProperties.Select(p => GetErrorMessage(p)), ViewErrorType.Critical);
            
            // Set after the call above because that call resets both flags.
            ShowCameraError = failedProperties.Any(p => p is ViewProperty.CameraProjectionMode or ViewProperty.CameraView);
            ShowTimeOfDayError = failedProperties.Any(p => p is ViewProperty.SunPosition);
        }

        /// <summary>
        /// Leaves ViewErrorType and the save block untouched; callers reset the save block
        /// separately.
        /// </summary>
        private void ResetErrorState()
        {
            ErrorItems = null;
            ViewErrorBlocksAllInput = false;
            ShowCameraError = false;
            ShowTimeOfDayError = false;
        }

        /// <summary>
        /// Rechecks the error state in the background and applies the outcome on the dispatcher, in
        /// priority order: a blocking error stays, then a sync conflict with the linked preset,
        /// then a preset-versus-camera mismatch hint, then locked properties of an existing view,
        /// and otherwise every error is cleared.
        /// </summary>
        public void QueueUpdateErrorStates()
        {
            // Calls before construction finishes, or while the previous check has not completed,
            // are dropped rather than queued.
            if (!_initialized || _updateErrorStateTask?.IsCompleted == false)
            {
                return;
            }
            
            // The async lambda is passed as an Action, so the stored task completes at its first
            // await and the guard above only covers the part before it.
            _updateErrorStateTask = Task.Run(new Action(async () =>
            {
                if (ViewErrorBlocksAllInput)
                {
                    // blocking error already set, nothing to be done, but emitting UI Actions would cause a flash ...
                    return;
                }
                // validate state of synchronized camera with state of linked camera, and validate state of camera with set projection mode in linked visual preset
                await _extractInitialCameraStateTask;
                RaisePropertyChangedAsync(nameof(HasProjectionModeMismatch)); //initial state of cam may be ready until now, update
                // A conflict here means the renderer is synchronized from the host app with a
                // projection mode that differs from the linked preset's.
                var syncConflictResult = CompareSyncedCameraWithLinkedCameraProjection();
                if (syncConflictResult.HasConflict)
                {
                    // Critical and save-blocking; ShowCameraError is set after SetErrorState
                    // because that call clears it.
                    _dispatcher.InvokeAsync(() =>
                    {
                        var message = string.Format(Localization.ViewManagement.ProjectionModeError_ActiveViewSync_Error_Body,
                                                     syncConflictResult.ViewCameraProjection,
                                                     _cadEnvironment.HostBrandName,
                                                     syncConflictResult.ConflictingCameraProjection);
                        SetErrorState(new ViewError(Localization.ViewManagement.ProjectionModeError_Title, message), ViewErrorType.Critical);
                        SetBlockedSaveState(true);
                        ShowCameraError = true;
                    });
                }
                else if (HasProjectionModeMismatch)
                {
                    // A mismatch between preset and view camera is only a hint and does not block
                    // saving; ResetCamera can resolve it by writing the camera's mode into the
                    // active preset.
                    _dispatcher.InvokeAsync(() =>
                    {
                        var message = string.Format(Localization.ViewManagement.ProjectionModeError_ProjectionModeMismatch, 
                            ProjectionModesExtension.GetModeName(_initialCameraDefinition!.Value.ProjectionMode), 
                            ProjectionModesExtension.GetModeName(PresetProjectionMode));
                        SetErrorState(new ViewError(Localization.ViewManagement.ProjectionModeError_Title, message), ViewErrorType.Hint);
                        SetBlockedSaveState(false);
                    });
                }
                else if (View != null)
                {
                    // Only reached for existing views without projection problems; any locked
                    // property becomes a critical error listing each property.
                    try
                    {
                        var lockedProperties = await View.GetLockedPropertiesAsync();
                        if (lockedProperties.Any())
                        {
                            _dispatcher.InvokeAsync(() =>
                            {
                                SetErrorState(lockedProperties);
                            });
                            return;
                        }
                    }
                    catch (DocumentClosedException)
                    {
                        // This can happen when for example the Active View (e.g. Revit Interior Scene) is swapped to a different Interior Scene.
                        // In this case we can simply abort, because we'll get a "ViewSwappedEvent" from Eltador.Adapter soon.
                        // This new SwapViewAsync method will then update this view.
                        return;
                    }
                    catch (ObjectInvalidException e)
                    {
                        // Logged as a warning only; the error state stays as it was.
                        _logger.LogWarning(e.Message);
                        return;
                    }
                    catch (Exception e)
                    {
                        _logger.LogException(e);
                        // Another entity may have deleted the View (e.g. Revit Interior Scene), in this case we also ignore the error, because
                        // we get a "ViewDeletedEvent" from Eltador.Adapter soon.
                        return;
                    }

                    // No error -> set to normal (can happen when Projection Mode was set to a locked value e.g. in Vectorworks Settings)
                    _dispatcher.InvokeAsync(() =>
                    {
                        // Clears errors left over from earlier checks, for example when a locked
                        // value no longer differs.
                        ResetErrorState();
                        SetBlockedSaveState(false);
                    });
                }
                else
                {
                    // no error -> set to normal (can happen when the Projection Mode or Camera is locked AND Sync to Host App is turned on)
                    _dispatcher.InvokeAsync(() =>
                    {
                        ResetErrorState();
                        SetBlockedSaveState(false);
                    });
                }
                
            }));
        }

        /// <summary>
        /// Maps a locked property to its message; name errors carry an extra body text for one
        /// specific host CAD, and unmapped values throw NotSupportedException.
        /// </summary>
        private ViewError GetErrorMessage(ViewProperty p)
        {
            return p switch
            {
                ViewProperty.Name =>
                    _cadEnvironment.HostCad == HostCad.Vectorworks ?
                        new ViewError(Localization.ViewManagement.NameChangesSaveError_Title, Localization.Vectorworks.InvalidViewName_DuplicateObjectNameError_Body) :
                        new ViewError(Localization.ViewManagement.NameChangesSaveError_Title),
                ViewProperty.CameraView => new ViewError(Localization.ViewManagement.CameraChangesSaveError_Title),
                ViewProperty.CameraProjectionMode => new ViewError(Localization.ViewManagement.CameraProjectionSaveError_Title),
                ViewProperty.SunPosition => new ViewError(Localization.ViewManagement.SunPositionChangesSaveError_Title),
                _ => throw new NotSupportedException()
            };
        }

        /// <summary>
        /// Returns a conflict naming the preset's projection mode and the synchronized one when
        /// camera sync from the host app is on and the two differ; without a linked preset, sync,
        /// or a readable preset value there is no conflict.
        /// </summary>
        private ViewCameraProjectionConflict CompareSyncedCameraWithLinkedCameraProjection()
        {
            if (!LinkedVisualPreset.HasValue || !_cameraSyncState.SyncHostAppToEltador)
                return ViewCameraProjectionConflict.NoConflict;

            // projection mode always applies, even if views and frusta are not synchronized
            // because the reference is the visual preset and not the "locked" property in the view
            // -> the linked preset has the state of the projection mode
            var syncedProjection = _cameraProjectionState.GetProjectionMode();
            if(_visualSettingsManager.TryGetPresetSettingsById(LinkedVisualPreset.Value.Id, out var settingsData) 
                && settingsData.TryGetValue<EltadorSettings.Setting.ProjectionMode>(out var projectionModeValue) 
                && syncedProjection != projectionModeValue.Value)
            {
                return new ViewCameraProjectionConflict(ProjectionModesExtension.GetModeName(projectionModeValue.Value), ProjectionModesExtension.GetModeName(syncedProjection));
            }

            return ViewCameraProjectionConflict.NoConflict;
        }
        
        /// <summary>
        /// A new sorted list is built on every read, so notifications for this property make
        /// bindings rebuild it.
        /// </summary>
        public IReadOnlyCollection<EltadorSettings.PresetReference> VisualPresets => _visualSettingsManager.AllPresets.OrderBy(x => x.Name).ToList();
        /// <summary>
        /// Light presets are re-wrapped as references holding only id and name, sorted by name.
        /// </summary>
        public IReadOnlyCollection<EltadorSettings.LightPresetReference> LightPresets => _lightManagement.Presets.OrderBy(x => x.Name).Select(md => new EltadorSettings.LightPresetReference(md.Id, md.Name)).ToList();
        
        public ICadView? View { get; }
        public ICadDocument Document { get; }
        public string InitialName { get; } = null!;

        /// <summary>
        /// Synchronous checks run at once through ErrorsChanged; the host check follows
        /// asynchronously and may raise ErrorsChanged a second time.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                if (SetProperty(ref _name, value))
                {
                    OnErrorsChanged(nameof(Name));

                    // Started without awaiting; any failure stays inside the returned task.
                    _ = ValidateViewNameAsync();
                }
            }
        }

        /// <summary>
        /// Asks the host whether the name is valid and raises ErrorsChanged on the dispatcher only
        /// when validity or message differ from the stored result; the first result always differs
        /// from the initial null.
        /// </summary>
        private async Task ValidateViewNameAsync()
        {
            var result = await _cadViews.ValidateViewNameAsync(Name);
            if (Equals(result.IsNameValid, _viewNameValidationResult?.IsNameValid) &&
                Equals(result.ErrorMessage, _viewNameValidationResult?.ErrorMessage))
            {
                // no change
                return;
            }

            _viewNameValidationResult = result;
            await _dispatcher.InvokeAsync(() =>
            {
                OnErrorsChanged(nameof(Name));
            });
        }

        private string _name = null!;

        public bool IsFavorite
        {
            get => _isFavorite;
            set => SetProperty(ref _isFavorite, value);
        }

        /// <summary>
        /// Linked means a visual preset is set, whether chosen or taken over from the active
        /// preset.
        /// </summary>
        public bool IsLinked => LinkedVisualPreset != null;

        public EltadorSettings.PresetReference? LinkedVisualPreset
        {
            get => _linkedVisualPreset;
            set => SetProperty(ref _linkedVisualPreset, value);
        }

        public EltadorSettings.LightPresetReference? LinkedLightPreset
        {
            get => _linkedLightPreset;
            set => SetProperty(ref _linkedLightPreset, value);
        }

        /// <summary>
        /// Last sun data sent to or received from the renderer, used by HasSunPositionChanged
        /// against the baseline.
        /// </summary>
        public EltadorAPI.TimeData SunPosition => _currentSunPosition;

        public bool CameraChanged => _cameraPropertiesHaveChanged;
        public bool SunPositionChanged => _sunPositionPropertiesHaveChanged;
        /// <summary>
        /// Any of the three dirty flags makes the view unsaved.
        /// </summary>
        public bool HasUnsavedChanges => (_propertiesHaveChanged || _cameraPropertiesHaveChanged || _sunPositionPropertiesHaveChanged);
        
        /// <summary>
        /// True when the only camera change is the projection mode, for example a perspective view
        /// opened while the renderer is orthographic, with no movement and no other edits.
        /// </summary>
        public bool HasOnlyProjectionModeChanged => !_propertiesHaveChanged && !_sunPositionPropertiesHaveChanged && _cameraPropertiesHaveChanged && !_cameraHasBeenMoved;

        /// <summary>
        /// Resets the dirty state for saving. This is used when e.g. initializing a View. 
        /// </summary>
        public void MarkSaved()
        {
            // Raises no notification for HasOnlyProjectionModeChanged even though its inputs
            // change here.
            _cameraPropertiesHaveChanged = false;
            _cameraHasBeenMoved = false;
            _sunPositionPropertiesHaveChanged = false;
            _propertiesHaveChanged = false;
            RaisePropertyChanged(nameof(CameraChanged));
            RaisePropertyChanged(nameof(SunPositionChanged));
            RaisePropertyChanged(nameof(HasUnsavedChanges));
        }

        private bool _isFavorite;
        private EltadorSettings.PresetReference? _linkedVisualPreset;
        private EltadorSettings.LightPresetReference? _linkedLightPreset;

        /// <summary>
        /// Camera counts as changed when moved or when its projection mode differs from the
        /// baseline.
        /// </summary>
        private bool _cameraPropertiesHaveChanged;
        /// <summary>
        /// Set from position, orientation and ortho window only, which is what separates a moved
        /// camera from a projection-only change.
        /// </summary>
        private bool _cameraHasBeenMoved;
        private bool _sunPositionPropertiesHaveChanged;
        private bool _propertiesHaveChanged;

        /// <summary>
        /// Display copies of the current camera, refreshed by UpdateViewModelCamera and read back
        /// by UpdateRendererCameraPosition and UpdateRendererCameraOrientation.
        /// </summary>
        private float _positionX;
        private float _positionY;
        private float _positionZ;
        private double _pitch;
        private double _yaw;
        private double _sunAzimuth;
        private double _sunAltitude;

        // Camera

        public float PositionX
        {
            get => _positionX;
            set => SetProperty(ref _positionX, value);
        }

        public float PositionY
        {
            get => _positionY;
            set => SetProperty(ref _positionY, value);
        }

        public float PositionZ
        {
            get => _positionZ;
            set => SetProperty(ref _positionZ, value);
        }

        /// <summary>
        /// Has no change notification of its own; HasErrors reads it.
        /// </summary>
        public bool PitchError { get; private set; }

        public double Pitch
        {
            get => _pitch;
            set
            {
                // Out-of-range values are rejected: 95 clamps to 90, differs from 95, so the
                // stored pitch stays and an error is reported through the data validator.
                if (!ClampPitch(value).Equals(value))
                {
                    PitchError = true;
                    _dataValidator.NotifyError(string.Format(Miscellaneous.Generic_ValueNotInRange_Error, "-90°", "90°"));
                }
                else
                {
                    PitchError = false;
                    
                    if (SetProperty(ref _pitch, value))
                    {
                        OnErrorsChanged(nameof(Pitch));
                    }
                }
            }
        }

        /// <summary>
        /// Shared by the setter check and UpdateViewModelCamera, so values computed from the
        /// renderer always pass the check.
        /// </summary>
        private static double ClampPitch(double pitch) => Math.Clamp(pitch, -90, 90);


        public bool YawError { get; private set; }

        public double Yaw
        {
            get => _yaw;
            set
            {
                // Same rule as Pitch with range 0 to 360: 370 is rejected, 360 itself is accepted.
                if (!ClampYaw(value).Equals(value))
                {
                    YawError = true;
                    _dataValidator.NotifyError(string.Format(Miscellaneous.Generic_ValueNotInRange_Error, "0°", "360°"));
                }
                else
                {
                    YawError = false;
                    if (SetProperty(ref _yaw, value))
                    {
                        OnErrorsChanged(nameof(Yaw));
                    }
                }
            }
        }

        /// <summary>
        /// The error text shows the same 0 to 360 bounds as this clamp.
        /// </summary>
        private static double ClampYaw(double yaw) => Math.Clamp(yaw, 0, 360);

        // Sun position

        public bool HasSunPosition
        {
            get => _hasSunPosition;
            set => SetProperty(ref _hasSunPosition, value);
        }

        public bool SunAzimuthError { get; private set; }

        public double SunAzimuth
        {
            get => _sunAzimuth;
            set
            {
                // The error flag is updated before SetProperty so that, when OnPropertyChanged
                // checks HasErrors, it already reflects this valid value.
                if (!Math.Clamp(value, 0, 360).Equals(value))
                {
                    SunAzimuthError = true;
                    _dataValidator.NotifyError(string.Format(Miscellaneous.Generic_ValueNotInRange_Error, "0°", "360°"));
                }
                else
                {
                    SunAzimuthError = false;
                    if (SetProperty(ref _sunAzimuth, value))
                    {
                        OnErrorsChanged(nameof(SunAzimuth));
                    }
                }
            }
        }

        public bool SunAltitudeError { get; private set; }

        public double SunAltitude
        {
            get => _sunAltitude;
            set
            {
                if (!Math.Clamp(value, -90, 90).Equals(value))
                {
                    SunAltitudeError = true;
                    _dataValidator.NotifyError(string.Format(Miscellaneous.Generic_ValueNotInRange_Error, "-90°", "90°"));
                }
                else
                {
                    SunAltitudeError = false;
                    if (SetProperty(ref _sunAltitude, value))
                    {
                        OnErrorsChanged(nameof(SunAltitude));
                    }
                }
            }
        }

        /// <summary>
        /// Within 0.001 degrees of either pole counts as polar: 89.9995 gives 90 minus 89.9995,
        /// which is 0.0005, so polar.
        /// </summary>
        public bool SunAltitudeIsPolar => ((90 - Math.Abs(SunAltitude)) < 0.001);

        /// <summary>
        /// Turns property changes into dirty flags, follow-up notifications and side effects on
        /// presets and the renderer.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            _dispatcher.CheckAccess();
            
            switch (propertyName)
            {
                case nameof(Name):
                case nameof(IsFavorite):
                    // Name and favorite affect only the general dirty flag.
                    _propertiesHaveChanged = true;
                    RaisePropertyChanged(nameof(HasUnsavedChanges));
                    break;
                case nameof(LinkedVisualPreset):
                    // A different visual preset can change the expected projection mode, so the
                    // error state is rechecked.
                    _propertiesHaveChanged = true;
                    RaisePropertyChanged(nameof(HasUnsavedChanges));
                    QueueUpdateErrorStates();
                    break;
                case nameof(LinkedLightPreset):
                    _propertiesHaveChanged = true;
                    RaisePropertyChanged(nameof(ShowNoLightPresetSelectedInfoText));
                    // The chosen light preset is applied to light management immediately, and
                    // clearing it applies the defaults.
                    if (LinkedLightPreset != null)
                        _lightManagement.ApplyPreset(LinkedLightPreset.Id);
                    else
                        _lightManagement.ApplyDefaults();
                    RaisePropertyChanged(nameof(HasUnsavedChanges));
                    break;
                case nameof(SunPositionChanged):
                case nameof(CameraChanged):
                    RaisePropertyChanged(nameof(HasUnsavedChanges));
                    break;

                // Toggling the flag back to its starting value clears the sun change again.
                case nameof(HasSunPosition):
                    _sunPositionPropertiesHaveChanged = HasSunPositionChanged();
                    RaisePropertyChanged(nameof(SunPositionChanged));
                    break;
                case nameof(SunAzimuth):
                case nameof(SunAltitude):
                    // Any error, including a name error, keeps the edited angles from reaching the
                    // renderer.
                    if (!HasErrors)
                    {
                        UpdateRendererSunPosition();
                    }
                    RaisePropertyChanged(nameof(SunAltitudeIsPolar));
                    
                    _sunPositionPropertiesHaveChanged = HasSunPositionChanged();
                    RaisePropertyChanged(nameof(SunPositionChanged));
                    break;
            }
        }
        
        /// <summary>
        /// Restores the baseline camera in the renderer and, when the preset and view camera
        /// disagree on projection, writes the camera's mode into the active preset first.
        /// </summary>
        public void ResetCamera()
        {
            // Runs on a thread-pool thread. Exceptions from ResetCameraAsync are logged.
            Task.Run(ResetCameraAsync).ContinueWith(t => _logger.LogException(t.Exception!), TaskContinuationOptions.OnlyOnFaulted);
            
            // Runs on the thread pool; only the final view model update is marshalled to the
            // dispatcher.
            async Task ResetCameraAsync()
            {
                // the projection mode of the view's camera is applied to the active preset
                if (HasProjectionModeMismatch && _initialCameraDefinition.HasValue)
                {
                    // Changes the current settings and saves them into the active preset, not into
                    // the linked one; the save is not awaited.
                    _settingsData.SetValue<EltadorSettings.Setting.ProjectionMode, ProjectionModes>(_initialCameraDefinition.Value.ProjectionMode);
                    _visualSettingsManager.SaveVisualSettingsIntoActivePresetAsync();
                    ResetErrorState();
                }

                // For existing views the baseline may still be loading.
                await _extractInitialCameraStateTask;

                using (var scope = _eltador.BeginApiScope())
                {
                    // Without a baseline, a camera API or a world API nothing is reset.
                    if (_initialCameraDefinition.HasValue && scope.TryGetCameraApi(out IEltadorCameraApi cameraApi) && scope.TryGetWorldApi(out IEltadorWorldApi worldApi))
                    {
                        cameraApi.SetCamera(new EltadorAPI.CameraParams()
                        {
                            Position = _initialCameraDefinition.Value.Position,
                            Orientation = _initialCameraDefinition.Value.Orientation,
                            OrthoWindow = _initialCameraDefinition.Value.OrthoWindow
                        });

                        // The Camera from Eltador is not immediately the same as passed in. Eltador will lerp to the position over a few frames.
                        // The already call of CameraApi.SetCamera will not correctly give us back this new position and when we assume we would request the position again, it will return slowly
                        // the new position until the new position is set. So wait two frames before requesting the current position.
                        worldApi.WaitForNumFramesRendered(2);

                        // The Eltador Camera state will be retrieved from CamerAPI with OnCameraParamsChanged(...), in which UpdateViewModelState(...) will be called.
                        // UpdateViewModelState(...) will call UpdateViewModelCamera(), which will modify this View Model's member properties.
                        // Hence, from here, when you inspect where the member 'ViewItemEditViewModel._currentCameraDefinition'
                        // or 'ViewItemEditViewModel._initialCameraDefinition' is edited/assigned:
                        // UpdateViewModelState(...) editing the 'ViewItemEditViewModel._currentCameraDefinition' (because of projection mode).
                        _currentCameraDefinition = _initialCameraDefinition.Value;

                        // get view (host-app) camera for projection mode state validation
                        var projectionModeMatchesInitial =
                            View == null || ViewProjectionModeMatchesCameraState(await View.GetCameraAsync());
                        // After the reset only a projection mismatch with the host view's camera
                        // still counts as a camera change; new views have no host camera and count
                        // as unchanged.
                        _cameraPropertiesHaveChanged = !projectionModeMatchesInitial;
                        _cameraHasBeenMoved = false;
                        // Awaited so the properties and CameraChanged are updated before the reset
                        // task ends.
                        await _dispatcher.InvokeAsync(() =>
                        {
                            UpdateViewModelCamera();
                            RaisePropertyChanged(nameof(CameraChanged));
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Sends the baseline sun to the renderer; the angle properties follow only when the
        /// renderer reports the new date back through OnDateParamsChanged.
        /// </summary>
        private void ResetSunPosition()
        {
            if (_initialSunPosition.HasValue)
            {
                SendSunPosition(_initialSunPosition.Value);
            }
            // Restoring the flag triggers the recheck in OnPropertyChanged.
            HasSunPosition = _hasSunPositionInitial;
        }

        /// <summary>
        /// When the preset list is replaced, the linked preset is looked up again by id so a
        /// renamed preset shows its new name; for new views it also follows the active preset.
        /// </summary>
        private void VisualSettingsManager_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EltadorSettings.VisualSettingsManager.AllPresets))
            {
                RaisePropertyChanged(nameof(VisualPresets));
                if (LinkedVisualPreset.HasValue)
                {
                    // Relinking is internal and should not count as a user change, so the dirty
                    // flag is restored afterwards.
                    var propertiesHaveChanged = _propertiesHaveChanged; // internal only modification -> wrapping out
                    var newPreset = VisualPresets.FirstOrDefault(x => x.Id == LinkedVisualPreset.Value.Id);
                    // Set to null first so that setting the found preset raises a change even when
                    // it compares equal to the old one.
                    LinkedVisualPreset = null;
                    if (newPreset != default(EltadorSettings.PresetReference))
                    {
                        LinkedVisualPreset = newPreset;
                        _propertiesHaveChanged = propertiesHaveChanged;
                    }
                }
                
            }
            else if (IsNew && e.PropertyName == nameof(EltadorSettings.VisualSettingsManager.ActivePreset))
            {
                LinkedVisualPreset = _visualSettingsManager.ActivePreset;
            }
        }

        /// <summary>
        /// Only new views follow the active light preset; an id missing from the preset list
        /// unlinks the light preset.
        /// </summary>
        private void LightManagement_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (IsNew && e.PropertyName == nameof(ILightManagement.ActivePreset))
            {
                var activeLightPresetMetadata = _lightManagement.Presets.FirstOrDefault(w => w.Id == _lightManagement.ActivePreset);
                LinkedLightPreset = activeLightPresetMetadata != null ? new EltadorSettings.LightPresetReference(activeLightPresetMetadata.Id, activeLightPresetMetadata.Name) : null;
            }
        }

        /// <summary>
        /// Relinks the light preset by id after the preset collection changed; the intermediate
        /// null applies the defaults before the preset is applied again.
        /// </summary>
        private void LightManagement_PresetsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(LightPresets));
            if (LinkedLightPreset  != null)
            {
                var propertiesHaveChanged = _propertiesHaveChanged; // internal only modification -> wrapping out
                var newPreset = LightPresets.FirstOrDefault(x => x.Id == LinkedLightPreset?.Id);
                LinkedLightPreset = null;
                if (newPreset != null)
                {
                    LinkedLightPreset = new EltadorSettings.LightPresetReference(newPreset.Id, newPreset.Name);
                    _propertiesHaveChanged = propertiesHaveChanged;
                }
            }
        }

        /// <summary>
        /// The event may arrive on another thread, so the update runs on the dispatcher.
        /// </summary>
        private void OnCameraParamsChanged(object? sender, CameraParamsChangedEventArgs e)
        {
            _dispatcher.InvokeAsync(() => UpdateViewModelState(e.CameraParams));
        }

        private void CameraSyncState_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            QueueUpdateErrorStates();
        }

        /// <summary>
        /// Merges a renderer camera report into the current definition and recomputes the camera
        /// dirty flags; reports during an editing operation are ignored.
        /// </summary>
        private void UpdateViewModelState(EltadorAPI.CameraParams cameraParams)
        {
            if (_eltadorViewdataManager.IsEditingOperationInProgress)
            {
                return;
            }

            // Only fields flagged as present are taken, so partial reports leave other values as
            // they were.
            if (cameraParams.ActiveFields.HasFlag(EltadorAPI.CameraFlags.Camera_Pos))
                _currentCameraDefinition.Position = cameraParams.Position;
            if (cameraParams.ActiveFields.HasFlag(EltadorAPI.CameraFlags.Camera_Orientation))
                _currentCameraDefinition.Orientation = cameraParams.Orientation;
            // Outside orthographic mode the window is zeroed to match perspective baselines; in
            // orthographic mode a report without a window keeps the old one.
            if (cameraParams.ActiveFields.HasFlag((EltadorAPI.CameraFlags.Camera_OrthoWindow)) && _cameraProjectionState.IsInOrthographicMode)
                _currentCameraDefinition.OrthoWindow = cameraParams.OrthoWindow;
            else if (!_cameraProjectionState.IsInOrthographicMode)
                _currentCameraDefinition.OrthoWindow = vec4.Zeros;
                
            if (cameraParams.TryGetProjectionMode(out var projectionMode))
                _currentCameraDefinition.ProjectionMode = projectionMode;

            var projectionModeHasChanged = _initialCameraDefinition.HasValue && _initialCameraDefinition.Value.ProjectionMode != _currentCameraDefinition.ProjectionMode;
            // Assigns both flags at once: moved when position, orientation or window differ from
            // the baseline, changed when moved or the projection mode differs; without a baseline
            // both are false.
            _cameraPropertiesHaveChanged = (_cameraHasBeenMoved = _initialCameraDefinition.HasValue && (!_currentCameraDefinition.Position.ApproximatelyEqual(_initialCameraDefinition.Value.Position) ||
                !_currentCameraDefinition.Orientation.ApproximatelyEqual(_initialCameraDefinition.Value.Orientation) ||
                !_currentCameraDefinition.OrthoWindow.ApproximatelyEqual(_initialCameraDefinition.Value.OrthoWindow))) || projectionModeHasChanged;
            RaisePropertyChanged(nameof(CameraChanged));

            UpdateViewModelCamera();
        }

        /// <summary>
        /// Unlike camera reports, the editing check runs on the event thread before dispatching.
        /// </summary>
        private void OnDateParamsChanged(object? sender, DateParamsChangedEventArgs e)
        {
            // if no edit operation, the renderer is updated
            if (_eltadorViewdataManager.IsEditingOperationInProgress)
            {
                return;
            }

            _dispatcher.InvokeAsync(() => UpdateViewModelSunPosition(e.DateParams));
        }

        /// <summary>
        /// Stores the raw date as the current sun and copies its angles into the properties without
        /// echoing them back to the renderer.
        /// </summary>
        private void UpdateViewModelSunPosition(EltadorAPI.TimeData dateParams)
        {
            _currentSunPosition = dateParams;

            _isUpdatingViewModelSunPosition = true;

            try
            {
                SetViewModelSunPositionFromTimeData(dateParams);
            }
            finally
            {
                _isUpdatingViewModelSunPosition = false;
            }

            // Recomputed after the guarded update, since the guard also suppressed the usual
            // recheck path in UpdateRendererSunPosition.
            _sunPositionPropertiesHaveChanged = HasSunPositionChanged();
            RaisePropertyChanged(nameof(SunPositionChanged));
        }

        /// <summary>
        /// The vector is normalized before conversion, so its length does not matter.
        /// </summary>
        private void SetViewModelSunPositionFromTimeData(EltadorAPI.TimeData dateParams)
        {
            var sunSettings = Eltador.ViewModels.EltadorViews.SunSettingsConverter.ConvertToAzimuthAndAltitude(new dvec3(dateParams.sunX, dateParams.sunY, dateParams.sunZ).Normalized, 0);
            // Altitude is set first because SunAltitudeIsPolar reads it; at a pole the azimuth is
            // undefined and keeps its previous value.
            SunAltitude = Calculator.RadianToDegree(sunSettings.Altitude);
            if (!SunAltitudeIsPolar)
                SunAzimuth = Calculator.RadianToDegree(sunSettings.Azimuth);
        }

        /// <summary>
        /// Changed when the sun flag differs from its start, or when both the flag and a baseline
        /// exist and the directions differ; directions are normalized, so (0,0,2) equals (0,0,1).
        /// </summary>
        private bool HasSunPositionChanged()
        {
            if (HasSunPosition != _hasSunPositionInitial)
                return true;
            
            if (HasSunPosition && _initialSunPosition.HasValue)
            {
                var currentSunPosition = new dvec3(_currentSunPosition.sunX, _currentSunPosition.sunY, _currentSunPosition.sunZ).Normalized;
                var initialSunPosition = new dvec3(_initialSunPosition.Value.sunX, _initialSunPosition.Value.sunY, _initialSunPosition.Value.sunZ).Normalized;
                return !currentSunPosition.ApproximatelyEqual(initialSunPosition);
            }
            return false;
        }

        /// <summary>
        /// Copies the current camera into the display properties; pitch and yaw are clamped so
        /// float noise such as 90.0000001 degrees still passes the setter range check.
        /// </summary>
        private void UpdateViewModelCamera()
        {
            PositionX = _currentCameraDefinition.Position.x;
            PositionY = _currentCameraDefinition.Position.y;
            PositionZ = _currentCameraDefinition.Position.z;

            Calculator.ExtractEulerAngles((dquat)_currentCameraDefinition.Orientation, out double yaw, out double pitch, out _, 0.001);
            Pitch = ClampPitch(Calculator.RadianToDegree(pitch));
            Yaw = ClampYaw(Calculator.NormalizeDegree(Calculator.RadianToDegree(yaw)));
            // Each camera update may change projection errors, so a recheck is queued.
            QueueUpdateErrorStates();
        }

        /// <summary>
        /// A perspective camera matches when its two-point flag equals the renderer's, an
        /// orthogonal camera when the renderer is orthographic; other camera types never match.
        /// </summary>
        private bool ViewProjectionModeMatchesCameraState(Camera camera)
        {
            if (camera is PerspectiveCamera perspectiveCamera)
                return perspectiveCamera.IsTwoPointPerspective == _cameraProjectionState.IsInTwoPointMode;
            if (camera is OrthogonalCamera)
                return _cameraProjectionState.IsInOrthographicMode;
            return false;
        }

        /// <summary>
        /// Called after the user edits the position fields; only the position part of the
        /// definition is replaced.
        /// </summary>
        public void UpdateRendererCameraPosition()
        {
            _currentCameraDefinition.Position = new vec3(PositionX, PositionY, PositionZ);
            SendCurrentCamera();
        }

        public void UpdateRendererCameraOrientation()
        {
            // Builds the orientation from yaw and pitch with roll fixed at zero, so any roll is
            // dropped.
            _currentCameraDefinition.Orientation = (quat)Calculator.FromEulerAngles(Calculator.DegreeToRadian(Yaw), Calculator.DegreeToRadian(Pitch), 0);
            SendCurrentCamera();
        }

        /// <summary>
        /// Sends position, orientation and ortho window only; the projection mode is not part of
        /// this call.
        /// </summary>
        private void SendCurrentCamera()
        {
            using (IEltadorApiScope scope = _eltador.BeginApiScope())
            {
                if (scope.TryGetCameraApi(out var camerApi))
                {
                    camerApi.SetCamera(new EltadorAPI.CameraParams
                    {
                        Position = _currentCameraDefinition.Position,
                        Orientation = _currentCameraDefinition.Orientation,
                        OrthoWindow = _currentCameraDefinition.OrthoWindow
                    });
                }
            }
        }

        /// <summary>
        /// Converts the edited degrees to a fixed-mode sun vector, stores it as the current sun and
        /// sends it, unless the values are just being copied from the renderer.
        /// </summary>
        public void UpdateRendererSunPosition()
        {
            if (_isUpdatingViewModelSunPosition)
                return;

            var sunPositionVector = new Eltador.Cad.Views.ExplicitSunPosition
            {
                Altitude = Calculator.DegreeToRadian(SunAltitude),
                Azimuth = Calculator.DegreeToRadian(SunAzimuth)
            }.ToSunVector(0);
            _currentSunPosition = new EltadorAPI.TimeData { sunMode = EltadorAPI.SunMode.Fixed, sunX = (float)sunPositionVector.x, sunY = (float)sunPositionVector.y, sunZ = (float)sunPositionVector.z };
            SendSunPosition(_currentSunPosition);
        }

        /// <summary>
        /// The parameter is a copy of the caller's struct, so changes the API makes through the
        /// reference do not reach the caller.
        /// </summary>
        private void SendSunPosition(EltadorAPI.TimeData sunPosition)
        {
            using (IEltadorApiScope scope = _eltador.BeginApiScope())
            {
                if (scope.TryGetSunAndLocationApi(out var sunAndLocationApi))
                {
                    sunAndLocationApi.SetFullDate(ref sunPosition);
                }
            }
        }

        /// <summary>
        /// Changing the list re-raises name errors because duplicates are checked against it.
        /// </summary>
        public IEnumerable<string>? ViewNamesForValidation
        {
            get => _viewNamesForValidation;
            private set
            {
                if (SetProperty(ref _viewNamesForValidation, value))
                {
                    OnErrorsChanged(nameof(Name));
                }
            }
        }

        
        private IEnumerable<string>? _viewNamesForValidation;

        /// <summary>
        /// Remove Initial Name, as it would cause validation errors
        /// </summary>
        public void UpdateAllOtherViewNames(IEnumerable<string> otherNames)
        {
            // Uses the name the view was opened with, so renaming in the editor does not alter
            // which entry is removed.
            ViewNamesForValidation = FilterOutOwnName(InitialName, otherNames);
        }
        
        /// <summary>
        /// Removes only the first exact match: for name A and list A, B, A the result is B, A, and
        /// a different case is not removed.
        /// </summary>
        private IEnumerable<string> FilterOutOwnName(string name, IEnumerable<string> viewNames)
        {
            var list = viewNames.ToList();
            var toRemove = list.FirstOrDefault(n => n == name);
            if (toRemove != null)
            {
                list.Remove(toRemove);
            }
            return list;
        }

        /// <summary>
        /// Name errors are recomputed on each read by enumerating GetErrors.
        /// </summary>
        public bool HasErrors => GetErrors(nameof(Name)).Cast<object>().Any() || PitchError || YawError || SunAzimuthError || SunAltitudeError;

        /// <summary>
        /// Only Name has entries, with up to three messages; range errors of the angle properties
        /// are signalled through their flags and the data validator instead.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            if (propertyName == nameof(Name))
            {
                if (string.IsNullOrWhiteSpace(Name))
                {
                    yield return Miscellaneous.Generic_NoName_Error;
                }

                // Duplicates ignore case: "Kitchen" and "KITCHEN" collide.
                if (ViewNamesForValidation?.Any(name => (StringComparer.InvariantCultureIgnoreCase.Equals(name, Name))) == true)
                {
                    yield return Miscellaneous.Generic_NameAlreadyExists_Error;
                }

                // Only a host answer that marks the name invalid adds its message.
                if (_viewNameValidationResult is { IsNameValid: false })
                {
                    yield return _viewNameValidationResult.ErrorMessage;
                }
            }
        }
        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        /// <summary>
        /// Also notifies ErrorBlocksSave, which depends on HasErrors.
        /// </summary>
        private void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            RaisePropertyChanged(nameof(ErrorBlocksSave));
        }
        private void RaisePropertyChangedAsync(string propertyName)
        {
            _dispatcher.InvokeAsync(() => RaisePropertyChanged(propertyName));
        }

        /// <summary>
        /// Undoes the constructor's subscriptions and sets the camera report interval back to -1.
        /// </summary>
        public void Dispose()
        {
            _visualSettingsManager.PropertyChanged -= VisualSettingsManager_PropertyChanged;
            _lightManagement.PropertyChanged -= LightManagement_PropertyChanged;
            ((INotifyCollectionChanged)_lightManagement.Presets).CollectionChanged -= LightManagement_PresetsCollectionChanged;
            _rendererCameraObserver.CameraParamsChanged -= OnCameraParamsChanged;
            _rendererSunAndLocationObserver.DateParamsChanged -= OnDateParamsChanged;

            using (var scope = _eltador.BeginApiScope())
            {
                // we no longer want to receive a lot of camera updates
                if(scope.TryGetSettingsApi(out IEltadorSettingsApi settingsApi))
                    settingsApi.ExecuteConsoleCommand(RendererSettingsCommandHelper.ParseAsCommand("api_cameraHeavyReportInterval", "-1"), false);
                _cameraSyncState.PropertyChanged -= CameraSyncState_PropertyChanged;
            }
        }
    }
}
