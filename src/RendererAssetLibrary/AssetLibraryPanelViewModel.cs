using System.Collections.Concurrent;
using System.ComponentModel;
using Eltador.Cad.Assets;
using Eltador.Logging;
using Eltador.SceneModel;
using Eltador.ViewModels.Assets;
using System.Collections.Specialized;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// ViewModel that provides the data necessary for the AssetLibraryPanelWindow
/// </summary>
public sealed class AssetLibraryPanelViewModel : ObservableObject,
                                                 IWeakSubscriptionLifetime
{
    /// <summary>
    /// provides modification of assets in the renderer scene
    /// </summary>
    private readonly IAssetModificator _assetModificator;

    /// <summary>
    /// The single selected asset that numeric input edits; it is only replaced when exactly one
    /// asset is selected.
    /// </summary>
    private AssetSceneItem? _transformInputAsset;

    /// <summary>
    /// Indicates whether transformation information is updated from the renderer
    /// </summary>
    private bool _updatingTransformationFromRenderer;

    private readonly
        BlockingCollection<NotifyCollectionChangedEventArgs>
        _selectionEventQueue
            = new BlockingCollection<NotifyCollectionChangedEventArgs>();

    private readonly CancellationTokenSource _cancelOnDispose = new CancellationTokenSource();

    /// <summary>
    /// Indicates whether transformation information is updated from this class
    /// </summary>
    private bool _updatingTransformationFromAssetLibrary;

    private readonly WeakSubscriptionLifetime
        _transformInputAssetPropertyChangedLifetime = new WeakSubscriptionLifetime();

    private bool _disposed;

    private bool _isNumericTransformationInputEnabled;

    /// <summary>
    /// Gets the ViewModel for browsing the data related to assets in the Asset Library.
    /// </summary>
    public AssetLibraryBrowserViewModel AssetLibraryBrowserViewModel { get; }

    /// <summary>
    /// Gets the ViewModel for positioning multiple assets in one step
    /// </summary>
    public MultiAssetPlacementControlsViewModel MultiPlacementViewModel { get; }

    /// <summary>
    /// Gets the ViewModel that allows the user to manipulate the coordinates of selected asset instances
    /// </summary>
    public AssetTransformationViewModel AssetTransformationViewModel { get; }

    /// <summary>
    /// refers to Scene
    /// </summary>
    public EltadorScene Scene { get; }

    /// <summary>
    /// Gets the selection viewModel for managing the selected assets.
    /// </summary>
    public AssetSelectionViewModel AssetSelectionViewModel { get; }

    /// <summary>
    /// Gets the current interaction tool
    /// </summary>
    public AssetInteractionTool ActiveTool => Scene.Assets.ActiveTool.GetValueOrDefault();

    /// <inheritdoc cref="IAssetModificator.AssetTransformationCapabilities"/>
    public TransformationCapabilities TransformationCapabilities => _assetModificator.AssetTransformationCapabilities;

    /// <summary>
    /// Occurs whenever <see cref="AssetLibraryPanelViewModel"/> should be disposed and its panel closed.
    /// </summary>
    public event EventHandler? Terminated;

    /// <summary>
    /// Gets or sets a value indicating whether numeric transformation input should be enabled
    /// </summary>
    public bool IsNumericTransformationInputEnabled
    {
        get => _isNumericTransformationInputEnabled;

        private set => SetProperty(ref _isNumericTransformationInputEnabled, value);
    }

    /// <summary>
    /// Gets a value indicating whether the selected asset supports scaling
    /// </summary>
    public bool IsScaleSupported => IsInteractionToolSupported(AssetInteractionTool.Scale);

    /// <summary>
    /// Gets a value indicating whether the selected asset supports rotation
    /// </summary>
    public bool IsRotationSupported => IsInteractionToolSupported(AssetInteractionTool.Rotation);

    /// <summary>
    /// initializes a new instance of the AssetLibraryPanelViewModel
    /// </summary>
    public AssetLibraryPanelViewModel(
        AssetLibraryBrowserViewModel assetLibraryBrowserViewModel,
        MultiAssetPlacementControlsViewModel multiPlacementViewModel,
        EltadorScene scene,
        AssetTransformationViewModel assetTransformationViewModel,
        AssetSelectionViewModel assetSelectionViewModel,
        IAssetModificator assetModificator,
        ILogger logger)
    {
        this.AssetLibraryBrowserViewModel = assetLibraryBrowserViewModel;
        this.MultiPlacementViewModel = multiPlacementViewModel;
        this.Scene = scene;
        this.AssetTransformationViewModel = assetTransformationViewModel;
        this.AssetSelectionViewModel = assetSelectionViewModel;
        this._assetModificator = assetModificator;

        PropertyChangedWeakEventManager.AddHandler(this.AssetTransformationViewModel,
                                                   AssetTransformationViewModel_OnPropertyChanged,
                                                   this);

        Scene.Assets.ActiveTool = AssetInteractionTool.Selection;

        Scene.Assets.SelectedAssetsChanged += WeakEventHandler.Build<NotifyCollectionChangedEventArgs>(
            SelectedEntitiesChanged,
            this,
            handler => Scene.Assets.SelectedAssetsChanged -= handler);

        PropertyChangedWeakEventManager.AddHandler(Scene.Assets, (_, _) => RaisePropertyChanged(nameof(ActiveTool)), this, nameof(ActiveTool));
    }

    /// <summary>
    /// Dispose allocated resources and report to listeners that this instance should close.
    /// </summary>
    public void Dispose()
    {
        if (!this._disposed)
        {
            this._disposed = true;
            // Clearing the tool on dispose pairs with setting it to Selection in the constructor.
            Scene.Assets.ActiveTool = null;
            this._transformInputAssetPropertyChangedLifetime.Dispose();
            // CompleteAdding is called before the token is cancelled and disposed, and the order
            // is kept in that sequence.
            this._selectionEventQueue.CompleteAdding();
            this._cancelOnDispose.Cancel();
            this._cancelOnDispose.Dispose();
            this.MultiPlacementViewModel.Dispose();
            this.AssetSelectionViewModel.Dispose();
            // Raised last, after every resource has been released.
            this.Terminated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Check if the renderer knows how to handle <see cref="AssetInteractionTool"/>
    /// </summary>
    public bool IsInteractionToolSupported(AssetInteractionTool tool)
    {
        return tool switch
               {
                   AssetInteractionTool.Scale => TransformationCapabilities.UniformScaling,
                   AssetInteractionTool.Rotation => TransformationCapabilities.ArbitraryMatrix,
                   _ => true
               };
    }

    private void AssetTransformationViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var translation = new GlmSharp.vec3(this.AssetTransformationViewModel.XTranslateValue,
                                           this.AssetTransformationViewModel.YTranslateValue,
                                           this.AssetTransformationViewModel.ZTranslateValue);

        var rotation = new GlmSharp.vec3(this.AssetTransformationViewModel.XRotationValue,
                                        this.AssetTransformationViewModel.YRotationValue,
                                        this.AssetTransformationViewModel.ZRotationValue);

        // The scale field is a percentage applied uniformly on all axes, so 150 becomes 1.5 on x,
        // y and z.
        var scale = new GlmSharp.vec3(this.AssetTransformationViewModel.ScaleValue / 100f);

        // Values that came from the renderer are not written back, which would otherwise start an
        // endless update loop.
        if (!this._updatingTransformationFromRenderer)
        {
            // Input fields are not applied when no single asset has been selected yet.
            if (this._transformInputAsset is { } asset)
            {
                try
                {
                    this._updatingTransformationFromAssetLibrary = true;

                    // Compose and apply transformation to the scene
                    Scene.Assets.InteractiveAssetTransform(asset,
                                                           this.AssetTransformationViewModel.ComposeTransformationMatrix(translation,
                                                                rotation,
                                                                scale),
                                                           AssetsLayer.EditSource.ViewModel);
                }
                finally
                {
                    this._updatingTransformationFromAssetLibrary = false;
                }
            }
        }
    }

    private void SelectedEntitiesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var selection = Scene.Assets.SelectedAssets;
        if (selection is null)
        {
            return;
        }

        // Numeric input only works with exactly one selected asset; with any other count it is
        // disabled, and the previously tracked asset and its subscription are kept.
        this.IsNumericTransformationInputEnabled = selection.Count == 1;

        // Whenever the selection changes, tell the transformation ViewModel to update its input fields from the renderer and subscribe to further changes
        if (this.IsNumericTransformationInputEnabled)
        {
            // Drops the WorldTransform subscription of the previous asset before subscribing to
            // the new one.
            this._transformInputAssetPropertyChangedLifetime.Dispose();
            this._transformInputAsset = selection.Single();
            ResetTransformationInput();

            PropertyChangedWeakEventManager.AddHandler(this._transformInputAsset, (_, _) => ResetTransformationInput(),
                this._transformInputAssetPropertyChangedLifetime,
                nameof(SceneItem.WorldTransform));
        }
    }

    private void ResetTransformationInput()
    {
        // Ignores WorldTransform notifications that our own InteractiveAssetTransform call caused.
        if (this._updatingTransformationFromAssetLibrary)
        {
            return;
        }

        try
        {
            this._updatingTransformationFromRenderer = true;
            // Only subscribed after _transformInputAsset has been set, so it is not null here.
            this.AssetTransformationViewModel.UpdateTransformation(this._transformInputAsset!.WorldTransform);
        }
        finally
        {
            this._updatingTransformationFromRenderer = false;
        }
    }
}
