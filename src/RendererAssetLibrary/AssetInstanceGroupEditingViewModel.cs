using System.Collections;
using System.Collections.ObjectModel;
using Eltador.Cad.Assets;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Customization;
using System.Collections.Specialized;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// Wrapping group of instances where all instances can be edited at once
/// </summary>
public sealed class AssetInstanceGroupEditingViewModel : ObservableObject, IEnumerable<AssetSceneItem>, IDisposable
{
    private readonly EltadorScene _scene;
    
    private readonly AssetInstanceGroupViewModel _group;
    
    private readonly AssetCustomizationsViewModelFactory _customizationsViewModelFactory;

    private readonly WeakSubscriptionLifetime _weakSubscriptionLifetime;

    /// <summary>
    /// Parent asset of the group.
    /// </summary>
    public AssetViewModel Asset
    {
        get;
    }

    
    /// <summary>
    /// Overall indicator that some instances inside the group have different customizations or different variants
    /// </summary>
    public bool AnyAssetsCustomized => this.Any(i => i.Customizations != default);

    /// <summary>
    /// Number of instances belonging to this group.
    /// </summary>
    public int ItemCount => AssetInstances.Count();
    
    /// <summary>
    /// Set of variants that should be shown in the customization panel
    /// </summary>
    public IReadOnlyList<VariantViewModel> AvailableVariants { get; }
    
    private VariantViewModel? _activeVariant;

    /// <summary>
    /// Variant that is shown in the customization panel
    /// </summary>
    public VariantViewModel? ActiveVariant
    {
        get => _activeVariant;

        set => SetProperty(ref _activeVariant, value);
    }
    
    /// <summary>
    /// Whether the cusomization panel should be shown for the currently active variant.
    /// </summary>
    public bool ShowCustomizationPanel =>
        ActiveVariant.HasMaterialCustomization ||
        Asset.Source == AssetSourceType.PredefinedMaterials &&
        Customizations.MaterialCustomizations?.Count is null or > 0;

    private AssetCustomizationsViewModel _customizations;

    /// <summary>
    /// ViewModel for customization panel
    /// </summary>
    public AssetCustomizationsViewModel Customizations
    {
        get => _customizations;

        private set => SetProperty(ref _customizations, value);
    }
    
    private bool _isSwitchingVariants;

    public bool IsSwitchingVariants
    {
        get => _isSwitchingVariants;
        
        private set => SetProperty(ref _isSwitchingVariants, value);
    }

    /// <summary>
    /// Recomputed on every read from the live scene selection, so it only yields selected instances
    /// whose variant still matches the group's variant; it is empty when nothing is selected.
    /// </summary>
    private IEnumerable<AssetSceneItem> AssetInstances => _scene.Assets.SelectedAssets?
        .Where(inst => inst.VariantId == _group.VariantId) ?? [];

    /// <summary>
    /// Gives -1 when no variant matches or ActiveVariant is null.
    /// </summary>
    private int VariantIndex => Array.FindIndex(Asset.Variants, v => v.VariantId == ActiveVariant?.VariantId);

    public AssetInstanceGroupEditingViewModel(
        AssetInstanceGroupViewModel group,
        AssetCustomizationsViewModelFactory customizationsViewModelFactory,
        EltadorScene scene)
    {
        _scene = scene;
        _group = group;
        _customizationsViewModelFactory = customizationsViewModelFactory;
        
        Asset = group.ParentAsset;
        AvailableVariants = new ReadOnlyCollection<VariantViewModel>(Asset.Variants);
        
        _weakSubscriptionLifetime = new WeakSubscriptionLifetime();
        
        // Weak subscriptions are tied to _weakSubscriptionLifetime, so Dispose detaches both
        // handlers and the scene does not keep this view model alive.
        _scene.RendererStateInvalidated += WeakEventHandler.Build<EventArgs>(
            (_, _) => SynchronizeActiveVariant(forceRefresh: true),
            _weakSubscriptionLifetime,
            handler => _scene.RendererStateInvalidated -= handler);

        // While this could be done via data binding, we need to be notified whenever the selection changes even when nothing is selected anymore.
        // Hence, we hook into the event directly.
        _scene.Assets.SelectedAssetsChanged += WeakEventHandler.Build<NotifyCollectionChangedEventArgs>(
            (_, _) => SynchronizeActiveVariant(forceRefresh: true),
            _weakSubscriptionLifetime,
            handler => _scene.Assets.SelectedAssetsChanged -= handler);

        // Runs once up front so ActiveVariant and Customizations are filled in before any event
        // arrives.
        SynchronizeActiveVariant(forceRefresh: true);
    }

