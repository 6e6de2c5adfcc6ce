/*
 * Turns the available asset placement modes into selectable view models. Each one carries the mode
 * itself, its display text from the adapter and a flag for whether it is the provider's default
 * mode. A list is produced only when there is an actual choice between modes.
 */
using System.Collections.Generic;
using Eltador.ViewModels.Assets.Placement;

namespace Eltador.ViewModels.Assets;

public class AssetPlacementModeViewModelProvider : IAssetPlacementModeViewModelProvider
{
    private readonly IAssetPlacementModeProvider _assetPlacementModeProvider;
    private readonly IAssetPlacementModeAdapter _assetPlacementModeAdapter;

    public AssetPlacementModeViewModelProvider(IAssetPlacementModeProvider assetPlacementModeProvider, IAssetPlacementModeAdapter assetPlacementModeAdapter)
    {
        _assetPlacementModeProvider = assetPlacementModeProvider;
        _assetPlacementModeAdapter = assetPlacementModeAdapter;
    }

    public bool TryGetPlacementModeViewModels(out IList<AssetPlacementModeViewModel> viewModels)
    {
        viewModels = [];
        // With zero or one mode the method returns false and the out list stays empty. With three
        // modes, for example, it fills three view models and returns true.
        if (_assetPlacementModeProvider.PlacementModes.Count <= 1)
        {
            return false;
        }

        viewModels = [];
        foreach (var placementMode in _assetPlacementModeProvider.PlacementModes)
        {
            var viewModel = new AssetPlacementModeViewModel
            {
                Value = placementMode,
                Text = _assetPlacementModeAdapter.GetDisplayText(placementMode),
                IsDefault = ReferenceEquals(placementMode, _assetPlacementModeProvider.DefaultPlacementMode)
            };
            viewModels.Add(viewModel);
        }

        return true;
    }
}
