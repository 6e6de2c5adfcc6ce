/*
 * Forwards renderer engine callbacks as .NET events raised through the UI dispatcher. Each time
 * the engine instance reports it has started, Register opens an API scope and installs callbacks
 * for asset and placeholder mouse interaction, placeholder transformation and status changes, and
 * area selection. It then disposes the handles from the previous registration. Mouse interaction
 * is forwarded only while the lazily resolved mode state is enabled; every other callback is
 * forwarded unconditionally. Each event is queued with InvokeAsync and never awaited.
 */
using System;
using System.Collections.Generic;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.RendererAssetLibrary;

public class AssetLibraryModeController
{
    private readonly IEltadorInstance _eltadorInstance;
    private readonly IDispatcher _uiDispatcher;
    /// <summary>
    /// Resolved on first read, which happens inside OnEntityMouseOver, not at construction.
    /// </summary>
    private readonly Lazy<AssetLibraryModeState> _assetLibraryModeState;
    
    public event EventHandler<EntityMouseInteractionEventArgs>? AssetMouseInteraction;
    public event EventHandler<PlaceholderTransformedEventArgs>? PlaceholderTransformed;
    public event EventHandler<PlaceholderTransformationStatusChangedEventArgs>? PlaceholderTransformationStatusChanged;
    public event EventHandler<SelectedAreaStateChangedEventArgs>? SelectedAreaStateChanged;
    public event EventHandler? SelectedAreaChanged;

    /// <summary>
    /// Holds the handles from the latest registration. It starts empty, so the first Register has
    /// nothing to dispose.
    /// </summary>
    private IEnumerable<IDisposable> _subscriptionContexts = [];

    public AssetLibraryModeController(IEltadorInstance eltadorInstance, IDispatcher uiDispatcher, Lazy<AssetLibraryModeState> assetLibraryModeState)
    {
        _eltadorInstance = eltadorInstance;
        _uiDispatcher = uiDispatcher;
        _assetLibraryModeState = assetLibraryModeState;

        // Register runs on every started notification, so a restarted engine gets a fresh set of
        // callbacks.
        _eltadorInstance.AddStartedWeakEventHandler((_,_) => Register(), this);
    }

    private void Register()
    {
        using var scope = _eltadorInstance.BeginApiScope();
        // The previous handles are captured before being replaced. They are disposed only after
        // the new callbacks have been set, and are disposed even when either API is unavailable.
        var oldRegistration = _subscriptionContexts;
        if(scope.TryGetInteractionApi(out var interactionApi) &&
           scope.TryGetPlaceholderApi(out var placeholderApi))
        {
            // Asset instances and placeholders share one handler, which tells them apart by the
            // entity type it receives.
            interactionApi.SetOnEntityInteractionCallback(SceneEntityType.AssetInstance, 1, uint.MaxValue, OnEntityMouseOver, out var assetSubscription);
            interactionApi.SetOnEntityInteractionCallback(SceneEntityType.Placeholder, 1, uint.MaxValue, OnEntityMouseOver, out var placeholderSubscription);
            placeholderApi.SetMinimalPlaceholderScale(.01f);
            placeholderApi.SetOnPlaceholderTransformedCallback(OnPlaceholderTransformed, out var placeholderTransformedSubscription);
            placeholderApi.SetOnPlaceholderTransformationStatusChangedCallback(OnPlaceholderTransformationStatusChanged, out var placeholderTransformationStatusSubscription);

            interactionApi.SetOnAreaSelectionStateChangedCallback(OnAreaSelectionStateChanged, out var areaSelectionStateChangedCallback);
            interactionApi.SetOnAreaSelectionChangedCallback(OnAreaSelectionChanged, out var areaSelectionChangedCallback);
            
            // Six handles are kept, one for each callback installed above, so the next Register
            // can dispose all of them.
            _subscriptionContexts =
            [
                assetSubscription, placeholderSubscription, placeholderTransformedSubscription, placeholderTransformationStatusSubscription, areaSelectionStateChangedCallback, areaSelectionChangedCallback
            ];
        }
        
        foreach(var oldSubscription in oldRegistration)
        {
            oldSubscription.Dispose();
        }
    }

    private void OnEntityMouseOver(SceneEntityType entityType, uint modelId, uint instanceId, EntityInteractionEventKind action, ref EltadorAPI.EntityMouseInteractionParams interactionParams)
    {
        if(!_assetLibraryModeState.Value.IsEnabled)
        {
            return;
        }
        
        // A ref parameter cannot be captured by the lambda, so the params are copied by value
        // here. Only MouseMove carries them; every other action passes default.
        var paramsCopy = action == EntityInteractionEventKind.MouseMove ? interactionParams : default;
        
        // The returned task is discarded, so failures in subscribers are not observed here. The id
        // is built from model id, instance id and entity type.
        _ = _uiDispatcher.InvokeAsync(() => AssetMouseInteraction?.Invoke(this, new EntityMouseInteractionEventArgs(new RendererInstanceId(modelId, instanceId, entityType), action, paramsCopy)));
    }

    private void OnPlaceholderTransformed(uint placeholderId, uint instanceId, GlmSharp.mat4 transformation)
    {
        // placeholderId takes the position that modelId has in OnEntityMouseOver, and the entity
        // type is fixed to Placeholder.
        _ = _uiDispatcher.InvokeAsync(() =>
            PlaceholderTransformed?.Invoke(this, new PlaceholderTransformedEventArgs(new RendererInstanceId(placeholderId, instanceId, SceneEntityType.Placeholder), transformation)));
    }

    private void OnPlaceholderTransformationStatusChanged(uint placeholderId, uint instanceId, EltadorAPI.PlaceholderTransformationOperationChange newStatus)
    {
        // Uses the same id construction as OnPlaceholderTransformed, so both placeholder events
        // identify an instance in the same way.
        _ = _uiDispatcher.InvokeAsync(() =>
            PlaceholderTransformationStatusChanged?.Invoke(this, new PlaceholderTransformationStatusChangedEventArgs(new RendererInstanceId(placeholderId, instanceId, SceneEntityType.Placeholder), newStatus)));
    }

    private void OnAreaSelectionStateChanged(bool isActive)
    {
        // Forwards whether an area selection is currently active, unlike SelectedAreaChanged,
        // which carries no data.
        _ = _uiDispatcher.InvokeAsync(() => SelectedAreaStateChanged?.Invoke(this, new SelectedAreaStateChangedEventArgs(isActive)));
    }

    private void OnAreaSelectionChanged()
    {
        _ = _uiDispatcher.InvokeAsync(() => SelectedAreaChanged?.Invoke(this, EventArgs.Empty));
    }
}
