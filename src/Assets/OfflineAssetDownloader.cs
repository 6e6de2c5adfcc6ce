using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Eltador.ViewModels.Assets.Local;
using Eltador.ViewModels.AssetsModernApi;
using Eltador.Localization;
using Eltador.Progress;

namespace Eltador.ViewModels.Assets;

/// <summary>
/// Runs at most one offline download at a time; the observer count decides whether a download may
/// start and keeps it alive.
/// </summary>
public class OfflineAssetDownloader : ObservableObject
{
    /// <summary>
    /// Guards _cancel and Progress, which the download task, Cancel and observer callbacks all
    /// touch.
    /// </summary>
    private readonly object _statusSync = new();
    private readonly AssetDownloader _assetDownloader;
    private readonly OfflineAssetDownloadObserverRegistry _offlineAssetDownloadObserverRegistry;
    private readonly OfflineAssetIndex _offlineAssetIndex;
    private readonly IOfflineAssetMemoryCache _offlineAssetMemoryCache;
    private readonly IDispatcher _dispatcher;
    private readonly Func<IProgressInfo> _progressInfoFactory;
    private CancellationTokenSource? _cancel;
    private Task<AssetLoadingResult>? _downloadTask;
    private IProgressInfo? _progress;

    /// <summary>
    /// True if an download is in progress.
    /// </summary>
    public bool IsDownloading => _cancel?.IsCancellationRequested == false;
    
    /// <summary>
    /// Task information for UI purposes, can be null.
    /// </summary>
    public IProgressInfo? Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    public OfflineAssetDownloader(
        AssetDownloader assetDownloader,
        OfflineAssetDownloadObserverRegistry offlineAssetDownloadObserverRegistry,
        OfflineAssetIndex offlineAssetIndex,
        IOfflineAssetMemoryCache offlineAssetMemoryCache,
        IDispatcher dispatcher,
        Func<IProgressInfo> progressInfoFactory)
    {
        _assetDownloader = assetDownloader;
        _offlineAssetDownloadObserverRegistry = offlineAssetDownloadObserverRegistry;
        _offlineAssetIndex = offlineAssetIndex;
        _offlineAssetMemoryCache = offlineAssetMemoryCache;
        _offlineAssetDownloadObserverRegistry.PropertyChanged += DownloadObserverRegistry_PropertyChanged;
        _dispatcher = dispatcher;
        _progressInfoFactory = progressInfoFactory;
    }

