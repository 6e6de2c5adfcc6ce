/*
 * View model for the asset library browser, which presents only the local file-system library. It
 * listens weakly to the local asset index, to settings and to whether the source configuration can
 * change. Bursts of index changes become one debounced AssetReloadSuggested event, and single
 * asset changes become an unload plus LocalAssetChanged. The selected source and the local
 * directory are read from settings and saved to them. RefreshSnapshotAsync runs one call at a
 * time, queries assets with the current filter and pushes the resulting snapshot and new-item ids
 * into LocalLibrary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.Content;
using Eltador.EltadorSettings;
using Eltador.ViewModels.Assets.Local;
using Eltador.ViewModels.Assets.Placement;

namespace Eltador.ViewModels.Assets;

public class AssetLibraryBrowserViewModel : ObservableObject, IDisposable
{
    public event EventHandler<AssetChangedEventArgs> LocalAssetChanged;

    public event EventHandler<AssetSourceEventArgs> AssetReloadSuggested;

    /// <summary>
    /// Owns the weak event subscriptions made in the constructor; disposing it unsubscribes them
    /// all.
    /// </summary>
    private readonly WeakSubscriptionLifetime _weakSubscriptionLifetime = new WeakSubscriptionLifetime();
    private readonly ISettingsDataProvider _settingsDataProvider;
    private readonly IAssetComponentResolver _assetComponentResolver;
    private readonly LocalAssetIndex _localAssetIndex;
    private readonly AssetLibrarySnapshotFactory _assetLibrarySnapshotFactory;
    private readonly IAssetLibrarySourceState _assetLibrarySourceState;
    /// <summary>
    /// Lets only one RefreshSnapshotAsync run at a time.
    /// </summary>
    private readonly SemaphoreSlim _localSync = new SemaphoreSlim(1);
    /// <summary>
    /// Guards the write and save of a setting in UpdateSetting.
    /// </summary>
    private readonly Lock _settingsSync = new();
    private readonly INewContentItemManager _newContentManager;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger _logger;
    private readonly Timer _localAssetReloadTimer;
    /// <summary>
    /// Maps category Guids to English names from the last successful refresh, and is null until
    /// then. RefreshSnapshotAsync uses it to turn the selected category into a name for the query.
    /// </summary>
    private Dictionary<Guid, string> _fileBasesCategoriesCache;
    private bool _isLoading;
    /// <summary>
    /// Cleared by StopLocalReloadTimer, so a tick already queued before stopping does nothing.
    /// </summary>
    private bool _localAssetReloadTimerActive;

    public AssetLibraryBrowserViewModel(
        ISettingsDataProvider settingsDataProvider,
        IAssetComponentResolver assetComponentResolver,
        LocalAssetIndex localAssetIndex,
        AssetLibrarySnapshotFactory assetLibrarySnapshotFactory,
        IAssetPlacementModeViewModelProvider assetPlacementModeViewModelProvider,
        AssetViewModelFactory assetViewModelFactory,
        AssetLoadingOperationManager assetLoadingOperationManager,
        IAssetLibrarySourceState assetLibrarySourceState,
        INewContentItemManager newContentManager,
        IDispatcher dispatcher,
        ILogger logger,
        AssetLibrarySourceState.LinkToAssetPlacementController lapc)
    {
        _settingsDataProvider = settingsDataProvider;
        _assetComponentResolver = assetComponentResolver;
        _localAssetIndex = localAssetIndex;
        _localAssetIndex.ForceRefresh();
        _assetLibrarySnapshotFactory = assetLibrarySnapshotFactory;
        _assetLibrarySourceState = assetLibrarySourceState;
        _newContentManager = newContentManager;
        _dispatcher = dispatcher;
        _logger = logger;
        LocalLibrary = new AssetLibraryViewModel(AssetSourceType.FileSystem, assetViewModelFactory, assetLibrarySnapshotFactory, assetLoadingOperationManager, logger);
        // Reload requests from the local library are raised again as FileSystem requests.
        LocalLibrary.AssetReloadSuggested += (_, _) => OnAssetReloadSuggested(AssetSourceType.FileSystem);

        // AvailablePlacementModes stays null when the provider returns false.
        if (assetPlacementModeViewModelProvider.TryGetPlacementModeViewModels(out var availablePlacementModes))
        {
            AvailablePlacementModes = availablePlacementModes.ToArray();
        }
        
        // The handlers are held weakly and removed through these callbacks when
        // _weakSubscriptionLifetime is disposed.
        _localAssetIndex.AssetsChanged += WeakEventHandler.Build<EventArgs>(LocalAssetIndex_OnLocalAssetsChanged, _weakSubscriptionLifetime,
                                                                            handler => _localAssetIndex.AssetsChanged -= handler);

        _localAssetIndex.AssetChanged += WeakEventHandler.Build<AssetChangedEventArgs>(LocalAssetIndex_OnSingleLocalAssetChanged, _weakSubscriptionLifetime,
                                                                                       handler => _localAssetIndex.AssetChanged -= handler);

        _settingsDataProvider.CurrentSettingsData.SettingChanged += WeakEventHandler.Build<SettingChangedEventArgs>(OnSettingChanged, _weakSubscriptionLifetime,
                                                                                                                     handler => _settingsDataProvider.CurrentSettingsData.SettingChanged -= handler);

        PropertyChangedWeakEventManager.AddHandler(_assetLibrarySourceState, OnCanChangeAssetLibrarySourceConfigurationChanged, _weakSubscriptionLifetime,
                                                   nameof(IAssetLibrarySourceState.CanChangeAssetLibrarySourceConfiguration));

        // Created with no due time, so it does not fire until StartLocalReloadTimer sets one.
        _localAssetReloadTimer = new Timer(LocalAssetReloadTimer_OnTick);
    }


    private void SuggestRemoteAssetReload(object sender, EventArgs e)
    {
        OnAssetReloadSuggested(AssetSourceType.Remote);
    }

    private void OnCanChangeAssetLibrarySourceConfigurationChanged(object sender, PropertyChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(CanConfigureAssetLibrary));
    }

    private void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        // A new directory changes what the local library shows, so a reload is suggested only
        // while the file-system source is selected.
        if (e.SettingType == typeof(EltadorSettings.Setting.LocalAssetsDirectory))
        {
            RaisePropertyChanged(nameof(LocalAssetsDirectory));

            if (SelectedAssetSource == AssetSourceType.FileSystem)
            {
                OnAssetReloadSuggested(AssetSourceType.FileSystem);
            }
        }
        else if (e.SettingType == typeof(EltadorSettings.Setting.LastUsedAssetSource))
        {
            RaisePropertyChanged(nameof(SelectedAssetSource));

            // Switching source drops any pending debounced reload. A reload is asked for again
            // only when the local source is chosen and the index reports that it needs a refresh.
            StopLocalReloadTimer();

            if (SelectedAssetSource == AssetSourceType.FileSystem && _localAssetIndex.NeedsRefresh)
            {
                OnAssetReloadSuggested(AssetSourceType.FileSystem);
            }
        }
    }

    private void StartLocalReloadTimer()
    {
        _localAssetReloadTimerActive = true;
        // Sets a one-shot due time of 100 ms with no period. Each call restarts the wait, so index
        // changes that arrive less than 100 ms apart produce one suggestion, 100 ms after the last
        // one.
        _localAssetReloadTimer.Change(TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);
    }

    private void StopLocalReloadTimer()
    {
        _localAssetReloadTimerActive = false;
        _localAssetReloadTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    private void OnAssetReloadSuggested(AssetSourceType assetSource)
    {
        AssetReloadSuggested?.Invoke(this, new AssetSourceEventArgs(assetSource));
    }

    private void LocalAssetReloadTimer_OnTick(object state)
    {
        // The timer callback runs on a thread-pool thread; posting moves the flag check and the
        // event onto the dispatcher.
        _dispatcher.Post(() =>
        {
            // check if the state is still relevant (could have changed library)
            if (!_localAssetReloadTimerActive)
            {
                return;
            }
            OnAssetReloadSuggested(AssetSourceType.FileSystem);
        });
    }

    private void LocalAssetIndex_OnLocalAssetsChanged(object sender, EventArgs e)
    {
        StartLocalReloadTimer();
    }

    private void LocalAssetIndex_OnSingleLocalAssetChanged(object sender, AssetChangedEventArgs e)
    {
        // Calls Unload on the matching asset in the local library, if it holds one, before
        // forwarding the event.
        LocalLibrary.FindAsset(e.AssetId)?.Unload();

        LocalAssetChanged?.Invoke(this, e);
    }

    public IReadOnlyCollection<AssetPlacementModeViewModel> AvailablePlacementModes { get; }

    public string LocalAssetsDirectory
    {
        get => _settingsDataProvider.CurrentSettingsData.GetValue<EltadorSettings.Setting.LocalAssetsDirectory, string>();
        set => UpdateSetting<EltadorSettings.Setting.LocalAssetsDirectory, string>(value);
    }

    public bool CanConfigureAssetLibrary => _assetLibrarySourceState.CanChangeAssetLibrarySourceConfiguration;

    public AssetSourceType SelectedAssetSource
    {
        get => _settingsDataProvider.CurrentSettingsData.GetValue<EltadorSettings.Setting.LastUsedAssetSource, AssetSourceType>();
        set
        {
            // Nothing happens when the value equals the stored setting.
            if (!UpdateSetting<EltadorSettings.Setting.LastUsedAssetSource, AssetSourceType>(value))
            {
                return;
            }

            StopLocalReloadTimer();

            if (SelectedAssetSource == AssetSourceType.FileSystem && _localAssetIndex.NeedsRefresh)
            {
                // The refresh task is started but not awaited, so the setter returns before it
                // completes.
                RefreshSnapshotAsync(AssetSourceType.FileSystem);
            }

            RaisePropertyChanged(nameof(SelectedLibrary));
        }
    }

    /// <summary>
    /// Always the local library, whatever source is selected.
    /// </summary>
    public AssetLibraryViewModel SelectedLibrary => LocalLibrary;

    private bool UpdateSetting<TSetting, TValue>(TValue value) where TSetting : EltadorSettings.ISingleValueObject<TValue>, new()
    {
        // Uses the static Equals, so null values compare without throwing. An unchanged value
        // returns false and nothing is saved.
        if (Equals(value, _settingsDataProvider.CurrentSettingsData.GetValue<TSetting, TValue>()))
        {
            return false;
        }

        // Each change is written to the general settings and saved at once.
        using (_settingsSync.EnterScope())
        {
            _settingsDataProvider.CurrentSettingsData.SetValue<TSetting, TValue>(value);
            _settingsDataProvider.SaveGeneralSettings();
        }

        return true;
    }

    public AssetLibraryViewModel LocalLibrary { get; }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public async Task RefreshSnapshotAsync(AssetSourceType source, CancellationToken cancellationToken = default)
    {
        // Only the file-system source can be refreshed; Remote throws.
        if (source == AssetSourceType.Remote)
        {
            throw new NotSupportedException("Only custom assets sholud be refreshed");
        }

        AssetLibraryViewModel library = LocalLibrary;

        // If cancelled while waiting, the exception leaves before the try block, so the semaphore
        // is not released for a wait it never acquired.
        await _localSync.WaitAsync(cancellationToken);
        // Captured once, so both queries, the snapshot and the error message all use the same
        // filter instance.
        AssetLibraryFilterState filterState = library.FilterState; // DON'T access again until after lock is released

        try
        {
            IsLoading = true;

            // With no source directory, nothing is queried and the library is left as it is; only
            // IsLoading toggles.
            if (!string.IsNullOrEmpty(_localAssetIndex.SourceDirectory))
            {
                cancellationToken.ThrowIfCancellationRequested();

                string associatedCategoryName = null;
                // The category filter is passed by name. For example, a selected Guid G with the
                // cache {G: "Motors"} queries the category "Motors". With no cache or no entry,
                // the name stays null and the query spans all categories.
                if (filterState.SelectedCategory.HasValue)
                {
                    _fileBasesCategoriesCache?.TryGetValue(filterState.SelectedCategory.Value, out associatedCategoryName);
                }
                var selectedTags = filterState.Tags
                                              .Where(t => t.IsChecked)
                                              .Select(t => t.Snapshot.Name)
                                              .ToArray();

                var assetDefinitionQueryProvider = _assetComponentResolver.ResolveAssetDefinitionQueryProvider(source);

                // Started without awaiting, so it runs alongside the category-filtered query. It
                // ignores the category and supplies the category hits for the snapshot and the
                // result ids used for new items.
                Task<AssetQueryResult> searchTask =
                    assetDefinitionQueryProvider.QueryAsync(new AssetQuery(filterState.SearchText, null, selectedTags));
                AssetQueryResult fileBasesResult = await assetDefinitionQueryProvider.QueryAsync(
                                                           new AssetQuery(filterState.SearchText,
                                                                          associatedCategoryName,
                                                                          selectedTags));

                try
                {
                    // category names could have changed without an Index revision change. e.g when the pivot entity was modified after
                    // the endpoints database was updated but before the next first Eltador launch where the asset library is opened.
                    // in that case the web service does not return the updated category
                    _fileBasesCategoriesCache = fileBasesResult.CategoryHits.OfType<FileSystemCategoryHitGroup>()
                                                               .ToDictionary(g => g.Identifier, g => g.EnglishName);
                }
                catch (Exception exception)
                {
                    _logger.LogException(exception, "Could not load custom asset category results. Try regenerating the index using the 'Export All To...' command in the Custom Asset Editor.", levelOverride: LogLevel.Error);
                }

                cancellationToken.ThrowIfCancellationRequested();

                var results = await searchTask;

                AssetLibrarySnapshot snapshot = _assetLibrarySnapshotFactory.GenerateAsync(source, filterState, fileBasesResult, results.CategoryHits,
                                                                                           selectedTags);

                var resultSet = new HashSet<Guid>(results.ResultItems.Select(t => t.Identifier));
                // Only the new-content asset ids that appear in the category-free result set are
                // passed on.
                var newItems = _newContentManager.GetNewItems(ContentType.Asset).Where(resultSet.Contains);

                library.Update(snapshot, newItems);
            }
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            // Failures other than cancellation are logged with the query inputs and rethrown;
            // cancellation passes through unlogged.
            var tags = string.Join(", ", filterState.ActiveTags);
            var err = $"Query failed for: searchText='{filterState.SearchText}', category='{filterState.SelectedCategory}' tags='{tags}'.";
            _logger.LogException(ex, err, levelOverride: LogLevel.Error);
            throw;
        }
        finally
        {
            // Runs after success, failure or cancellation once the semaphore was taken, so later
            // refreshes are not blocked.
            IsLoading = false;
            _localSync.Release();
        }
    }
    public void Dispose()
    {
        // Unsubscribes all weak handlers and disposes the reload timer.
        _weakSubscriptionLifetime.Dispose();
        _localAssetReloadTimer.Dispose();
    }
}
