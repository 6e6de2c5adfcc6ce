/*
 * Backs a collaboration issues panel: it follows the renderer's active document, creates an
 * authenticator, issue provider and validator for it, and loads that provider's issues. Each load,
 * whether it succeeds, fails or is cancelled, ends as a LoadingResult held in _loadIssuesTask.
 * Issues, States, AreIssuesLoaded and the export check all read that one task, so awaiting them
 * waits for the latest load. Commit, delete and archive go through the provider and then edit the
 * loaded list in place instead of reloading. BCF import clears the provider's data behind a reset
 * point, which is restored if the import fails.
 */
using Eltador.Cad.Documents;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.ViewModels.Collaboration.BimTrack;
using Eltador.ViewModels.Renderer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Eltador.ViewModels.Collaboration
{
    /// <summary>
    /// State changes are announced through SetProperty or RaisePropertyChanged. Dispose must be
    /// called to cancel a running load and drop the provider subscription.
    /// </summary>
    public class CollaborationPanelViewModel
        : ObservableObject, IDisposable
    {
        private readonly ICollaborationAuthenticatorFactory _collaborationAuthenticatorFactory;
        private readonly ICollaborationIssuesProviderFactory _issuesProviderFactory;
        private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
        private readonly Func<ICollaborationIssuesProvider, ICollaborationImageProvider> _imageProviderFactory;
        private readonly ICollaborationSettingsProvider _collaborationSettings;
        /// <summary>
        /// Holds the IssueReloadSuggested subscription on the current provider. It is disposed
        /// whenever the provider instance changes, and again in Dispose.
        /// </summary>
        private readonly WeakSubscriptionLifetime _issueProviderSubscriptionLifetime = new WeakSubscriptionLifetime();

        private readonly IThumbnailCreator _thumbnailCreator;
        private readonly CollaborationIssueCameraAdapter _collaborationIssueCameraAdapter;

        private readonly IEltadorInstance _instance;
        private readonly ISelectionState _selectionState;
        private readonly IApplicationState _applicationState;
        private readonly IApiCaptureState _apiCaptureState;
        private readonly ILogger _logger;
        private readonly IDispatcher _dispatcher;
        /// <summary>
        /// Token source of the load in flight. The load's own continuation clears this field only
        /// if it still holds that same source, so a newer load's source is never overwritten with
        /// null.
        /// </summary>
        private CancellationTokenSource _loadCancellationTokenSource;

        private bool _isDisposed;
        private ICollaborationAuthenticator _authenticator;
        private ICollaborationIssuesProvider _issuesProvider;
        private ICollaborationIssueValidator _issueValidator;

        private CollaborationIssuesScope _issuesScope;
        private UserFriendlyException _loadError;
        private ICollaborationIssue _activeIssue;
        private ICollaborationIssue _hoveredIssue;

        private ICollaborationImageProvider _collaborationImageProvider;

        /// <summary>
        /// Starts as an already completed empty result with no snapshot. This lets Issues be
        /// awaited before the first load, while AreIssuesLoaded stays false.
        /// </summary>
        private Task<LoadingResult> _loadIssuesTask =
            Task.FromResult(new LoadingResult(new ObservableCollection<ICollaborationIssue>(), null));

        /// <summary>
        /// Reads the provider's document name, so reading this throws InvalidOperationException
        /// when no provider is assigned.
        /// </summary>
        private string DocumentClosedErrorMessage
        {
            get
            {
                return string.Format(Localization.Collaboration.Issues_SaveError_DocumentClosed_Body,
                    IssuesProviderOrThrow().Document.Name);
            }
        }

        /// <summary>
        /// Ensures that add or remove operations are captured during loading
        /// </summary>
        public Task<ReadOnlyObservableCollection<ICollaborationIssue>> Issues =>
            _loadIssuesTask.ContinueWith(t => t.Result.OutwardsFacingIssues);

        /// <summary>
        /// The same load task as Issues, but exposing the mutable list. Commit, delete and archive
        /// edit through it, and the read-only wrapper in the same LoadingResult shows those edits.
        /// </summary>
        private Task<ObservableCollection<ICollaborationIssue>> WriteableIssues =>
            _loadIssuesTask.ContinueWith(t => t.Result.Issues);

        /// <summary>
        /// Reads .Result, which blocks the caller until the current load task completes. It is null
        /// when that load kept no snapshot.
        /// </summary>
        public IReadOnlyCollection<CollaborationIssueState> States =>
            _loadIssuesTask.Result.Snapshot?.States;

        /// <summary>
        /// Also blocks on the current load. It is null for the initial, empty, cancelled and failed
        /// results.
        /// </summary>
        public ICollaborationSnapshotData CollaborationSnapshotData => _loadIssuesTask.Result.Snapshot;

        /// <summary>
        /// True only when the current task finished without fault and carries a snapshot. The
        /// initial value, cleared lists and error results all have a null snapshot, so they read as
        /// not loaded.
        /// </summary>
        public bool AreIssuesLoaded =>
            _loadIssuesTask is { IsCompletedSuccessfully: true, Result: not null } &&
            _loadIssuesTask.Result.Snapshot != null;

        public event EventHandler IssuesLoaded;

        /// <summary>
        /// Pairs the mutable issue list with a read-only view over the same collection, plus the
        /// snapshot the list came from.
        /// </summary>
        private class LoadingResult
        {
            public ReadOnlyObservableCollection<ICollaborationIssue> OutwardsFacingIssues { get; }

            public ObservableCollection<ICollaborationIssue> Issues { get; }

            public ICollaborationSnapshotData Snapshot { get; }

            public LoadingResult(ObservableCollection<ICollaborationIssue> issues, ICollaborationSnapshotData snapshot)
            {
                OutwardsFacingIssues = new ReadOnlyObservableCollection<ICollaborationIssue>(issues);
                Issues = issues;
                Snapshot = snapshot;
            }
        }

        /// <summary>
        /// Check, if we can add or remove issues or even change the issue provider
        /// </summary>
        public bool HasExternalIssueSource => IssuesProvider?.Source != CollaborationIssuesSource.Local;

        /// <summary>
        /// A new issue can only be received while no issue is active.
        /// </summary>
        public bool CanReceiveNewIssue => ActiveIssue == null;

        public bool CanCreateViewportScreenshot => _apiCaptureState.IsAvailable;

        public ICollaborationAuthenticator Authenticator
        {
            get => _authenticator;
            private set => SetProperty(ref _authenticator, value);
        }

        public ICollaborationIssuesProvider IssuesProvider
        {
            get => _issuesProvider;
            private set => SetProperty(ref _issuesProvider, value);
        }

        public ICollaborationIssueValidator IssueValidator
        {
            get => _issueValidator;
            private set => SetProperty(ref _issueValidator, value);
        }

        public CollaborationIssuesScope IssuesScope
        {
            get => _issuesScope;
            set => SetProperty(ref _issuesScope, value);
        }

        public UserFriendlyException LoadError
        {
            get => _loadError;
            private set => SetProperty(ref _loadError, value);
        }

        /// <summary>
        /// Set from outside or by an annotation Select. ClearIssues resets it to null.
        /// </summary>
        public ICollaborationIssue ActiveIssue
        {
            get => _activeIssue;
            set => SetProperty(ref _activeIssue, value);
        }

        public ICollaborationIssue HoveredIssue
        {
            get => _hoveredIssue;
            private set => SetProperty(ref _hoveredIssue, value);
        }

        /// <summary>
        /// Export needs loaded issues and at least one of them. When both hold, the same
        /// external-source rule as import decides, so an external provider still refuses export.
        /// </summary>
        public ValidationResult CanExportAllIssuesToBcf =>
            AreIssuesLoaded && Issues.Result.Count > 0
                ? CanImportIssuesFromBcf
                : new ValidationResult(false, Localization.Collaboration.Issue_Export_NoIssues_Body);

        /// <summary>
        /// When no provider is assigned, HasExternalIssueSource is true because null differs from
        /// Local, so import is refused too.
        /// </summary>
        public ValidationResult CanImportIssuesFromBcf =>
            HasExternalIssueSource
                ? new ValidationResult(false, Localization.Collaboration.IssueList_Shared_ExternalIssueSource_DisabledHelpText)
                : ValidationResult.ValidResult;

        

        /// <summary>
        /// Rebuilt from the image factory for the current provider at the start of every load.
        /// </summary>
        public ICollaborationImageProvider CollaborationImageProvider
        {
            get => _collaborationImageProvider;
            private set => SetProperty(ref _collaborationImageProvider, value);
        }

        /// <summary>
        /// Id ascending on CollaborationIssue. Used by every reload triggered by events, and
        /// whenever a caller passes no sort.
        /// </summary>
        public static readonly ListSortDescription DefaultSortDescription = new ListSortDescription(
            TypeDescriptor.GetProperties(typeof(CollaborationIssue))["Id"]!, ListSortDirection.Ascending);

        public CollaborationPanelViewModel(ICollaborationIssuesProviderFactory issuesProviderFactory,
            IRendererActiveDocumentObserver rendererActiveDocumentObserver,
            Func<ICollaborationIssuesProvider, ICollaborationImageProvider> imageProviderFactory, 
            ICollaborationSettingsProvider collaborationSettings,
            ICollaborationAuthenticatorFactory collaborationAuthenticatorFactory,
            IThumbnailCreator thumbnailCreator,
            CollaborationIssueCameraAdapter collaborationIssueCameraAdapter,
            IEltadorInstance instance, ISelectionState selectionState,
            IApplicationState applicationState, IApiCaptureState apiCaptureState,
            ILogger logger, IDispatcher dispatcher)
        {
            _issuesProviderFactory = issuesProviderFactory;
            _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
            _imageProviderFactory = imageProviderFactory;

            _collaborationSettings = collaborationSettings;
            _collaborationAuthenticatorFactory = collaborationAuthenticatorFactory;

            _thumbnailCreator = thumbnailCreator;
            _collaborationIssueCameraAdapter = collaborationIssueCameraAdapter;

            _instance = instance;
            _selectionState = selectionState;
            _applicationState = applicationState;
            _apiCaptureState = apiCaptureState;
            _logger = logger;
            _dispatcher = dispatcher;
            // All three subscriptions are weak and tied to this instance, so the observed state
            // objects do not keep the view model alive. Only IsAvailable changes on the capture
            // state and Source changes on the document observer are forwarded.
            PropertyChangedWeakEventManager.AddHandler(_apiCaptureState, ApiCaputureState_OnPropertyChanged, this,
                nameof(_apiCaptureState.IsAvailable));

            // The last argument tells the weak handler how to unsubscribe itself from the
            // selection state once this instance is gone.
            _selectionState.AnnotationSelectionChanged += WeakEventHandler.Build<AnnotationSelectionEventArgs>(
                SelectionState_OnAnnotationSelectionChanged, this,
                h => _selectionState.AnnotationSelectionChanged -= h);


            PropertyChangedWeakEventManager.AddHandler(_rendererActiveDocumentObserver,
                RendererActiveDocumentObserver_OnSourceChanged, this,
                nameof(_rendererActiveDocumentObserver.Source));


        }
        
        
        /// <summary>
        /// Re-raises the capture state's availability as CanCreateViewportScreenshot.
        /// </summary>
        private void ApiCaputureState_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(CanCreateViewportScreenshot));
        }

        /// <summary>
        /// A second call does nothing. After disposal, BeginLoadIssues returns at once, so later
        /// document changes no longer start loads.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                CancelLoadIssues();
                _issueProviderSubscriptionLifetime.Dispose();
                _isDisposed = true;
            }
        }

        private ICollaborationIssuesProvider IssuesProviderOrThrow()
        {
            return IssuesProvider ?? throw new InvalidOperationException("No issues provider assigned");
        }

        /// <summary>
        /// Document changes are marshalled onto the dispatcher and always reload with the default
        /// sort, so any sort the panel used before is dropped.
        /// </summary>
        private void RendererActiveDocumentObserver_OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            _dispatcher.InvokeAsync(() => { BeginLoadIssues(DefaultSortDescription); });
        }

        /// <summary>
        /// Picks the provider for the active document, then starts a load. With no document and a
        /// Local provider, it reports the document as closed and does not load. With no document
        /// and a non-local provider, it keeps that provider and reloads from it. In every other
        /// case, including no document and no provider yet, it rebuilds the authenticator and
        /// provider. Setup failures become a failed load result instead of propagating.
        /// </summary>
        public void BeginLoadIssues(ListSortDescription sortDescription)
        {
            if (_isDisposed)
            {
                return;
            }

            var document = _rendererActiveDocumentObserver.Source;

            if (document == null && IssuesProvider != null)
            {
                if (IssuesProvider.Source == CollaborationIssuesSource.Local)
                {
                    HandleSynchronousLoadError(new UserFriendlyException(DocumentClosedErrorMessage,
                        new DocumentClosedException(IssuesProvider.Document)));
                    return;
                }
            }
            else
            {
                try
                {
                    // A fresh authenticator is created for each rebuild, so the current
                    // configuration is read every time.
                    Authenticator = _collaborationAuthenticatorFactory.CreateForCurrentConfiguration();

                    // The factory may hand back the same provider instance. Only when the instance
                    // differs is the old subscription dropped and a new one made, so one provider
                    // is never subscribed twice.
                    var oldProvider = IssuesProvider;
                    (IssuesProvider, IssueValidator) = _issuesProviderFactory.CreateForDocument(document);

                    if (!ReferenceEquals(oldProvider, IssuesProvider))
                    {
                        _issueProviderSubscriptionLifetime.Dispose();
                        var newProvider = IssuesProvider;
                        newProvider.IssueReloadSuggested += WeakEventHandler.Build<EventArgs>(OnIssuesDataChanged,
                            _issueProviderSubscriptionLifetime,
                            h => newProvider.IssueReloadSuggested -= h);
                    }
                }
                catch (BimTrackInvalidProjectException ex)
                {
                    // An invalid BimTrack project reports the error and then installs a fallback
                    // provider. No load runs, so the error result stays until the next load.
                    HandleException(ex);
                    (IssuesProvider, IssueValidator) = _issuesProviderFactory.CreateFallbackForDocument(document);
                    return;
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                    return;
                }
            }

            // A null sort falls back to Id ascending. The two raised properties depend on the
            // provider source, which may have changed above.
            LoadIssuesFromCurrentProvider(sortDescription ?? DefaultSortDescription);
            RaisePropertyChanged(nameof(HasExternalIssueSource));
            RaisePropertyChanged(nameof(CanImportIssuesFromBcf));

            return;

            // Uses the document name, which is null when there is no active document.
            void HandleException(Exception ex)
            {
                var errorMessage = string.Format(Localization.Collaboration.Settings_LoadError_Body, document?.Name);
                HandleSynchronousLoadError(new UserFriendlyException(errorMessage, ex));
            }
        }

        /// <summary>
        /// Reload suggestions are ignored while a load is still running, so a provider that raises
        /// them during its own load does not start overlapping loads.
        /// </summary>
        private void OnIssuesDataChanged(object sender, EventArgs e)
        {
            if (_loadIssuesTask.IsCompleted)
            {
                _dispatcher.InvokeAsync(() => { BeginLoadIssues(DefaultSortDescription); });
            }
        }

        /// <summary>
        /// Cancels any load in flight and starts a new one. Its result task replaces
        /// _loadIssuesTask at once, so any await on Issues from here on waits for this load.
        /// </summary>
        private void LoadIssuesFromCurrentProvider(ListSortDescription sortDescription)
        {
            CancelLoadIssues();
            var cts = new CancellationTokenSource();
            _loadCancellationTokenSource = cts;

            try
            {
                var provider = IssuesProviderOrThrow();
                CollaborationImageProvider = _imageProviderFactory(provider);

                ICollaborationIssuesSortOption option = null;
                // A sort option is passed only to a BimTrack provider, and only when the
                // description names a property. Other providers get null.
                if (sortDescription.PropertyDescriptor != null &&
                    provider.Source == CollaborationIssuesSource.BimTrack)
                {
                    option = new BimTrackSortOption(sortDescription.SortDirection, sortDescription.PropertyDescriptor.Name);
                }

                // HandleLoadResult runs for success, fault and cancellation alike, and
                // CancellationToken.None keeps the continuation itself from being skipped. A load
                // error therefore becomes a LoadingResult with LoadError set, and a cancelled load
                // becomes an empty result with LoadError cleared.
                _loadIssuesTask = provider
                    .LoadIssuesAsync(IssuesScope, option, cts.Token)
                    .ContinueWith(HandleLoadResult, CancellationToken.None);

                // Runs after the result is built. Failed loads also reach RanToCompletion here
                // because HandleLoadResult returns normally, so IssuesLoaded fires for them too.
                // The source is disposed after the field is conditionally cleared.
                _loadIssuesTask.ContinueWith(t =>
                {
                    RaisePropertyChanged(nameof(AreIssuesLoaded));
                    RaisePropertyChanged(nameof(CanExportAllIssuesToBcf));
                    if (t.Status == TaskStatus.RanToCompletion)
                        IssuesLoaded?.Invoke(this, EventArgs.Empty);
                    Interlocked.CompareExchange(ref _loadCancellationTokenSource, null, cts);
                    cts.Dispose();
                });

                if (Authenticator is BimTrackAuthenticator && !Authenticator.IsAuthenticated)
                {
                    // if the user needs to login again, cancel the request immediately to avoid event spam
                    CancelLoadIssues();
                }
            }
            catch (DocumentClosedException ex)
            {
                // A closed document gets the localized closed-document message. Any other
                // synchronous failure is passed on as it is.
                HandleSynchronousLoadError(new UserFriendlyException(DocumentClosedErrorMessage, ex));
            }
            catch (Exception ex)
            {
                HandleSynchronousLoadError(ex);
            }

            // Raised on every path, including after synchronous errors, because _loadIssuesTask
            // was replaced either way.
            RaisePropertyChanged(nameof(Issues));
        }

        private void CancelLoadIssues()
        {
            _loadCancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Sends an exception through the same HandleLoadResult path as an asynchronous failure.
        /// LoadError is set, the exception is logged, and Issues becomes an empty list with no
        /// snapshot.
        /// </summary>
        private void HandleSynchronousLoadError(Exception ex)
        {
            var synchronousExceptionTcs = new TaskCompletionSource<ICollaborationSnapshotData>();
            synchronousExceptionTcs.SetException(ex);
            _loadIssuesTask = synchronousExceptionTcs.Task.ContinueWith(HandleLoadResult);
            RaisePropertyChanged(nameof(CanExportAllIssuesToBcf));
            RaisePropertyChanged(nameof(Issues));
        }

        /// <summary>
        /// A fault sets LoadError from the first inner exception and logs it; otherwise LoadError
        /// is cleared. A successful, non-null snapshot then overwrites LoadError with its wrapped
        /// Warning and takes its issue list, or a new empty one when that is null. It watches the
        /// list so export availability follows additions and removals. Cancellation, faults and
        /// null snapshots all return an empty list with no snapshot.
        /// </summary>
        private LoadingResult HandleLoadResult(Task<ICollaborationSnapshotData> task)
        {
            var loadError = task.Exception?.InnerException;
            if (loadError != null)
            {
                LoadError = UserFriendlyException.WrapWithOriginalMessage(loadError);
                _logger.LogException(LoadError);
            }
            else
            {
                LoadError = null;
            }

            if (task.IsCompletedSuccessfully && task.Result != null)
            {
                LoadError = UserFriendlyException.WrapWithOriginalMessage(task.Result.Warning);
                var issues = task.Result.Issues ?? [];
                CollectionChangedWeakEventManager.AddHandler(issues, Issues_OnCollectionChanged, this);
                return new LoadingResult(issues, task.Result);
            }

            return new LoadingResult([], null);
        }

        /// <summary>
        /// Adding or removing issues can change whether export is allowed, since export needs at
        /// least one issue.
        /// </summary>
        private void Issues_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(CanExportAllIssuesToBcf));
        }

        /// <summary>
        /// Resets to an empty result without a snapshot, so AreIssuesLoaded turns false, and clears
        /// the active issue. A later LoadIssuesFromCurrentProvider call fills the list again.
        /// </summary>
        private void ClearIssues()
        {
            ActiveIssue = null;
            _loadIssuesTask = Task.FromResult<ICollaborationSnapshotData>(null).ContinueWith(HandleLoadResult);
            RaisePropertyChanged(nameof(Issues));
        }

        /// <summary>
        /// Waits for the current load so States can be read, then builds an unsaved issue with a
        /// new Guid, the configured user name and the current time, and lets the provider apply its
        /// project defaults. If neither the template nor the defaults set a state, the first loaded
        /// state is used. The state stays null when no snapshot is loaded.
        /// </summary>
        public async Task<ICollaborationIssue> CreateNewIssueAsync(ICollaborationIssue template = null)
        {
            await _loadIssuesTask;
            var issue = IssuesProviderOrThrow().CreateIssue(new CollaborationIssue(0,
                Guid.NewGuid(), _collaborationSettings.Username, DateTimeOffset.Now, template));
            IssuesProviderOrThrow().ApplyProjectDefaults(issue);
            issue.State ??= States?.FirstOrDefault();

            // A default viewport without a camera takes the current renderer camera. A viewport
            // without a position then copies the camera position.
            if (issue.DefaultViewport is { } viewport)
            {
                if (!viewport.CameraPosition.HasValue)
                    _collaborationIssueCameraAdapter.SetCameraToCurrentEltadorCamera(viewport);
                if (!viewport.Position.HasValue)
                    viewport.Position = viewport.CameraPosition;
            }

            return issue;
        }

        public string GetUserData()
        {
            return _collaborationSettings.Username;
        }

        /// <summary>
        /// Captures the current view and attaches it to the given viewport as an image through the
        /// image provider, then returns the raw resource data. Any failure, including a missing
        /// image provider, is logged and rethrown.
        /// </summary>
        public async Task<CollaborationResourceData> CreateViewportScreenshotAsync(IViewport viewport)
        {
            try
            {
                var bytes = await _thumbnailCreator.CreateViewportScreenshotAsync();
                var resourceData = new CollaborationResourceData("Screenshot", bytes, null);
                viewport.Image = (CollaborationImageProvider ?? throw new InvalidOperationException("No image provider")).CreateImage(resourceData);

                return resourceData;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Turns the next geometry pick into a task. Selection effects are switched off first. The
        /// task completes with true when a geometry selection reports Select, and the picked world
        /// position is stored in viewport.Position. Stopping the renderer, a GUI mode change or the
        /// token cancels the task. Each of these exits runs Cleanup, which detaches all three
        /// handlers and the token registration.
        /// </summary>
        public Task WaitForNewIssuePositionAsync(IViewport viewport, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            using (var scope = _instance.BeginApiScope())
            {
                if (scope.TryGetSelectionApi(out var selectionApi))
                    selectionApi.DeactivateAllSelectionEffects();
            }

            // Declared before Cleanup because Cleanup captures it. It is assigned only after the
            // handlers are attached.
            var cancelRegistration = default(CancellationTokenRegistration);
            void Cleanup()
            {
                _selectionState.GeometrySelectionChanged -= OnGeometrySelectionChanged;
                _instance.EltadorStopped -= OnEltadorStopped;
                _applicationState.GuiModeChanged -= OnGuiModeChanged;
                cancelRegistration.Dispose();
            }

            void OnCancel()
            {
                Cleanup();
                tcs.TrySetCanceled();
            }
            // Change and other non-Select updates are ignored, so hovering does not place the
            // issue.
            void OnGeometrySelectionChanged(object sender, EntitySelectionEventArgs e)
            {
                if (e.StatusChange != SelectionStatusChange.Select)
                    return;

                Cleanup();
                viewport.Position = e.WorldspacePosition;
                tcs.SetResult(true);
            }

            void OnEltadorStopped(object sender, EventArgs e) => OnCancel();

            void OnGuiModeChanged(object sender, GuiModeChangedEventArgs args) => OnCancel();

            _selectionState.GeometrySelectionChanged += OnGeometrySelectionChanged;
            _instance.EltadorStopped += OnEltadorStopped;
            _applicationState.GuiModeChanged += OnGuiModeChanged;

            // If the token is already cancelled, Register runs OnCancel at once, and the returned
            // task is already cancelled.
            cancelRegistration = cancellationToken.Register(OnCancel);
            return tcs.Task;
        }

        /// <summary>
        /// Matches the annotation to a loaded issue by Id. SingleOrDefault throws if two loaded
        /// issues share that Id. Change sets the hovered issue, even to null. Select sets the
        /// active issue only when an issue matched.
        /// </summary>
        private void SelectionState_OnAnnotationSelectionChanged(object sender, AnnotationSelectionEventArgs e)
        {
            // not awaiting here because this has to be synchronous
            var issue = Issues.GetAwaiter().GetResult().SingleOrDefault(i => i.Id == e.AnnotationId);
            switch (e.StatusChange)
            {
                case SelectionStatusChange.Change:
                    HoveredIssue = issue;
                    break;
                case SelectionStatusChange.Select:
                    if (issue != null)
                        ActiveIssue = issue;
                    break;
            }
        }

        /// <summary>
        /// False after the application has exited or while no provider exists. A non-local provider
        /// counts as reachable. A Local provider needs an active document that is not closed.
        /// </summary>
        public bool CanAccessIssuesStorage
        {
            get
            {
                if (_applicationState.HasExited || IssuesProvider == null)
                {
                    return false;
                }

                return IssuesProvider.Source != CollaborationIssuesSource.Local ||
                       _rendererActiveDocumentObserver.Source?.IsClosed == false;
            }
        }

        /// <summary>
        /// Rejects a missing issue, or one whose title is null or empty, with ArgumentException
        /// before any waiting or saving.
        /// </summary>
        private static void ValidateIssueArgs(CollaborationIssueSaveArgs args)
        {
            if (args.Issue == null)
            {
                throw new ArgumentException("No issue provided.", nameof(args));
            }

            if (string.IsNullOrEmpty(args.Issue.Title))
            {
                throw new ArgumentException("Issue is not valid.", nameof(args));
            }
        }

        /// <summary>
        /// Saves through the provider and mirrors the result into the loaded list without
        /// reloading. An existing issue must be passed as a separate object, not an instance
        /// already in the list. For an existing issue, PreviousIssue defaults to the listed issue
        /// with the same Id. After saving, a new issue is appended. An existing one replaces the
        /// listed entry at its position, is appended if it was not listed, or is removed when the
        /// provider returns null.
        /// </summary>
        public async Task<ICollaborationIssue> CommitIssueAsync(CollaborationIssueSaveArgs args,
            CancellationToken cancellationToken = default)
        {
            var issue = args.Issue;

            ValidateIssueArgs(args);

            // The list edited is the one belonging to the load that was current at this point.
            var loadResult = await _loadIssuesTask;
            var issues = loadResult.OutwardsFacingIssues;
            var writeableIssues = loadResult.Issues;

            var isNewIssue = issue.IsNewIssue();
            if (!isNewIssue && issues.Contains(issue))
                throw new ArgumentException("Cannot commit an issue object that is already in the viewmodel!",
                    nameof(issue));
            args.PreviousIssue ??= isNewIssue ? null : issues.FirstOrDefault(other => other.Id == issue.Id);

            try
            {
                issue = await IssuesProviderOrThrow().SaveIssueAsync(args, cancellationToken);
                
                // if there is no existing issue, just add it
                if (isNewIssue)
                {
                    if (issue != null)
                    {
                        writeableIssues.Add(issue);
                    }

                    return issue;
                }

                // Searched by the Id of the issue passed in, because the saved result may be null.
                // For example, if Id 7 sits at index 2, a non-null result replaces index 2 and a
                // null result removes it.
                var index = issues.ToList().FindIndex(other => other.Id == args.Issue.Id);
                if (index == -1)
                {
                    if (issue != null)
                    {
                        writeableIssues.Add(issue);
                    }
                }
                else
                {
                    if (issue != null)
                    {
                        writeableIssues[index] = issue;
                    }
                    else
                    {
                        writeableIssues.RemoveAt(index);
                    }
                }

                return issue;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes through the provider, then removes the entry with the same Id from the current
        /// load's list. If nothing matches, the list is left as it is. If the provider throws, the
        /// list is not touched and the error is logged and rethrown.
        /// </summary>
        public async Task<bool> DeleteIssueAsync(ICollaborationIssue issue,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await IssuesProviderOrThrow().DeleteIssueAsync(issue, cancellationToken);
                // The provider writes inside a modify scope, which suggests no reload, so the
                // deleted entry is removed from the list here.
                var writeableIssues = await WriteableIssues;
                var index = writeableIssues.ToList().FindIndex(other => other.Id == issue.Id);
                if (index >= 0)
                    writeableIssues.RemoveAt(index);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Restores an archived issue or archives an unarchived one, then puts the returned object
        /// at the position of the same Id.
        /// </summary>
        public async Task<IArchivableCollaborationIssue> ToggleArchiveIssueAsync(
            IArchivableCollaborationIssue issue, CancellationToken cancellationToken = default)
        {
            try
            {
                // Waits for any running load to finish before the provider is called.
                var issues = await Issues;
                // The index is taken after the provider call, in the list current at that time; if
                // the issue is not in that list (a reload left it out) nothing is replaced.
                var issueId = issue.Id;

                issue = issue.IsArchived
                    ? await IssuesProviderOrThrow().RestoreIssueAsync(issue, cancellationToken: cancellationToken)
                    : await IssuesProviderOrThrow().ArchiveIssueAsync(issue, cancellationToken);

                var writeableIssues = await WriteableIssues;
                var index = writeableIssues.ToList().FindIndex(other => other.Id == issueId);
                if (index >= 0)
                    writeableIssues[index] = issue;
                return issue;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Replaces every issue through an import dialog, which is handed the provider cast to the
        /// embedded type. If clearing fails, the error callback runs instead of the dialog. If
        /// clearing or the import fails, or anything throws, the reset point is restored. A reload
        /// follows in every case once the reset point exists, and exceptions are logged and
        /// rethrown.
        /// </summary>
        public async Task<bool> ImportIssuesFromBcfAsync(
            Func<IEmbeddedCollaborationIssuesProvider, Task<bool>> importDialog, Func<Task> showError)
        {
            try
            {
                // Throws UserFriendlyException with the disabled help text for an external source
                // before anything is backed up or cleared.
                Verify(CanImportIssuesFromBcf);

                var importSuccessful = false;

                // backup user data
                await IssuesProvider.CreateResetPointAsync();

                try // prepare and roll back on fail
                {
                    // Emptying the list first sets AreIssuesLoaded to false and clears ActiveIssue
                    // while the data is being replaced.
                    ClearIssues();
                    // clear current data
                    if (await TryRemoveCurrentIssuesAsync())
                        importSuccessful = await importDialog((IEmbeddedCollaborationIssuesProvider)IssuesProvider);
                    else
                        await showError();

                    // undo if something went wrong
                    if (!importSuccessful)
                    {
                        await IssuesProvider.RestoreDataFromResetPointAsync();
                    }

                    // The reload shows either the imported data or the restored data.
                    LoadIssuesFromCurrentProvider(DefaultSortDescription);
                    return importSuccessful;
                }
                catch
                {
                    await IssuesProvider.RestoreDataFromResetPointAsync();
                    LoadIssuesFromCurrentProvider(DefaultSortDescription);
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Export needs loaded, non-empty issues from a non-external source. Each issue is cast to
        /// the embedded type into a new list, which goes to the dialog together with the provider,
        /// and the dialog's answer is returned.
        /// </summary>
        public async Task<bool> ExportAllIssuesToBcfAsync(
            Func<ICollection<IEmbeddedCollaborationIssue>, IEmbeddedCollaborationIssuesProvider, Task<bool>>
                showExportDialog)
        {
            try
            {
                Verify(CanExportAllIssuesToBcf);
                var issues = new List<IEmbeddedCollaborationIssue>();
                issues.AddRange((await Issues).Cast<IEmbeddedCollaborationIssue>());
                return await showExportDialog(issues, (IEmbeddedCollaborationIssuesProvider)IssuesProvider);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true only when a provider exists and reports that its issues were cleared. The
        /// loaded result is then reset to empty without a snapshot. Otherwise the list is left
        /// untouched.
        /// </summary>
        private async Task<bool> TryRemoveCurrentIssuesAsync()
        {
            var success = IssuesProvider != null;
            if (success)
            {
                success = await IssuesProvider.TryClearAllIssuesAsync();
            }

            if (success)
            {
                _loadIssuesTask = Task.FromResult<ICollaborationSnapshotData>(null)
                    .ContinueWith(HandleLoadResult);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns a failed validation into a UserFriendlyException. The exception carries the
        /// validation's error content when that content is a string.
        /// </summary>
        private static void Verify(ValidationResult validation)
        {
            if (!validation.IsValid)
                throw new UserFriendlyException(validation.ErrorContent as string);
        }
    }
}
