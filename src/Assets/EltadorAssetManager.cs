/*
 * Runs asset placement. When the placement controller announces a start, it builds a
 * PlaceableAsset from the definition, picks a strategy for the requested or default placement mode
 * and awaits that strategy's placement. Results go back to the controller through
 * EndAssetPlacement, and failures are raised through PlacementFailed. Assets placed in the CAD
 * layer are also forwarded to the controller. A counter of in-flight placements tells the
 * controller when the last one has finished.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.ViewModels.Assets.Placement;

#nullable enable

namespace Eltador.ViewModels.Assets
{
    /// <summary>
    /// This is Eltador's asset manager that handles the inserting of assets.
    /// </summary>
    public class EltadorAssetManager
    {
        private readonly IAssetPlacementController _placementController;
        private readonly AssetPlacementModeAdapter _placementModeAdapter;
        private readonly IAssetPlacementModeProvider _placementModeProvider;
        /// <summary>
        /// Number of placements still running. It is changed only through Interlocked because
        /// several placements can overlap.
        /// </summary>
        private int _pendingPlacementOperations;

        public EltadorAssetManager(IAssetPlacementController placementController,
            AssetPlacementModeAdapter placementModeAdapter, IAssetPlacementModeProvider placementModeProvider,
            ILogger logger, ICadAssets cadAssets)
        {
            _placementController = placementController;
            _placementModeAdapter = placementModeAdapter;
            _placementModeProvider = placementModeProvider;

            cadAssets.AssetPlaced += OnAssetPlaced;
            // The handler is an async lambda with no caller to observe errors, so exceptions are
            // caught and logged here.
            _placementController.AssetPlacementStarted += async (_, e) =>
            {
                try
                {
                    await OnAssetPlacementStartedAsync(e);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex);
                }
            };
        }

        public event EventHandler<PlacementFailedEventArgs>? PlacementFailed;

        private async Task OnAssetPlacementStartedAsync(AssetPlacementEventArgs e)
        {
            if (e.PlacementMode is null)
            {
                // A missing mode is replaced by the provider's default. The read-only event args
                // are rebuilt to carry it.
                e = new AssetPlacementEventArgs(e.Definition, e.AssetSource, _placementModeProvider.DefaultPlacementMode,
                    e.ParametricOptionsData);
            }

            var placeableAsset = CreatePlaceableAsset(e.Definition, e.AssetSource);
            var placementStrategy = _placementModeAdapter.GetProxyPlacementStrategy(e.PlacementMode);

            await PlaceAssetAsync(placeableAsset, e.ParametricOptionsData, placementStrategy);
        }

        private void OnAssetPlaced(object? sender, AssetPlacedEventArgs e)
        {
            _placementController.OnAssetPlaced(e.AssetId, e.AssetSource, e.Strategy.PlacementMode);
        }

        private static PlaceableAsset CreatePlaceableAsset(AssetDefinition definition, AssetSourceType source) => new()
        {
            AssetSource = source, Id = definition.Id, Name = definition.Name,
            Points = definition.Outline.Points, TriangleIndices = definition.Outline.TriangleIndices
        };

        private async Task PlaceAssetAsync(PlaceableAsset asset, string? parametricOptionsData,
            IAssetPlacementStrategy placementStrategy)
        {
            var hasCompletedLastPendingPlacement = false;
            Interlocked.Increment(ref _pendingPlacementOperations);

            AssetPlacementResult placementResult;
            try
            {
                placementResult = await placementStrategy.PlaceAssetAsync(asset, parametricOptionsData);
                if (placementResult.HasFailed)
                {
                    PlacementFailed?.Invoke(this, new PlacementFailedEventArgs
                    {
                        ErrorMessage = placementResult.ErrorMessage
                    });
                }
            }
            finally
            {
                // True only when this placement brings the counter back to zero. Example: with two
                // overlapping placements, only the one that finishes second reports completion.
                hasCompletedLastPendingPlacement = Interlocked.Decrement(ref _pendingPlacementOperations) == 0;
            }

            // Reached only when the strategy returned a result. If the placement throws, the
            // counter is still decremented, EndAssetPlacement is skipped and the exception goes to
            // the logging handler.
            _placementController.EndAssetPlacement(placementResult.ShouldReturnToAssetLibrary,
                hasCompletedLastPendingPlacement);
        }
    }

    public class PlacementFailedEventArgs : EventArgs
    {
        public string? ErrorMessage { get; init; }
    }
}
