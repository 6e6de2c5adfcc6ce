using System.Diagnostics.CodeAnalysis;

namespace Eltador.ViewModels.Assets;

/// <summary>
///     Defines how assets are displayed in the asset selection list.
/// </summary>
[SuppressMessage("Design", "CA1028:Enum Storage should be Int32")]
public enum AssetDisplayMode
{
    /// <summary>
    ///     Show full rendering of the asset.
    /// </summary>
    Full,

    /// <summary>
    ///     Show placeholder for asset.
    /// </summary>
    Placeholder
}
