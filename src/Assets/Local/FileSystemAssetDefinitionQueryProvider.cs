/*
 * Answers an asset query against the asset index and returns the matching asset IDs along with
 * category and tag hit counts. Definition heads are first normalised so that every head has a
 * category reference. They are then narrowed by tags and by a name search, and the total is
 * counted at that point. Category and tag hits are built before the category filter is applied,
 * and the results are sorted by name. GetCategoryHits and FilterByCategory are virtual, so derived
 * providers can change how heads map to categories without changing this pipeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Eltador.Comparers;
using Eltador.EltadorSettings.Localization;
using Eltador.Localization;

namespace Eltador.ViewModels.Assets.Local;

/// <summary>Represents a provider that loads the queryable assets using file paths and asset definition queries.</summary>
public class FileSystemAssetDefinitionQueryProvider : IAssetDefinitionQueryProvider
{
    private readonly IAssetIndex _assetIndex;
    private readonly ILanguagesProvider _languagesProvider;
    /// <summary>
    /// Only consulted when the index reports a source directory.
    /// </summary>
    private readonly IFileSystemCategoryProvider _fileSystemCategoryProvider;

    /// <summary>Initializes a new instance of the <see cref="FileSystemAssetDefinitionQueryProvider"/> class.</summary>
    /// <param name="assetIndex">The associated asset index.</param>
    /// <param name="languagesProvider">The settings for the localization.</param>
    public FileSystemAssetDefinitionQueryProvider(
        IAssetIndex assetIndex,
        ILanguagesProvider languagesProvider,
        IFileSystemCategoryProvider fileSystemCategoryProvider)
    {
        _assetIndex = assetIndex;
        _languagesProvider = languagesProvider;
        _fileSystemCategoryProvider = fileSystemCategoryProvider;
    }

    /// <summary>Retrieve the asset buffer information for all queryable assets.</summary>
    /// <returns>The loaded item packages.</returns>
    public Task<AssetQueryResult> QueryAllAsync()
    {
        return QueryAsync(AssetQuery.QueryAll);
    }

    /// <inherit-doc/>
    public async Task<AssetQueryResult> QueryAsync(AssetQuery query)
    {
        // Heads are fetched fresh from the index on every query.
        var assetIndex = await _assetIndex.GetQueryableDefinitionHeadsAsync();

        // Must run before the filters below, because GetCategoryHits and FilterByCategory
        // dereference CategoryReference with the null-forgiving operator.
        IQueryable<KeyValuePair<Guid, AssetDefinitionHead>> definitionHeads = SanitizeAssetDefinitionHeads(assetIndex);

        // A head must carry every requested tag; for example, query tags {a, b} exclude a head
        // tagged only {a}. Heads with no tags are dropped whenever any tag is requested.
        if (query.Tags?.Any() == true)
        {
            definitionHeads = definitionHeads.Where(head =>
                head.Value.Tags != null &&
                query.Tags.All(y => head.Value.Tags.Contains(y)));
        }

        bool hasSearchQuery = !string.IsNullOrEmpty(query.Search);
        if (hasSearchQuery)
        {
            // Case-insensitive substring match on the name; for example, "bolt" matches "Hex Bolt
            // M8".
            definitionHeads = definitionHeads.Where(head => head.Value.Name.IndexOf(query.Search, StringComparison.InvariantCultureIgnoreCase) != -1);
        }

        // Counted before the category filter, so the total covers all categories.
        int totalHits = definitionHeads.Count();

        // When there is no source directory, this empty map makes every category lookup miss.
        IReadOnlyDictionary<string, FileBasedCategoryData> downloadedCategories = new Dictionary<string, FileBasedCategoryData>();
        if (_assetIndex.SourceDirectory != null)
        {
            // Task.Run keeps the synchronous directory scan off the calling thread.
            downloadedCategories = await Task.Run(() => _fileSystemCategoryProvider.GetFileSystemCategories(_assetIndex.SourceDirectory)).ConfigureAwait(false);
        }

        // Built before the category filter, so every category shows its count even while one
        // category is selected.
        IEnumerable<QueryHitGroup> categoryHits = GetCategoryHits(definitionHeads, downloadedCategories, query.CategoryName);

        // When there is no search text, categories that recorded a count of exactly zero and are
        // not already among the hits are appended, so empty categories stay visible. A null count
        // does not equal zero, so those categories are skipped.
        if (!hasSearchQuery)
        {
            // This is deferred, so it is evaluated again for each category checked below.
            IEnumerable<Guid> categoryHitIds = categoryHits.Select(h => h.Identifier);

            var unassociatedCategories = downloadedCategories
                .Where(c => !categoryHitIds.Contains(c.Value.Id) && c.Value.Count == 0)
                .Select(c =>
                {
                    FileBasedCategoryData categoryData = c.Value;
                    // The category with the empty GUID is shown under the localized
                    // "uncategorized" label instead of its English name.
                    string name = categoryData.Id == Guid.Empty ? Localization.Assets.Library_CustomAssets_UncategorizedCategory_Name : categoryData.EnglishName;
                    return new FileSystemCategoryHitGroup
                    {
                        Identifier = categoryData.Id,
                        EnglishName = name, 
                        IconPath = categoryData.IconPath,
                        Name = name,
                        Count = categoryData.Count ?? 0
                    };
                })
                .ToList();

            categoryHits = categoryHits.Concat(unassociatedCategories);
        }

        // Gives each distinct tag among the remaining heads with its frequency; for example, heads
        // tagged {a, b} and {a} yield a:2 and b:1.
        List<QueryHitGroup> tagHits = definitionHeads
            .Where(head => head.Value.Tags != null)
            .SelectMany(x => x.Value.Tags!)
            .GroupBy(x => x) // own group projection to prevent double enumeration of index
            .Select(x => new QueryHitGroup
            {
                Identifier = Guid.Empty,
                Name = x.Key,
                Count = x.Count()
            })
            .ToList();

        // Null, empty or whitespace category names skip the category filter entirely.
        if (!string.IsNullOrWhiteSpace(query.CategoryName))
        {
            definitionHeads = FilterByCategory(query, definitionHeads, downloadedCategories);
        }

        // Sorting follows the active language's alphanumerical comparer, and each result is
        // reported with revision 0.
        var nameComparer = new AlphaNumericalComparer(_languagesProvider.ActiveLanguage);
        List<AssetRevisionTuple> resultItems = definitionHeads
            .OrderBy(x => x.Value.Name, nameComparer)
            .Select(x => new AssetRevisionTuple { Identifier = x.Key, Revision = 0 })
            .ToList();

        return new AssetQueryResult
        {
            ResultItems = resultItems,
            TotalHits = totalHits,
            CategoryHits = categoryHits.ToList(),
            TagHits = tagHits
        };
    }

    /// <summary>
    /// Copies the heads into a new in-memory dictionary, replacing a null category reference with
    /// the empty GUID's string. This lets later grouping and filtering treat uncategorized assets
    /// as one category; the returned queryable runs in memory.
    /// </summary>
    private IQueryable<KeyValuePair<Guid, AssetDefinitionHead>> SanitizeAssetDefinitionHeads(IQueryable<KeyValuePair<Guid, AssetDefinitionHead>> definitionHeads)
    {
        Dictionary<Guid, AssetDefinitionHead> sanitizedDefinitionHeadsDictionary = new();

        var definitionHeadsWithoutCategoryReference = definitionHeads
            .Where(d => d.Value.CategoryReference == null);

        foreach (var definitionHead in definitionHeads)
        {
            // Membership in the null-reference subset decides whether the head is rebuilt or kept
            // as is.
            if (definitionHeadsWithoutCategoryReference.Contains(definitionHead))
            {
                AssetDefinitionHead head = definitionHead.Value;
                sanitizedDefinitionHeadsDictionary.Add(
                    definitionHead.Key,
                    new AssetDefinitionHead(head.Name, Guid.Empty.ToString(), head.Tags, head.IsEltadorAsset));
            }
            else
            {
                sanitizedDefinitionHeadsDictionary.Add(definitionHead.Key, definitionHead.Value);
            }
        }

        return sanitizedDefinitionHeadsDictionary.AsQueryable();
    }

    /// <summary>Groups the given asset definition heads into category hits.</summary>
    /// <param name="definitionHeads">The definition heads to group.</param>
    /// <param name="downloadedCategories">The categories found in the source directory.</param>
    /// <param name="selectedCategoryName">The name of the currently selected category.</param>
    /// <returns>The category hits.</returns>
    protected virtual IEnumerable<QueryHitGroup> GetCategoryHits(IQueryable<KeyValuePair<Guid, AssetDefinitionHead>> definitionHeads, IReadOnlyDictionary<string, FileBasedCategoryData> downloadedCategories, string? selectedCategoryName = null)
    {
        // Groups by the reference string and looks each key up in the category map. An empty key
        // or a missing entry leaves categoryData at its default, and the group key itself becomes
        // the hit name.
        return definitionHeads
            .GroupBy(head => head.Value.CategoryReference!.ToString())
            .AsEnumerable()
            .Select(definitionHeadsByCategoryName =>
            {
                FileBasedCategoryData categoryData = default;
                if (!string.IsNullOrEmpty(definitionHeadsByCategoryName.Key))
                {
                    downloadedCategories.TryGetValue(definitionHeadsByCategoryName.Key, out categoryData);
                }

                return new FileSystemCategoryHitGroup
                {
                    Identifier = categoryData.Id,
                    EnglishName = categoryData.EnglishName!,
                    IconPath = categoryData.IconPath!,
                    Name = definitionHeadsByCategoryName.Key,
                    Count = definitionHeadsByCategoryName.Count()
                };
            })
            .ToList();
    }

    /// <summary>Filters the specified asset definition headss by the specified asset query.</summary>
    /// <param name="query">The asset query for filtering the definition headss.</param>
    /// <param name="definitionHeads">The definition headss to filter.</param>
    /// <param name="downloadedCategories">The categories for restructuring the asset query.</param>
    /// <returns>The filtered definition headss.</returns>
    protected virtual IQueryable<KeyValuePair<Guid, AssetDefinitionHead>> FilterByCategory(AssetQuery query, IQueryable<KeyValuePair<Guid, AssetDefinitionHead>> definitionHeads, IReadOnlyDictionary<string, FileBasedCategoryData> downloadedCategories)
    {
        // Matches the category reference string directly against the query's category name, so
        // this base version expects names and references to be the same string.
        return definitionHeads.Where(head => head.Value.CategoryReference!.ToString() == query.CategoryName);
    }
}
