/*
 * Fills an asset library view from asset definition queries, filtered by the current search text
 * and selected category. UpdateAssetsAsync runs one at a time. It first queries by search text and
 * caches each category Guid with its name. If the selected category resolves to a name, it runs a
 * second query limited to that category. It then builds a snapshot and passes it to the base
 * Update, together with the newly created models found in the results. A change to the local
 * assets directory setting, or to the whole index, raises a reload suggestion. A change to a
 * single asset unloads only that asset's view model.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.Content;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.Localization.Dto;
using Eltador.ViewModels.Assets.Local;
using Eltador.ViewModels.Assets.Placement;
using Eltador.ViewModels.AssetsModernApi;
using SkiaSharp;

namespace Eltador.ViewModels.Assets.Cosmos;

public class CustomAssetLibraryViewModel : AssetLibraryViewModel
{
    private readonly ISettingsDataProvider _settingsDataProvider;
    private readonly IAssetComponentResolver _assetComponentResolver;
    private readonly INewContentItemManager _newContentManager;
    private readonly CategoryIconProvider _categoryIconProvider;
    private readonly ISetting<LocalAssetsDirectory> _localAssetsDirectorySetting;
    /// <summary>
    /// An initial count of 1 lets only one update run at a time, and the lock is held across
    /// awaits; overlapping calls wait their turn.
    /// </summary>
    private readonly SemaphoreSlim _assetUpdateSemaphore = new(1);
    /// <summary>
    /// Category Guid-to-name pairs persist between updates, and TryAdd keeps the first name seen
    /// for each Guid, so a selected category can still resolve when the current hits no longer list
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _categoryCache = new();

    public CustomAssetLibraryViewModel(
        ISettingsDataProvider settingsDataProvider,
        IAssetComponentResolver assetComponentResolver,
        IAssetIndex assetIndex,
        AssetViewModelFactory assetViewModelFactory,
        AssetLibrarySnapshotFactory assetLibrarySnapshotFactory,
        AssetLoadingOperationManager assetLoadingOperationManager,
        IAssetPlacementModeViewModelProvider placementModeProvider,
        INewContentItemManager newContentManager,
        CategoryIconProvider categoryIconProvider,
        ILogger logger)
        : base(AssetSourceType.Local, assetViewModelFactory, assetLibrarySnapshotFactory, assetLoadingOperationManager, logger)
    {
        _settingsDataProvider = settingsDataProvider;
        _assetComponentResolver = assetComponentResolver;
        _newContentManager = newContentManager;
        _categoryIconProvider = categoryIconProvider;

        // If no placement modes are available, the property keeps its empty-collection
        // initializer.
        if (placementModeProvider.TryGetPlacementModeViewModels(out var placementModeViewModels))
        {
            AvailablePlacementModes = placementModeViewModels.AsReadOnly();
        }

        var settingsData = _settingsDataProvider.CurrentSettingsData;
        _localAssetsDirectorySetting = settingsData.GetSetting<LocalAssetsDirectory>();
        // Each subscription is built together with a lambda that removes that same handler from
        // its source.
        settingsData.SettingChanged += WeakEventHandler.Build<SettingChangedEventArgs>(
            OnSettingChanged,
            this,
            settingChangedEvent => settingsData.SettingChanged -= settingChangedEvent);

        assetIndex.AssetsChanged += WeakEventHandler.Build<EventArgs>(OnAssetsChanged, this, eventHandler => assetIndex.AssetsChanged -= eventHandler);
        assetIndex.AssetChanged += WeakEventHandler.Build<AssetChangedEventArgs>(OnAssetChanged, this, eventHandler => assetIndex.AssetChanged -= eventHandler);
    }

    public IReadOnlyList<AssetPlacementModeViewModel> AvailablePlacementModes { get; } = [];

    public string LocalAssetsDirectory
    {
        get => _localAssetsDirectorySetting.Value.Value;
        set
        {
            // Settings are saved only when the value actually changes, so assigning the same path
            // writes nothing.
            if (_localAssetsDirectorySetting.Value.Value != value)
            {
                _localAssetsDirectorySetting.Value.Value = value;
                _settingsDataProvider.SaveGeneralSettings();
            }
        }
    }

    public async Task UpdateAssetsAsync(CancellationToken cancellationToken = default)
    {
        // The wait happens before the try block, so a caller cancelled while waiting leaves
        // without ever reaching the Release in finally.
        await _assetUpdateSemaphore.WaitAsync(cancellationToken);
        try
        {
            var sourceType = FilterState.Source;
            var searchText = FilterState.SearchText;

            var definitionQueryProvider = _assetComponentResolver.ResolveAssetDefinitionQueryProvider(sourceType);
            var query = new AssetQuery(searchText, null, new List<string>());
            var result = await definitionQueryProvider.QueryAsync(query);

            var categoryHits = result.CategoryHits;
            // Cancellation is checked only between steps. The queries receive no token, so a
            // cancelled update finishes its running query before it throws.
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var queryHit in categoryHits)
            {
                _categoryCache.TryAdd(queryHit.Identifier, queryHit.Name);
            }

            var fileSystemCategoryHits = categoryHits.OfType<FileSystemCategoryHitGroup>();
            _categoryIconProvider.EnsureOfflineCategoryIconsLoaded(fileSystemCategoryHits);

            string queryCategory = null;
            if (FilterState.SelectedCategory is { } queryCategoryGuid)
            {
                _categoryCache.TryGetValue(queryCategoryGuid, out queryCategory);
            }

            var filteredResult = result;
            // If nothing is selected, or the selected Guid is not in the cache, queryCategory
            // stays null and the first result is used as-is.
            if (!string.IsNullOrEmpty(queryCategory))
            {
                var categoryFilteredQuery = new AssetQuery(searchText, queryCategory, new List<string>());
                filteredResult = await definitionQueryProvider.QueryAsync(categoryFilteredQuery);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // categoryHits comes from the unfiltered query, so the snapshot's categories depend on
            // the search text alone, while its items follow the selected category.
            var snapshot = _assetLibrarySnapshotFactory.GenerateAsync(sourceType, FilterState, filteredResult, categoryHits, new List<string>());
            var filteredAssets = filteredResult.ResultItems.Select(assetItem => assetItem.Identifier).ToArray();
            // Only new models that appear in the filtered results are passed on; for example, new
            // items {A, B} and results {B, C} give [B].
            var newlyCreatedAssets = _newContentManager.GetNewItems(ContentType.Model).Intersect(filteredAssets).ToArray();
            cancellationToken.ThrowIfCancellationRequested();

            Update(snapshot, newlyCreatedAssets);
        }
        finally
        {
            _assetUpdateSemaphore.Release();
        }
    }

    private void OnSettingChanged(object sender, SettingChangedEventArgs eventArgs)
    {
        if (eventArgs.SettingType == typeof(LocalAssetsDirectory))
        {
            RaisePropertyChanged(nameof(LocalAssetsDirectory));
            // A new directory means the current items may be out of date, so the property change
            // is announced and a reload is suggested.
            RaiseAssetReloadSuggested();
        }
    }

    private void OnAssetsChanged(object sender, EventArgs eventArgs)
    {
        RaiseAssetReloadSuggested();
    }

    private void OnAssetChanged(object sender, AssetChangedEventArgs eventArgs)
    {
        // FindAsset returns null for an asset that is not loaded, and the event is then ignored.
        FindAsset(eventArgs.AssetId)?.Unload();
    }
}
