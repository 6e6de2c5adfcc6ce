/*
 * Keeps an in-memory index of local assets under SourceDirectory, mapping each asset GUID to its
 * parsed definition head, its definition JSON path and its glTF data path. A full scan fills these
 * maps in parallel. A file system watcher then marks either single assets stale, debounced per
 * GUID, or the whole index stale, debounced globally. Stale state is acted on lazily: lookups call
 * ApplyPendingChangesAsync, which under one semaphore either rebuilds everything or rescans the
 * requested asset's folder. Derived classes supply the root directory, the source type reported in
 * events and a filter for definitions.
 */
using Autofac.Features.Indexed;
using Eltador.Cad.Assets;
using Eltador.FileSystem;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Timer = System.Timers.Timer;

namespace Eltador.ViewModels.Assets.Local;

public abstract class LocalAssetIndexBase : IAssetIndex
{
    /// <summary>
    /// Chosen interval for the pending change timer - within this time,
    /// further changes to the files will be ignored.
    /// </summary>
    private const double PendingActiontimerInterval = 1000d;

    /// <summary>
    /// Maps GUID to glTF file path; concurrent because scans write from up to eight threads while
    /// watcher callbacks run on others.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _dataPathIndex = new();

    /// <summary>
    /// Maps GUID to definition head; the watcher only treats a path segment as an asset if its GUID
    /// is a key here.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, AssetDefinitionHead> _definitionIndex = new();

    private readonly ConcurrentDictionary<Guid, string> _definitionPathIndex = new();

    /// <summary>
    /// The suffix that is appended to all definitions.
    /// </summary>
    private const string AssetDefinitionFileSuffix = "_definition.json";

    /// <summary>
    /// Name of the file that holds engine-side asset category data for assets that are loaded from a local file system.
    /// </summary>
    public const string ProjectCategoriesFileName = "categories.json";

    /// <summary>
    /// Name of the file that holds custom project assets definitions. 
    /// </summary>
    public const string AssetCategoriesFileName = "assetCategories.json";

    /// <summary>
    /// Lock for sync access / calls of <see cref="BuildIndexAsync"/>
    /// </summary>
    private readonly SemaphoreSlim _loadSync = new(1, 1);

    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly AssetDefinitionParser _parser;
    private readonly FileSystemWatcher _fileSystemWatcher;
    private readonly ILogger _logger;
    private Timer _refreshTimer;
    /// <summary>
    /// Directory of the last full rebuild; it starts null, so the first lookup with a non-null
    /// SourceDirectory rebuilds.
    /// </summary>
    private string _lastScrapedDirectory;
    private bool _forceRefresh;
    /// <summary>
    /// Per-asset pending change: the folder to rescan and the timer that raises AssetChanged. An
    /// entry leaves when its timer fires, when the asset is looked up, or when a full rebuild makes
    /// it redundant.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (string AssetRootDir, Timer Timer)> _pendingAssetChanges;

    public abstract string SourceDirectory { get; }

    protected abstract AssetSourceType AssetSourceType { get; }

    protected abstract bool FilterMetaFile(Guid id, AssetDefinitionHead head);

    /// <summary>
    /// Set by ForceRefresh, by the global debounce, or by a change of SourceDirectory; it is
    /// cleared only inside ApplyPendingChangesAsync.
    /// </summary>
    public bool NeedsRefresh => _forceRefresh || _lastScrapedDirectory != SourceDirectory;

    public bool IsActive { get; private set; }

    public event EventHandler<AssetChangedEventArgs> AssetChanged;

    public event EventHandler<EventArgs> AssetsChanged;

