using System.Collections.Generic;
using Eltador.Localization.Dto;

namespace Eltador.ViewModels.Assets;

/// <summary>
///     Loads file based asset category definitions (<see cref="FileBasedCategoryData" />).
/// </summary>
public interface IFileSystemCategoryProvider
{
    /// <summary>
    ///     Gets a composite list of categories from all TSV files within given directory (including nested structures).
    /// </summary>
    /// <param name="sourceDirectory">The path to the directory containing the category TSV files.</param>
    /// <returns>A dictionary where the key is the <see cref="LocalizedString.EnglishText" /> of the category.</returns>
    IReadOnlyDictionary<string, FileBasedCategoryData> GetFileSystemCategories(string sourceDirectory);
}
