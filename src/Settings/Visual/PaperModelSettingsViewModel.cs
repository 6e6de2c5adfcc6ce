namespace Eltador.ViewModels.Settings.Visual;

using Eltador.BasicTypes;
using Eltador.Cad.Assets;
using Eltador.EltadorSettings;
using Eltador.Localization;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.PaperModel;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


/// <summary>
/// Settings view model for paper model.
/// </summary>
public partial class PaperModelSettingsViewModel : ObservableObject, IDisposable
{
    #region Fields

    /// <summary>
    /// The asset update interval in milliseconds.
    /// </summary>
    private const int AssetUpdateInterval = 300;

    /// <summary>
    /// The temporary scene information.
    /// </summary>
    private readonly EltadorScene _scene;

    /// <summary>
    /// The paper model metadata provider.
    /// </summary>
    private readonly IPaperModelMetadataProvider _metadataProvider;

    /// <summary>
    /// The dispatcher.
    /// </summary>
    private readonly IDispatcher _dispatcher;

    /// <summary>
    /// The logger.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// The observable settings data.
    /// </summary>
    private readonly ObservableSettingsData _settingsData;

    /// <summary>
    /// The rendering style setting.
    /// </summary>
    private readonly ICurrentSingleSetting<RenderingStyle> _renderingStyleSetting;

    /// <summary>
    /// The filter type setting.
    /// </summary>
    private readonly ICurrentSingleSetting<PaperModelFilterType> _filterTypeSetting;

    /// <summary>
    /// The filter categories setting.
    /// </summary>
    private readonly ICurrentSingleSetting<PaperModelFilterCategories> _filterCategoriesSetting;

    /// <summary>
    /// The filter instances setting.
    /// </summary>
    private readonly ICurrentSingleSetting<string> _filterInstancesSetting;

    /// <summary>
    /// The asset update debouncer.
    /// </summary>
    private readonly Debouncer _assetUpdateDebouncer;

    /// <summary>
    /// Value indicating whether we are currently within an internal update.
    /// </summary>
    private bool _isInternalUpdate;

    /// <summary>
    /// Value indicating whether we are currently loading assets.
    /// </summary>
    private bool _isLoadingAssets;

    /// <summary>
    /// The filter inverted value.
    /// </summary>
    private bool _isFilterInverted;

    /// <summary>
    /// Value indicating whether there are any filtered assets.
    /// </summary>
    private bool _hasFilteredAssets;

    /// <summary>
    /// Value indicating whether there are any selected assets.
    /// </summary>
    private bool _hasSelectedAssets;

    /// <summary>
    /// The asset metadata.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PaperModelAssetMetadata> _assetMetadata = [];

    /// <summary>
    /// All available assets.
    /// </summary>
    private readonly ObservableCollection<PaperModelAssetViewModel> _availableAssets = [];

    /// <summary>
    /// The filtered assets.
    /// </summary>
    private readonly ObservableCollection<PaperModelAssetViewModel> _filteredAssets = [];

    /// <summary>
    /// The selected assets for filtering.
    /// </summary>
    private readonly ObservableCollection<PaperModelAssetViewModel> _selectedAssets = [];

    /// <summary>
    /// The selected filter instances.
    /// </summary>
    private readonly HashSet<CadPersistentId> _filterInstances = [];

    /// <summary>
    /// The filter task semaphore.
    /// </summary>
    private readonly SemaphoreSlim _assetUpdateSemaphore = new (1);

    /// <summary>
    /// The search text.
    /// </summary>
    private string _searchText = string.Empty;

    /// <summary>
    /// The vegetation category selection value.
    /// </summary>
    private bool? _isVegetationCategorySelected = false;

    /// <summary>
    /// The people category selection value.
    /// </summary>
    private bool? _isPeopleCategorySelected = false;

    /// <summary>
    /// The vehicles category selection value.
    /// </summary>
    private bool? _isVehiclesCategorySelected = false;

    /// <summary>
    /// The furniture category selection value.
    /// </summary>
    private bool? _isFurnitureCategorySelected = false;

    #endregion

    #region Constructors and Destructors

