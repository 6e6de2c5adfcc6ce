/*
 * Keeps a UI-facing list of the user's web standalone uploads, plus a newest-first view of those
 * not ready for migration. The writable collection is reloaded by RefreshAsync whenever the
 * account state changes. It grows when the provider reports an upload and shrinks on delete or
 * replace, and callers see it only through the read-only wrapper. Migration data is loaded at
 * construction and again whenever the migration provider signals a change, and its ids drive the
 * inner filter. Dispose detaches the three event handlers attached in the constructor.
 */
using System.Collections.ObjectModel;
using Eltador.Accounts.Services;
using Eltador.Collections;
using Eltador.Renderer;
using Eltador.ViewModels.UploadsMigration;
using Eltador.ViewModels.WebStandalone;
using Eltador.WebStandalone.Dto;

namespace Eltador.ViewModels.Uploads;

public sealed class WebStandaloneManagementViewModel : ObservableObject, IDisposable
{
    private readonly IWebStandaloneProvider _webStandaloneProvider;
    private readonly IChaosAccountManager _accountManager;
    private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
    private readonly IUploadsMigrationDataProvider _uploadsMigrationDataProvider;
    private readonly ILogger _logger;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Hides ids found in MigrationReadyWebStandalones. Its predicate reads that property, so
    /// Filter must be re-run whenever the property changes.
    /// </summary>
    private readonly FilteredObservableCollectionView<WebStandaloneViewModel> _nonMigratedFilter;
    private readonly ObservableCollection<WebStandaloneViewModel> _webStandalonesWriteable;

    /// <summary>
    /// Starts empty, so nothing is hidden before the first migration data arrives.
    /// </summary>
    private IReadOnlyCollection<Guid> _migrationReadyWebStandalones = [];

    public System.Collections.ObjectModel.ReadOnlyObservableCollection<WebStandaloneViewModel> WebStandalones { get; }

    /// <summary>
    /// Outer filter over the sorted view, built here without a predicate of its own.
    /// </summary>
    public FilteredObservableCollectionView<WebStandaloneViewModel> FilteredWebStandalones { get; }

    public IReadOnlyCollection<Guid> MigrationReadyWebStandalones
    {
        get => _migrationReadyWebStandalones;
        private set => SetProperty(ref _migrationReadyWebStandalones, value);
    }

    /// <summary>
    /// Recomputed on every read, so changes are announced by raising its name by hand after the
    /// list changes.
    /// </summary>
    public IEnumerable<string> Projects => WebStandalones.Select(p => p.ProjectName).Distinct();

    public bool IsUserLoggedIn => _accountManager.State == AccountState.PlatformConnected;

    public WebStandaloneManagementViewModel(
        IWebStandaloneProvider webStandaloneProvider,
        IChaosAccountManager accountManager,
        IRendererActiveDocumentObserver rendererActiveDocumentObserver,
        IUploadsMigrationDataProvider uploadsMigrationDataProvider,
        ILogger logger,
        IDispatcher dispatcher)
    {
        _webStandaloneProvider = webStandaloneProvider;
        _accountManager = accountManager;
        _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
        _uploadsMigrationDataProvider = uploadsMigrationDataProvider;
        _logger = logger;
        _dispatcher = dispatcher;
        _webStandalonesWriteable = new ObservableCollection<WebStandaloneViewModel>();
        WebStandalones = new Eltador.Collections.ReadOnlyObservableCollection<WebStandaloneViewModel>(_webStandalonesWriteable);

        _nonMigratedFilter = new FilteredObservableCollectionView<WebStandaloneViewModel>(WebStandalones, w => !MigrationReadyWebStandalones.Contains(w.Id));
        // The comparer takes p2 before p1, so a later CreateTime sorts first.
        SortedObservableCollectionView<WebStandaloneViewModel> sortedView = new SortedObservableCollectionView<WebStandaloneViewModel>(_nonMigratedFilter, (p1, p2) => p2.CreateTime.CompareTo(p1.CreateTime));
        FilteredWebStandalones = new FilteredObservableCollectionView<WebStandaloneViewModel>(sortedView);

        _accountManager.StateChanged += OnAccountStateChanged;
        _webStandaloneProvider.PackageUploaded += OnPackageUploaded;
        _uploadsMigrationDataProvider.MigrationDataChanged += StandaloneMigrationController_OnMigrationDataChanged;
        // Not awaited; UpdateMigrationDataAsync catches and logs its own errors.
        UpdateMigrationDataAsync();
    }

    private void OnAccountStateChanged(object? sender, AccountStateChangedEventArgs e)
    {
        // Not awaited; RefreshAsync logs and rethrows, so a failure here ends up in the discarded
        // task.
        RefreshAsync();
        RaisePropertyChanged(nameof(IsUserLoggedIn));
    }

