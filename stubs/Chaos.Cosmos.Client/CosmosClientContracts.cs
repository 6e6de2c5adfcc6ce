// Replacement for the maker's library Chaos.Cosmos.Client (client of the Cosmos content app, not served): contracts, contexts and listener events.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Content.V1Beta2;

namespace Chaos.Cosmos.Client;

/// <summary>Identifies the plugin instance that talks to the content app.</summary>
public sealed class CosmosClientContext
{
    public string ImporterId { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
    public string HostName { get; init; } = string.Empty;
    public string HostVersion { get; init; } = string.Empty;
    public string PluginName { get; init; } = string.Empty;
    public string PluginVersion { get; init; } = string.Empty;
    public string LanguageCode { get; init; } = string.Empty;
}

public interface ICosmosClient
{
    ICosmosApplicationStateListener CreateApplicationStateListener();
    ICosmosPackageImportListener CreatePackageImportListener(CosmosClientContext context);
    ICosmosPackageImportListener CreatePackageImportListener(CosmosClientContext context, IEnumerable<string> placementModeNames);
    ICosmosPackageStatusListener CreatePackageStatusListener();
    ICosmosSelectionListener CreateSelectionListener(CosmosClientContext context);

    Task<ApplicationState> GetApplicationStateAsync(CancellationToken cancellationToken = default);
    Task<Package> GetPackageAsync(string packageId, uint revisionNumber, string languageCode, CancellationToken cancellationToken = default);
    Task<IEnumerable<Package>> FindPackagesAsync(IEnumerable<string> packageIds, string languageCode, CancellationToken cancellationToken = default);
    Task<IEnumerable<string>> GetAttributesAsync(string packageId, CancellationToken cancellationToken = default);
    Task<PackageOutline> GetOutlineAsync(string packageId, CancellationToken cancellationToken = default);
    Task<byte[]> DownloadFileAsync(string path, CancellationToken cancellationToken = default);
    Task DownloadPackageAsync(string packageId, uint revisionNumber, string languageCode, CancellationToken cancellationToken = default);
    Task DeletePackagesAsync(IEnumerable<string> packageIds, CancellationToken cancellationToken = default);
    Task<IEnumerable<Representation>> GetRepresentationsAsync(string packageId, uint revisionNumber, CancellationToken cancellationToken = default);
    Task<IEnumerable<string>> ResolveFilePathsAsync(string packageId, uint revisionNumber, IEnumerable<string> filePaths, CancellationToken cancellationToken = default);
    Task<string?> ResolveFilePathAsync(string packageId, uint revisionNumber, string filePath, CancellationToken cancellationToken = default);
    Task EnableSelectionAsync(CosmosClientContext context, CancellationToken cancellationToken = default);
    Task DisableSelectionAsync(CosmosClientContext context, CancellationToken cancellationToken = default);
    Task SelectAsync(CosmosClientContext context, IEnumerable<PackageIdentifier> packages, CancellationToken cancellationToken = default);
}

public interface ICosmosListener
{
    bool IsListening { get; }
    void StartListening();
    void StopListening();
}

public interface ICosmosApplicationStateListener : ICosmosListener
{
    event EventHandler<CosmosAvailabilityChangedEventArgs> ClientAvailabilityChanged;
}

public interface ICosmosPackageImportListener : ICosmosListener
{
    event EventHandler<CosmosPackageImportRequestEventArgs> PackageImportRequested;
}

public interface ICosmosPackageStatusListener : ICosmosListener
{
    event EventHandler<CosmosPackageStatusChangeEventArgs> PackageStatusChanged;
}

public interface ICosmosSelectionListener : ICosmosListener
{
    event EventHandler<CosmosSelectionRequestEventArgs> SelectionRequested;
}

public class CosmosAvailabilityChangedEventArgs : EventArgs
{
    public CosmosAvailabilityChangedEventArgs(bool isAvailable) => IsAvailable = isAvailable;
    public bool IsAvailable { get; }
}

public class CosmosPackageImportRequestEventArgs : EventArgs
{
    public CosmosPackageImportRequestEventArgs(string packageId, uint revisionNumber, string? placementMode)
    {
        PackageId = packageId;
        RevisionNumber = revisionNumber;
        PlacementMode = placementMode;
    }

    public string PackageId { get; }
    public uint RevisionNumber { get; }
    public string? PlacementMode { get; }
}

public class CosmosPackageStatusChangeEventArgs : EventArgs
{
    public CosmosPackageStatusChangeEventArgs(string packageId, uint revisionNumber, Package.Types.PackageAvailabilityStatus status)
    {
        PackageId = packageId;
        RevisionNumber = revisionNumber;
        Status = status;
    }

    public string PackageId { get; }
    public uint RevisionNumber { get; }
    public Package.Types.PackageAvailabilityStatus Status { get; }
}

public sealed class PackageSelectionInfo
{
    public string PackageId { get; init; } = string.Empty;
    public uint RevisionNumber { get; init; }
}

public class CosmosSelectionRequestEventArgs : EventArgs
{
    public CosmosSelectionRequestEventArgs(bool isActive, IReadOnlyList<PackageSelectionInfo> packages)
    {
        IsActive = isActive;
        Packages = packages;
    }

    public bool IsActive { get; }
    public IReadOnlyList<PackageSelectionInfo> Packages { get; }
}
