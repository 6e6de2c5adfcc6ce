// Stand-in for the CAD host program: the assets (placed content) of a design and their placement.
using Eltador.Cad.Documents;
using GlmSharp;

namespace Eltador.Cad.Assets;

/// <summary>Which transformations the host allows on placed assets (moving is always allowed).</summary>
public sealed record TransformationCapabilities
{
    /// <summary>Scaling by one factor on all axes.</summary>
    public bool UniformScaling { get; init; }
    /// <summary>Any matrix: free rotation about every axis, tilt and non-uniform scale.</summary>
    public bool ArbitraryMatrix { get; init; }
}

/// <summary>An asset as the host places it: a proxy outline mesh plus its id.</summary>
public record PlaceableAsset
{
    public AssetSourceType AssetSource { get; init; }
    public Guid Id { get; init; }
    public string? Name { get; init; }
    public vec3[] Points { get; init; } = Array.Empty<vec3>();
    public int[] TriangleIndices { get; init; } = Array.Empty<int>();
}

/// <summary>Reference to an asset by source and id.</summary>
public sealed record AssetReference(AssetSourceType AssetSource, Guid Id);

/// <summary>A (Revit) family of a document.</summary>
public record Family(ICadDocument Document, string Name, string Id);

/// <summary>A family and the asset linked to it, if any.</summary>
public record FamilyWithLinkedAsset(Family Family, AssetReference? LinkedAsset);

/// <summary>Outcome of a placement; the UI goes back to the asset library when the host asks for it.</summary>
public record AssetPlacementResult(bool HasFailed, string? ErrorMessage, bool ShouldReturnToAssetLibrary = true)
{
    public static AssetPlacementResult Success { get; } = new(false, null);
    public static AssetPlacementResult Failure(string errorMessage) => new(true, errorMessage);
}

/// <summary>One way the host can place an asset (e.g. on a face, by two points).</summary>
public interface IAssetPlacementStrategy
{
    string PlacementMode { get; }
    string DisplayName { get; }
    Task<AssetPlacementResult> PlaceAssetAsync(PlaceableAsset asset, string? parametricOptionsData);
}

public class AssetPlacedEventArgs(Guid assetId, AssetSourceType assetSource, IAssetPlacementStrategy strategy) : EventArgs
{
    public Guid AssetId { get; } = assetId;
    public AssetSourceType AssetSource { get; } = assetSource;
    public IAssetPlacementStrategy Strategy { get; } = strategy;
}

public interface ICadAssets
{
    event EventHandler<AssetPlacedEventArgs> AssetPlaced;
    TransformationCapabilities AssetTransformationCapabilities { get; }
    IReadOnlyList<IAssetPlacementStrategy> PlacementStrategies { get; }
    Task<IReadOnlyList<FamilyWithLinkedAsset>> GetFamiliesAsync(ICadDocument document);
    Task LinkFamilyToAssetAsync(Family family, AssetReference? asset);
}

/// <summary>An operation on the placed assets, run by <c>ICadRenderingSession.ExecuteAssetOperationsAsync</c>.</summary>
public interface ICadAssetOperation
{
}

public record CreateOperation : ICadAssetOperation
{
    public PlaceableAsset Asset { get; init; } = null!;
    public dmat4 Transformation { get; init; } = dmat4.Identity;
    public string? ParametricOptionsData { get; init; }
}

public record DeleteOperation : ICadAssetOperation
{
    public FlatWorld.FlatWorldContentInstanceId AssetInstanceId { get; init; }
}

public record ModifyOperation : ICadAssetOperation
{
    public FlatWorld.FlatWorldContentInstanceId AssetInstanceId { get; init; }
    public dmat4 Transformation { get; init; } = dmat4.Identity;
    public string? ParametricOptionsData { get; init; }
}

/// <summary>Outcome of one asset operation; a create gives the id of the new instance.</summary>
public record AssetOperationResult(bool WasSuccessful, Exception? Error, FlatWorld.FlatWorldContentInstanceId? CreatedInstanceId = null)
{
    public static AssetOperationResult Failed(string error) => new(false, new InvalidOperationException(error));
}
