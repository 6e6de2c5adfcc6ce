using System;
using System.Collections.Generic;
using System.Linq;

using Eltador.Comparers;
using Eltador.EltadorSettings.Localization;
using Eltador.Localization;

namespace Eltador.ViewModels.Assets.Local;

/// <summary>Represents a provider that loads the queryable assets using file paths and asset definition queries.</summary>
public class LocalAssetDefinitionQueryProvider : FileSystemAssetDefinitionQueryProvider
{
    /// <summary>Initializes a new instance of the <see cref="LocalAssetDefinitionQueryProvider"/> class.</summary>
    /// <param name="assetIndex">The associated asset index.</param>
    /// <param name="languagesProvider">The settings for the localization.</param>
    public LocalAssetDefinitionQueryProvider(
        LocalAssetIndex assetIndex,
        ILanguagesProvider languagesProvider,
        IFileSystemCategoryProvider localCategoryProvider)
        : base(assetIndex, languagesProvider, localCategoryProvider)
    {
    }

    /// <summary>Groups the given asset definition heads into category hits.</summary>
    /// <param name="definitionHeads">The definition heads to group.</param>
    /// <param name="downloadedCategories">The categories found in the source directory.</param>
    /// <param name="selectedCategoryName">The name of the currently selected category.</param>
    /// <returns>The category hits.</returns>
    protected override IEnumerable<QueryHitGroup> GetCategoryHits(IQueryable<KeyValuePair<Guid, AssetDefinitionHead>> definitionHeads, IReadOnlyDictionary<string, FileBasedCategoryData> downloadedCategories, string? selectedCategoryName = null)
    {
        // Numbers unknown categories in encounter order: the first is unnumbered, later ones get
        // suffix 1, 2 and so on.
        int unknownCategoryIndex = 0;

        // Materialized first so the grouping and the closure counter run in memory.
        List<QueryHitGroup> categoryHits = definitionHeads
            .AsEnumerable()
            .GroupBy(head => head.Value.CategoryReference!)
            .Select(definitionHeadsByCategoryId =>
            {
                // References matching no category in the source directory become unnamed groups
                // with an empty Identifier.
                if (!downloadedCategories.Any(c => c.Value.Id.ToString() == definitionHeadsByCategoryId.Key))
                {
                    // The empty Guid string marks assets sanitized as uncategorized; these get the
                    // localized uncategorized name and no number.
                    var unknownCategoryIsEmpty = definitionHeadsByCategoryId.Key == Guid.Empty.ToString();
                    var unknownCategoryName = unknownCategoryIsEmpty ? Localization.Assets.Library_CustomAssets_UncategorizedCategory_Name : Miscellaneous.Generic_UnknownItem_Name;
                    if (!unknownCategoryIsEmpty)
                    {
                        unknownCategoryName = unknownCategoryIndex > 0 ? $"{unknownCategoryName} {unknownCategoryIndex}" : unknownCategoryName;
                        unknownCategoryIndex++;
                    }

                    return new FileSystemCategoryHitGroup
                    {
                        Identifier = Guid.Empty,
                        EnglishName = unknownCategoryName,
                        IconPath = null,
                        Name = unknownCategoryName,
                        Count = definitionHeadsByCategoryId.Count()
                    };
                }

                // Single throws if two categories share the same Id.
                FileBasedCategoryData categoryData = downloadedCategories.Single(c => c.Value.Id.ToString() == definitionHeadsByCategoryId.Key).Value;
                string name = categoryData.Id == Guid.Empty ? Localization.Assets.Library_CustomAssets_UncategorizedCategory_Name : categoryData.EnglishName!;
                return new FileSystemCategoryHitGroup
                {
                    Identifier = categoryData.Id,
                    EnglishName = name,
                    IconPath = categoryData.IconPath!,
                    Name = name,
                    Count = definitionHeadsByCategoryId.Count()
                };
            })
            .ToList<QueryHitGroup>();

        // Keeps the selected category visible with a zero count even when no remaining asset
        // belongs to it.
        if (selectedCategoryName != null && !categoryHits.Any(c => c.Name == selectedCategoryName))
        {
            // SingleOrDefault throws if two categories share the English name; with no match the
            // default data gives an empty Id.
            var categoryData = downloadedCategories.SingleOrDefault(c => c.Value.EnglishName == selectedCategoryName).Value;
            categoryHits.Add(new FileSystemCategoryHitGroup
            {
                Identifier = categoryData.Id,
                EnglishName = selectedCategoryName,
                IconPath = categoryData.IconPath!,
                Name = selectedCategoryName,
                Count = 0
            });
        }

        return categoryHits;
    }

    /// <summary>Filters the specified asset definition headss by the specified asset query.</summary>
    /// <param name="query">The asset query for filtering the definition headss.</param>
    /// <param name="definitionHeads">The definition headss to filter.</param>
    /// <param name="downloadedCategories">The categories for restructuring the asset query.</param>
    /// <returns>The filtered definition headss.</returns>
    protected override IQueryable<KeyValuePair<Guid, AssetDefinitionHead>> FilterByCategory(AssetQuery query, IQueryable<KeyValuePair<Guid, AssetDefinitionHead>> definitionHeads, IReadOnlyDictionary<string, FileBasedCategoryData> downloadedCategories)
    {
        // Maps the selected English name to its category Id; with no match this filters by the
        // empty Guid, i.e. uncategorized assets.
        var categoryData = downloadedCategories.SingleOrDefault(c => c.Value.EnglishName == query.CategoryName).Value;
        return definitionHeads.Where(head => head.Value.CategoryReference == categoryData.Id.ToString());
    }
}
