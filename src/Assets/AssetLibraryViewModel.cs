/*
 * Holds the UI state of one asset library source and derives from it the list the view shows. That
 * state is the latest snapshot, the filter state, the view mode, the new assets and the favorites.
 * Update takes a snapshot built elsewhere, rebuilds the filter state from it and recreates the
 * new-asset loaders; Reset returns to an empty category view. Property changes on the current
 * filter state are forwarded as AssetReloadSuggested for this source. A category chosen outside
 * the category view is remembered: QueryCategory reports it meanwhile, and the next Update
 * switches back to the category view.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;

using Eltador.Cad.Assets;

namespace Eltador.ViewModels.Assets;

/// <summary>
/// Base class for asset library view models.
/// </summary>
public class AssetLibraryViewModel : ObservableObject
{
    public AssetSourceType Source { get; }

    protected readonly AssetViewModelFactory _assetViewModelFactory;
    protected readonly AssetLibrarySnapshotFactory _assetLibrarySnapshotFactory;
    protected readonly AssetLoadingOperationManager _assetLoadingOperationManager;
    protected readonly ILogger _logger;

    /// <summary>
    /// Set when the selected category changes while another view is shown. Any assignment to
    /// ViewMode clears it, whether or not the mode changed.
    /// </summary>
    private bool _switchToCategoryViewOnNextUpdate;

    private AssetLibrarySnapshot? _snapshot;
    private AssetLibraryFilterState _filterState = null!;
    private AssetSnapshotView _viewMode = AssetSnapshotView.SelectedCategory;
    private int _newVariantsCount;
    private IReadOnlyList<AssetViewModelLazyLoader>? _newAssets;
    private FavoritesStorage _favoritesStorage = new();

    /// <summary>
    /// The current snapshot of the UI state.
    /// </summary>
    public AssetLibrarySnapshot? Snapshot
    {
        get => _snapshot;
        private set => SetProperty(ref _snapshot, value);
    }

    /// <summary>
    /// The current filtering options that drive displayed assets.
    /// </summary>
    public AssetLibraryFilterState FilterState
    {
        get => _filterState;
        private set
        {
            // The handler moves from the old filter state to the new one so that only the current
            // instance feeds OnFilterStatePropertyChanged. Without detaching, replaced filter
            // states would keep suggesting reloads.
            if (_filterState is not null)
            {
                _filterState.PropertyChanged -= OnFilterStatePropertyChanged;
            }
            SetProperty(ref _filterState, value);
            if (_filterState is not null)
            {
                _filterState.PropertyChanged += OnFilterStatePropertyChanged;
            }
        }
    }

    /// <summary>
    /// The view mode for displaying the assets.
    /// </summary>
    public AssetSnapshotView ViewMode
    {
        get => _viewMode;
        set
        {
            // The dependent properties are raised only on a real change, since each of them reads
            // ViewMode.
            if (SetProperty(ref _viewMode, value))
            {
                RaisePropertyChanged(nameof(CategoryIconInfo));
                RaisePropertyChanged(nameof(AssetSource));
                RaisePropertyChanged(nameof(TagSource));
                RaisePropertyChanged(nameof(QueryCategory));
            }
            // Cleared even when the value is unchanged, so picking a view by hand cancels a
            // pending switch back to the category view.
            _switchToCategoryViewOnNextUpdate = false;
        }
    }

    /// <summary>
    /// <see cref="AssetLibraryQueryFilter.Category"/> as used for querying.
    /// </summary>
    public Guid? QueryCategory => ViewMode switch
    {
        AssetSnapshotView.SelectedCategory => FilterState.SelectedCategory,
        _ when _switchToCategoryViewOnNextUpdate => FilterState.SelectedCategory,
        _ => null
    };

    /// <summary>
    /// The number of variants of new assets.
    /// </summary>
    public int NewVariantsCount
    {
        get => _newVariantsCount;
        private set => SetProperty(ref _newVariantsCount, value);
    }

    /// <summary>
    /// The Set of newly added assets this session.
    /// </summary>
    public IReadOnlyList<AssetViewModelLazyLoader>? NewAssets
    {
        get => _newAssets;
        private set
        {
            // AssetSource is re-raised only while the new-assets view is current, because only
            // that view reads NewAssets.
            if (SetProperty(ref _newAssets, value) && ViewMode is AssetSnapshotView.NewAssets)
            {
                RaisePropertyChanged(nameof(AssetSource));
            }
        }
    }

    /// <summary>
    /// Tuple for category icon computation.
    /// </summary>
    public Tuple<AssetSnapshotView, Guid?> CategoryIconInfo => new(ViewMode, FilterState.SelectedCategory);

    /// <summary>
    /// The source for all assets to display.
    /// </summary>
    public IReadOnlyList<AssetViewModelLazyLoader>? AssetSource => ViewMode switch
    {
        AssetSnapshotView.SelectedCategory => Snapshot?.Assets,
        AssetSnapshotView.NewAssets => NewAssets,
        AssetSnapshotView.Favorites => Snapshot?.Assets.Where(a => a.IsAssetIdKnown && _favoritesStorage.Favorites.Contains(a.GetKnownAssetId())).ToArray(),
        _ => throw new NotImplementedException()
    };

    /// <summary>
    /// Ids of the favorite assets, shown in the <see cref="AssetSnapshotView.Favorites"/> view.
    /// </summary>
    public IReadOnlyCollection<Guid> Favorites
    {
        get => _favoritesStorage.Favorites;
        set
        {
            // ToArray copies the incoming ids, so later changes to the caller's collection do not
            // reach the stored favorites.
            _favoritesStorage = new FavoritesStorage(value.ToArray());
            RaisePropertyChanged();
            if (ViewMode is AssetSnapshotView.Favorites)
            {
                RaisePropertyChanged(nameof(AssetSource));
            }
        }
    }

    public IReadOnlyList<TagState>? TagSource => FilterState?.Tags;

    /// <summary>
    /// Null at either step gives false; otherwise it is true when at least one active tag exists.
    /// </summary>
    public bool HasActiveTags => FilterState?.ActiveTags?.Any() == true;

    public event EventHandler<AssetSourceEventArgs>? AssetReloadSuggested;

    public AssetLibraryViewModel(AssetSourceType source,
                                 AssetViewModelFactory assetViewModelFactory,
                                 AssetLibrarySnapshotFactory assetLibrarySnapshotFactory,
                                 AssetLoadingOperationManager assetLoadingOperationManager,
                                 ILogger logger)
    {
        Source = source;
        _assetViewModelFactory = assetViewModelFactory;
        _assetLibrarySnapshotFactory = assetLibrarySnapshotFactory;
        _assetLoadingOperationManager = assetLoadingOperationManager;
        _logger = logger;

        // Assigning through the property also attaches the change handler to the initial filter
        // state.
        FilterState = new AssetLibraryFilterState(source);
    }

    public AssetViewModelLazyLoader? FindAsset(Guid assetId)
    {
        // Loaders whose asset id is not yet known are skipped. The result is null when there is no
        // snapshot or no match.
        return Snapshot?.Assets.FirstOrDefault(a => a.IsAssetIdKnown && a.GetKnownAssetId() == assetId);
    }

    public AssetViewModelLazyLoader? FindAssetForVariantId(Guid variantId)
    {
        // Only loaders with a known asset id are searched, through their Value's variants. The
        // first loader containing the variant wins.
        return Snapshot?.Assets.FirstOrDefault(a => a.IsAssetIdKnown && a.Value.Variants.Any(v => v.VariantId == variantId));
    }

    public void Update(AssetLibrarySnapshot snapshot, IEnumerable<Guid> newAssetIds)
    {
        Snapshot = snapshot;

        // A pending category switch is applied before AssetSource is raised, so the view reads the
        // new snapshot under the category view. Setting ViewMode already clears the flag as well.
        if (_switchToCategoryViewOnNextUpdate)
        {
            ViewMode = AssetSnapshotView.SelectedCategory;
            _switchToCategoryViewOnNextUpdate = false;
        }

        RaisePropertyChanged(nameof(AssetSource));

        // Replacing the filter state suggests no reload by itself, because the handler is attached
        // to the new instance only after the swap and reacts only to that instance's later
        // changes.
        FilterState = new(snapshot);
        RaisePropertyChanged(nameof(TagSource));

        // Distinct is lazy, so the sequence is enumerated twice below, for the loaders and for the
        // count, and both see it without duplicates. Example: ids A, A, B give two loaders and a
        // count of 2. Each loader is created with revision -1.
        newAssetIds = newAssetIds.Distinct();
        NewAssets = newAssetIds.Select(guid => new AssetViewModelLazyLoader(Source, guid, -1, _assetViewModelFactory, _assetLoadingOperationManager)).ToArray();
        NewVariantsCount = newAssetIds.Count();
    }

    public void Reset()
    {
        Snapshot = null;
        ViewMode = AssetSnapshotView.SelectedCategory;
        FilterState = new AssetLibraryFilterState(Source);

        // If the view mode was already the category view, setting it raised nothing. These
        // notifications are therefore raised explicitly so the view picks up the cleared snapshot
        // and the fresh filter state.
        RaisePropertyChanged(nameof(CategoryIconInfo));
        RaisePropertyChanged(nameof(AssetSource));
        RaisePropertyChanged(nameof(TagSource));
    }

    private void OnTagIsCheckedChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        FilterState.AddOrUpdateTag((TagState)sender);
    }

    private void OnFilterStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AssetLibraryFilterState.SelectedCategory):
                // In the category view, the displayed assets, tags and icon follow the new
                // category at once. In other views only QueryCategory changes, and the switch
                // waits for the next Update.
                if (ViewMode is AssetSnapshotView.SelectedCategory)
                {
                    RaisePropertyChanged(nameof(AssetSource));
                    RaisePropertyChanged(nameof(TagSource));
                    RaisePropertyChanged(nameof(CategoryIconInfo));
                }
                else
                {
                    _switchToCategoryViewOnNextUpdate = true;
                    RaisePropertyChanged(nameof(QueryCategory));
                }
                break;
            case nameof(AssetLibraryFilterState.ActiveTags):
                RaisePropertyChanged(nameof(HasActiveTags));
                break;
        }
        // Every property change on the filter state suggests a reload, not only the two names
        // handled above.
        RaiseAssetReloadSuggested();
    }

    protected void RaiseAssetReloadSuggested()
    {
        AssetReloadSuggested?.Invoke(this, new AssetSourceEventArgs(Source));
    }
}
