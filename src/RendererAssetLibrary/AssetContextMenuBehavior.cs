/*
 * Decides whether the renderer asset context-menu commands are enabled, and carries them out. It
 * reads hover and selection from the asset mouse state, reads the active tool from the interaction
 * controller, and asks the interaction controller to delete entities. GetLastHoveredAssetData
 * starts the placement-definition lookup without awaiting it. CanSelectMatchingInstances uses that
 * definition only after the task has completed successfully. The selection, matching and delete
 * checks all build on CanExecuteSelectionCommands: a non-default id, the Selection tool active,
 * and a selectable asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltador.Renderer;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.RendererAssetLibrary;

public sealed class AssetContextMenuBehavior : IAssetContextMenuBehavior
{
    private readonly IAssetMouseState _assetMouseState;
    private readonly IRendererAssetInteractionController _rendererAssetInteractionController;
    private readonly IAssetPlacementDefinitionProvider _assetPlacementDefinitionProvider;
    
    public AssetContextMenuBehavior(
        IAssetMouseState assetMouseState,
        IRendererAssetInteractionController rendererAssetInteractionController,
        IAssetPlacementDefinitionProvider assetPlacementDefinitionProvider)
    {
        _assetMouseState = assetMouseState;
        _rendererAssetInteractionController = rendererAssetInteractionController;
        _assetPlacementDefinitionProvider = assetPlacementDefinitionProvider;
    }

    /// <summary>
    /// Returns default when no entity has been hovered. Otherwise it pairs the hovered id with the
    /// still-running definition lookup, so later checks can poll the task instead of waiting on it.
    /// </summary>
    public ContextMenuAssetData GetLastHoveredAssetData()
    {
        if(_assetMouseState.TryGetLastHoveredEntity(out var lastHoveredInstanceId))
        {
            return new ContextMenuAssetData()
            {
                InstanceId = lastHoveredInstanceId,
                AssetPlacementTask = _assetPlacementDefinitionProvider.GetAssetDefinitionAsync(lastHoveredInstanceId)
            };
        }

        return default;
    }

    public bool CanExecuteSelectionCommands(RendererInstanceId instanceId)
    {
        // The default check rejects the id carried by default context-menu data, before the other
        // two checks run.
        return instanceId != default &&
               _rendererAssetInteractionController.ActiveTool == AssetInteractionTool.Selection &&
               _assetMouseState.IsAssetSelectable(instanceId);
    }

    public bool CanSelectMatchingInstances(ContextMenuAssetData assetData)
    {
        // A pending, failed or null definition task disables the command rather than blocking the UI
        // thread on it.
        if(assetData.AssetPlacementTask is not { IsCompletedSuccessfully: true })
        {
            return false;
        }
            
        if (!CanExecuteSelectionCommands(assetData.InstanceId))
        {
            return false;
        }
            
        // With zero selected the command is off. With exactly one selected it is on, whatever its
        // variant. With two or more, every selected entity must share the hovered definition's
        // VariantId: for example, two of variant A and one of variant B gives false. GetResult
        // cannot block here because successful completion was checked first.
        return _assetMouseState.SelectedEntities.Count switch
        {
            0 => false,
            1 => true,
            _ => _assetMouseState.SelectedEntities.All(entity => 
                _assetMouseState.GetVariantId(entity) == assetData.AssetPlacementTask.GetAwaiter().GetResult().VariantId)
        };
    }

    public void SelectMatchingInstances(AssetPlacementDefinition asset)
    {
        // Throws ArgumentNullException before the cast and lookup run.
        ArgumentNullException.ThrowIfNull(asset);

        // Every placed instance of the variant and source is selected, whether the scene shows it as
        // the asset or as its placeholder.
        AssetModelKey assetModelKey = (AssetModelKey)asset;
        _assetMouseState.SelectMultipleEntities(_assetMouseState.GetInstanceIds(assetModelKey.VariantId, assetModelKey.Source));
    }

    public bool CanDeleteSelectedAssets(RendererInstanceId instanceId)
    {
        return CanExecuteSelectionCommands(instanceId) && _assetMouseState.SelectedEntities.Count > 0;
    }

    /// <summary>
    /// Does nothing when the selection is empty; it does not re-check the tool or selectability.
    /// </summary>
    public void DeleteSelectedAssets()
    {
        if(_assetMouseState.SelectedEntities.Count > 0)
        {
            // The selection is copied before ClearAllEntities runs, so DeleteEntities receives the
            // entities that were selected when the command began.
            var entites = _assetMouseState.SelectedEntities.ToArray();
            _assetMouseState.ClearAllEntities();
            _rendererAssetInteractionController.DeleteEntities(entites);
        }
    }
}
