/*
 * Wraps one variant for multi-placement and loads its placement definition lazily. The first read
 * of PlacementDefinition starts an outline fetch, while IsLoading and LoadError report on that
 * task without starting it. When the task ends, change notifications for both are raised.
 */
using Eltador.FileFormats;
using Eltador.ViewModels.Assets;

namespace Eltador.ViewModels.RendererAssetLibrary;

public class MultiAssetPlacementItemViewModel : ObservableObject
{
    private VariantViewModel _variantViewModel;
    public VariantViewModel VariantViewModel
    {
        get => _variantViewModel;
        internal set => SetProperty(ref _variantViewModel, value);
    }

    public Guid AssetId => VariantViewModel.AssetId;
    public Guid VariantId => VariantViewModel.VariantId;

    private readonly Lazy<Task<AssetPlacementDefinition>> _placementDefinition;

    public Task<AssetPlacementDefinition> PlacementDefinition => _placementDefinition.Value;

    /// <summary>
    /// True before the load starts and while the task runs. Canceled and Faulted rank above
    /// RanToCompletion in TaskStatus, so a failed load counts as finished.
    /// </summary>
    public bool IsLoading => !_placementDefinition.IsValueCreated || _placementDefinition.Value.Status < TaskStatus.RanToCompletion;

    public Exception LoadError
    {
        get
        {
            if (!_placementDefinition.IsValueCreated)
                return null;
            // Task.Exception is null unless the task faulted.
            return _placementDefinition.Value.Exception;
        }
    }

    public MultiAssetPlacementItemViewModel(VariantViewModel variantViewModel)
    {
        VariantViewModel = variantViewModel;
        _placementDefinition = new Lazy<Task<AssetPlacementDefinition>>(LoadPlacementDefinitionAsyncAsync);
    }

    private Task<AssetPlacementDefinition> LoadPlacementDefinitionAsyncAsync()
    {
        Task<AssetPlacementDefinition> task = LoadPlacementDefinitionAsync();

        // The continuation runs whatever the outcome, so bindings also refresh after a failure or
        // cancellation.
        task.ContinueWith(t => OnLoadStatusChanged());

        return task;
    }

    private void OnLoadStatusChanged()
    {
        RaisePropertyChanged(nameof(IsLoading));
        RaisePropertyChanged(nameof(LoadError));
    }

    private async Task<AssetPlacementDefinition> LoadPlacementDefinitionAsync()
    {
        AssetOutline outline = await VariantViewModel.StaticData.GetOutlineAsync(VariantId).ConfigureAwait(false);
        return new AssetPlacementDefinition(
            VariantViewModel.Source,
            AssetId,
            VariantId,
            VariantViewModel.Name,
            outline);
    }
}
