/*
 * Turns a query result plus the current filter state into an AssetLibrarySnapshot. GenerateAsync
 * first hands every result identifier to the new-content manager. It then wraps each result item
 * in a lazy loader and maps category and tag hits to group snapshots. Categories also pass through
 * BuildCategoryList, which adds known categories that had no hits and orders the list. Tag and
 * category names are exposed as read-only views over two concurrent caches.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

using Eltador.Cad.Assets;
using Eltador.Content;
using Eltador.EltadorSettings;
using Eltador.Localization;

namespace Eltador.ViewModels.Assets;

public class AssetLibrarySnapshotFactory
{
    private readonly AssetViewModelFactory _viewModelFactory;
    private readonly AssetLoadingOperationManager _assetLoadingOperationManager;
    private readonly INewContentItemManager _newContentItemManager;

    public IReadOnlyDictionary<Guid, string> TagNames { get; }
    public IReadOnlyDictionary<Guid, string> CategoryNames { get; }

    private readonly ConcurrentDictionary<Guid, string> _tagNameCache = new();
    private readonly ConcurrentDictionary<Guid, string> _categoryNameCache = new();

    public AssetLibrarySnapshotFactory(AssetViewModelFactory viewModelFactory,
                                       AssetLoadingOperationManager assetLoadingOperationManager,
                                       ISettingsDataProvider settingsDataProvider,
                                       INewContentItemManager newContentItemManager)
    {
        _viewModelFactory = viewModelFactory;
        _assetLoadingOperationManager = assetLoadingOperationManager;
        _newContentItemManager = newContentItemManager;

        // ReadOnlyDictionary wraps the concurrent dictionaries instead of copying them, so
        // anything later written to the caches shows up through TagNames and CategoryNames.
        TagNames = new ReadOnlyDictionary<Guid, string>(_tagNameCache);
        CategoryNames = new ReadOnlyDictionary<Guid, string>(_categoryNameCache);
    }

    public AssetLibrarySnapshot GenerateAsync(AssetSourceType assetSource,
                                              AssetLibraryFilterState filterState,
                                              AssetQueryResult queryResult,
                                              IList<QueryHitGroup> allCategories,
                                              ICollection<string> activeTagNames)
    {
        // Every result identifier is passed on each call, before the snapshot is built, including
        // identifiers already passed by earlier calls.
        _newContentItemManager.RegisterNewItems(ContentType.Asset, queryResult.ResultItems.Select(t => t.Identifier));

        // Assets and Tags are materialized with ToArray, while the category projection stays lazy
        // and is materialized inside BuildCategoryList. Each loader gets the source, identifier,
        // revision and both shared factories.
        return new AssetLibrarySnapshot
        {
            Assets = queryResult.ResultItems
                                .Select(art => new AssetViewModelLazyLoader(assetSource, art.Identifier, art.Revision,
                                                                            _viewModelFactory, _assetLoadingOperationManager)).ToArray(),
            AllVariantsCount = queryResult.TotalHits,
            Categories = BuildCategoryList(queryResult.CategoryHits.Select(group =>
            {
                // Categories and tags use the same activity test: the id equals
                // filterState.SelectedCategory, or the group's name is in activeTagNames.
                return new QueryGroupSnapshot
                {
                    Id = group.Identifier,
                    Name = group.Name,
                    Count = group.Count,
                    IsActive = group.Identifier == filterState.SelectedCategory || activeTagNames.Contains(group.Name)
                };
            }), allCategories, filterState.SelectedCategory),
            Tags = queryResult.TagHits.Select(group =>
            {
                return new QueryGroupSnapshot
                {
                    Id = group.Identifier,
                    Name = group.Name,
                    Count = group.Count,
                    IsActive = group.Identifier == filterState.SelectedCategory || activeTagNames.Contains(group.Name)
                };
            }).ToArray(),
            SearchTerm = filterState.SearchText,
            Source = assetSource
        };
    }

    /// <summary>
    /// Merges queried categories with the full category list and returns them with the empty-id
    /// group first, then by name.
    /// </summary>
    private IReadOnlyList<QueryGroupSnapshot> BuildCategoryList(IEnumerable<QueryGroupSnapshot> queriedCategories,
                                                                IEnumerable<QueryHitGroup> allCategories,
                                                                Guid? selectedCategory)
    {
        // queriedCategories is the lazy projection from GenerateAsync, so this Any re-runs it for
        // each entry of allCategories. Categories present only in allCategories are added with
        // Count 0 and are active only if they are the selected category.
        var notQueriedButLinked = allCategories.Where(c => !queriedCategories.Any(qc => qc.Id == c.Identifier))
                                               .Select(r => new QueryGroupSnapshot
                                               {
                                                   Id = r.Identifier,
                                                   Name = r.Name,
                                                   Count = 0,
                                                   IsActive = r.Identifier == selectedCategory
                                               });
        // Descending on a bool puts true first, so the Guid.Empty group leads and the rest follow
        // by name. Example: groups named B and A plus an empty-id group give [empty, A, B].
        var catList = queriedCategories.Concat(notQueriedButLinked)
                                       .OrderByDescending(c => c.Id == Guid.Empty)
                                       .ThenBy(c => c.Name)
                                       .ToList();

        // On an empty list FirstOrDefault yields null, which also differs from Guid.Empty and
        // enters this branch.
        if (catList.FirstOrDefault()?.Id != Guid.Empty)
        {
            var emptyGroup = allCategories.SingleOrDefault(c => c.Identifier == Guid.Empty);
            // The inserted entry takes its count from the group but uses the localized
            // uncategorized name, and it is left inactive.
            if (emptyGroup is not null && emptyGroup.Count > 0)
            {
                catList.Insert(0, new QueryGroupSnapshot
                {
                    Id = Guid.Empty,
                    Name = Eltador.Localization.Assets.Library_CustomAssets_UncategorizedCategory_Name,
                    Count = emptyGroup.Count
                });
            }
        }

        return catList;
    }
}
