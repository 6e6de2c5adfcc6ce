using System.Diagnostics.CodeAnalysis;

namespace Eltador.ViewModels.Assets;

/// <summary>
///     Defines what will be shown in asset view.
/// </summary>
[SuppressMessage("Design", "CA1028:Enum Storage should be Int32")]
public enum AssetSnapshotView
{
    /// <summary>
    ///     Show the currently selected category.
    /// </summary>
    SelectedCategory,

    /// <summary>
    ///     Show all favorite assets.
    /// </summary>
    Favorites,

    /// <summary>
    ///     Show new assets.
    /// </summary>
    NewAssets
}
