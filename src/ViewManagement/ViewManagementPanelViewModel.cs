/*
 * Keeps a panel's lists of CAD views, grouped by document and as favorites, in step with a shared
 * aggregator, tracks which listed view is active and runs one edit session at a time for an
 * existing or new view. Aggregator, viewport, export, GUI-mode, CAD and settings notifications
 * come in through weak subscriptions set up in the constructor; a list rebuild re-resolves
 * ActiveView and then reconciles EditingView against the fresh items. StartEditingAsync selects
 * and exports a view before building its edit model, SaveViewAsync writes the edit model's data
 * through the view data manager, and CreateViewAsync saves first and then creates the CAD view
 * from a viewport snapshot. The _isSaving and _disposed flags are shared state that stop
 * reconciliation and preset changes while a save runs or after Dispose.
 */
using Autofac;
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Collections;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.Helper;
using Eltador.Integration;
using Eltador.Renderer;
using Eltador.ViewModels.EltadorViews;
using Eltador.ViewModels.LightManagement;
using Eltador.ViewModels.Renderer;
using ReactiveUI;
using System.Collections.ObjectModel;

namespace Eltador.ViewModels.ViewManagement;

/// <summary>
/// The instance is passed as the lifetime owner to every weak subscription in the constructor, and
/// Dispose raises Terminated after setting _disposed.
/// </summary>
public class ViewManagementPanelViewModel : ObservableObject, IWeakSubscriptionLifetime, IDisposable
{
    private readonly IViewportContextProvider              _viewportContextProvider;
    private readonly IApplicationState                     _applicationState;
    private readonly IRendererActiveDocumentObserver       _rendererActiveDocumentObserver;
    private readonly ViewItemViewModelAggregator           _viewsAggregator;
    private readonly IViewExportManager                    _viewExportManager;
    private readonly ICadDocuments                         _cadDocuments;
    private readonly ICadViews                             _cadViews;
    private readonly ICadConfiguration                     _cadConfiguration;
    private readonly ICadEnvironment                       _cadEnvironment;
    private readonly ISettingsDataProvider                 _settingsDataProvider;
    private readonly IShutdownManager                      _shutdownManager;
    /// <summary>
    /// Builds an edit model for an existing listed view, given the names of all views in that
    /// view's document.
    /// </summary>
    private readonly Func<ViewItemViewModel, IEnumerable<string>, ViewItemEditViewModel> _editViewModelFromItem;
    /// <summary>
    /// Builds an edit model for a view not yet created, from the target document, a suggested name
    /// and the names already used there.
    /// </summary>
    private readonly Func<ICadDocument, string, IEnumerable<string>, ViewItemEditViewModel> _editViewModelFromDocument;
    /// <summary>
    /// Held only while a settings value is written and the general settings are saved, in
    /// UpdateGeometrySettings.
    /// </summary>
    private readonly Lock                   _settingsSync = new();
    private readonly ILogger                _logger;
    private readonly IEltadorViewDataManager _eltadorViewDataManager;
    private readonly VisualSettingsManager  _visualSettingsManager;
    private readonly ILightManagement       _lightManagement;
    /// <summary>
    /// Starts empty rather than null, so bindings read an empty list before the constructor's first
    /// update.
    /// </summary>
    private          IReadOnlyCollection<ViewItemViewModel> _favorites = Array.Empty<ViewItemViewModel>();
    private          IReadOnlyCollection<DocumentViewsGroup> _viewsByDocument = Array.Empty<DocumentViewsGroup>();
    /// <summary>
    /// Set only to an item found in ViewsByDocument, or to null at the start of CreateViewAsync.
    /// </summary>
    private          ViewItemViewModel? _activeView;
    private          ViewItemEditViewModel? _editingView;
    private readonly IDispatcher             _uiDispatcher;
    private readonly IEltadorCameraProjectionState _cameraProjectionState;
    private readonly RendererApi.IEltadorInstance  _instance;
    /// <summary>
    /// Once set, list rebuilds no longer re-resolve the active view or reconcile the edit model,
    /// and light presets are no longer applied.
    /// </summary>
    private          bool _disposed;
    private readonly IViewportSnapshotProvider     _viewportSnapshotProvider;

