using System;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;

#nullable enable

namespace Eltador.ViewModels.Assets;

/// <summary>
/// Can lazy-load an asset model using an <see cref="AssetLoadingOperationManager"/>.
/// If only the GUID is known, the model must be loaded to obtain the name etc.
/// </summary>
public class AssetViewModelLazyLoader : ObservableObject
{
    private readonly AssetSourceType _source;
    private Guid _guid;
    private readonly int _revision;
    private readonly Lock _loadSync = new();
    private readonly AssetLoadingOperationManager _assetLoadingOperationManager;
    private readonly AssetViewModelFactory _assetViewModelFactory;
    private Task<AssetViewModel>? _loadTask;

    public AssetViewModelLazyLoader(AssetSourceType source, Guid guid, int revision,
        AssetViewModelFactory assetViewModelFactory, AssetLoadingOperationManager assetLoadingOperationManager)
    {
        _source = source;
        _guid = guid;
        _revision = revision;
        _assetViewModelFactory = assetViewModelFactory;
        _assetLoadingOperationManager = assetLoadingOperationManager;
    }

    /// <summary>
    /// Wraps an already built model; no loader or factory is kept, so Unload leaves the model in place.
    /// </summary>
    public AssetViewModelLazyLoader(AssetViewModel asset)
    {
        _loadTask = Task.FromResult(asset);
    }

    public event EventHandler? Unloaded;

    public AssetViewModel? Value
    {
        get
        {
            EnsureLoadingStarted();
            // Returns null while loading or after a failure; the caller learns of completion
            // through property change notifications.
            return _loadTask!.Status != TaskStatus.RanToCompletion ? null : _loadTask.Result;
        }
    }

    /// <summary>
    /// Non-null only once the load has faulted.
    /// </summary>
    public Exception? LoadError => _loadTask?.Exception;

    private void EnsureLoadingStarted()
    {
        // The lock makes sure concurrent callers start at most one load.
        using (_loadSync.EnterScope())
        {
            if (_loadTask == null)
            {
                _loadTask = LoadAsync();
                _loadTask.ContinueWith(HandleLoadCompleted, TaskScheduler.Current);
            }
        }
    }

    /// <summary>
    /// <para>Indicate whether the asset ID is already known without loading the model.</para>
    /// </summary>
    public bool IsAssetIdKnown => _guid != Guid.Empty || _loadTask?.Status is TaskStatus.RanToCompletion;

    /// <summary>
    /// <para>Get the known asset ID.</para>
    /// <para>Throws an <see cref="InvalidOperationException"/> if the GUID is not known.</para>
    /// </summary>
    /// <exception cref="InvalidOperationException">GUID not yet known.</exception>
    public Guid GetKnownAssetId()
    {
        if (_guid != Guid.Empty)
            return _guid;

        if (_loadTask?.Status is TaskStatus.RanToCompletion)
            return _loadTask.Result.AssetId;

        throw new InvalidOperationException("GUID not yet known.");
    }

    public Task WaitForLoadAsync()
    {
        EnsureLoadingStarted();
        // WhenAny completes when the load ends, without rethrowing its exception.
        return Task.WhenAny(_loadTask!);
    }

    /// <summary>
    /// Execute the given <paramref name="action"/> when the asset is loaded.
    /// If load fails or the asset model is unloaded before it is loaded, the action will not be executed.
    /// </summary>
    public void ExecuteOnLoadCompleted(Action<AssetViewModel> action)
    {
        EnsureLoadingStarted();

        using (_loadSync.EnterScope())
        {
            if (_loadTask is not null)
            {
                // OnlyOnRanToCompletion skips the action on failure or cancellation, so t.Result
                // never throws here.
                _loadTask.ContinueWith(
                    t => { if (ReferenceEquals(_loadTask, t)) action(t.Result); }, TaskContinuationOptions.OnlyOnRanToCompletion);
            }
        }
    }

    public void Unload()
    {
        if (_loadTask is null || _assetLoadingOperationManager is null)
            return;

        // Clearing the task lets the next read of Value start a fresh load.
        _loadTask = null;
        RaisePropertyChanged(nameof(LoadError));
        RaisePropertyChanged(nameof(Value));
        Unloaded?.Invoke(this, EventArgs.Empty);
    }

    private async Task<AssetViewModel> LoadAsync()
    {
        var definition = await _assetLoadingOperationManager.LoadAssetDefinitionAsync<AssetLibraryViewModel>(_guid,
            _revision, _source, OperationSchedule.Queued);

        return _assetViewModelFactory.Generate(_source, definition);
    }

    private void HandleLoadCompleted(Task<AssetViewModel> task)
    {
        if (task.IsCompletedSuccessfully)
        {
            RaisePropertyChanged(nameof(Value));
            RaisePropertyChanged(nameof(IsAssetIdKnown));
        }
        else
        {
            RaisePropertyChanged(nameof(LoadError));
        }
    }
}