    private void DownloadObserverRegistry_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // This also works after the download job has finished.
        lock (_statusSync)
        {
            // Once the last observer leaves, nothing can show or stop the download any more, so it
            // is cancelled.
            if (IsDownloading && _offlineAssetDownloadObserverRegistry.DownloadObserverCount == 0)
            {
                // All observers have unregistered, cancel the ongoing download.
                Cancel();
            }
        }
    }

    public void Cancel()
    {
        lock (_statusSync)
        {
            _cancel?.Cancel();
        }
    }

    /// <summary>
    /// Schedules the downloads if no other downloads are ongoing.
    /// </summary>
    /// <remarks>
    /// All asset downloads are awaited and completed. To cancel the download, call <see cref="Cancel"/> or unregister all observers from the <see cref="OfflineAssetDownloadObserverRegistry"/>.
    /// </remarks>
    /// <param name="targetDirectory">The path to the directory that holds the offline asset index and the offline asset files.</param>
    /// <exception cref="InvalidOperationException">No observer exists to reflect the download state of the downloader.</exception>
    public Task<AssetLoadingResult> DownloadAssets_Async(string targetDirectory)
    {
        // Checked outside the lock, so an observer can unregister between this check and the start
        // of the download.
        if (_offlineAssetDownloadObserverRegistry.DownloadObserverCount == 0)
        {
            // This downloader is not referenced anymore, no one can cancel this download. 
            throw new InvalidOperationException("At least one observer must be present before an asset download begins.");
        }

        lock (_statusSync)
        {
            // A second call during a download returns the running task instead of starting
            // another.
            if (!IsDownloading)
            {
                _downloadTask = DownloadAssets_AsyncCore(targetDirectory);
            }
        }

        // Read after leaving the lock; if no download ever ran this is still null.
        return _downloadTask;
    }

    private async Task<AssetLoadingResult> DownloadAssets_AsyncCore(string targetDirectory)
    {
        CancellationTokenSource cancel;
        IProgressInfo progressInfo;
        lock (_statusSync)
        {
            // A fresh source per run; each run disposes its own source in finally and clears the
            // field only if it is still the current one.
            cancel = (_cancel = new CancellationTokenSource());
            progressInfo = (Progress = _progressInfoFactory());
        }
        progressInfo.SetProgress(0, string.Empty, Eltador.Localization.Assets.Library_OfflineAssets_MetadataProgress_Text);
        RaisePropertyChanged(nameof(IsDownloading));
        // Index change tracking is paused during the bulk download and resumed in finally, even on
        // failure or cancellation.
        _offlineAssetIndex.StopTrackingChanges();
        try
        {
            // Once the metadata is loaded, the max value will be set again to the total asset count.
            Progress<(int completed, int total)> reportProgress = new(p =>
            {
                _dispatcher.InvokeAsync(() =>
                {
                    // Reports can reach the dispatcher out of order; taking the maximum keeps the
                    // bar from moving backwards, e.g. 12 then 10 shows 12.
                    int completed = Math.Max(p.completed, progressInfo.Value);
                    progressInfo.SetProgress(completed, p.total, string.Empty, string.Format(Eltador.Localization.Assets.Library_OfflineAssets_AssetProgress_Text, completed, p.total));
                });
            });
            return await _assetDownloader.DownloadAllAssetsAsync(targetDirectory, reportProgress, cancel.Token);
        }
        finally
        {
            lock (_statusSync)
            {
                Progress = null;
                // The source is cleared only if it is still this run's, so a newer run's source is
                // never cleared or disposed; this run's own source is always disposed.
                Interlocked.CompareExchange(ref this._cancel, null, cancel);
                cancel.Dispose();
            }
            _offlineAssetIndex.StartTrackingChanges();
            RaisePropertyChanged(nameof(IsDownloading));
            // Run after tracking resumes so cached offline assets reload from the updated files.
            _offlineAssetMemoryCache.Invalidate();
        }
    }
}

public class OfflineAssetDownloadObserverRegistry : ObservableObject
{
    /// <summary>
    /// Used as a concurrent set keyed by the observer; the value is always null.
    /// </summary>
    private readonly ConcurrentDictionary<object, object?> _downloadObservers = new();

    /// <summary>
    /// Returns the number of observers that react on download state changes.
    /// </summary>
    public int DownloadObserverCount => _downloadObservers.Count;

    /// <summary>
    /// Registers an object that should be called back when the state of downloads in progress changes.
    /// </summary>
    /// <param name="observer">The observer.</param>
    /// <returns>True if the observer was not known before and is registered now, otherwise false.</returns>
    public bool RegisterObserver(object observer)
    {
        if (_downloadObservers.TryAdd(observer, null))
        {
            // Raised only on a real add, so registering the same observer twice has no effect and
            // raises no event.
            RaisePropertyChanged(nameof(DownloadObserverCount));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unregisters an object that should be called back when the state of downloads in progress changes.
    /// </summary>
    /// <param name="observer">The observer.</param>
    /// <returns>True if the observer was known and is unregistered, otherwise false.</returns>
    public bool UnregisterObserver(object observer)
    {
        if (_downloadObservers.TryRemove(observer, out _))
        {
            // This event can trigger the downloader's cancellation when the count reaches zero.
            RaisePropertyChanged(nameof(DownloadObserverCount));
            return true;
        }
        return false;
    }
}
