// Stand-in for the CAD host program's asset integration: links submeshes that share a customizable material.
using Eltador.FileFormats.AssetFormat;

namespace Eltador.Cad.Assets;

/// <summary>
/// Within each variant, every submesh that uses the same material as an earlier submesh with a
/// material customization is linked to that submesh, so customizing the material changes all of
/// them together ("bundles").
/// </summary>
public static class AssetCustomizationLinker
{
    /// <summary>Refers to the submesh whose (customized) material this submesh takes.</summary>
    public sealed class LinkMaterialCustomization : AssetMaterialCustomization
    {
        public int MeshIndex { get; set; }
        public int SubmeshIndex { get; set; }
    }

    /// <summary>Adds the links to the asset definition (in place) and returns it.</summary>
    public static Asset CreateLinkCustomizations(Asset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);

        foreach (AssetVariant variant in asset.Variants)
        {
            // First pass: the first submesh with a customization is the source of its material.
            var sources = new Dictionary<int, (int MeshIndex, int SubmeshIndex)>();
            for (int meshIndex = 0; meshIndex < variant.Meshes.Length; meshIndex++)
            {
                AssetSubMesh[] subMeshes = variant.Meshes[meshIndex].SubMeshes;
                for (int submeshIndex = 0; submeshIndex < subMeshes.Length; submeshIndex++)
                {
                    AssetSubMesh subMesh = subMeshes[submeshIndex];
                    if (subMesh.MaterialCustomization is not null and not LinkMaterialCustomization)
                        sources.TryAdd(subMesh.MaterialIndex, (meshIndex, submeshIndex));
                }
            }

            // Second pass: every other submesh with that material follows the source.
            for (int meshIndex = 0; meshIndex < variant.Meshes.Length; meshIndex++)
            {
                AssetSubMesh[] subMeshes = variant.Meshes[meshIndex].SubMeshes;
                for (int submeshIndex = 0; submeshIndex < subMeshes.Length; submeshIndex++)
                {
                    AssetSubMesh subMesh = subMeshes[submeshIndex];
                    if (sources.TryGetValue(subMesh.MaterialIndex, out var source)
                        && (source.MeshIndex, source.SubmeshIndex) != (meshIndex, submeshIndex))
                    {
                        subMesh.MaterialCustomization = new LinkMaterialCustomization
                        {
                            MeshIndex = source.MeshIndex,
                            SubmeshIndex = source.SubmeshIndex,
                        };
                    }
                }
            }
        }

        return asset;
    }
}
