using System.Collections.Generic;

namespace Eltador.ViewModels.PaperModel;

/// <summary>
/// Maps between paper-model filter categories, their database category ids and their localized
/// names.
/// </summary>
public static class PaperModelConstants
{
    /// <summary>
    /// Map from PaperModelFilterCategory to actual category id in database.
    /// </summary>
    public static readonly IReadOnlyDictionary<PaperModelFilterCategories, uint> FilterCategoryIds
        = new Dictionary<PaperModelFilterCategories, uint>
        {
            [PaperModelFilterCategories.Vegetation] = 329,
            [PaperModelFilterCategories.People] = 183,
            [PaperModelFilterCategories.Vehicles] = 34,
            [PaperModelFilterCategories.Furniture] = 507,
        }.AsReadOnly();

    /// <summary>
    /// Map from PaperModelFilterCategory to category name
    /// </summary>
    public static readonly IReadOnlyDictionary<PaperModelFilterCategories, string> FilterCategoryNames
        = new Dictionary<PaperModelFilterCategories, string>
        {
            [PaperModelFilterCategories.Vegetation] = Localization.VisualSettings.Rendering_PaperModel_Vegetation_Name,
            [PaperModelFilterCategories.People] = Localization.VisualSettings.Rendering_PaperModel_People_Name,
            [PaperModelFilterCategories.Vehicles] = Localization.VisualSettings.Rendering_PaperModel_Vehicles_Name,
            [PaperModelFilterCategories.Furniture] = Localization.VisualSettings.Rendering_PaperModel_Furniture_Name,
        }.AsReadOnly();

    /// <summary>
    /// Returns the category id which belongs to the given category. Zero if no matching category could be found.
    /// </summary>
    public static uint GetCategoryId(PaperModelFilterCategories filterCategory)
    {
        // Zero stands for "no category", for example None or any category that has no entry.
        return FilterCategoryIds.TryGetValue(filterCategory, out uint categoryId) ? categoryId : 0;
    }

    /// <summary>
    /// Returns the category name to the given category.
    /// </summary>
    public static string GetCategoryName(PaperModelFilterCategories filterCategory)
    {
        return FilterCategoryNames.TryGetValue(filterCategory, out string categoryName)
                   ? categoryName
                   : string.Empty;
    }

    /// <summary>
    /// Returns the category which belongs to the given category id.
    /// </summary>
    public static PaperModelFilterCategories GetFilterCategory(uint categoryId)
    {
        // Linear lookup over four entries. An unknown id gives None.
        foreach ((PaperModelFilterCategories filterCategory, uint categoryIdConst) in FilterCategoryIds)
        {
            if (categoryIdConst == categoryId)
            {
                return filterCategory;
            }
        }

        return PaperModelFilterCategories.None;
    }
}