    private void OnPackageUploaded(object? sender, PackageUploadedEventArgs e)
    {
        // Built from the upload result without a provider call. CreateTime is local now, the same
        // kind RefreshAsync converts server times to, and ProjectName comes from the renderer's
        // active document.
        UserIdentifiedPackageDetails standalone = new UserIdentifiedPackageDetails(
            new PackageDetails
            {
                CreateTime = DateTime.Now,
                Id = e.UploadResult.PackageId,
                ViewLink = e.UploadResult.Location.ToString(),
                ProjectName = _rendererActiveDocumentObserver.Source.Name
            },
            e.Owner);

        // The add and the Projects notification both run through the dispatcher.
        _dispatcher.InvokeAsync(() =>
        {
            _webStandalonesWriteable.Add(new WebStandaloneViewModel(standalone));
            RaisePropertyChanged(nameof(Projects));
        });
    }

    /// <summary>
    /// An async void handler, so the try/catch keeps exceptions from escaping to the event's
    /// raiser.
    /// </summary>
    private async void StandaloneMigrationController_OnMigrationDataChanged(object? sender, EventArgs e)
    {
        try
        {
            await UpdateMigrationDataAsync();
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
    }

    private async Task UpdateMigrationDataAsync()
    {
        try
        {
            MigrationReadyUploadData? migrationData = await _uploadsMigrationDataProvider.GetAllMigrationDataAsync();
            // For null data, null?.Count > 0 is false, so null data or empty lists give an empty
            // list. In each true branch migrationData is therefore non-null.
            List<Guid> migrationReadyWebStandalones = migrationData?.Standalones.Count > 0
                ? migrationData.Standalones.Select(s => s.Id).ToList()
                : [];
            if (migrationData?.EltadorAccountStandalones.Count > 0)
            {
                migrationReadyWebStandalones.AddRange(migrationData.EltadorAccountStandalones.Select(s => s.Id));
            }

            // The setter notifies listeners, but the visible list only changes once the filter
            // below is re-run.
            MigrationReadyWebStandalones = migrationReadyWebStandalones;
            // Runs Filter synchronously on the dispatcher so the view is updated on its thread.
            _dispatcher.Invoke(_nonMigratedFilter.Filter);
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
    }

    public async Task RefreshAsync()
    {
        try
        {
            ICollection<UserIdentifiedPackageDetails> standalones = await _webStandaloneProvider.GetAllAsync();
            await _dispatcher.InvokeAsync(() =>
            {
                _webStandalonesWriteable.Clear();
                foreach (UserIdentifiedPackageDetails? s in standalones)
                {
                    // Server times are taken as UTC and converted to local time; for example,
                    // 12:00 becomes 14:00 in a UTC+2 zone.
                    s.CreateTime = DateTime.SpecifyKind(s.CreateTime, DateTimeKind.Utc).ToLocalTime();
                    // A missing project name gets a localized placeholder, so Projects lists no
                    // null entry.
                    s.ProjectName ??= Localization.UploadManagement.UnknownProject_Name;
                    _webStandalonesWriteable.Add(new WebStandaloneViewModel(s));
                }

                RaisePropertyChanged(nameof(Projects));
            });
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            // Rethrown after logging so awaiting callers see the failure.
            throw;
        }
    }

    public async Task DeleteStandaloneAsync(
        WebStandaloneViewModel standalone, CancellationToken cancellationToken = default)
    {
        try
        {
            // WaitAsync only stops waiting when cancelled; the delete itself gets no token and may
            // still complete.
            await _webStandaloneProvider.DeleteAsync(standalone.Id, standalone.Owner).WaitAsync(cancellationToken);
            _webStandalonesWriteable.Remove(standalone);
            // Projects is re-raised only when the removed entry's project no longer appears in the
            // list.
            if (!Projects.Contains(standalone.ProjectName))
            {
                RaisePropertyChanged(nameof(Projects));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unlogged. Other failures are logged and rethrown, and in
            // that case the entry stays in the list.
            _logger.LogException(ex);
            throw;
        }
    }

    public async Task<WebStandaloneViewModel> ReplaceStandaloneAsync(
        WebStandaloneViewModel source, WebStandaloneViewModel target)
    {
        // A provider failure propagates from here before either entry is removed.
        PackageDetails sourceDetails =
            await _webStandaloneProvider.ReplaceAsync(source.Id, target.Id);
        _webStandalonesWriteable.Remove(source);
        _webStandalonesWriteable.Remove(target);

        // The new entry carries the source's returned package details under the target's owner.
        var newStandalone = new WebStandaloneViewModel(new UserIdentifiedPackageDetails(sourceDetails, target.Owner));
        _webStandalonesWriteable.Add(newStandalone);

        RaisePropertyChanged(nameof(Projects));

        return newStandalone;
    }

    public void Dispose()
    {
        _accountManager.StateChanged -= OnAccountStateChanged;
        _webStandaloneProvider.PackageUploaded -= OnPackageUploaded;
        _uploadsMigrationDataProvider.MigrationDataChanged -= StandaloneMigrationController_OnMigrationDataChanged;
    }
}
