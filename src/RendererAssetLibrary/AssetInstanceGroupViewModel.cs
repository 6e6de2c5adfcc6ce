using System.Collections;
using System.Collections.Specialized;
using Eltador.Collections;
using Eltador.ViewModels.Assets;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// An instance collection that contains overrides its properties with the properties of all instances it contains.
/// </summary>
public sealed class AssetInstanceGroupViewModel : ObservableObject, IEnumerable<AssetSceneItem>
{
    private readonly Func<AssetSceneItem, Task<AssetViewModel>> _assetFactory;

    private readonly Lock _syncRoot = new();

    /// <summary>
    /// Created lazily on the first call to EnsureInitialized and never replaced afterwards, so the
    /// asset is loaded only once per group.
    /// </summary>
    private Task<AssetViewModel> _assetTask;

    /// <summary>
    /// Instances that belong to this group.
    /// </summary>
    public BatchUpdateObservableCollection<AssetSceneItem> AssetInstances { get; }

    /// <summary>
    /// Number of instances belonging to this group.
    /// </summary>
    public int ItemCount => AssetInstances.Count;

    /// <summary>
    /// Common variant ID shared by the instances in this group.
    /// </summary>
    public Guid VariantId => AssetInstances.FirstOrDefault()?.VariantId ?? Guid.Empty;

    /// <summary>
    /// Active variant.
    /// </summary>
    public VariantViewModel? Variant
    {
        get
        {
            if (!EnsureInitialized())
            {
                return null;
            }
            
            // SingleOrDefault throws if the asset lists the same variant id twice.
            return _assetTask.Result.Variants
                .SingleOrDefault(v => v.VariantId == VariantId);
        }
    }

    /// <summary>
    /// Parent asset of the group.
    /// </summary>
    /// <remarks>
    /// This member is observable due to its initialization being asynchronous.
    /// </remarks>
    public AssetViewModel? ParentAsset
    {
        get
        {
            if (!EnsureInitialized())
            {
                return null;
            }
            
            return _assetTask.Result;
        }
    }

    /// <summary>
    /// Overall indicator that some instances inside the group have different customizations or different variants
    /// </summary>
    public bool AnyAssetsCustomized => this.Any(i => i.Customizations != default);

    /// <summary>
    /// Indicates that all instances represented by this group can be edited using <see cref="AssetInstanceGroupEditingViewModel"/>
    /// </summary>
    public bool IsEditable
    {
        get
        {
            if (!EnsureInitialized())
            {
                return false;
            }

            var asset = _assetTask.Result;
            
            // A single variant without material customization leaves nothing to edit, so the group
            // is not editable.
            if (asset.Variants.Length == 1 && !asset.Variants[0].HasMaterialCustomization)
            {
                return false;
            }

            if (!asset.IsPublic)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Null until loading starts, and it stays null while the load is still running.
    /// </summary>
    public Exception? LoadError => _assetTask?.Exception;

    /// <summary>
    /// Create a new <see cref="AssetInstanceGroupViewModel"/> using a custom asset factory
    /// </summary>
    /// <param name="assetFactory">Factory that loads the asset from an instance</param>
    public AssetInstanceGroupViewModel(Func<AssetSceneItem, Task<AssetViewModel>> assetFactory)
    {
        _assetFactory = assetFactory;
        
        AssetInstances = new BatchUpdateObservableCollection<AssetSceneItem>();
        AssetInstances.CollectionChanged += AssetInstanceGroupViewModel_CollectionChanged;
    }

    public IEnumerator<AssetSceneItem> GetEnumerator() => AssetInstances.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Loads the asset of this instance group using the _assetFactory member.
    /// </summary>
    /// <remarks>
    /// This method performs initialization only once and is thread-safe.
    /// </remarks>
    /// <returns>
    /// <see langword="true" /> if the asset is available already, <see langword="false" /> otherwise.
    /// </returns>
    private bool EnsureInitialized()
    {
        using (_syncRoot.EnterScope())
        {
            if (_assetTask is null)
            {
                // Loads from the first instance only, so this throws when the group is empty; all
                // instances are expected to share one asset.
                _assetTask = _assetFactory(this.First());
                // Property change notifications are raised once loading finishes, because readers
                // that came earlier got null or false.
                _assetTask.ContinueWith(HandleLoadCompleted, TaskScheduler.Current);
            }
        }
        
        // Does not wait for the load: callers get false until the task has completed successfully,
        // including after a failure.
        return _assetTask.Status == TaskStatus.RanToCompletion;
    }

    private void HandleLoadCompleted(Task<AssetViewModel> task)
    {
        if (task.IsCompletedSuccessfully)
        {
            RaisePropertyChanged(nameof(IsEditable));
            RaisePropertyChanged(nameof(Variant));
            RaisePropertyChanged(nameof(ParentAsset));
        }
        else
        {
            RaisePropertyChanged(nameof(LoadError));
        }
    }

    private void AssetInstanceGroupViewModel_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(ItemCount));
        // VariantId comes from the first instance, so it can change whenever the collection
        // changes.
        RaisePropertyChanged(nameof(VariantId));
    }
}
