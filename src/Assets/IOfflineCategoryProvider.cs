using System.Collections.Generic;
using Eltador.ViewModels.Assets.Local;

namespace Eltador.ViewModels.Assets;

/// <summary>
/// Categories of a library folder, with their icons registered for the views.
/// </summary>
public interface IOfflineCategoryProvider : IFileSystemCategoryProvider
{
    void EnsureOfflineCategoryIconsLoaded(IEnumerable<FileSystemCategoryHitGroup> categories);
}
