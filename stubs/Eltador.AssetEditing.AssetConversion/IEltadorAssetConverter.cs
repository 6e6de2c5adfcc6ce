// Replacement for the maker's library Eltador.AssetEditing (asset conversion, not served): turns a glTF file into an asset package.
using System;
using Eltador.FileFormats.AssetFormat.Serialization;

namespace Eltador.AssetEditing.AssetConversion;

public enum CollisionModelHandling
{
    /// <summary>No collision model.</summary>
    None,
    /// <summary>Meshes of the file named "*_phys" form the collision model.</summary>
    FromFile,
    /// <summary>The bounding box of the visible meshes is the collision model.</summary>
    FromBoundingBox,
}

public sealed class EltadorAssetConverterOptions
{
    /// <summary>Merge all meshes that share a material into one.</summary>
    public bool CollapseMeshes { get; init; }
    public Guid AssetPackageId { get; init; }
    public Guid VariantId { get; init; }
    public CollisionModelHandling CollisionModelHandling { get; init; }
}

public interface IEltadorAssetConverter
{
    AssetPackage ConvertToAsset(string gltfPath, EltadorAssetConverterOptions options);
}
