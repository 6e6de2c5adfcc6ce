using System;

namespace Eltador.ViewModels.Assets;

/// <summary>
///     Provides a method for adding icons for asset categories.
/// </summary>
/// <remarks>
///     This is used before generating the navigation root categories
///     so they can be displayed with an icon right away.
/// </remarks>
public interface ICategoryIconResources
{
    /// <summary>
    ///     Adds an icon for a given asset category.
    /// </summary>
    /// <param name="categoryId">The ID of the asset category.</param>
    /// <param name="categoryEnglishName">The English name of the asset category.</param>
    /// <param name="path">The resource path to the icon.</param>
    void AddIcon(Guid categoryId, string categoryEnglishName, string path);
}
