/*
 * Decides whether the asset library source configuration may be changed right now, and announces
 * changes to the local assets directory setting. CanChangeAssetLibrarySourceConfiguration combines
 * a placement-in-progress flag, which LinkToAssetPlacementController drives from placement events,
 * with the state of the current AssetsLayer and its scene. RegisterAssetsLayer makes a layer
 * current and listens to it and its scene. Disposing the returned registration unsubscribes and
 * clears the current layer only if it is still that layer. Each relevant change re-raises
 * PropertyChanged for the flag so bindings re-evaluate it.
 */
using System.Threading;

using Eltador.Cad.Assets;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.SceneModel;
using Eltador.ViewModels.Assets.Placement;
using Eltador.ViewModels.RendererAssetLibrary;

namespace Eltador.ViewModels.Assets;

public class AssetLibrarySourceState : ObservableObject, IAssetLibrarySourceState
{
    private class AssetsLayerRegistration : IDisposable
    {
        private AssetLibrarySourceState _owner;
        private AssetsLayer _layer;

        public AssetsLayerRegistration(AssetLibrarySourceState owner, AssetsLayer layer)
        {
            _owner = owner;
            _layer = layer;
        }

        public void Dispose()
        {
            // Unsubscribing happens unconditionally, because each registration attached handlers
            // to its own layer even if a newer layer has since become current.
            _layer.PropertyChanged -= _owner.OnAssetsLayerPropertyChanged;
            _layer.Scene.PropertyChanged -= _owner.OnAssetsLayerPropertyChanged;

            // if we are the active layer: remove our state
            if (Interlocked.CompareExchange(ref _owner._assetsLayer, null, _layer) == _layer)
            {
                // Reached only when CompareExchange found this layer still current and swapped in
                // null. Disposing an older registration after a newer RegisterAssetsLayer call
                // leaves the newer layer in place and raises nothing.
                _owner.RaisePropertyChanged(nameof(CanChangeAssetLibrarySourceConfiguration));
            }
        }
    }

    /// <summary>
    /// Constructing an instance is all it takes: its handlers capture the state object, write its
    /// private flag directly, and nothing here removes them.
    /// </summary>
    public sealed class LinkToAssetPlacementController
    {
        public LinkToAssetPlacementController(AssetLibrarySourceState assetLibrarySourceState,
                                              IAssetPlacementController assetPlacementController)
        {
            assetPlacementController.AssetPlacementStarted += (_, _) =>
            {
                assetLibrarySourceState._isCadAssetPlacementInProgress = true;
                assetLibrarySourceState.RaisePropertyChanged(nameof(CanChangeAssetLibrarySourceConfiguration));
            };
            assetPlacementController.AssetPlacementEnded += (_, e) =>
            {
                // Placement stays in progress after an end event unless the event reports that
                // placement mode was left. For example, one placement finishing while placement
                // mode continues keeps the flag true.
                assetLibrarySourceState._isCadAssetPlacementInProgress = !e.HasLeftPlacementMode;
                assetLibrarySourceState.RaisePropertyChanged(nameof(CanChangeAssetLibrarySourceConfiguration));
            };
        }
    }

    private readonly ISettingsDataProvider _settingsDataProvider;

    private bool _isCadAssetPlacementInProgress;
    private AssetsLayer? _assetsLayer;

    public event EventHandler<AssetSourceEventArgs>? LibrarySourceConfigurationChanged;

    public bool CanChangeAssetLibrarySourceConfiguration
    {
        get
        {
            // A null _assetsLayer matches none of the property patterns. So with no layer
            // registered, only the placement flag decides the result.
            return _isCadAssetPlacementInProgress is false && _assetsLayer
                    is not
                    (
                    // no dirty changes
                    { HasPendingChanges: true }
                // not in placeholder mode
                or { Scene.PlaceholderEditState.Item: AssetSceneItem { DisplayMode: AssetDisplayMode.Placeholder } }
                or { Scene.IsPlaceholderCreationInProgress: true }
                // not in generation or distribution phase of asset distribution
                or
                {
                    AssetDistributionState:
                        AssetDistributionState.Generating or AssetDistributionState.PendingDistribution
                });
        }
    }

    /// <summary>
    /// Read from the current settings on every access rather than cached.
    /// </summary>
    public bool UseLegacyOfflineAssets => _settingsDataProvider.CurrentSettingsData.GetValue<UseOfflineAssets, bool>();

    public AssetLibrarySourceState(ISettingsDataProvider settingsDataProvider)
    {
        _settingsDataProvider = settingsDataProvider;
        _settingsDataProvider.CurrentSettingsData.SettingChanged += CurrentSettingsData_SettingChanged;
    }

    public IDisposable RegisterAssetsLayer(AssetsLayer layer)
    {
        // A new registration replaces the current layer without detaching from the previous one;
        // that layer keeps its handlers until its own registration is disposed.
        _assetsLayer = layer;
        RaisePropertyChanged(nameof(CanChangeAssetLibrarySourceConfiguration));
        layer.PropertyChanged += OnAssetsLayerPropertyChanged;
        layer.Scene.PropertyChanged += OnAssetsLayerPropertyChanged;

        return new AssetsLayerRegistration(this, layer);
    }

    private void OnAssetsLayerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The layer and its scene both route here, so any of these four names from either source
        // triggers a re-evaluation. Other property names are ignored.
        switch (e.PropertyName)
        {
            case nameof(AssetsLayer.HasPendingChanges):
            case nameof(AssetsLayer.AssetDistributionState):
            case nameof(EltadorScene.PlaceholderEditState):
            case nameof(EltadorScene.IsPlaceholderCreationInProgress):
                RaisePropertyChanged(nameof(CanChangeAssetLibrarySourceConfiguration));
                break;
        }
    }

    private void CurrentSettingsData_SettingChanged(object? sender, SettingChangedEventArgs e)
    {
        // Only the local assets directory setting is forwarded, and it is always reported for the
        // same fixed source type.
        if (e.SettingType == typeof(LocalAssetsDirectory))
        {
            RaiseLibrarySourceConfigurationChanged(AssetSourceType.Sketchup);
        }
    }

    private void RaiseLibrarySourceConfigurationChanged(AssetSourceType assetSourceType)
    {
        LibrarySourceConfigurationChanged?.Invoke(this, new AssetSourceEventArgs(assetSourceType));
    }
}