    /// <summary>
    /// False while an export runs; the export manager's IsExportInProgress notification re-raises
    /// this property.
    /// </summary>
    public bool ViewInteractionsAreEnabled => !_viewExportManager.IsExportInProgress;
    /// <summary>
    /// Read once in the constructor from the CAD environment and never updated.
    /// </summary>
    public bool IsViewGeometryExportConfigurable { get; }

    public IReadOnlyCollection<ViewItemViewModel> Favorites
    {
        get => _favorites;
        set => SetProperty(ref _favorites, value);
    }
    public IReadOnlyCollection<DocumentViewsGroup> ViewsByDocument
    {
        get => _viewsByDocument;
        set => SetProperty(ref _viewsByDocument, value);
    }

    public ViewItemViewModel? ActiveView
    {
        get => _activeView;
        private set => SetProperty(ref _activeView, value);
    }

    public ViewItemEditViewModel? EditingView
    {
        get => _editingView;
        private set => SetProperty(ref _editingView, value);
    }

    public event EventHandler? Terminated;

    public ViewManagementPanelViewModel(
        IViewportContextProvider viewportContextProvider,
        IEltadorViewDataManager eltadorViewDataManager,
        ViewItemViewModelAggregator viewAggregator,
        IViewExportManager viewExportManager,
        VisualSettingsManager visualSettingsManager,
        IDispatcher uiDispatcher,
        IApplicationState applicationState,
        RendererApi.IEltadorInstance instance,
        IViewportSnapshotProvider viewportSnapshotProvider,
        ICadDocuments cadDocuments,
        ICadViews cadViews,
        ICadConfiguration cadConfiguration,
        ICadEnvironment cadEnvironment,
        ISettingsDataProvider settingsDataProvider,
        IShutdownManager shutdownManager,
        Func<ViewItemViewModel, IEnumerable<string>, ViewItemEditViewModel> editViewModelFromItem,
        Func<ICadDocument, string, IEnumerable<string>, ViewItemEditViewModel> editViewModelFromDocument,
        IRendererActiveDocumentObserver rendererActiveDocumentObserver,
        IEltadorCameraProjectionState cameraProjectionState,
        ILogger logger,
        ILightManagement lightManagement)
    {
        _viewportContextProvider = viewportContextProvider;
        _eltadorViewDataManager = eltadorViewDataManager;
        _viewsAggregator = viewAggregator;
        _viewExportManager = viewExportManager;
        _visualSettingsManager = visualSettingsManager;
        _lightManagement = lightManagement;
        _uiDispatcher = uiDispatcher;
        _applicationState = applicationState;
        _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
        _cameraProjectionState = cameraProjectionState;
        _instance = instance;
        _viewportSnapshotProvider = viewportSnapshotProvider;
        _cadDocuments = cadDocuments;
        _cadViews = cadViews;
        _cadConfiguration = cadConfiguration;
        _cadEnvironment = cadEnvironment;
        _settingsDataProvider = settingsDataProvider;
        _shutdownManager = shutdownManager;
        _editViewModelFromItem = editViewModelFromItem;
        _editViewModelFromDocument = editViewModelFromDocument;
        _logger = logger;

        // Must come before the first list update, since a binding may read it once the lists are
        // set.
        IsViewGeometryExportConfigurable = cadEnvironment.IsPerViewGeometrySupported();

        // Each property-change subscription is limited to the named property, so for example only
        // changes of the viewport Context reach this handler.
        PropertyChangedWeakEventManager.AddHandler(_viewportContextProvider, ViewportContextProvider_ExportedViewChanged,
            this, nameof(_viewportContextProvider.Context));

        PropertyChangedWeakEventManager.AddHandler(_viewsAggregator, ViewsAggregator_OnFavoritedViewsChanged,
            this, nameof(_viewsAggregator.FavoritedViews));

        PropertyChangedWeakEventManager.AddHandler(_viewsAggregator, ViewsAggregator_OnViewsByDocumentChanged,
            this, nameof(_viewsAggregator.ViewsByDocument));

        PropertyChangedWeakEventManager.AddHandler(_viewExportManager, ViewExportManager_OnIsExportInProgress,
            this, nameof(_viewExportManager.IsExportInProgress));

        PropertyChangedWeakEventManager.AddHandler(_applicationState, ApplicationState_OnGuiModeChanged,
            this, nameof(_applicationState.GuiMode));

        // The lambda gives the weak handler a way to remove itself from ViewChanged; the same
        // pattern is used for DocumentClosed and SettingChanged below.
        _cadViews.ViewChanged +=
            WeakEventHandler.Build<ViewChangedEventArgs>(CadViews_OnViewRenamed, this,
                (h) => _cadViews.ViewChanged -= h);

        _cadDocuments.DocumentClosed +=
            WeakEventHandler.Build<DocumentClosedEventArgs>(CadDocuments_OnDocumentClosed, this,
                (h) => _cadDocuments.DocumentClosed -= h);

        // Only changes of the export geometry setting are forwarded to the UI, as filtered in
        // OnSettingChanged.
        _settingsDataProvider.CurrentSettingsData.SettingChanged +=
            WeakEventHandler.Build<SettingChangedEventArgs>(OnSettingChanged, this,
                h => _settingsDataProvider.CurrentSettingsData.SettingChanged -= h);

        // Views are loaded before favorites, and this first load also resolves the active view
        // from the viewport context.
        UpdateViewsByDocument();
        UpdateFavorites();
    }

