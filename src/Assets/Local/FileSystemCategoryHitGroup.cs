namespace Eltador.ViewModels.Assets.Local;

/// <summary>
/// Category hit that also carries the English name and icon path from the file-based category data.
/// </summary>
public class FileSystemCategoryHitGroup : QueryHitGroup
{
    /// <summary>The english name of the category.</summary>
    public required string EnglishName { get; init; }

    /// <summary>The path to the icon.</summary>
    public string? IconPath { get; init; }
}
