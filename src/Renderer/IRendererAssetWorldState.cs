/*
 * Declares the records of what was sent to one renderer, in three groups: asset models and their
 * instances, replacement models and their instances, and placeholder models with their instances.
 * The implementation RendererAssetWorldState keys every instance by model id and instance id and
 * guards all its maps with one lock.
 */
using Eltador.Cad.Assets;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.ViewModels.RendererAssetLibrary;
using GlmSharp;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// The asset models, asset instances and placeholders that are currently in the renderer.
/// </summary>
public interface IRendererAssetWorldState
{
    IEnumerable<AssetModelKey> GetSentAssetsIdsForSourceType(AssetSourceType source);
    bool TryGetModel(AssetModelKey key, out SentAssetModel model);
    bool TryGetModels(Guid variantId, AssetSourceType source, out ICollection<SentAssetModel> models);
    void AddModel(SentAssetModel model);
    void RemoveUnusedModels();
    void ClearAllModels();
    void UnpinAllModels();

    void AddAssetInstance(SentModelInstance instance, dmat4 transformation, bool isReadonly);
    /// <summary>
    /// Looks up regular asset instances first, then replacement instances, and returns only the
    /// instance and its transformation.
    /// </summary>
    bool TryGetAssetInstance(RendererInstanceId instanceId, out (SentModelInstance Instance, dmat4 Transformation) assetInstance);
    bool IsAssetInstanceReadOnly(RendererInstanceId instanceId);
    void RemoveAssetInstance(RendererInstanceId instanceId);
    void ClearAllAssetInstances();
    /// <summary>
    /// Returns Guid.Empty when neither an asset instance nor a placeholder model matches the id.
    /// </summary>
    Guid GetVariantId(RendererInstanceId instanceId);

    void AddRpcReplacementModel(SentModel model);
    void RemoveRpcReplacementModel(int modelId);
    void AddRpcReplacementAssetInstance(SentModelInstance instance, dmat4 transformation, bool isReadonly);

    bool TryGetPlaceholderModel(AssetModelKey key, out PlaceholderModel placeholderModel);
    bool TryGetPlaceholderModel(RendererInstanceId instanceId, out PlaceholderModel placeholderModel);
    void AddPlaceholderInstance(PlaceholderModel placeholderModel, uint instanceId, PlaceholderTransformation transformation, PlaceholderModelType type);
    /// <summary>
    /// Adds each item the way AddPlaceholderInstance does, all with the same type.
    /// </summary>
    void AddPlaceholderInstances(IEnumerable<(PlaceholderModel Placeholder, uint InstanceId, PlaceholderTransformation Transformation)> instances, PlaceholderModelType type);
    void UpdatePlaceholderInstance(PlaceholderModel placeholderModel, uint instanceId, PlaceholderTransformation transformation);
    void RemovePlaceholderInstance(PlaceholderModel placeholderModel, uint instanceId, PlaceholderModelType type);
    void SetPlaceholderModelType(RendererInstanceId instanceId, PlaceholderModelType type);
    IEnumerable<uint> GetInstanceIds(long modelId, SceneEntityType type);
    void AddPlaceholderModel(AssetModelKey key, PlaceholderModel placeholderModel);
    void ClearAllPlaceholderModels();
    /// <summary>
    /// Throws KeyNotFoundException when no placeholder model has the id.
    /// </summary>
    AssetModelKey GetAssetKeyForPlaceholder(uint modelId);
    bool TryGetPlaceholderTransform(RendererInstanceId instanceId, out dmat4 transformation);

    /// <summary>
    /// The caller disposes the returned scope to end it; with nested scopes, editing lasts until
    /// the outermost scope is disposed.
    /// </summary>
    IDisposable BeginEditingScope();
}
