using System;
using System.Threading.Tasks;
using Chaos.Cosmos.Client;
using Eltador.ViewModels.Cosmos;

namespace Eltador.ViewModels.Materials.AIMaterialGenerator;

public partial class AIMaterialGeneratorViewModel : ObservableObject
{
    private readonly CosmosClientContext _clientContext;
    private readonly ICosmosClient _cosmosClient;
    private readonly IAIMaterialGeneratorConverter _materialConverter;
    private readonly ILogger _logger;
    private readonly ICosmosApplicationStateListener _applicationStateListener;
    private readonly ICosmosPackageImportListener _packageImportListener;
    private readonly ICosmosPackageStatusListener _packageStatusListener;

    /// <summary>
    /// Listener subscriptions are made here, but no events arrive until StartListening is called.
    /// </summary>
    public AIMaterialGeneratorViewModel(
        ICosmosClientContextFactory clientContextFactory,
        ICosmosClient cosmosClient,
        IAIMaterialGeneratorConverter materialConverter,
        ILogger logger)
    {
        _clientContext = clientContextFactory.CreateContext(CosmosClientType.AIMaterialGenerator);
        _cosmosClient = cosmosClient;
        _materialConverter = materialConverter;
        _logger = logger;

        _applicationStateListener = _cosmosClient.CreateApplicationStateListener();
        _applicationStateListener.ClientAvailabilityChanged += OnClientAvailabilityChanged;

        // The import listener is created but no handler is attached to it in this class.
        _packageImportListener = _cosmosClient.CreatePackageImportListener(_clientContext);

        _packageStatusListener = _cosmosClient.CreatePackageStatusListener();
        _packageStatusListener.PackageStatusChanged += OnPackageStatusChanged;
    }

    /// <summary>
    /// Event is raised when the availability of the client has changed.
    /// </summary>
    public event EventHandler<CosmosAvailabilityChangedEventArgs>? ClientAvailabilityChanged;

    /// <summary>
    /// Event is raised when a new material is about to be imported.
    /// </summary>
    public event EventHandler<AIMaterialGeneratorEventArgs>? MaterialImportRequested;

    /// <summary>
    /// Event is raised when an error occured while importing a material.
    /// </summary>
    public event EventHandler? MaterialImportFailed;

    /// <summary>
    /// Gets a value containing the currently used <see cref="CosmosClientContext"/>.
    /// </summary>
    public CosmosClientContext ClientContext => _clientContext;

    /// <summary>
    /// Triggers the VM to start listening on the cosmos client to get informed about events.
    /// </summary>
    public void StartListening()
    {
        // All three listeners are started together and StopListening stops them in the same order,
        // so they always run as a set.
        _applicationStateListener.StartListening();
        _packageImportListener.StartListening();
        _packageStatusListener.StartListening();
    }

    /// <summary>
    /// Triggers the VM to stop listening on the cosmos client to get informed about events.
    /// </summary>
    public void StopListening()
    {
        _applicationStateListener.StopListening();
        _packageImportListener.StopListening();
        _packageStatusListener.StopListening();
    }

    private void OnClientAvailabilityChanged(object? sender, CosmosAvailabilityChangedEventArgs eventArgs)
    {
        ClientAvailabilityChanged?.Invoke(this, eventArgs);
    }

    /// <summary>
    /// A downloaded package is converted and handed on as a material import; a failed download is
    /// reported through MaterialImportFailed.
    /// </summary>
    private void OnPackageStatusChanged(object? sender, CosmosPackageStatusChangeEventArgs eventArgs)
    {
        switch (eventArgs.Status)
        {
            case global::Content.V1Beta2.Package.Types.PackageAvailabilityStatus.Downloaded:
                // Not awaited: HandleMaterialImportAsync reports its own failures.
                _ = HandleMaterialImportAsync(new Guid(eventArgs.PackageId), eventArgs.RevisionNumber);
                break;
            case global::Content.V1Beta2.Package.Types.PackageAvailabilityStatus.Failed:
                RaiseMaterialImportFailed();
                break;
        }
    }

    /// <summary>
    /// Every failure, including AIMaterialGeneratorException, is logged and reported through
    /// MaterialImportFailed, so it is never thrown to the caller.
    /// </summary>
    private async Task HandleMaterialImportAsync(Guid packageId, uint revisionNumber)
    {
        string languageCode = _clientContext.LanguageCode;

        try
        {
            // Convert material
            var material = await _materialConverter.ConvertMaterialAsync(packageId, revisionNumber, languageCode);
            // Raised only after conversion finished, so handlers always receive a complete
            // material with resolved texture paths.
            RaiseMaterialImportRequested(material);
        }
        catch (Exception exception)
        {
            _logger.LogException(exception);
            RaiseMaterialImportFailed();
        }
    }

    private void RaiseMaterialImportRequested(Eltador.FileFormats.ExchangeableMaterials.ExchangeableMaterial material)
    {
        MaterialImportRequested?.Invoke(this, new AIMaterialGeneratorEventArgs(material));
    }

    private void RaiseMaterialImportFailed()
    {
        MaterialImportFailed?.Invoke(this, EventArgs.Empty);
    }
}