    /// <summary>
    /// Initializes a new instance of the <see cref="PaperModelSettingsViewModel"/> class.
    /// </summary>
    /// <param name="scene">The temporary scene information.</param>
    /// <param name="settingsDataProvider">The data provider.</param>
    /// <param name="metadataProvider">The paper model metadata provider.</param>
    /// <param name="dispatcher">The dispatcher.</param>
    /// <param name="logger">The logger.</param>
    public PaperModelSettingsViewModel(EltadorScene scene, SettingsDataProvider settingsDataProvider, IPaperModelMetadataProvider metadataProvider, IDispatcher dispatcher, ILogger logger)
    {
        _scene = scene;
        _metadataProvider = metadataProvider;
        _dispatcher = dispatcher;
        _logger = logger;

        // Scene and rendering-style changes arrive in bursts; the debouncer collapses them so
        // metadata is reloaded at most once per 300 ms quiet period, and the reload itself is
        // posted to the dispatcher thread.
        _assetUpdateDebouncer = new Debouncer(() => _dispatcher.Post(this.UpdateAssetMetadata), AssetUpdateInterval);

        _settingsData = settingsDataProvider.CurrentSettingsData;
        _renderingStyleSetting = SettingsPropertyCreator.CreateProperty<Setting.RenderingStyle, RenderingStyle>(_settingsData);
        _filterTypeSetting = SettingsPropertyCreator.CreateProperty<Setting.PaperModelFilterType, PaperModelFilterType>(_settingsData);
        _filterCategoriesSetting = SettingsPropertyCreator.CreateProperty<Setting.PaperModelFilterCategories, PaperModelFilterCategories>(_settingsData);
        _filterInstancesSetting = SettingsPropertyCreator.CreateProperty<Setting.PaperModelFilterInstances, string>(_settingsData);

        _renderingStyleSetting.PropertyChanged += this.OnSettingPropertyChanged;
        _filterTypeSetting.PropertyChanged += this.OnSettingPropertyChanged;
        _filterCategoriesSetting.PropertyChanged += this.OnSettingPropertyChanged;
        _filterInstancesSetting.PropertyChanged += this.OnSettingPropertyChanged;

        _filteredAssets.CollectionChanged += this.OnFilteredAssetsCollectionChanged;
        _selectedAssets.CollectionChanged += this.OnSelectedAssetsCollectionChanged;

        _scene.Assets.Assets.CollectionChanged += this.OnSceneAssetsCollectionChanged;

        // Pull the stored settings into the bound properties before any assets are known. Setting
        // these properties writes the same values back to the settings under the internal-update
        // guard, so no change callback is queued.
        this.OnFilterTypeSettingChanged();
        this.OnFilterCategoriesSettingChanged();
        this.OnFilterInstancesSettingChanged();

        // The task is discarded. The first asset lists appear only when the dispatcher runs the
        // refresh posted at the end of the metadata load.
        this.UpdateAssetMetadata();
    }

    #endregion

