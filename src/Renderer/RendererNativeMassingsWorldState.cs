/*
 * Tracks massing models and their placed instances for one renderer instance, mirroring each shown
 * instance into a single entity group so mouse events on it can be raised as RendererMouseEvent.
 * The renderer's started event creates that group and registers the mouse callback. Its stopped
 * event resets hiding and effects, disposes the callback context and empties both dictionaries.
 * AddInstance and RemoveInstance keep the instance dictionary and the group in step, and toggling
 * AreMassingsHidden removes or re-adds every tracked instance in the world inside one update
 * batch. Models that no tracked instance uses can be listed or dropped.
 */
using Eltador.Cad;
using Eltador.ExtensionMethods;
using Eltador.Renderer;
using Eltador.RendererApi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using EltadorApi = Eltador.RendererApi.EltadorAPI;

namespace Eltador.ViewModels.Renderer
{
    public class RendererNativeMassingsWorldState : ObservableObject, IRendererNativeMassingsWorldState
    {
        private const int EntityGroupId = (int)EntityGroupIds.NativeMassings;     // ID for native massing and visual effect visibility

        private readonly IEltadorInstance _instance;

        public event EventHandler<EntityMouseInteractionEventArgs> RendererMouseEvent;

        /// <summary>
        /// Returned when the mouse callback is registered on start and disposed on stop.
        /// </summary>
        private IDisposable _geometryInteractionContext;

        private bool _areMassingsHidden;
        public bool AreMassingsHidden
        {
            get => _areMassingsHidden;
            set
            {
                // SetProperty returns false for an unchanged value, so repeated sets do no
                // renderer work.
                if (!SetProperty(ref _areMassingsHidden, value))
                    return;

                // The flag is stored before the APIs are checked; without both APIs no instance is
                // touched.
                using var apiScope = _instance.BeginApiScope();
                if (!apiScope.TryGetEntityGroupApi(out var entityGroupApi) ||
                    !apiScope.TryGetWorldApi(out var worldApi))
                    return;

                // Batches all instance changes; the finally block makes UpdateWorld and
                // EndUpdateWorld run even if an add or removal throws.
                worldApi.BeginUpdateWorld();
                try
                {
                    // force reset of visual effects
                    MassEffect = null;

                    // The dictionary is kept in both directions, so its stored ModelInstanceParams
                    // let a hidden instance be re-added with the same placement.
                    foreach (var massingInstance in _massingGeometryInstances)
                    {
                        if (value)
                        {
                            entityGroupApi.RemoveModelInstanceFromEntityGroup(
                                EntityGroupId,
                                massingInstance.Key.ModelId,
                                massingInstance.Key.InstanceId);
                            worldApi.RemoveModelInstance((int)massingInstance.Key.ModelId, (int)massingInstance.Key.InstanceId);
                        }
                        else
                        {
                            // A local copy is needed because AddModelInstance takes the params by
                            // ref.
                            var instanceParams = massingInstance.Value;
                            worldApi.AddModelInstance(
                                (int)massingInstance.Key.ModelId,
                                (int)massingInstance.Key.InstanceId,
                                ref instanceParams);

                            entityGroupApi.AddModelInstanceToEntityGroup(
                                EntityGroupId,
                                massingInstance.Key.ModelId,
                                massingInstance.Key.InstanceId);
                        }
                    }
                }
                finally
                {
                    worldApi.UpdateWorld(null);
                    worldApi.EndUpdateWorld();
                }
            }
        }

        public bool IsNativeMassingSupported { get; private set; }


        private IVisualEffect _massEffect;
        public IVisualEffect MassEffect
        {
            get => _massEffect;
            set
            {
                if (!SetProperty(ref _massEffect, value))
                    return;

                using var apiScope = _instance.BeginApiScope();
                if (!apiScope.TryGetInteractionApi(out var interactionApi))
                    return;

                // Applies the effect, or null to clear it, to every tracked instance key.
                interactionApi.SetVisualEffects(_massingGeometryInstances.Keys, value);
            }
        }

        private readonly ConcurrentDictionary<RendererWorldUpdater.ConfiguredModelDefinition, SentModel> _sentMassingModels = new();

        private readonly ConcurrentDictionary<RendererInstanceId, ModelInstanceParams> _massingGeometryInstances = new();

        public RendererNativeMassingsWorldState(IEltadorInstance instance, ICadEnvironment hostVersionReader)
        {
            _instance = instance;

            // Weak handlers let this object be collected without unsubscribing from the instance.
            _instance.AddStartedWeakEventHandler(OnEltadorStarted, this);
            _instance.AddStoppedWeakEventHandler(OnEltadorStopped, this);
            // Resolved while the renderer already runs, the started event has passed: set up as it would.
            if (_instance.IsRunning)
                OnEltadorStarted(_instance, EventArgs.Empty);

            var host = hostVersionReader.HostCad;
            // Only these four hosts set IsNativeMassingSupported; any other host leaves it false.
            if (host == HostCad.Revit || host == HostCad.SystemicREVIT || host == HostCad.VRED || host == HostCad.Inventor)
                IsNativeMassingSupported = true;
        }