    private void ViewportContextProvider_ExportedViewChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Compares CAD views, not list items, so a rebuilt item for the same view does not trigger
        // a new selection.
        ICadView? newActiveView = _viewportContextProvider.Context?.View;
        ICadView? oldActiveView = ActiveView?.View;

        if (newActiveView != oldActiveView)
        {
            UpdateActiveViewByView(newActiveView);
        }
    }

    /// <summary>
    /// Looks through the items of every document group; SingleOrDefault throws if the same CAD view
    /// appears in more than one item. A null view or one not in the list leaves ActiveView as it
    /// was and applies no light preset.
    /// </summary>
    private void UpdateActiveViewByView(ICadView? cadView)
    {
        if (cadView == null)
        {
            return;
        }

        ViewItemViewModel? newActiveView = ViewsByDocument
            .SelectMany(x => x.Items)
            .SingleOrDefault(v => v.View == cadView);

        if (newActiveView != null)
        {
            ActiveView = newActiveView;
            // Every change of the active view brings the light preset in line with the new view's
            // link.
            ApplyLinkedLightPresetIfNeeded();
        }
    }

    private void ViewExportManager_OnIsExportInProgress(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(ViewInteractionsAreEnabled));
    }

    private void ViewsAggregator_OnFavoritedViewsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        UpdateFavorites();
    }

    private void UpdateFavorites()
    {
        // The aggregator's current favorites are copied into a new collection on each
        // notification; a null list gives an empty one.
        Favorites = new FilteredObservableCollectionView<ViewItemViewModel>(
            new ObservableCollection<ViewItemViewModel>(_viewsAggregator.FavoritedViews ?? Array.Empty<ViewItemViewModel>()),
            null);
    }

    private void ViewsAggregator_OnViewsByDocumentChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        UpdateViewsByDocument();
    }

    /// <summary>
    /// ViewChanged also fires for changes other than renames; only a changed name causes a rebuild.
    /// </summary>
    private void CadViews_OnViewRenamed(object? sender, ViewChangedEventArgs e)
    {
        if (e.OldName != e.View.Name)
        {
            UpdateViewsByDocument();
        }
    }

    private void UpdateViewsByDocument()
    {
        // A null aggregator list is shown as empty, but the steps after the notifications are
        // skipped in that case.
        ViewsByDocument = _viewsAggregator.ViewsByDocument ?? Array.Empty<DocumentViewsGroup>();
        // The lists are rebuilt when the renderer shows another document, so the values read from it follow here.
        RaisePropertyChanged(nameof(ActiveDocumentName));
        RaisePropertyChanged(nameof(CanCreateViewInActiveDocument));
        RaisePropertyChanged(nameof(CanAccessViewStorage));

        if (_viewsAggregator.ViewsByDocument != null)
        {
            if (!_disposed)
            {
                // Prefers the CAD view of the current item, so the selection moves to the rebuilt
                // item for the same view; without an active item the viewport's view is used.
                ICadView? newActiveView = ActiveView?.View ?? _viewportContextProvider.Context?.View;
                UpdateActiveViewByView(newActiveView);
            }

            UpdateEditingView();
        }
    }

    /// <summary>
    /// Brings the edit model in line with a rebuilt list. A rebuild caused by the panel's own save
    /// is ignored through _isSaving, and nothing happens after Dispose, without an edit model or
    /// when its document is closed.
    /// </summary>
    private void UpdateEditingView()
    {
        if (_isSaving || _disposed || EditingView is not { Document.IsClosed: false })
        {
            return;
        }

        ViewItemViewModel[] allViewsInDocument = GetAllViewsInDocument(EditingView.Document).ToArray();
        string[] allViewNames = allViewsInDocument.Select(v => v.Name).ToArray();

        // Counts matches of the edited name; with names A, B, A and an edit named A the count is
        // 2, so the edit goes into a critical error state.
        if (HasDuplicates(allViewNames, EditingView.Name))
        {
            ViewError error = new(Localization.ViewManagement.EditingView_Error_Title,
                Localization.ViewManagement.EditingView_DuplicateViews_Error_Body);
            EditingView.SetErrorState(error, ViewErrorType.Critical);
            return;
        }

        try
        {
            if (!EditingView.IsNew)
            {
                // Matches by CAD view reference rather than by name, so a view renamed outside the
                // panel is still found.
                ViewItemViewModel? viewItemVievModel = allViewsInDocument.SingleOrDefault(x => x.View == EditingView.View);
                if (viewItemVievModel == null)
                {
                    ViewError error = new(Localization.ViewManagement.EditingView_Error_Title,
                        string.Format(Localization.ViewManagement.EditingView_ViewNotFound_Body, EditingView.InitialName));
                    EditingView.SetErrorState(error, ViewErrorType.Critical);
                    return;
                }

                // The edit model is replaced when the CAD name no longer matches the name it
                // started from, or its sun position flag differs from the stored item's.
                if (EditingView.InitialName != EditingView.View.Name || EditingView.HasSunPosition != viewItemVievModel.HasExplicitSunPosition)
                {
                    // view was renamed or had something saved to it -> convert it to a properly initialized edit view model
                    ViewItemEditViewModel oldEditViewModel = EditingView;
                    oldEditViewModel.Dispose();

                    // Preset links and the favorite flag are copied from the old edit model, so
                    // choices not yet saved survive the swap.
                    ViewItemEditViewModel newEditViewModel = _editViewModelFromItem(viewItemVievModel, allViewNames);
                    newEditViewModel.LinkedVisualPreset = oldEditViewModel.LinkedVisualPreset;
                    newEditViewModel.LinkedLightPreset = oldEditViewModel.LinkedLightPreset;
                    newEditViewModel.IsFavorite = oldEditViewModel.IsFavorite;

                    EditingView = newEditViewModel;
                }
            }
            else
            {
                EditingView.UpdateAllOtherViewNames(allViewNames);
            }
        }
        finally
        {
            // Runs on every path through the try, including the early return for a missing view
            // and after the edit model was replaced.
            OnPropertyChanged(nameof(EditingView));
        }
    }

    private bool HasDuplicates(string[] viewNames, string viewName)
    {
        return viewNames.Count(n => n == viewName) > 1;
    }

    /// <summary>
    /// Takes the first group for that document; a document with no group gives no views.
    /// </summary>
    private IEnumerable<ViewItemViewModel> GetAllViewsInDocument(ICadDocument document)
    {
        return ViewsByDocument.FirstOrDefault(x => x.Document == document)?.Items ?? Enumerable.Empty<ViewItemViewModel>();
    }

    /// <summary>
    /// Has no effect if the view's CAD view is not in ViewsByDocument.
    /// </summary>
    public void SelectView(ViewItemViewModel view)
    {
        UpdateActiveViewByView(view.View);
    }

    private ICadView GetActiveCadViewOrThrow()
    {
        // Both export methods rely on this throw to turn a missing selection into a logged
        // failure.
        return ActiveView?.View ?? throw new InvalidOperationException("No active cadView");
    }

    /// <summary>
    /// Any failure, including no active view, is logged and not rethrown to the caller.
    /// </summary>
    public async Task ExportSelectedViewAsync()
    {
        try
        {
            await _viewExportManager.ExportViewAsync(GetActiveCadViewOrThrow());
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
    }

    /// <summary>
    /// Reports Failure instead of throwing, so a failed export does not stop an edit from starting.
    /// </summary>
    private async Task<SetCameraResult> ExportSelectedViewAndAwaitCameraTransitionAsync()
    {
        try
        {
            return await _viewExportManager.ExportViewAsyncAndAwaitCameraTransitionAsync(GetActiveCadViewOrThrow());
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            return SetCameraResult.Failure;
        }
    }

    public async Task StartEditingAsync(ViewItemViewModel view)
    {
        IEnumerable<string> viewNames = GetAllViewsInDocument(view.Document).Select(v => v.Name);

        if (view != ActiveView)
        {
            SelectView(view); //needed so that we know from which the view we came from and can apply it on top of the currently selected external view
        }

        // The export and camera move are awaited before the edit model is built; the returned
        // result is not checked.
        await ExportSelectedViewAndAwaitCameraTransitionAsync();

        // Any earlier edit model is disposed before the new one replaces it, so only one edit
        // model is live at a time.
        if (EditingView != null)
        {
            EditingView.Dispose();
            EditingView = null;
        }

        EditingView = _editViewModelFromItem(view, viewNames);
    }

    /// <summary>
    /// Restores the active visual preset only when the edit linked a different one, then re-applies
    /// the light preset of the active view.
    /// </summary>
    public void StopEditing()
    {
        if (EditingView == null)
        {
            return;
        }

        if (EditingView.LinkedVisualPreset.HasValue && EditingView.LinkedVisualPreset != _visualSettingsManager.ActivePreset)
        {
            _visualSettingsManager.LoadActivePresetSettings();
        }

        ApplyLinkedLightPresetIfNeeded();

        EditingView.Dispose();
        EditingView = null;
    }

    private void CadDocuments_OnDocumentClosed(object? sender, DocumentClosedEventArgs e)
    {
        // Compares against the document of the current edit model; closing any other document is
        // ignored.
        if (e.Document == EditingView?.Document)
        {
            // we are editing a view in a closed document -> leave edit mode
            _uiDispatcher.Post(() => { _ = _applicationState.ResetGuiModeAsync(); });
        }
    }

    /// <summary>
    /// Targets the document the renderer currently shows; the light defaults are applied once the
    /// new edit model is in place.
    /// </summary>
    public async Task StartEditingNewViewAsync()
    {
        ICadDocument activeDocument = _rendererActiveDocumentObserver.Source;
        IEnumerable<string> viewNames = GetAllViewsInDocument(activeDocument).Select(v => v.Name);

        string viewNamePrefix = await FindNextPossibleViewNameAsync();

        EditingView = _editViewModelFromDocument(activeDocument, viewNamePrefix, viewNames);

        _lightManagement.ApplyDefaults();
    }

    private async Task<string> FindNextPossibleViewNameAsync()
    {
        string defaultNamePrefix = GetViewNamePrefix();

        // Names are read from the CAD directly rather than from ViewsByDocument, so views missing
        // from the panel's lists still count as taken.
        ICadView[] allViews = await _cadViews.GetAllViewsAsync(_rendererActiveDocumentObserver.Source);
        IEnumerable<string> viewNames = allViews.Select(view => view.Name);

        // The predicate rejects the bare prefix and any name already used in the document, with a
        // space as separator.
        return NameHelper.GenerateUniqueName(defaultNamePrefix,
            suggestedName => suggestedName != defaultNamePrefix && !viewNames.Contains(suggestedName),
            " ");
    }

    private string GetViewNamePrefix()
    {
        // Combines a fixed word with the CAD configuration's term for views.
        return "Eltador " + _cadConfiguration.NameForViews;
    }

    /// <summary>
    /// False when no document is shown, since a null source makes the comparison with false fail.
    /// </summary>
    public bool CanCreateViewInActiveDocument =>
        _rendererActiveDocumentObserver.Source?.IsClosed == false
        && _rendererActiveDocumentObserver.Source.SupportsEmbeddedData;

    public string ActiveDocumentName => _rendererActiveDocumentObserver.Source?.Name ?? string.Empty;

    /// <summary>
    /// Starts true and is recomputed by RefreshCanCreateViewAsync after each creation attempt.
    /// </summary>
    private bool _canCreateView = true;

    private bool _isCreatingView;

    public bool CanCreateViewWithCurrentSettings
    {
        get => _canCreateView;
        private set => SetProperty(ref _canCreateView, value);
    }

    /// <summary>
    /// Initial count of 1; CreateViewAsync waits with a zero timeout, so a second call while one
    /// runs returns at once without creating anything.
    /// </summary>
    private readonly SemaphoreSlim _createViewLock = new(1);

    public async Task CreateViewAsync(ViewItemEditViewModel editView)
    {
        if (!(await _createViewLock.WaitAsync(0)))
        {
            return;
        }

        try
        {
            // The selection is cleared before the save and creation, so the list no longer points
            // at the previous view.
            ActiveView = null;
            // For a new view this stores the view data under the new name before the CAD view
            // exists; a failed creation removes it again under the same name.
            await SaveViewAsync(editView);

            _isCreatingView = true;
            CanCreateViewWithCurrentSettings = false;

            // Taken after the save; its document is also the one cleaned up if creation fails.
            ViewportSnapshot snapshot = _viewportSnapshotProvider.CaptureCurrentViewport();

            try
            {
                await _cadViews.CreateViewAsync(snapshot, editView.Name);
            }
            catch (Exception e)
            {
                // The cleanup runs before the rethrow, so the caller still sees the creation
                // error.
                await _eltadorViewDataManager.RemoveViewDataAsync(snapshot.Document, editView.Name);

                if (_cadEnvironment.HostCad == HostCad.ArchiCad)
                {
                    // Attaches a host-specific message to the exception before it is rethrown.
                    e.SetUserFriendlyMessage(Localization.Archicad.CreateView_GenericError_Body);
                }

                throw;
            }
        }
        finally
        {
            // Cleared before the refresh, because RefreshCanCreateViewAsync reports false while
            // the flag is set.
            _isCreatingView = false;

            await RefreshCanCreateViewAsync();

            // Released last, on success and on failure, so the next call can enter.
            _createViewLock.Release();
        }
    }

    /// <summary>
    /// Checks run in order: an active creation, a missing document and an unknown projection each
    /// give false without asking the CAD; otherwise the CAD decides for the current projection.
    /// </summary>
    private async Task RefreshCanCreateViewAsync()
    {
        if (_isCreatingView)
        {
            CanCreateViewWithCurrentSettings = false;
            return;
        }

        if (_rendererActiveDocumentObserver.Source == null)
        {
            CanCreateViewWithCurrentSettings = false;
            return;
        }

        ProjectionState? projectionState = GetProjectionState();
        if (projectionState == null)
        {
            CanCreateViewWithCurrentSettings = false;
            return;
        }

        CanCreateViewWithCurrentSettings = await _cadViews.CanCreateViewAsync(_rendererActiveDocumentObserver.Source, projectionState.Value);
    }

    /// <summary>
    /// Checked in a fixed order, so if several modes report true, perspective wins over
    /// orthographic and orthographic over two-point.
    /// </summary>
    private ProjectionState? GetProjectionState()
    {
        if (_cameraProjectionState.IsInPerspectiveMode)
        {
            return ProjectionState.Perspective;
        }
        if (_cameraProjectionState.IsInOrthographicMode)
        {
            return ProjectionState.Parallel;
        }
        if (_cameraProjectionState.IsInTwoPointMode)
        {
            return ProjectionState.Slanted;
        }

        return null;
    }

    /// <summary>
    /// False once shutdown is requested or when no open document is shown.
    /// </summary>
    public bool CanAccessViewStorage => !_shutdownManager.IsShutdownRequested
        && _rendererActiveDocumentObserver.Source?.IsClosed == false;

    private bool _isSaving;

    /// <summary>
    /// New views only have their data stored, so their failed list stays empty; existing views
    /// report every property the data manager marked Failed. Saving counts as done, and presets are
    /// applied, only with an empty list. Exceptions reach the caller, and _isSaving is reset in
    /// every case.
    /// </summary>
    public async Task<IEnumerable<ViewProperty>> SaveViewAsync(ViewItemEditViewModel editView)
    {
        _isSaving = true;

        try
        {
            List<ViewProperty> failedProperties = new();

            if (editView.IsNew)
            {
                await SaveViewPropertiesAsync(editView);
            }
            else
            {
                var propertyResults = await UpdateViewDataAsync(editView);
                failedProperties = propertyResults.Where(r => r.Item2 == ViewPropertySetResult.Failed).Select(f => f.Item1).ToList();
            }

            if (!failedProperties.Any())
            {
                editView.MarkSaved();

                if (editView.LinkedVisualPreset.HasValue)
                {
                    // change the visual preset only if save was successful and wait properly to finish
                    await _visualSettingsManager.SetActivePresetAsync(editView.LinkedVisualPreset.Value.Id);
                }

                if (editView.LinkedLightPreset != null)
                {
                    _lightManagement.ApplyPreset(editView.LinkedLightPreset.Id);
                }
            }

            return failedProperties;
        }
        finally
        {
            _isSaving = false;
        }
    }

    private async Task<(ViewProperty, ViewPropertySetResult)[]> UpdateViewDataAsync(ViewItemEditViewModel editView)
    {
        if (editView.IsNew)
        {
            // New views have no CAD view yet to set properties on; SaveViewAsync routes them to
            // SaveViewPropertiesAsync.
            throw new ArgumentException("Cannot update a cadView which has not been saved to the CAD yet.", nameof(editView));
        }

        // With no link, favorite or sun position, the stored data under the starting name is
        // removed instead of saved.
        if (editView.LinkedVisualPreset == null && editView.LinkedLightPreset == null && !editView.IsFavorite && !editView.HasSunPosition)
        {
            await _eltadorViewDataManager.RemoveViewDataAsync(editView.Document, editView.InitialName);
        }
        else
        {
            await SaveViewPropertiesAsync(editView);
        }

        Camera? camera = null;
        // The camera is read from the renderer only when the edit changed it; the API scope is
        // disposed at the end of this block.
        if (editView.CameraChanged)
        {
            RendererApi.EltadorAPI.CameraParams p = default;
            using var scope = _instance.BeginApiScope();
            // A missing camera API and any result other than Ok both end the update with an
            // exception, before any CAD property is set.
            if (!scope.TryGetCameraApi(out RendererApi.IEltadorCameraApi? cameraApi)
                || cameraApi.GetCamera(out p) != RendererApi.EltadorResult.Ok)
            {
                throw new InvalidOperationException("Cannot read camera data from Eltador.");
            }

            camera = CameraConverter.FromCameraParams(p);
        }

        SunPosition? sunPosition = null;
        // A sun position is sent only when it changed and the edit still has one; otherwise the
        // property stays null.
        if (editView.SunPositionChanged && editView.HasSunPosition)
        {
            sunPosition = SunPositionConverter.FromTimeData(editView.SunPosition);
        }

        string? newName = null;
        var nameChanged = editView.InitialName != editView.Name;
        // Name stays null unless the edit renamed the view.
        if (nameChanged)
        {
            newName = editView.Name;
        }

        var propertyResults = Array.Empty<(ViewProperty, ViewPropertySetResult)>();
        try
        {
            // Failures here are logged and rethrown, so the caller does not treat the save as
            // successful.
            propertyResults = await _eltadorViewDataManager.SetViewPropertiesAsync(editView.View, new ViewProperties()
            {
                Name = newName,
                Camera = camera,
                SunPosition = sunPosition
            });
        }
        catch (Exception e)
        {
            _logger.LogException(e);
            throw;
        }

        // After a rename, data stored under the old name is removed. This runs only when setting
        // the properties did not throw.
        if (nameChanged)
        {
            await _eltadorViewDataManager.RemoveViewDataAsync(editView.Document, editView.InitialName);
        }

        return propertyResults;
    }

    private async Task SaveViewPropertiesAsync(ViewItemEditViewModel editView)
    {
        // Uses the same test as UpdateViewDataAsync; with nothing set, no data is written.
        bool nothingIsSet = editView.LinkedVisualPreset == null && editView.LinkedLightPreset == null && !editView.IsFavorite && !editView.HasSunPosition;
        if (nothingIsSet)
        {
            return;
        }

        PresetSettingsSource? settingsSource = null;
        // A linked visual preset is stored by both its identifier and its name.
        if (editView.LinkedVisualPreset.HasValue)
        {
            settingsSource = new PresetSettingsSource
            {
                Identifier = editView.LinkedVisualPreset.Value.Id,
                Name = editView.LinkedVisualPreset.Value.Name
            };
        }

        LightPresetReference? lightPresetReference = editView.LinkedLightPreset;

        ViewSunPosition? sunPosition = null;

        if (editView.HasSunPosition)
        {
            sunPosition = ViewSunPositionConverter.FromTimeData(editView.SunPosition);
        }

        // Stored under the current name, so after a rename the data sits under the new name and
        // UpdateViewDataAsync removes the old entry.
        await _eltadorViewDataManager.SaveViewDataAsync(editView.Document, editView.Name, settingsSource, lightPresetReference, editView.IsFavorite, sunPosition);
    }

    private void OnSettingChanged(object? sender, SettingChangedEventArgs e)
    {
        // Other setting types are ignored.
        if (e.SettingType == typeof(ExportViewGeometryWithinSameProject))
        {
            RaisePropertyChanged(nameof(ExportViewGeometryWithinSameProject));
        }
    }

    private void UpdateGeometrySettings<TSetting, TValue>(TValue value) where TSetting : ISingleValueObject<TValue>, new()
    {
        // An equal value returns early, so no lock is taken and the settings file is not written.
        if (Equals(value, _settingsDataProvider.CurrentSettingsData.GetValue<TSetting, TValue>()))
        {
            return;
        }

        // The scope is released when the method returns, after the save.
        using var scope = _settingsSync.EnterScope();

        _settingsDataProvider.CurrentSettingsData.SetValue<TSetting, TValue>(value);
        _settingsDataProvider.SaveGeneralSettings();
    }

    public bool ExportViewGeometryWithinSameProject
    {
        get => _settingsDataProvider.CurrentSettingsData.GetValue<ExportViewGeometryWithinSameProject, bool>();
        set => UpdateGeometrySettings<ExportViewGeometryWithinSameProject, bool>(value);
    }

    public Task OpenLightManagementAsync()
    {
        return _applicationState.TryEnterGuiModeAsync(GuiMode.LightManagement);
    }

    /// <summary>
    /// Compares the active view's linked preset id with the active light preset. Example: view
    /// linked to X while Y is active applies X; a view with no link while Y is active applies the
    /// defaults; no link and no active preset changes nothing. Failures are logged, not thrown.
    /// </summary>
    private void ApplyLinkedLightPresetIfNeeded()
    {
        if (_disposed)
        {
            return;
        }

        Guid? viewLightPresetId = ActiveView?.LinkedLightPreset?.Id;
        if (viewLightPresetId != _lightManagement.ActivePreset)
        {
            // The linked preset for the view has changed -> apply the linked light preset for the view (or the last used preset if no linked preset is set)
            try
            {
                LightPresetReference? viewLightPreset = ActiveView?.LinkedLightPreset;
                if (viewLightPreset != null)
                {
                    _lightManagement.ApplyPreset(viewLightPreset.Id);
                }
                else
                {
                    _lightManagement.ApplyDefaults();
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }
    }

    /// <summary>
    /// A GUI mode change, such as leaving light management, re-applies the active view's light
    /// preset.
    /// </summary>
    private void ApplicationState_OnGuiModeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        ApplyLinkedLightPresetIfNeeded();
    }

    public void Dispose()
    {
        // Set before Terminated is raised, so handlers that still run skip their work.
        _disposed = true;
        Terminated?.Invoke(this, EventArgs.Empty);
    }
}
