using System;
using System.ComponentModel;

namespace Eltador.ViewModels.Assets;

/// <summary>
///     Manages how changes in the asset catalog will effect the provided assets.
/// </summary>
/// <remarks>
///     Semver changes will be as follows:
///     - Change of asset library only via library panel without restart is considered a major change, hence major version
///     number should increase by one.
///     - Deletion of an asset is considered major change, not making it downward compatible. Hence major version number
///     should increase by one.
///     - Modification of an asset to a new revision is considered a minor change, hence should increase minor version
///     number by one.
///     - Loading / Unloading an asset library without using UI is considered a patch change, hence patch version number
///     should increase by one.
/// </remarks>
public interface IAssetLibrarySourceState : INotifyPropertyChanged
{
    /// <summary>
    ///     Gets whether a change in asset library source configuration is allowed.
    /// </summary>
    bool CanChangeAssetLibrarySourceConfiguration { get; }

    bool UseLegacyOfflineAssets { get; }

    /// <summary>
    ///     Event to notify when changes to loaded asset libraries have occurred.
    /// </summary>
    event EventHandler<AssetSourceEventArgs>? LibrarySourceConfigurationChanged;

    /// <summary>
    ///     Register an asset layer to be tracked for changes. Return a disposable object to unregister the layer.
    /// </summary>
    /// <param name="layer">The asset layer to be tracked.</param>
    /// <returns>A disposable object to unregister the layer.</returns>
    IDisposable RegisterAssetsLayer(AssetsLayer layer);
}