        private void OnEltadorStarted(object sender, EventArgs e)
        {
            WithEntityGroupApi(api => api.CreateEntityGroup(EntityGroupId));

            using var apiScope = _instance.BeginApiScope();
            if (apiScope.TryGetInteractionApi(out var interactionApi))
            {
                interactionApi.SetOnEntityInteractionCallback(
                    SceneEntityType.Model, EntityGroupId, uint.MaxValue, OnNativeMassingMouseInteraction, out _geometryInteractionContext);
            }
        }

        private void OnNativeMassingMouseInteraction(
            SceneEntityType entityType, uint modelId, uint instanceId, EntityInteractionEventKind action, ref EltadorApi.EntityMouseInteractionParams interactionParams)
        {
            // Only hover events pass the interaction params on; every other kind gets default
            // params.
            var interactionParamsNoPointer = action == EntityInteractionEventKind.Hover
                ? interactionParams
                : default;

            RendererMouseEvent?.Invoke(this, new EntityMouseInteractionEventArgs(
                new RendererInstanceId(modelId, instanceId, entityType), action, interactionParamsNoPointer));
        }

        private void OnEltadorStopped(object sender, EventArgs e)
        {
            // Resetting runs before clearing because showing massings re-adds instances from the
            // dictionary; cleared first, nothing would be restored.
            ResetRendererState();

            _geometryInteractionContext.Dispose();

            ClearAllInstances();
            ClearAllModels();
        }


        public void AddModel(RendererWorldUpdater.ConfiguredModelDefinition configuredModelDefinition, SentModel model)
        {
            _sentMassingModels[configuredModelDefinition] = model;
        }

        public bool TryGetModel(RendererWorldUpdater.ConfiguredModelDefinition configuredModelDefinition, out SentModel model)
        {
            return _sentMassingModels.TryGetValue(configuredModelDefinition, out model);
        }


        public void AddInstance(RendererInstanceId instanceId, ModelInstanceParams instanceParams)
        {
            // TryAdd returns false for a duplicate id, so a repeat add changes nothing; while
            // hidden, the instance is only stored and joins the group when shown.
            if (_massingGeometryInstances.TryAdd(instanceId, instanceParams) && !AreMassingsHidden)
            {
                WithEntityGroupApi(api => api.AddModelInstanceToEntityGroup(EntityGroupId, instanceId.ModelId, instanceId.InstanceId));
            }
        }


        public void RemoveInstance(RendererInstanceId instanceId)
        {
            if (_massingGeometryInstances.TryRemove(instanceId, out _))
            {
                WithEntityGroupApi(api => api.RemoveModelInstanceFromEntityGroup(EntityGroupId, instanceId.ModelId, instanceId.InstanceId));
            }
        }


        public void ClearAllInstances()
        {
            _massingGeometryInstances.Clear();

            // Removing and recreating the group empties it in one step; when the renderer is
            // stopped only the dictionary is cleared.
            if (_instance.IsRunning)
            {
                WithEntityGroupApi(api => api.RemoveEntityGroup(EntityGroupId));
                WithEntityGroupApi(api => api.CreateEntityGroup(EntityGroupId));
            }
        }

        public void ClearAllModels()
        {
            _sentMassingModels.Clear();
        }

        /// <summary>
        /// Runs one entity group call in its own API scope and throws unless it returns OK; if the
        /// API is unavailable rc stays ObjectNotFound, so that case throws too.
        /// </summary>
        private void WithEntityGroupApi(Func<IEltadorEntityGroupApi, EltadorResult> method)
        {
            var rc = EltadorResult.ObjectNotFound;
            using (var apiScope = _instance.BeginApiScope())
            {
                if (apiScope.TryGetEntityGroupApi(out var api))
                {
                    rc = method(api);
                }

                if (rc != EltadorResult.OK)
                {
                    throw new EltadorRendererException(rc, "Could not apply changes to the asset entity group.");
                }
            }
        }

        public void ResetRendererState()
        {
            // Showing first re-adds any hidden instances; the hidden setter already clears
            // MassEffect, and this line clears it when nothing was hidden.
            AreMassingsHidden = false;
            MassEffect = null;
        }


        public IEnumerable<int> GetUnusedModelIds()
        {
            // ToList takes a snapshot, so the returned ids don't follow later dictionary changes.
            return GetUnusedModels().Select(m => m.Value.ModelId).ToList();
        }


        public void RemoveUnusedModels()
        {
            GetUnusedModels().Select(m => m.Key).ForEach(key =>
            {
                // TryRemove ignores a key that is already gone.
                _sentMassingModels.TryRemove(key, out _);
            });
        }

        private IEnumerable<KeyValuePair<RendererWorldUpdater.ConfiguredModelDefinition, SentModel>> GetUnusedModels()
        {
            // A model is unused when no tracked instance has its ModelId; with models 3 and 5 and
            // instances only of model 3, model 5 is returned.
            return _sentMassingModels.Where(m => !_massingGeometryInstances.Any(i => (int)i.Key.ModelId == m.Value.ModelId));
        }
    }
}
