using System.Threading.Tasks;
using Eltador.Renderer;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// The hovered asset and the placement definition it was shown with, as the context menu opened on it.
/// </summary>
public readonly record struct ContextMenuAssetData
{
    public RendererInstanceId InstanceId { get; init; }

    public Task<AssetPlacementDefinition>? AssetPlacementTask { get; init; }
}

/// <summary>
/// Commands of the context menu on a placed asset.
/// </summary>
public interface IAssetContextMenuBehavior
{
    ContextMenuAssetData GetLastHoveredAssetData();

    bool CanExecuteSelectionCommands(RendererInstanceId instanceId);

    bool CanSelectMatchingInstances(ContextMenuAssetData assetData);

    void SelectMatchingInstances(AssetPlacementDefinition asset);

    bool CanDeleteSelectedAssets(RendererInstanceId instanceId);

    void DeleteSelectedAssets();
}
