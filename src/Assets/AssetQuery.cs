/*
 * An immutable asset search filter made of free text, a category name and tags, all set at
 * construction.
 */
using System.Collections.Generic;

namespace Eltador.ViewModels.Assets;

public class AssetQuery
{
    private AssetQuery()
    {
    }

    public AssetQuery(string search, string categoryName, ICollection<string> tags)
    {
        Search = search;
        CategoryName = categoryName;
        Tags = tags;
    }

    public string? Search { get; }
    public string? CategoryName { get; }
    public ICollection<string>? Tags { get; }

    /// <summary>
    /// QueryAll uses the private constructor, so its search, category and tags are all null.
    /// </summary>
    public static AssetQuery QueryAll { get; } = new AssetQuery();
}