    protected LocalAssetIndexBase(IFileSystemProvider fileSystemProvider, AssetDefinitionParser parser, ILogger logger)
    {
        _fileSystemProvider = fileSystemProvider;
        _parser = parser;
        // Directory names, file names and last-write times are watched. Renamed events are not
        // handled; only the Created, Changed and Deleted handlers are attached.
        _fileSystemWatcher = new FileSystemWatcher
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.DirectoryName | NotifyFilters.FileName | NotifyFilters.LastWrite
        };
        _logger = logger;
        _pendingAssetChanges = new();
        _fileSystemWatcher.Created += OnWatcherEvent;
        _fileSystemWatcher.Changed += OnWatcherEvent;
        _fileSystemWatcher.Deleted += OnWatcherEvent;
    }

    /// <summary>
    /// Handles events of the file system watcher.
    /// </summary>
    private void OnWatcherEvent(object sender, FileSystemEventArgs e)
    {
        // Each path segment is tried as a GUID, using the text after its last underscore or the
        // whole name without extension; the first indexed GUID wins, and sb then holds the path up
        // to that segment. For /lib/Chair_<guid>/mesh.gltf, sb is /lib/Chair_<guid>/.
        StringBuilder sb = new();
        var subDirs = e.FullPath.Split(Path.DirectorySeparatorChar);

        foreach (var subDir in subDirs)
        {
            sb.Append(subDir);
            sb.Append(Path.DirectorySeparatorChar);

            var directoryName = Path.GetFileNameWithoutExtension(subDir);
            var indexOfLastUnderscore = directoryName.LastIndexOf('_');
            if (indexOfLastUnderscore != -1)
            {
                directoryName = directoryName.Substring(indexOfLastUnderscore + 1); // Take "<GUID>" out of "FolderPath/AssetName_<GUID>"
            }

            if (Guid.TryParse(directoryName, out Guid assetGuid) && _definitionIndex.ContainsKey(assetGuid))
            {
                // Deletions are not debounced: removing <guid>.json (compared lowercased) or a
                // folder directly under SourceDirectory drops the head at once and raises
                // AssetsChanged; other deleted files inside the asset are ignored.
                if (e.ChangeType == WatcherChangeTypes.Deleted)
                {
                    var fileName = Path.GetFileName(e.FullPath).ToLowerInvariant();
                    if (fileName == $"{assetGuid}.json" || Path.GetDirectoryName(e.FullPath) == SourceDirectory)
                    {
                        // Deleted definition JSON file
                        //Or asset root directory
                        _definitionIndex.TryRemove(assetGuid, out _);
                        _pendingAssetChanges.TryRemove(assetGuid, out _);
                        AssetsChanged?.Invoke(this, EventArgs.Empty);
                        return;
                    }

                    return;
                }

                // Restarting a live timer extends its one-second window; a new pending change is
                // queued only when none is live.
                if (!TryTouchPendingChange(assetGuid))
                {
                    QueuePendingChange(assetGuid, sb.ToString());
                }

                return;
            }
        }

        // Paths naming no indexed asset, such as new assets, invalidate the whole index unless a
        // refresh is already due.
        if (!NeedsRefresh)
        {
            QueuePendingIndicateRefresh();
        }
    }

    /// <summary>
    /// An exception while checking SourceDirectory disables the index and is logged. On
    /// FileNotFoundException the watcher stays off while IsActive stays true.
    /// </summary>
    protected void InitializeIndex()
    {
        try
        {
            IsActive = _fileSystemProvider.DirectoryExists(SourceDirectory);
        }
        catch (Exception e)
        {
            IsActive = false;
            _logger.LogException(e, "Could not access local assets. Index disabled.", LogLevel.Error);
        }

        if (!IsActive || !_fileSystemProvider.DirectoryExists(SourceDirectory))
        {
            _fileSystemWatcher.EnableRaisingEvents = false;
            return;
        }

        try
        {
            _fileSystemWatcher.Path = SourceDirectory;
            _fileSystemWatcher.EnableRaisingEvents = true;
        }
        catch (FileNotFoundException)
        {
            _fileSystemWatcher.EnableRaisingEvents = false;
        }
    }


    /// <summary>
    /// Only a full rebuild can happen here; per-asset changes stay queued because no asset is
    /// named. The queryable reads the live dictionary.
    /// </summary>
    public async Task<IQueryable<KeyValuePair<Guid, AssetDefinitionHead>>> GetQueryableDefinitionHeadsAsync()
    {
        await ApplyPendingChangesAsync().ConfigureAwait(false);

        return _definitionIndex.AsQueryable();
    }

    public Task<string> GetAssetDefinitionPathAsync(Guid identifier)
        => LookupAssetDataAsync(identifier, _definitionPathIndex);

    public Task<string> GetAssetDataPathAsync(Guid identifier)
        => LookupAssetDataAsync(identifier, _dataPathIndex);

    /// <summary>
    /// A pending change for this GUID is applied first, so a just-edited asset is rescanned before
    /// its path is returned. An unknown GUID makes the indexer throw KeyNotFoundException, which is
    /// logged and rethrown.
    /// </summary>
    private async Task<T> LookupAssetDataAsync<T>(Guid identifier, IDictionary<Guid, T> source)
    {
        // Refresh to make sure the index is up to date by the time we ask it
        try
        {
            await ApplyPendingChangesAsync(identifier).ConfigureAwait(false);
            return source[identifier];
        }
        catch (Exception e)
        {
            _logger.LogException(e, $"Could not locate data for {identifier}.", LogLevel.Error);
            throw;
        }
    }

    public void ForceRefresh()
    {
        IndicateRefresh();
    }

    public void StartTrackingChanges()
    {
        InitializeIndex();
    }

    /// <summary>
    /// Closing the timers discards queued per-asset changes, so those assets are neither rescanned
    /// nor reported unless new events arrive.
    /// </summary>
    public void StopTrackingChanges()
    {
        _fileSystemWatcher.EnableRaisingEvents = false;
        _refreshTimer?.Close();
        _refreshTimer = null;
        _pendingAssetChanges.Values.ToList().ForEach(v => v.Timer.Close());
        _pendingAssetChanges.Clear();
    }

    private void IndicateRefresh()
    {
        _forceRefresh = true;
        AssetsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stop then Start restarts the countdown, so a burst of events yields one IndicateRefresh one
    /// second after the last. Because AutoReset is false, the timer fires once per start and can be
    /// reused.
    /// </summary>
    private void QueuePendingIndicateRefresh()
    {
        if (_refreshTimer is not null)
        {
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }
        else
        {
            _refreshTimer = new Timer(PendingActiontimerInterval)
            {
                AutoReset = false
            };
            _refreshTimer.Elapsed += (_, _) => IndicateRefresh();

            _refreshTimer.Start();
        }
    }

    /// <summary>
    /// Returns true when a live timer was restarted. A fired timer has disposed itself, so Start
    /// throws and false lets the caller queue a new change.
    /// </summary>
    private bool TryTouchPendingChange(Guid assetGuid)
    {
        if (_pendingAssetChanges.TryGetValue(assetGuid, out var pendingChange))
        {
            pendingChange.Timer.Stop();
            try
            {
                pendingChange.Timer.Start();
                return true;
            }
            catch (ObjectDisposedException)
            {
                // The timer has already fired and hence we're late - swallow
            }
        }

        return false;
    }

    private void QueuePendingChange(Guid assetGuid, string assetRootDir)
    {
        var pendingChangeTimer = new Timer(PendingActiontimerInterval)
        {
            AutoReset = false,
        };
        // The entry is removed before the timer is disposed and AssetChanged is raised; the asset
        // is only rescanned at its next lookup.
        pendingChangeTimer.Elapsed += (sender, args) =>
        {
            _pendingAssetChanges.TryRemove(assetGuid, out _);

            pendingChangeTimer.Dispose();

            AssetChanged?.Invoke(this, new AssetChangedEventArgs(AssetSourceType, assetGuid));
        };
        // If the matched segment was a file, such as .../<guid>.json/, its parent folder is used
        // for the rescan.
        if (!_fileSystemProvider.DirectoryExists(assetRootDir))
        {
            // Delete events are raised per individual file, so there's no real 'root dir' that's known
            assetRootDir = Path.GetDirectoryName(assetRootDir.TrimEnd(Path.DirectorySeparatorChar));
        }
        _pendingAssetChanges[assetGuid] = (assetRootDir, pendingChangeTimer);
        pendingChangeTimer.Start();
    }

    protected async Task ApplyPendingChangesAsync(Guid? requestedAsset = null)
    {
        // Rebuilds and rescans are serialized, so concurrent lookups never clear and fill the maps
        // at once.
        await _loadSync.WaitAsync().ConfigureAwait(false);
        try
        {
            if (NeedsRefresh)
            {
                try
                {
                    // we have to completely rebuild the index
                    await BuildIndexAsync().ConfigureAwait(false);
                    // Returning skips the per-asset rescan, since the full scan already covered
                    // the requested asset.
                    return;
                }
                finally
                {
                    // This runs even if BuildIndexAsync throws, so a failed rebuild is not retried
                    // until NeedsRefresh is set again.
                    _lastScrapedDirectory = SourceDirectory;
                    _forceRefresh = false;
                    // Complete directory / index has been rebuilt - all individual pending changes are now redundant
                    var pendingChanges = _pendingAssetChanges.Values;
                    // Values is a snapshot taken before Clear, so its timers can still be
                    // disposed, which stops any that have not fired yet.
                    _pendingAssetChanges.Clear();
                    pendingChanges.ToList().ForEach(change => change.Timer.Dispose());
                }
            }

            // A rescan only adds or overwrites entries for files it finds; it removes nothing from
            // the maps.
            if (requestedAsset is not null && _pendingAssetChanges.TryRemove(requestedAsset.Value, out var edit))
            {
                edit.Timer.Dispose();
                await ScrapeDirectoryAsync(edit.AssetRootDir).ConfigureAwait(false);
            }
        }
        finally
        {
            _loadSync.Release();
        }
    }

    private async Task BuildIndexAsync()
    {
        _definitionIndex.Clear();
        _definitionPathIndex.Clear();
        _dataPathIndex.Clear();

        if (string.IsNullOrEmpty(SourceDirectory))
        {
            // build empty asset index
            return;
        }

        await ScrapeDirectoryAsync(SourceDirectory).ConfigureAwait(false);
    }

    /// <summary>
    /// JSON files other than the two category files and *_definition.json files are parsed as
    /// definitions, and .gltf files without _phys in their name count as data. All other files are
    /// ignored. A failing file is logged and skipped without stopping the scan.
    /// </summary>
    private Task ScrapeDirectoryAsync(string directory) => Task.Run(() =>
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true
        };

        var pOption = new ParallelOptions
        {
            // Bound parallel access:
            // If we don't bound this, our enumeration will inflict a fully parallel access to practically all
            // user-assets - Either in Windows or when located on Samba shares. The number seems unreasonable,
            // but it manifests from our Task.Run usages, so indirectly by choice of the ThreadPool.
            MaxDegreeOfParallelism = 8
        };
        Parallel.ForEach(_fileSystemProvider.EnumerateFiles(directory, "*", options), pOption, file =>
        {
            try
            {
                string filename = Path.GetFileName(file);
                switch (Path.GetExtension(file).ToLowerInvariant())
                {
                    case ".json" when !(string.Equals(filename, ProjectCategoriesFileName, StringComparison.InvariantCultureIgnoreCase)
                                        || string.Equals(filename, AssetCategoriesFileName, StringComparison.InvariantCultureIgnoreCase) // authoring-side
                                        || filename.EndsWith(AssetDefinitionFileSuffix, StringComparison.InvariantCultureIgnoreCase)): // engine-side
                        AddMetaFile(file);
                        break;
                    case ".gltf":
                        {
                            if (filename.IndexOf("_phys", StringComparison.InvariantCultureIgnoreCase) == -1)
                            {
                                AddDataFile(file);
                            }
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e, $"Failed to add {file} to the index.", LogLevel.Error);
            }
        });
    });

    /// <summary>
    /// The file name must be a GUID, or Guid.Parse throws and the scan logs it. When two files
    /// share a GUID, the one processed last wins, and under parallel processing that order is not
    /// fixed.
    /// </summary>
    private void AddDataFile(string file)
    {
        Guid guid = Guid.Parse(Path.GetFileNameWithoutExtension(file));
        _dataPathIndex[guid] = file;
    }

    /// <summary>
    /// Only the head is parsed; the GUID comes from the file content, not the file name. The entry
    /// is kept only if FilterMetaFile accepts it.
    /// </summary>
    private void AddMetaFile(string file)
    {
        Guid guid;
        AssetDefinitionHead head;
        using (Stream stream = _fileSystemProvider.OpenRead(file, 512))
        {
            (guid, head) = _parser.ParseHeadOnly(stream);
        }

        if (FilterMetaFile(guid, head))
        {
            _definitionIndex[guid] = head;
            _definitionPathIndex[guid] = file;
        }
        else
        {
            _logger.LogWarning($"Asset {file} not considered as part of the corresponding asset library, due to internal filtering.");
        }
    }
}
