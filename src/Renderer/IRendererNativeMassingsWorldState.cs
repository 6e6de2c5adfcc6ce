using System.Collections.Generic;
using System.ComponentModel;
using Eltador.Renderer;
using Eltador.RendererApi;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Keeps renderer massing models and instances in step with what was sent to the renderer.
/// </summary>
public interface IRendererNativeMassingsWorldState : INotifyPropertyChanged
{
    /// <summary>
    /// Does the current renderer support showing/hiding native massings.
    /// </summary>
    bool IsNativeMassingSupported { get; }

    /// <summary>
    /// Tells Renderer whether the native massings should be visible.
    /// </summary>
    bool AreMassingsHidden { get; set; }

    /// <summary>
    /// Triggered when renderer events happened regarding native massings, such as click and hover interactions.
    /// </summary>
    event EventHandler<EntityMouseInteractionEventArgs>? RendererMouseEvent;

    /// <summary>
    /// Adds the modelId to current world and models dictionaries.
    /// </summary>
    void AddModel(RendererWorldUpdater.ConfiguredModelDefinition configuredModelDefinition, SentModel model);

    /// <summary>
    /// Gets the sent model from current world if it could be found and returns true, if not, returns false.
    /// </summary>
    /// <param name="model">The sent model setup by the alignment idx and model category in <paramref name="configuredModelDefinition"/></param>
    bool TryGetModel(RendererWorldUpdater.ConfiguredModelDefinition configuredModelDefinition, out SentModel model);

    /// <summary>
    /// Instances refer to models added earlier; clearing instances leaves models in place until
    /// removed.
    /// </summary>
    void AddInstance(RendererInstanceId instanceId, ModelInstanceParams instanceParams);

    void RemoveInstance(RendererInstanceId instanceId);

    void ClearAllInstances();

    void ClearAllModels();

    /// <summary>
    /// Models no longer referenced by any instance; RemoveUnusedModels is expected to drop these.
    /// </summary>
    IEnumerable<int> GetUnusedModelIds();

    void RemoveUnusedModels();

    /// <summary>
    /// This method should reset the entire massings state, including massings visibility.
    /// </summary>
    void ResetRendererState();

    /// <summary>
    /// Directly change the rules and applies the material of how the massings should look like in the 3D View (Overriden materials are ignored while in conversation or in minimal mode).
    /// </summary>
    IVisualEffect? MassEffect { get; set; }
}
