// Replacement for the Cosmos content app and its client Chaos.Cosmos.Client (server replacement): serves packages from a folder of package folders and keeps a local store of downloaded packages.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Content.V1Beta2;
using Grpc.Core;
using Newtonsoft.Json;

namespace Chaos.Cosmos.Client;

/// <summary>Where the content service replacement finds its packages and keeps downloaded ones.</summary>
public sealed class CosmosClientOptions
{
    /// <summary>
    /// Folder with one sub-folder per package, named by the package GUID, holding "package.json" (<see cref="LocalPackageManifest"/>),
    /// "outline.json" (the asset outline JSON), preview images and the representation files: "&lt;id&gt;.zip" for Eltador (holding
    /// "&lt;guid&gt;_definition.json" with its files, or "&lt;id&gt;.gltf"), "*.vrmat" for materials.
    /// </summary>
    public string LibraryDirectory { get; set; } = string.Empty;

    /// <summary>Folder of downloaded packages: &lt;id&gt;/&lt;revision&gt;/...</summary>
    public string StoreDirectory { get; set; } = string.Empty;

    public bool Online { get; set; } = true;

    /// <summary>Read from the environment variable ELTADOR_COSMOS_DIR, else a folder under the temp folder.</summary>
    public static CosmosClientOptions FromEnvironment()
    {
        var root = Environment.GetEnvironmentVariable("ELTADOR_COSMOS_DIR");
        if (string.IsNullOrEmpty(root))
        {
            root = Path.Combine(Path.GetTempPath(), "EltadorCosmos");
        }

        return new CosmosClientOptions
        {
            LibraryDirectory = Path.Combine(root, "Library"),
            StoreDirectory = Path.Combine(root, "Store"),
        };
    }
}

/// <summary>Contents of a package's "package.json".</summary>
public sealed class LocalPackageManifest
{
    public string Name { get; set; } = string.Empty;
    public string ShortDescription { get; set; } = string.Empty;
    public uint Revision { get; set; } = 1;
    public Package.Types.PackageVisibilityStatus Visibility { get; set; } = Package.Types.PackageVisibilityStatus.Public;
    public Dictionary<string, string> LocalizedNames { get; set; } = new();
    public List<PackageTag> Tags { get; set; } = new();
    public List<string> Attributes { get; set; } = new();
    public List<string> Variants { get; set; } = new();
    public List<string> Previews { get; set; } = new();
}

public class LocalCosmosClient : ICosmosClient
{
    public const string ManifestFileName = "package.json";
    public const string OutlineFileName = "outline.json";

    private readonly CosmosClientOptions _options;
    private readonly List<Listener> _listeners = new();
    private readonly ConcurrentDictionary<string, IReadOnlyList<PackageIdentifier>> _selections = new();
    private readonly ConcurrentDictionary<string, bool> _selectionEnabled = new();
    private bool _online;

    public LocalCosmosClient(CosmosClientOptions options)
    {
        _options = options;
        _online = options.Online;
    }

    public string LibraryDirectory => _options.LibraryDirectory;

    public string StoreDirectory => _options.StoreDirectory;

    #region Listeners

    private abstract class Listener : ICosmosListener
    {
        public bool IsListening { get; private set; }
        public void StartListening() => IsListening = true;
        public void StopListening() => IsListening = false;
    }

    private sealed class ApplicationStateListener : Listener, ICosmosApplicationStateListener
    {
        public event EventHandler<CosmosAvailabilityChangedEventArgs>? ClientAvailabilityChanged;
        public void Raise(object sender, CosmosAvailabilityChangedEventArgs e) { if (IsListening) ClientAvailabilityChanged?.Invoke(sender, e); }
    }

    private sealed class PackageImportListener : Listener, ICosmosPackageImportListener
    {
        public PackageImportListener(CosmosClientContext context, IReadOnlyList<string> placementModeNames)
        {
            Context = context;
            PlacementModeNames = placementModeNames;
        }

        public CosmosClientContext Context { get; }
        public IReadOnlyList<string> PlacementModeNames { get; }
        public event EventHandler<CosmosPackageImportRequestEventArgs>? PackageImportRequested;
        public void Raise(object sender, CosmosPackageImportRequestEventArgs e) { if (IsListening) PackageImportRequested?.Invoke(sender, e); }
    }

    private sealed class PackageStatusListener : Listener, ICosmosPackageStatusListener
    {
        public event EventHandler<CosmosPackageStatusChangeEventArgs>? PackageStatusChanged;
        public void Raise(object sender, CosmosPackageStatusChangeEventArgs e) { if (IsListening) PackageStatusChanged?.Invoke(sender, e); }
    }