    /// <summary>
    /// Gets or sets a value indicating whether the filter settings are inverted.
    /// </summary>
    public bool IsFilterInverted
    {
        get => _isFilterInverted;
        set
        {
            // SetProperty returns false when the value is unchanged, so the setting is written
            // back only on a real change. This also stops loops when the setting itself drives
            // this property.
            if (this.SetProperty(ref _isFilterInverted, value))
            {
                this.OnFilterInvertedSelectionChanged(value);
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether vegetation assets are selected.
    /// </summary>
    public bool? IsVegetationCategorySelected
    {
        get => _isVegetationCategorySelected;
        set
        {
            // Null is the partial state, meaning some but not all instances of the category are
            // selected. It clears the category flag just like false, but it does not deselect the
            // category's assets.
            if (this.SetProperty(ref _isVegetationCategorySelected, value))
            {
                this.OnFilterCategorySelectionChanged(PaperModelFilterCategories.Vegetation, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether people assets are selected.
    /// </summary>
    public bool? IsPeopleCategorySelected
    {
        get => _isPeopleCategorySelected;
        set
        {
            if (this.SetProperty(ref _isPeopleCategorySelected, value))
            {
                this.OnFilterCategorySelectionChanged(PaperModelFilterCategories.People, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether vehicles are selected.
    /// </summary>
    public bool? IsVehiclesCategorySelected
    {
        get => _isVehiclesCategorySelected;
        set
        {
            if (this.SetProperty(ref _isVehiclesCategorySelected, value))
            {
                this.OnFilterCategorySelectionChanged(PaperModelFilterCategories.Vehicles, value);
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether furniture is selected.
    /// </summary>
    public bool? IsFurnitureCategorySelected
    {
        get => _isFurnitureCategorySelected;
        set
        {
            if (this.SetProperty(ref _isFurnitureCategorySelected, value))
            {
                this.OnFilterCategorySelectionChanged(PaperModelFilterCategories.Furniture, value);
            }
        }
    }

    /// <summary>
    /// Gets the value indicating whether we are currently loading assets.
    /// </summary>
    public bool IsLoadingAssets
    {
        get => _isLoadingAssets;
        private set => this.SetProperty(ref _isLoadingAssets, value);
    }

    /// <summary>
    /// Gets or sets the search text.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (this.SetProperty(ref _searchText, value))
            {
                // The filtered list is rebuilt from the available assets on every keystroke. An
                // empty search text matches every name.
                this.UpdateFilteredAssets();
            }
        }
    }

    /// <summary>
    /// Gets the available assets.
    /// </summary>
    public ICollection<PaperModelAssetViewModel> AvailableAssets => _availableAssets;

    /// <summary>
    /// Gets the filtered assets.
    /// </summary>
    public ICollection<PaperModelAssetViewModel> FilteredAssets => _filteredAssets;

    /// <summary>
    /// Gets the selected assets.
    /// </summary>
    public ICollection<PaperModelAssetViewModel> SelectedAssets => _selectedAssets;

    /// <summary>
    /// Gets a value indicating whether there are any filtered assets.
    /// </summary>
    public bool HasFilteredAssets
    {
        get => _hasFilteredAssets;
        private set => this.SetProperty(ref _hasFilteredAssets, value);
    }

    /// <summary>
    /// Gets a value indicating whether there are any selected assets.
    /// </summary>
    public bool HasSelectedAssets
    {
        get => _hasSelectedAssets;
        private set => this.SetProperty(ref _hasSelectedAssets, value);
    }

    /// <summary>
    /// The dispose method.
    /// </summary>
    public void Dispose()
    {
        _renderingStyleSetting.PropertyChanged -= this.OnSettingPropertyChanged;
        _filterTypeSetting.PropertyChanged -= this.OnSettingPropertyChanged;
        _filterCategoriesSetting.PropertyChanged -= this.OnSettingPropertyChanged;
        _filterInstancesSetting.PropertyChanged -= this.OnSettingPropertyChanged;

        _filteredAssets.CollectionChanged -= this.OnFilteredAssetsCollectionChanged;
        _selectedAssets.CollectionChanged -= this.OnSelectedAssetsCollectionChanged;

        _scene.Assets.Assets.CollectionChanged -= this.OnSceneAssetsCollectionChanged;
    }

    /// <summary>
    /// Adds multiple instances for filtering.
    /// </summary>
    /// <param name="variantId">The variant id.</param>
    /// <param name="persistentIds">The instance ids.</param>
    public void AddAssetSelection(Guid variantId, IEnumerable<CadPersistentId> persistentIds)
    {
        // The ids are materialised once because the sequence is read three times below. A lazy or
        // one-shot enumerable would otherwise be re-evaluated or come back empty.
        var persistentIdArray = persistentIds.ToArray();

        // The setting is written first, then the instances move from the filtered list to the
        // selected list. The category state is recomputed last, against the updated selection.
        this.AddFilterInstances(persistentIdArray);

        this.RemoveFilteredAssets(variantId, persistentIdArray);
        this.AddSelectedAssets(variantId, persistentIdArray);
    }

    /// <summary>
    /// Removes multiple instances from filtering.
    /// </summary>
    /// <param name="variantId">The variant id.</param>
    /// <param name="persistentIds">The instance ids.</param>
    public void RemoveAssetSelection(Guid variantId, IEnumerable<CadPersistentId> persistentIds)
    {
        var persistentIdArray = persistentIds.ToArray();

        this.RemoveFilterInstances(persistentIdArray);

        this.AddFilteredAssets(variantId, persistentIdArray);
        this.RemoveSelectedAssets(variantId, persistentIdArray);
    }

    /// <summary>
    /// Clears the asset selection.
    /// </summary>
    public void ClearAssetSelection()
    {
        // The category ids are taken before the rebuilds below replace the selected collection.
        // Afterwards the cleared categories can no longer be found from it.
        var persistentIds = _selectedAssets.SelectMany(assetViewModel => assetViewModel.PersistentIds).ToArray();

        var categoryIds = _selectedAssets.Select(assetViewModel => assetViewModel.CategoryId).ToArray();

        // Only ids that appear in the selected assets are removed. Stored ids for instances not
        // currently in the scene stay in the filter.
        this.RemoveFilterInstances(persistentIds);
        this.UpdateFilteredAssets();
        this.UpdateSelectedAssets();

        this.UpdateFilterCategorySelection(categoryIds);
    }

    /// <summary>
    /// Checks if any assets for a specific category are selected.
    /// </summary>
    /// <param name="filterCategory">The category to check.</param>
    /// <returns>A value indicating whether any assets of the category are selected.</returns>
    public bool HasAnyAssetsSelected(PaperModelFilterCategories filterCategory)
    {
        var categoryId = PaperModelConstants.GetCategoryId(filterCategory);
        // The match is on the raw category id, so assets without metadata keep category id 0 and
        // only match a category that maps to 0.
        return _selectedAssets.Any(assetViewModel => assetViewModel.CategoryId == categoryId);
    }

    /// <summary>
    /// Checks if all assets for a specific category are selected.
    /// </summary>
    /// <param name="filterCategory">The category to check.</param>
    /// <returns>A value indicating whether all assets of the category are selected.</returns>
    public bool HasAllAssetsSelected(PaperModelFilterCategories filterCategory)
    {
        var categoryId = PaperModelConstants.GetCategoryId(filterCategory);
        // The available sequence is evaluated lazily against a hash set, so the check stays
        // linear. A category with no available assets counts as all selected, which makes its
        // checkbox read true.
        var availablePersistentIds = _availableAssets.Where(assetViewModel => assetViewModel.CategoryId == categoryId).SelectMany(assetViewModel => assetViewModel.PersistentIds);
        var selectedPersistentIds = new HashSet<CadPersistentId>(_selectedAssets.Where(assetViewModel => assetViewModel.CategoryId == categoryId).SelectMany(assetViewModel => assetViewModel.PersistentIds));

        return availablePersistentIds.All(selectedPersistentIds.Contains);
    }

    /// <summary>
    /// Adds filter instances and triggers update events.
    /// </summary>
    /// <param name="persistentIds">A collection of instance ids to add.</param>
    private void AddFilterInstances(IEnumerable<CadPersistentId> persistentIds)
    {
        foreach (var persistentId in persistentIds)
        {
            _filterInstances.Add(persistentId);
        }

        // Every add or remove writes the whole instance set back to the setting as one formatted
        // string.
        this.OnFilterInstancesSelectionChanged();
    }

    /// <summary>
    /// Removes filter instances and triggers update events.
    /// </summary>
    /// <param name="persistentIds">A collection of instance ids to remove.</param>
    private void RemoveFilterInstances(IEnumerable<CadPersistentId> persistentIds)
    {
        foreach (var persistentId in persistentIds)
        {
            _filterInstances.Remove(persistentId);
        }

        this.OnFilterInstancesSelectionChanged();
    }

    /// <summary>
    /// Updates the filter instances.
    /// </summary>
    private void UpdateFilterInstances()
    {
        // The in-memory set is replaced, not merged, so the stored string is the single source of
        // truth after an external change.
        _filterInstances.Clear();

        var persistentIds = PaperModelConvert.Parse(_filterInstancesSetting.ActiveValue);
        foreach (var persistentId in persistentIds)
        {
            _filterInstances.Add(persistentId);
        }
    }

    /// <summary>
    /// Adds an asset to the filtered assets.
    /// </summary>
    /// <param name="variantId">The variant id.</param>
    /// <param name="persistentIds">The instance ids.</param>
    private void AddFilteredAssets(Guid variantId, IEnumerable<CadPersistentId> persistentIds)
    {
        // Lookup asset view model
        var assetViewModel = this.GetFilteredAsset(variantId);
        if (assetViewModel is null)
        {
            // Create and add asset view model
            assetViewModel = this.CreateAssetViewModel(variantId);

            // The view model is inserted at its sorted position, which keeps the list in the same
            // current-culture order that UpdateFilteredAssets produces.
            var index = this.GetOrderedIndex(assetViewModel.VariantName);
            _filteredAssets.Insert(index, assetViewModel);
        }

        // Add instances to asset view model
        foreach (var persistentId in persistentIds)
        {
            // The check on Contains keeps duplicate ids out of the asset's list when an id is
            // added twice.
            if (!assetViewModel.PersistentIds.Contains(persistentId))
            {
                assetViewModel.PersistentIds.Add(persistentId);
            }
        }
    }

    /// <summary>
    /// Removes an asset from the filtered assets.
    /// </summary>
    /// <param name="variantId">The variant id.</param>
    /// <param name="persistentIds">The instance ids.</param>
    private void RemoveFilteredAssets(Guid variantId, IEnumerable<CadPersistentId> persistentIds)
    {
        // Lookup asset view model
        var assetViewModel = this.GetFilteredAsset(variantId);
        if (assetViewModel is null)
        {
            return;
        }

        // Remove instances from asset view model
        foreach (var persistentId in persistentIds)
        {
            assetViewModel.PersistentIds.Remove(persistentId);
        }

        // Remove asset view model if empty
        if (assetViewModel.PersistentIds.Count == 0)
        {
            // A variant with no instances left is dropped, so the list never shows an empty entry.
            _filteredAssets.Remove(assetViewModel);
        }
    }

    /// <summary>
    /// Gets the ordered index of an asset.
    /// </summary>
    /// <param name="variantName">The variant name.</param>
    /// <returns>The ordered index of the asset.</returns>
    private int GetOrderedIndex(string variantName)
    {
        var assetCount = _filteredAssets.Count;
        for (var index = 0; index < assetCount; index++)
        {
            // This is a linear scan for the first name that is greater than or equal to the new
            // one. It relies on the list already being sorted, and equal names are inserted before
            // existing ones. For example, "Birch" goes into ["Ash", "Oak"] at index 1.
            if (string.Compare(_filteredAssets[index].VariantName, variantName, StringComparison.CurrentCulture) >= 0)
            {
                return index;
            }
        }

        // Past every existing name, or into an empty list, the item is appended.
        return assetCount;
    }

    /// <summary>
    /// Finds a filtered asset within the filtered asset.
    /// </summary>
    /// <param name="variantId">The variant id.</param>
    /// <returns>The filtered asset if found.</returns>
    private PaperModelAssetViewModel? GetFilteredAsset(Guid variantId)
    {
        return _filteredAssets.FirstOrDefault(assetViewModel => assetViewModel.VariantId == variantId);
    }

    /// <summary>
    /// Adds an asset to the selected assets.
    /// </summary>
    /// <param name="variantId">The variant id.</param>
    /// <param name="persistentIds">The instance ids.</param>
    private void AddSelectedAssets(Guid variantId, IEnumerable<CadPersistentId> persistentIds)
    {
        // Lookup asset view model
        var assetViewModel = this.GetSelectedAsset(variantId);
        if (assetViewModel is null)
        {
            // Create and add asset view model
            assetViewModel = this.CreateAssetViewModel(variantId);
            _selectedAssets.Add(assetViewModel);
        }

        // Add instances to asset view model
        foreach (var persistentId in persistentIds)
        {
            if (!assetViewModel.PersistentIds.Contains(persistentId))
            {
                assetViewModel.PersistentIds.Add(persistentId);
            }
        }

        // Update category selection
        var categoryId = assetViewModel.CategoryId;

        // The category checkbox is recomputed after each change, so it moves between false, null
        // and true as instances are picked.
        this.UpdateFilterCategorySelection(categoryId);
    }

    /// <summary>
    /// Removes an asset from the selected assets.
    /// </summary>
    /// <param name="variantId">The variant id.</param>
    /// <param name="persistentIds">The instance ids.</param>
    private void RemoveSelectedAssets(Guid variantId, IEnumerable<CadPersistentId> persistentIds)
    {
        // Lookup asset view model
        var assetViewModel = this.GetSelectedAsset(variantId);
        if (assetViewModel is null)
        {
            return;
        }

        // Remove instances from asset view model
        foreach (var persistentId in persistentIds)
        {
            assetViewModel.PersistentIds.Remove(persistentId);
        }

        // Remove asset view model if empty
        if (assetViewModel.PersistentIds.Count == 0)
        {
            // The empty view model is removed, but its category id is still read below so that the
            // checkbox is refreshed for the category that just lost assets.
            _selectedAssets.Remove(assetViewModel);
        }

        // Update category selection
        var categoryId = assetViewModel.CategoryId;
        this.UpdateFilterCategorySelection(categoryId);
    }

    /// <summary>
    /// Finds a selected asset within the selected asset.
    /// </summary>
    /// <param name="variantId">The variant id.</param>
    /// <returns>The selected asset if found.</returns>
    private PaperModelAssetViewModel? GetSelectedAsset(Guid variantId)
    {
        return _selectedAssets.FirstOrDefault(assetViewModel => assetViewModel.VariantId == variantId);
    }

    /// <summary>
    /// Creates a new asset view model.
    /// </summary>
    /// <param name="variantId">The variant id.</param>
    /// <returns>Thew new asset view model.</returns>
    private PaperModelAssetViewModel CreateAssetViewModel(Guid variantId)
    {
        var result = new PaperModelAssetViewModel
        {
            VariantId = variantId,
        };

        // Metadata may not have loaded yet. In that case the item shows a generic unknown name and
        // keeps the default category and preview until the next metadata refresh rebuilds the
        // lists.
        if (_assetMetadata.TryGetValue(variantId, out var assetMetadata))
        {
            result.VariantName = assetMetadata.VariantName;
            result.CategoryId = assetMetadata.CategoryId;
            result.PreviewImage = assetMetadata.PreviewImage;
        }
        else
        {
            result.VariantName = Miscellaneous.Generic_UnknownItem_Name;
        }

        return result;
    }

    /// <summary>
    /// Creates a new asset view model.
    /// </summary>
    /// <param name="variantId">The variant id.</param>
    /// <param name="persistentIds">The instance ids.</param>
    /// <returns>Thew new asset view model.</returns>
    private PaperModelAssetViewModel CreateAssetViewModel(Guid variantId, IEnumerable<CadPersistentId> persistentIds)
    {
        var result = this.CreateAssetViewModel(variantId);
        foreach (var persistentId in persistentIds)
        {
            result.PersistentIds.Add(persistentId);
        }

        return result;
    }

    /// <summary>
    /// Updates the filter category selection.
    /// </summary>
    /// <param name="categoryId">The category id.</param>
    private void UpdateFilterCategorySelection(uint categoryId)
    {
        var filterCategory = PaperModelConstants.GetFilterCategory(categoryId);
        // Categories outside the four known flags are ignored because they have no checkbox.
        if (filterCategory != PaperModelFilterCategories.None)
        {
            this.UpdateFilterCategorySelection(filterCategory);
        }
    }

    /// <summary>
    /// Updates the filter category selection.
    /// </summary>
    /// <param name="categoryIds">The category ids.</param>
    private void UpdateFilterCategorySelection(IEnumerable<uint> categoryIds)
    {
        foreach (var categoryId in categoryIds)
        {
            this.UpdateFilterCategorySelection(categoryId);
        }
    }

    /// <summary>
    /// Updates the filter category selection.
    /// </summary>
    private void UpdateFilterCategorySelection()
    {
        var categoryIds = _selectedAssets.Select(assetViewModel => assetViewModel.CategoryId).ToArray();
        this.UpdateFilterCategorySelection(categoryIds);
    }

    /// <summary>
    /// Updates the filter category selection.
    /// </summary>
    /// <param name="filterCategory">The filter category.</param>
    private void UpdateFilterCategorySelection(PaperModelFilterCategories filterCategory)
    {
        switch (filterCategory)
        {
            case PaperModelFilterCategories.Vegetation:
                this.IsVegetationCategorySelected = this.GetFilterCategorySelection(filterCategory);
                break;
            case PaperModelFilterCategories.People:
                this.IsPeopleCategorySelected = this.GetFilterCategorySelection(filterCategory);
                break;
            case PaperModelFilterCategories.Vehicles:
                this.IsVehiclesCategorySelected = this.GetFilterCategorySelection(filterCategory);
                break;
            case PaperModelFilterCategories.Furniture:
                this.IsFurnitureCategorySelected = this.GetFilterCategorySelection(filterCategory);
                break;
        }
    }

    /// <summary>
    /// Gets the filter category selection.
    /// </summary>
    /// <param name="filterCategory">The filter category.</param>
    /// <returns>The filter category selection.</returns>
    private bool? GetFilterCategorySelection(PaperModelFilterCategories filterCategory)
    {
        // Order matters here, because a category where all assets are selected also satisfies
        // "any".
        if (this.HasAllAssetsSelected(filterCategory))
        {
            return true;
        }
        else if (this.HasAnyAssetsSelected(filterCategory))
        {
            return null;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Updates the asset metadata based on the latest available assets.
    /// </summary>
    private async Task UpdateAssetMetadataAsync(CancellationToken cancellationToken = default)
    {
        // The semaphore serialises loads, so debounced triggers that overlap cannot fetch the same
        // variants twice.
        await _assetUpdateSemaphore.WaitAsync(cancellationToken);
        try
        {
            // Only variants without cached metadata are requested. Metadata is never evicted, so
            // each variant is fetched once, grouped per source into one provider call.
            var assetItems = _scene.Assets.Assets.OfType<AssetSceneItem>()
                                                 .Where(assetItem => !_assetMetadata.ContainsKey(assetItem.VariantId))
                                                 .DistinctBy(assetItem => assetItem.VariantId)
                                                 .GroupBy(assetItem => assetItem.Source, assetItem => assetItem.VariantId);

            this.IsLoadingAssets = true;

            foreach (var assetSource in assetItems)
            {
                var metadata = await _metadataProvider.GetAssetMetadataAsync(assetSource.Key, assetSource, cancellationToken);
                foreach (var assetMetadata in metadata)
                {
                    // TryAdd keeps the first entry it sees and ignores duplicates returned by the
                    // provider.
                    _assetMetadata.TryAdd(assetMetadata.VariantId, assetMetadata);
                }
            }
        }
        finally
        {
            // IsLoadingAssets is reset and the semaphore released even when the load is cancelled
            // or the provider throws. In that case the refresh below is skipped.
            this.IsLoadingAssets = false;
            _assetUpdateSemaphore.Release();
        }

        // The bound collections are rebuilt on the dispatcher. The order matters: available first,
        // then filtered and selected (both derived from it), then the category states (derived
        // from the selection).
        _dispatcher.Post(() =>
        {
            this.UpdateAvailableAssets();
            this.UpdateFilteredAssets();
            this.UpdateSelectedAssets();
            this.UpdateFilterCategorySelection();
        });
    }

    /// <summary>
    /// Updates the available assets.
    /// </summary>
    private void UpdateAvailableAssets()
    {
        _availableAssets.Clear();

        // Items without a persistent id cannot be stored in the filter, so they are left out of
        // every list.
        var assetItems = _scene.Assets.Assets.OfType<AssetSceneItem>()
                                             .Where(assetItem => assetItem.PersistentId is not null)
                                             .GroupBy(assetItem => assetItem.VariantId, assetItem => assetItem.PersistentId!.Value);

        foreach (var assetItem in assetItems)
        {
            var assetViewModel = this.CreateAssetViewModel(assetItem.Key, assetItem);
            _availableAssets.Add(assetViewModel);
        }
    }

    /// <summary>
    /// Updates the filtered assets.
    /// </summary>
    private void UpdateFilteredAssets()
    {
        _filteredAssets.Clear();

        var availableAssets = _availableAssets.Where(assetViewModel => assetViewModel.VariantName.Contains(_searchText, StringComparison.CurrentCultureIgnoreCase))
                                              .OrderBy(assetViewModel => assetViewModel.VariantName, StringComparer.CurrentCulture);

        foreach (var assetViewModel in availableAssets)
        {
            var variantId = assetViewModel.VariantId;
            // Filtered and selected are complementary. Each available instance ends up in exactly
            // one of them, depending on whether it is in the filter set.
            var persistentIds = assetViewModel.PersistentIds.Except(_filterInstances).ToArray();

            if (persistentIds.Length > 0)
            {
                var filteredAsset = this.CreateAssetViewModel(variantId, persistentIds);
                _filteredAssets.Add(filteredAsset);
            }
        }
    }

    /// <summary>
    /// Updates the selected assets.
    /// </summary>
    private void UpdateSelectedAssets()
    {
        _selectedAssets.Clear();

        var availableAssets = _availableAssets.OrderBy(assetViewModel => assetViewModel.VariantName, StringComparer.CurrentCulture);

        foreach (var assetViewModel in availableAssets)
        {
            var variantId = assetViewModel.VariantId;
            var persistentIds = assetViewModel.PersistentIds.Intersect(_filterInstances).ToArray();

            if (persistentIds.Length > 0)
            {
                var selectedAsset = this.CreateAssetViewModel(variantId, persistentIds);
                _selectedAssets.Add(selectedAsset);
            }
        }
    }

    /// <summary>
    /// Callback on setting property changed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="eventArgs">The event args.</param>
    private void OnSettingPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Ignore internal updates
        if (_isInternalUpdate)
        {
            return;
        }

        // Update meta data on rendering style change
        if (sender == _renderingStyleSetting)
        {
            _assetUpdateDebouncer.Debounce();
        }

        // Update filters
        else if (sender == _filterTypeSetting)
        {
            // External setting changes may arrive on another thread, so the handling is marshalled
            // to the dispatcher before it touches bound state.
            _dispatcher.Post(this.OnFilterTypeSettingChanged);
        }
        else if (sender == _filterCategoriesSetting)
        {
            _dispatcher.Post(this.OnFilterCategoriesSettingChanged);
        }
        else if (sender == _filterInstancesSetting)
        {
            _dispatcher.Post(this.OnFilterInstancesSettingChanged);
        }
    }

    /// <summary>
    /// Callback on scene assets property changed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="eventArgs">The event args.</param>
    private void OnSceneAssetsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs eventArgs)
    {
        _assetUpdateDebouncer.Debounce();
    }

    /// <summary>
    /// Callback on filtered assets collection changed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="eventArgs">The event args.</param>
    private void OnFilteredAssetsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs eventArgs)
    {
        this.HasFilteredAssets = _filteredAssets.Count > 0;
    }

    /// <summary>
    /// Callback on selected assets collection changed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="eventArgs">The event args.</param>
    private void OnSelectedAssetsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs eventArgs)
    {
        this.HasSelectedAssets = _selectedAssets.Count > 0;
    }

    /// <summary>
    /// Callback on filter type setting changed.
    /// </summary>
    private void OnFilterTypeSettingChanged()
    {
        // Only Exclusion counts as inverted, and any other value shows as not inverted.
        this.IsFilterInverted = _filterTypeSetting.ActiveValue == PaperModelFilterType.Exclusion;
    }

    /// <summary>
    /// Callback on filter categories setting changed.
    /// </summary>
    private void OnFilterCategoriesSettingChanged()
    {
        // A stored flag yields only true or false, never the partial null state. The partial state
        // comes back once the selection is recomputed from the assets.
        this.IsVegetationCategorySelected = _filterCategoriesSetting.ActiveValue.HasFlag(PaperModelFilterCategories.Vegetation);
        this.IsPeopleCategorySelected = _filterCategoriesSetting.ActiveValue.HasFlag(PaperModelFilterCategories.People);
        this.IsVehiclesCategorySelected = _filterCategoriesSetting.ActiveValue.HasFlag(PaperModelFilterCategories.Vehicles);
        this.IsFurnitureCategorySelected = _filterCategoriesSetting.ActiveValue.HasFlag(PaperModelFilterCategories.Furniture);
    }

    /// <summary>
    /// Callback on filter instances setting changed.
    /// </summary>
    private void OnFilterInstancesSettingChanged()
    {
        this.UpdateFilterInstances();
        this.UpdateFilteredAssets();
        this.UpdateSelectedAssets();
        // The instance set must be parsed before the lists are rebuilt, and the category states
        // depend on the rebuilt selection.
        this.UpdateFilterCategorySelection();
    }

    /// <summary>
    /// Callback on filter inverted selection changed.
    /// </summary>
    /// <param name="isInverted">A value indicating whether the filter inverted setting is set.</param>
    private void OnFilterInvertedSelectionChanged(bool isInverted)
    {
        // The flag is cleared again without try/finally, so an exception from the setter would
        // leave external setting changes ignored.
        _isInternalUpdate = true;
        _filterTypeSetting.ActiveValue = isInverted ? PaperModelFilterType.Exclusion : PaperModelFilterType.Inclusion;
        _isInternalUpdate = false;
    }

    /// <summary>
    /// Callback on filter category selection changed.
    /// </summary>
    /// <param name="filterCategory">The filter category.</param>
    /// <param name="isSelected">A value the indicating whether the category is selected.</param>
    private void OnFilterCategorySelectionChanged(PaperModelFilterCategories filterCategory, bool? isSelected)
    {
        _isInternalUpdate = true;
        // Both null and false clear the flag, but only false deselects the category's instances
        // below.
        if (isSelected == true)
        {
            _filterCategoriesSetting.ActiveValue |= filterCategory;
        }
        else
        {
            _filterCategoriesSetting.ActiveValue &= ~filterCategory;
        }

        _isInternalUpdate = false;

        if (isSelected == false)
        {
            // This runs after the guard is cleared. The instance-setting writes it makes are
            // guarded separately in OnFilterInstancesSelectionChanged.
            this.OnFilterCategorySelectionRemoved(filterCategory);
        }
    }

    /// <summary>
    /// Callback on filter category selection removed.
    /// </summary>
    /// <param name="filterCategory">The filter category.</param>
    private void OnFilterCategorySelectionRemoved(PaperModelFilterCategories filterCategory)
    {
        var categoryId = PaperModelConstants.GetCategoryId(filterCategory);
        // The selection is copied into a dictionary first, because RemoveSelectedAssets changes
        // _selectedAssets during the loop.
        var selectedAssets = _selectedAssets.Where(assetViewModel => assetViewModel.CategoryId == categoryId).ToDictionary(assetViewModel => assetViewModel.VariantId, assetViewModel => assetViewModel.PersistentIds.ToArray());

        if (selectedAssets.Count > 0)
        {
            foreach (var (variantId, persistentIds) in selectedAssets)
            {
                this.RemoveFilterInstances(persistentIds);
                this.AddFilteredAssets(variantId, persistentIds);
                // RemoveSelectedAssets recomputes the category, and with no assets left the
                // property settles on false, the value that triggered this call, so the recursion
                // stops.
                this.RemoveSelectedAssets(variantId, persistentIds);
            }

            this.OnFilterInstancesSelectionChanged();
        }
    }

    /// <summary>
    /// Callback on filter instances selection changed.
    /// </summary>
    private void OnFilterInstancesSelectionChanged()
    {
        _isInternalUpdate = true;

        // The formatted string replaces the whole stored value, so the setting always mirrors the
        // full in-memory set.
        _filterInstancesSetting.ActiveValue = PaperModelConvert.Format(_filterInstances);

        _isInternalUpdate = false;
    }
}
