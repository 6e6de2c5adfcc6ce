/*
 * Maps scene materials to paper-model variants and caches one variant per material in a
 * thread-safe dictionary. Each variant keeps the source's texture and material data but sets the
 * white-mode flag. A null material maps to a shared default variant.
 */
using System.Collections.Concurrent;
using Eltador.RendererApi;
using Eltador.SceneModel;

namespace Eltador.ViewModels.PaperModel
{
    public class PaperModelMaterialProvider
    {
        /// <summary>
        /// Material is a record, so keys compare by value: materials with equal members share one
        /// cached variant.
        /// </summary>
        private readonly ConcurrentDictionary<Material, PaperModelMaterial> _materialLookup = new();

        public PaperModelMaterial GetPaperModelMaterialFor(Material? material)
        {
            if (material is null)
            {
                return DefaultMaterial;
            }

            return _materialLookup.GetOrAdd(material, CreateMaterial);
        }

        private static PaperModelMaterial CreateMaterial(Material? material)
        {
            return new PaperModelMaterial
            {
                Source = material,
                Name = $"Paper model - {material?.Name ?? "Default material"}",
                MaterialData = (material?.MaterialData ?? MaterialParameter.Default) with {isWhiteModeMaterial = true},
                TextureData = material?.TextureData ?? TextureParams.Default
            };
        }

        public static readonly PaperModelMaterial DefaultMaterial = CreateMaterial(null);
    }

    public record PaperModelMaterial : Material
    {
        public Material? Source { get; init; }
    }
}