    /// <summary>
    /// Restores all Instances to their default state.
    /// </summary>
    public void ResetCustomizations()
    {
        // Resets are batched so the scene applies all of the instances' resets as a single update.
        using (_scene.BeginBatchUpdate())
        {
            foreach (var inst in AssetInstances)
            {
                _scene.Assets.InteractiveAssetCustomize(inst, default);
            }
        }
    }

    /// <summary>
    /// Enumerates the single asset instances in this instance group.
    /// </summary>
    public IEnumerator<AssetSceneItem> GetEnumerator() => AssetInstances.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <inheritdoc />
    public void Dispose() => _weakSubscriptionLifetime.Dispose();

    public async Task SwitchVariantAsync()
    {
        var currentVariant = GetInstanceVariantId();
        // Nothing to do when no variant has been chosen or the instances already use the chosen
        // one; an empty selection gives a null current id, so the switch still proceeds.
        if (ActiveVariant is null || ActiveVariant.VariantId == currentVariant)
        {
            return;
        }

        try
        {
            // Set before the batch starts and cleared in finally, so the flag never stays on after
            // a failed switch.
            IsSwitchingVariants = true;

            using (_scene.BeginBatchUpdate())
            {
                // ToArray takes a snapshot first because switching variants can change the
                // selection that AssetInstances reads from.
                await Task.WhenAll(
                    AssetInstances.ToArray().Select(
                        asset => _scene.Assets.InteractiveAssetVariantSwitchAsync(asset, ActiveVariant.VariantId)
                    )
                );
            }
        }
        finally
        {
            IsSwitchingVariants = false;
            // Refresh runs even when a switch fails, so the panel shows whatever state the
            // instances ended up in.
            Refresh();
            RaisePropertyChanged(nameof(ShowCustomizationPanel));
        }
    }

    /// <summary>
    /// Takes the first matching instance as the group's variant; returns null when no instance is
    /// selected.
    /// </summary>
    public Guid? GetInstanceVariantId()
    {
        return AssetInstances.FirstOrDefault()?.VariantId;
    }

    /// <summary>
    /// Matches the <see cref="ActiveVariant"/> of the editing ViewModel with the current instance group customizations
    /// </summary>
    /// <param name="forceRefresh">Force refresh even if no change is detected</param>
    private void SynchronizeActiveVariant(bool forceRefresh)
    {
        var currentVariantId = GetInstanceVariantId();
        // The active variant is replaced only when a current id exists, so an empty selection
        // keeps the last chosen variant.
        if (currentVariantId.HasValue && (ActiveVariant is null || ActiveVariant.VariantId != currentVariantId))
        {
            // Becomes null when the instances use a variant that is not among AvailableVariants.
            ActiveVariant = AvailableVariants.FirstOrDefault(v => v.VariantId == currentVariantId);

            Refresh();
        }
        else if (forceRefresh)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Updates customizations and <see cref="ItemCount"/>. Triggers reinitialization of unshared <see cref="AssetCustomizationsViewModel"/>
    /// </summary>
    private void Refresh()
    {
        GenerateCustomizationsViewModel();
        RaisePropertyChanged(nameof(ItemCount));
    }

    /// <summary>
    /// Generates an <see cref="AssetCustomizationsViewModel"/> based on the placed assets.
    /// </summary>
    /// <remarks>
    /// Shared asset customizations are stored as properties, unshared customizations are stored as dictionaries.
    /// </remarks>
    private void GenerateCustomizationsViewModel()
    {
        // Rebuilt from the current instances on every refresh instead of being updated in place.
        Customizations = VariantIndex < 0 ? null : _customizationsViewModelFactory.Generate(
            AssetInstances,
            Asset,
            VariantIndex);
    }
}