    private sealed class SelectionListener : Listener, ICosmosSelectionListener
    {
        public SelectionListener(CosmosClientContext context) => Context = context;
        public CosmosClientContext Context { get; }
        public event EventHandler<CosmosSelectionRequestEventArgs>? SelectionRequested;
        public void Raise(object sender, CosmosSelectionRequestEventArgs e) { if (IsListening) SelectionRequested?.Invoke(sender, e); }
    }

    private T AddListener<T>(T listener) where T : Listener
    {
        lock (_listeners)
        {
            _listeners.Add(listener);
        }
        return listener;
    }

    private T[] GetListeners<T>() where T : Listener
    {
        lock (_listeners)
        {
            return _listeners.OfType<T>().ToArray();
        }
    }

    public ICosmosApplicationStateListener CreateApplicationStateListener() => AddListener(new ApplicationStateListener());

    public ICosmosPackageImportListener CreatePackageImportListener(CosmosClientContext context) => AddListener(new PackageImportListener(context, Array.Empty<string>()));

    public ICosmosPackageImportListener CreatePackageImportListener(CosmosClientContext context, IEnumerable<string> placementModeNames) =>
        AddListener(new PackageImportListener(context, placementModeNames.ToArray()));

    public ICosmosPackageStatusListener CreatePackageStatusListener() => AddListener(new PackageStatusListener());

    public ICosmosSelectionListener CreateSelectionListener(CosmosClientContext context) => AddListener(new SelectionListener(context));

    #endregion

    #region Browser side (what the content app's window sends)

    /// <summary>The user asks the content app to import a package into the client with the given importer id (or into every client when null).</summary>
    public void RequestPackageImport(string? importerId, string packageId, uint revisionNumber, string? placementMode = null)
    {
        // The content app downloads a package before handing it to the client.
        StorePackage(packageId, revisionNumber);
        var args = new CosmosPackageImportRequestEventArgs(packageId, revisionNumber, placementMode);
        foreach (var listener in GetListeners<PackageImportListener>().Where(l => importerId == null || l.Context.ImporterId == importerId))
        {
            listener.Raise(this, args);
        }
    }

    /// <summary>The user changes the multi-selection in the content app.</summary>
    public void RequestSelection(string? importerId, bool isActive, IEnumerable<PackageSelectionInfo> packages)
    {
        var args = new CosmosSelectionRequestEventArgs(isActive, packages.ToArray());
        foreach (var package in args.Packages)
        {
            StorePackage(package.PackageId, package.RevisionNumber);
        }

        foreach (var listener in GetListeners<SelectionListener>().Where(l => importerId == null || l.Context.ImporterId == importerId))
        {
            listener.Raise(this, args);
        }
    }

    /// <summary>The content app goes on- or offline.</summary>
    public void SetOnline(bool online)
    {
        _online = online;
        var args = new CosmosAvailabilityChangedEventArgs(online);
        foreach (var listener in GetListeners<ApplicationStateListener>())
        {
            listener.Raise(this, args);
        }
    }

    public bool IsSelectionEnabled(CosmosClientContext context) => _selectionEnabled.TryGetValue(context.ImporterId, out var enabled) && enabled;

    public IReadOnlyList<PackageIdentifier> GetSelection(CosmosClientContext context) =>
        _selections.TryGetValue(context.ImporterId, out var selection) ? selection : Array.Empty<PackageIdentifier>();

    #endregion

    #region Packages

