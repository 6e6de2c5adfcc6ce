/*
 * Connects the application to a Cosmos client and turns its package import requests into asset
 * placements. The constructor creates an import listener for the asset library context and an
 * application state listener, then subscribes to both. When an import request arrives, the asset
 * definition is fetched by package Guid and revision, a placement mode is picked by matching its
 * name, and the placement controller begins placement. Failed imports are logged and reported
 * through AssetPlacementError. Client availability changes are passed straight on. StartListening
 * and StopListening start and stop both listeners together.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Chaos.Cosmos.Client;
using Eltador.Cad.Assets;
using Eltador.ViewModels.Assets.Placement;
using Eltador.ViewModels.Cosmos;

namespace Eltador.ViewModels.Assets.Cosmos;

public class CosmosBrowserViewModel : ObservableObject
{
    private readonly ICosmosClient _cosmosClient;
    private readonly ICosmosAssetDataProvider _cosmosAssetDataProvider;
    private readonly IAssetPlacementController _assetPlacementController;
    private readonly ILogger _logger;
    private readonly CosmosClientContext _clientContext;
    private readonly ICosmosPackageImportListener _importListener;
    private readonly ICosmosApplicationStateListener _appStateListener;
    private readonly IAssetPlacementModeProvider _assetPlacementModeProvider;

    public CosmosBrowserViewModel(
        ICosmosClientContextFactory clientContextFactory,
        ICosmosClient cosmosClient,
        ICosmosAssetDataProvider cosmosAssetDataProvider,
        IAssetPlacementController assetPlacementController,
        IAssetPlacementModeProvider assetPlacementModeProvider,
        ILogger logger)
    {
        _clientContext = clientContextFactory.CreateContext(CosmosClientType.AssetLibrary);
        _cosmosClient = cosmosClient;
        _cosmosAssetDataProvider = cosmosAssetDataProvider;
        _assetPlacementController = assetPlacementController;
        _assetPlacementModeProvider = assetPlacementModeProvider;
        _logger = logger;

        // The import listener gets the name of every known placement mode; ImportAssetAsync later
        // matches a request's PlacementMode against these same names.
        var placementModeNames = _assetPlacementModeProvider.PlacementModes.Select(placementMode => placementMode.PlacementName).ToArray();
        _importListener = _cosmosClient.CreatePackageImportListener(_clientContext, placementModeNames);
        _importListener.PackageImportRequested += OnPackageImportRequested;

        _appStateListener = _cosmosClient.CreateApplicationStateListener();
        _appStateListener.ClientAvailabilityChanged += OnClientAvailabilityChanged;
    }

    public CosmosClientContext ClientContext => _clientContext;

    public event EventHandler<AssetPlacementErrorEventArgs> AssetPlacementError;

    public event EventHandler<CosmosAvailabilityChangedEventArgs> ClientAvailabilityChanged;

    public void StartListening()
    {
        _importListener.StartListening();
        _appStateListener.StartListening();
    }

    public void StopListening()
    {
        _importListener.StopListening();
        _appStateListener.StopListening();
    }

    private void OnPackageImportRequested(object sender, CosmosPackageImportRequestEventArgs eventArgs)
    {
        // The Guid is built inside the event handler, so an ID that the Guid constructor rejects
        // throws here, before the import task exists.
        var packageId = new Guid(eventArgs.PackageId);
        var revisionNumber = eventArgs.RevisionNumber;
        var placementMode = eventArgs.PlacementMode;
        // The import is not awaited. The continuation acts only on a faulted task, logging its
        // AggregateException and raising AssetPlacementError. It may run on a different thread
        // from the one that raised the import event.
        ImportAssetAsync(packageId, revisionNumber, placementMode).ContinueWith(task =>
        {
            if (task.Exception is {} exception)
            {
                _logger.LogException(exception);
                RaiseAssetPlacementError(exception);
            }
        });
    }

    private async Task ImportAssetAsync(Guid packageId, uint revisionNumber, string placementMode, CancellationToken cancellationToken = default)
    {
        var assetDefinition = await _cosmosAssetDataProvider.GetAssetDefinitionAsync(packageId, revisionNumber, cancellationToken);
        // If no mode has a matching name, FirstOrDefault returns null and placement begins with a
        // null placement mode.
        var placementModeViewModel = _assetPlacementModeProvider.PlacementModes.FirstOrDefault(assetPlacementMode => assetPlacementMode.PlacementName == placementMode);
        var eventArgs = new AssetPlacementEventArgs(assetDefinition, AssetSourceType.Cosmos, placementModeViewModel, null);
        _assetPlacementController.BeginAssetPlacement(eventArgs);
    }

    private void RaiseAssetPlacementError(Exception exception)
    {
        AssetPlacementError?.Invoke(this, new AssetPlacementErrorEventArgs(exception));
    }

    private void OnClientAvailabilityChanged(object sender, CosmosAvailabilityChangedEventArgs e)
    {
        // The event is forwarded unchanged, and the listener's sender is kept instead of this view
        // model.
        ClientAvailabilityChanged?.Invoke(sender, e);
    }
}
