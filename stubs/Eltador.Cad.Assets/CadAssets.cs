// Stand-in for the CAD host program: placing assets into the active document and linking families to assets.
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;
using GlmSharp;

namespace Eltador.Cad.Assets;

/// <summary>
/// Places assets into the active document's world (kept by <see cref="CadRenderingSync"/>) and keeps
/// the family-to-asset links of each document in memory.
/// </summary>
public class CadAssets : ICadAssets
{
    private readonly ICadDocuments _documents;
    private readonly CadRenderingSync _renderingSync;
    private readonly object _lock = new();
    private readonly Dictionary<ICadDocument, Dictionary<string, FamilyWithLinkedAsset>> _families = new(ReferenceEqualityComparer.Instance);

    public CadAssets(ICadDocuments documents, CadRenderingSync renderingSync)
    {
        _documents = documents;
        _renderingSync = renderingSync;
        PlacementStrategies =
        [
            new PlacementStrategy(this, "Origin", "At the origin", dmat4.Identity),
            new PlacementStrategy(this, "FirstFloor", "On the first floor (3 m up)", dmat4.Translate(0, 0, 3)),
        ];
    }

    public event EventHandler<AssetPlacedEventArgs>? AssetPlaced;

    public TransformationCapabilities AssetTransformationCapabilities { get; set; } = new() { UniformScaling = true };

    public IReadOnlyList<IAssetPlacementStrategy> PlacementStrategies { get; }

    /// <summary>Adds a (Revit) family to a document (what a user does in the CAD program).</summary>
    public Family AddFamily(ICadDocument document, string name)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_lock)
        {
            if (!_families.TryGetValue(document, out var families))
                _families[document] = families = new Dictionary<string, FamilyWithLinkedAsset>();
            var family = new Family(document, name, $"{families.Count + 1}");
            families[family.Id] = new FamilyWithLinkedAsset(family, null);
            return family;
        }
    }

    public Task<IReadOnlyList<FamilyWithLinkedAsset>> GetFamiliesAsync(ICadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_lock)
        {
            IReadOnlyList<FamilyWithLinkedAsset> result = _families.TryGetValue(document, out var families)
                ? families.Values.ToArray()
                : Array.Empty<FamilyWithLinkedAsset>();
            return Task.FromResult(result);
        }
    }

    public Task LinkFamilyToAssetAsync(Family family, AssetReference? asset)
    {
        ArgumentNullException.ThrowIfNull(family);
        lock (_lock)
        {
            if (!_families.TryGetValue(family.Document, out var families) || !families.ContainsKey(family.Id))
                throw new ArgumentException($"The family '{family.Name}' is not part of its document.", nameof(family));
            families[family.Id] = new FamilyWithLinkedAsset(family, asset);
        }
        return Task.CompletedTask;
    }

    private async Task<AssetPlacementResult> PlaceAsync(PlacementStrategy strategy, PlaceableAsset asset, string? parametricOptionsData)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (_documents.ActiveDocument is not { } document || !document.IsValid())
            return AssetPlacementResult.Failure("No document is open.");
        if (asset.Id == Guid.Empty)
            return AssetPlacementResult.Failure("The asset has no id.");

        IReadOnlyList<AssetOperationResult> results = await _renderingSync.ExecuteAssetOperationsAsync(document, null,
            new CreateOperation { Asset = asset, Transformation = strategy.Transformation, ParametricOptionsData = parametricOptionsData })
            .ConfigureAwait(false);
        if (!results[0].WasSuccessful)
            return AssetPlacementResult.Failure(results[0].Error?.Message ?? "The asset could not be placed.");

        AssetPlaced?.Invoke(this, new AssetPlacedEventArgs(asset.Id, asset.AssetSource, strategy));
        return AssetPlacementResult.Success;
    }

    private sealed class PlacementStrategy(CadAssets owner, string placementMode, string displayName, dmat4 transformation) : IAssetPlacementStrategy
    {
        public string PlacementMode { get; } = placementMode;
        public string DisplayName { get; } = displayName;
        public dmat4 Transformation { get; } = transformation;

        public Task<AssetPlacementResult> PlaceAssetAsync(PlaceableAsset asset, string? parametricOptionsData) =>
            owner.PlaceAsync(this, asset, parametricOptionsData);
    }
}
