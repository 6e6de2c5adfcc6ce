/*
 * Converts view-model asset operations into CAD asset operations and runs them as one batch
 * through the current rendering session. It first requires a session and checks that the document
 * is the one shown in the viewport. Operations are converted in order, and a create for an item
 * that already has a CAD id is sent as a delete plus a create. After the batch, one result is
 * pruned per such pair, so the returned list lines up with the input operations.
 */
namespace Eltador.ViewModels.Assets;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.Cad.Documents;
using Eltador.ExtensionMethods;
using Eltador.SceneModel;
using Eltador.Integration;
using System;

#pragma warning disable SA1629 // Documentation text should end with a period

public class AssetModificator : IAssetModificator
{
    private readonly ICadAssets _cadAssets;
    private readonly TryGetRenderingSession _renderingSessionProvider;
    private readonly IViewportContextProvider _viewportContextProvider;


    public AssetModificator(ICadAssets cadAssets, TryGetRenderingSession renderingSessionProvider, IViewportContextProvider viewportContextProvider)
    {
        _cadAssets = cadAssets;
        _renderingSessionProvider = renderingSessionProvider;
        _viewportContextProvider = viewportContextProvider;
    }


    public TransformationCapabilities AssetTransformationCapabilities => _cadAssets.AssetTransformationCapabilities;


    public async Task<IReadOnlyList<AssetOperationResult>> ExecuteAssetOperationsAsync(ICadDocument document, IProgress<int> progress, IList<IAssetOperation> operations)
    {
        var session = _renderingSessionProvider()
            ?? throw new InvalidOperationException("Could not acquire a rendering session.");

        // Interface operands compare by reference, and a missing viewport context also counts as a
        // mismatch.
        if (document != _viewportContextProvider.Context?.Document)
        {
            throw new ArgumentException($"Document {document.Name} is not the rendered document", nameof(document));
        }

        var assetOperations = new List<ICadAssetOperation>(operations.Count);

        foreach (var operation in operations)
        {
            switch (operation)
            {
                case CreateOperation createOperation:
                    // Sending a delete first makes an item that already exists in the CAD be
                    // replaced rather than duplicated.
                    if (createOperation.Item.CadId is { } existingCreateCadId)
                    {
                        assetOperations.Add(new Cad.Assets.DeleteOperation
                        {
                            AssetInstanceId = existingCreateCadId
                        });
                    }

                    // Static data is fetched one create at a time and used only to name the placed
                    // asset.
                    var staticData = await createOperation.Item.AssetsLayer.GetStaticDataAsync(createOperation.Item.VariantId, createOperation.Item.Source);

                    assetOperations.Add(ConvertCreateOperation(createOperation, staticData));
                    break;

                case DeleteOperation deleteOperation:
                    assetOperations.Add(new Cad.Assets.DeleteOperation
                    {
                        AssetInstanceId = deleteOperation.Item.CadId ?? throw GetNullCadIdException("delete"),
                    });
                    break;

                case TransformOperation modifyOperation:
                    assetOperations.Add(new Cad.Assets.ModifyOperation
                    {
                        AssetInstanceId = modifyOperation.Item.CadId ?? throw GetNullCadIdException("modify"),
                        Transformation = modifyOperation.Item.WorldTransform.ToDoubleMat4(),
                        ParametricOptionsData = modifyOperation.Item.Customizations.Serialized
                    });
                    break;

                default:
                    // Any other operation type aborts the whole batch before anything reaches the
                    // session.
                    throw new NotSupportedException();
            }
        }

        var results = (await session.ExecuteAssetOperationsAsync(progress, assetOperations.ToArray())).ToList();

        // Prune failed creates if the item has an existing CAD ID.
        for (int i = 0; i < operations.Count; i++)
        {
            if (operations[i] is CreateOperation createOperation
                && createOperation.Item is { } modifiedItem
                && modifiedItem.CadId is not null)
            {
                var isCreate = results[i].WasSuccessful;
                // Earlier pairs are already pruned, so results[i] is this pair's delete. If the
                // delete succeeded its result is dropped and the create's result is kept;
                // otherwise the failed delete's result is kept. For example, operations [create
                // with CAD id, transform] send [delete, create, modify], and a successful delete
                // removes index 0, leaving [create, modify].
                results.RemoveAt(isCreate ? i : i + 1);
            }
        }

        return results;
    }


    /// <summary>
    /// Merges all placeholder meshes into one point list, applying each mesh's own transform unless
    /// it is the identity, and one index list offset to match.
    /// </summary>
    private static Cad.Assets.CreateOperation ConvertCreateOperation(CreateOperation createOperation, IAssetStaticData staticData)
    {
        return new()
        {
            Asset = new PlaceableAsset
            {
                AssetSource = createOperation.Item.Source,
                Id = createOperation.Item.VariantId,
                Name = staticData.GetName(createOperation.Item.VariantId),
                Points =
                    [.. createOperation.Placeholder.Meshes.SelectMany(static mesh => mesh.Transform != GlmSharp.mat4.Identity
                        ? mesh.Vertices.Select(v => (GlmSharp.vec3)(mesh.Transform * new GlmSharp.vec4(v, 1f)))
                        : mesh.Vertices)],
                TriangleIndices =
                    [..createOperation.Placeholder.Meshes.Aggregate(
                        (Indices: new List<int>(), VertexCount: 0),
                        static (acc, mesh) =>
                        {
                            // Indices are offset by the count of vertices added so far. For
                            // example, with a first mesh of 4 vertices, a second mesh's index 0
                            // becomes 4.
                            acc.Indices.AddRange(mesh.Indices.Select(i => i + acc.VertexCount).ToArray());
                            return (acc.Indices, acc.VertexCount + mesh.Vertices.Count());
                        }).Indices.ToArray()],
                },
            Transformation = createOperation.Item.WorldTransform.ToDoubleMat4(),
            ParametricOptionsData = createOperation.Item.Customizations.Serialized,
        };
    }


    /// <summary>
    /// Thrown when a delete or modify targets an item that has no CAD id.
    /// </summary>
    private static InvalidOperationException GetNullCadIdException(string verb) =>
        new($"Cannot {verb} an asset that isn't in the Cad yet.");
}