    public Task<ApplicationState> GetApplicationStateAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new ApplicationState { ConnectionInfo = new ConnectionInfo { Online = _online } });

    private string GetLibraryPackagePath(string packageId) => Path.Combine(_options.LibraryDirectory, NormalizeId(packageId));

    private string GetStorePackagePath(string packageId) => Path.Combine(_options.StoreDirectory, NormalizeId(packageId));

    private static string NormalizeId(string packageId) =>
        Guid.TryParse(packageId, out var id) ? id.ToString() : throw new RpcException(new Status(StatusCode.InvalidArgument, $"Invalid package id '{packageId}'."));

    private LocalPackageManifest? ReadManifest(string packageId)
    {
        var manifestPath = Path.Combine(GetLibraryPackagePath(packageId), ManifestFileName);
        if (!System.IO.File.Exists(manifestPath))
        {
            return null;
        }

        return JsonConvert.DeserializeObject<LocalPackageManifest>(System.IO.File.ReadAllText(manifestPath)) ?? new LocalPackageManifest();
    }

    private LocalPackageManifest GetManifest(string packageId) =>
        ReadManifest(packageId) ?? throw new RpcException(new Status(StatusCode.NotFound, $"Package '{packageId}' not found."));

    private Package CreatePackage(string packageId, LocalPackageManifest manifest, string languageCode)
    {
        var id = NormalizeId(packageId);
        var packagePath = GetLibraryPackagePath(id);
        var name = manifest.LocalizedNames.TryGetValue(languageCode ?? string.Empty, out var localizedName) ? localizedName : manifest.Name;
        var details = new PackageDetails
        {
            Name = name,
            ShortDescription = manifest.ShortDescription,
            Size = (ulong)Directory.EnumerateFiles(packagePath, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length),
            CurrentRevision = new PackageRevision { Number = manifest.Revision },
            Tags = manifest.Tags.Select(t => new PackageTag { Id = t.Id, Name = t.Name }).ToList(),
            PreviewImages = manifest.Previews.Select(p => new PreviewImage { Path = $"{id}/{p.TrimStart('/')}" }).ToList(),
            Variants = manifest.Variants.Select(v => new PackageIdentifier { PackageId = v }).ToList(),
        };

        return new Package
        {
            Identification = new PackageIdentification { Id = id },
            Details = details,
            Visibility = manifest.Visibility,
            Availability = GetAvailability(id, manifest.Revision),
        };
    }

    private Package.Types.PackageAvailabilityStatus GetAvailability(string packageId, uint currentRevision)
    {
        var storePath = GetStorePackagePath(packageId);
        if (Directory.Exists(Path.Combine(storePath, currentRevision.ToString())))
        {
            return Package.Types.PackageAvailabilityStatus.Downloaded;
        }

        // An older revision in the store: a newer one exists and must be downloaded again.
        return Directory.Exists(storePath) && Directory.EnumerateDirectories(storePath).Any()
            ? Package.Types.PackageAvailabilityStatus.Redownload
            : Package.Types.PackageAvailabilityStatus.NotDownloaded;
    }

    public Task<Package> GetPackageAsync(string packageId, uint revisionNumber, string languageCode, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var manifest = GetManifest(packageId);
        if (revisionNumber != 0 && revisionNumber > manifest.Revision)
        {
            throw new RpcException(new Status(StatusCode.NotFound, $"Package '{packageId}' has no revision {revisionNumber}."));
        }

        return Task.FromResult(CreatePackage(packageId, manifest, languageCode));
    }

    public Task<IEnumerable<Package>> FindPackagesAsync(IEnumerable<string> packageIds, string languageCode, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var packages = new List<Package>();
        // Each package is in the answer once, however often it was asked for.
        foreach (var packageId in packageIds.Distinct())
        {
            // Unknown packages are left out of the answer.
            if (Guid.TryParse(packageId, out _) && ReadManifest(packageId) is { } manifest)
            {
                packages.Add(CreatePackage(packageId, manifest, languageCode));
            }
        }

        return Task.FromResult<IEnumerable<Package>>(packages);
    }

    public Task<IEnumerable<string>> GetAttributesAsync(string packageId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IEnumerable<string>>(GetManifest(packageId).Attributes.ToArray());
    }

    public async Task<PackageOutline> GetOutlineAsync(string packageId, CancellationToken cancellationToken = default)
    {
        GetManifest(packageId);
        var outlinePath = Path.Combine(GetLibraryPackagePath(packageId), OutlineFileName);
        if (!System.IO.File.Exists(outlinePath))
        {
            throw new RpcException(new Status(StatusCode.NotFound, $"Package '{packageId}' has no outline."));
        }

        return new PackageOutline { Outline = await System.IO.File.ReadAllTextAsync(outlinePath, cancellationToken) };
    }

    public async Task<byte[]> DownloadFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(Path.Combine(_options.LibraryDirectory, path.TrimStart('/')));
        if (!fullPath.StartsWith(Path.GetFullPath(_options.LibraryDirectory), StringComparison.Ordinal) || !System.IO.File.Exists(fullPath))
        {
            throw new RpcException(new Status(StatusCode.NotFound, $"File '{path}' not found."));
        }

        return await System.IO.File.ReadAllBytesAsync(fullPath, cancellationToken);
    }

    public Task DownloadPackageAsync(string packageId, uint revisionNumber, string languageCode, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var id = NormalizeId(packageId);
        var manifest = GetManifest(id);
        var revision = revisionNumber == 0 ? manifest.Revision : revisionNumber;

        // The request is accepted at once; the copy runs in the background and its end is reported
        // to the status listeners, as the content app does.
        _ = Task.Run(() =>
        {
            Package.Types.PackageAvailabilityStatus status;
            try
            {
                var target = Path.Combine(GetStorePackagePath(id), revision.ToString());
                CopyDirectory(GetLibraryPackagePath(id), target);
                status = Package.Types.PackageAvailabilityStatus.Downloaded;
            }
            catch (Exception)
            {
                status = Package.Types.PackageAvailabilityStatus.Failed;
            }

            var args = new CosmosPackageStatusChangeEventArgs(id, revision, status);
            foreach (var listener in GetListeners<PackageStatusListener>())
            {
                listener.Raise(this, args);
            }
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    /// <summary>Copies the package at the revision (0: current) into the local store.</summary>
    public void StorePackage(string packageId, uint revisionNumber)
    {
        var id = NormalizeId(packageId);
        var revision = revisionNumber == 0 ? GetManifest(id).Revision : revisionNumber;
        CopyDirectory(GetLibraryPackagePath(id), Path.Combine(GetStorePackagePath(id), revision.ToString()));
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var targetFile = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
            System.IO.File.Copy(file, targetFile, overwrite: true);
        }
    }

    public Task DeletePackagesAsync(IEnumerable<string> packageIds, CancellationToken cancellationToken = default)
    {
        foreach (var packageId in packageIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var storePath = GetStorePackagePath(packageId);
            if (Directory.Exists(storePath))
            {
                Directory.Delete(storePath, recursive: true);
            }
        }

        return Task.CompletedTask;
    }

    public Task<IEnumerable<Representation>> GetRepresentationsAsync(string packageId, uint revisionNumber, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        GetManifest(packageId);
        var packagePath = GetLibraryPackagePath(packageId);
        var representations = new List<Representation>();
        foreach (var file in Directory.EnumerateFiles(packagePath, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var relativePath = "/" + Path.GetRelativePath(packagePath, file).Replace('\\', '/');
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".zip":
                    representations.Add(new Representation
                    {
                        Targets = { Representation.Types.Target.Eltador },
                        Assets = { new RepresentationAsset { File = new Content.V1Beta2.File { Path = relativePath, Format = Content.V1Beta2.File.Types.Format.Zip } } },
                    });
                    break;
                case ".vrmat":
                    representations.Add(new Representation
                    {
                        Targets = { Representation.Types.Target.VRay },
                        Material = new RepresentationMaterial { File = new Content.V1Beta2.File { Path = relativePath, Format = Content.V1Beta2.File.Types.Format.Vrmat } },
                    });
                    break;
            }
        }

        return Task.FromResult<IEnumerable<Representation>>(representations);
    }

    private string? ResolveFilePath(string packageId, uint revisionNumber, string filePath)
    {
        var storePath = GetStorePackagePath(packageId);
        var revision = revisionNumber == 0 ? ReadManifest(packageId)?.Revision ?? 0 : revisionNumber;
        var revisionPath = Path.GetFullPath(Path.Combine(storePath, revision.ToString()));
        var fullPath = Path.GetFullPath(Path.Combine(revisionPath, filePath.TrimStart('/')));
        return fullPath.StartsWith(revisionPath, StringComparison.Ordinal) && System.IO.File.Exists(fullPath) ? fullPath : null;
    }

    public Task<IEnumerable<string>> ResolveFilePathsAsync(string packageId, uint revisionNumber, IEnumerable<string> filePaths, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Files not in the local store resolve to an empty string.
        return Task.FromResult<IEnumerable<string>>(filePaths.Select(path => ResolveFilePath(packageId, revisionNumber, path) ?? string.Empty).ToArray());
    }

    public Task<string?> ResolveFilePathAsync(string packageId, uint revisionNumber, string filePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(ResolveFilePath(packageId, revisionNumber, filePath));
    }

    #endregion

    #region Selection

    public Task EnableSelectionAsync(CosmosClientContext context, CancellationToken cancellationToken = default)
    {
        _selectionEnabled[context.ImporterId] = true;
        return Task.CompletedTask;
    }

    public Task DisableSelectionAsync(CosmosClientContext context, CancellationToken cancellationToken = default)
    {
        _selectionEnabled[context.ImporterId] = false;
        return Task.CompletedTask;
    }

    public Task SelectAsync(CosmosClientContext context, IEnumerable<PackageIdentifier> packages, CancellationToken cancellationToken = default)
    {
        _selections[context.ImporterId] = packages.ToArray();
        return Task.CompletedTask;
    }

    #endregion
}
