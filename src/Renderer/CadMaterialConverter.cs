/*
 * Turns a CAD material into an ExportedMaterial by asking a creator from the injected factory to
 * accumulate settings and then build the result. Materials that are already exported pass through
 * unchanged. For each recognised kind, the material type is set first and the albedo is applied
 * before height, reflection and transparency, because the creator reads the material type and the
 * diffuse texture transformation while applying later settings. Texture conversion failures either
 * go into the caller's warning collection or, when no collection is given, propagate as
 * exceptions.
 */
using Eltador.Cad.Materials;
using Eltador.Materials;

namespace Eltador.ViewModels.Renderer;

public class CadMaterialConverter {
    public CadMaterialConverter(Func<IExportMaterialCreator> exportMaterialCreatorFactory) {
        _exportMaterialCreatorFactory = exportMaterialCreatorFactory;
    }

    /// <summary>
    /// Always passes a non-null list, so texture conversion failures are collected instead of
    /// thrown; warnings is an empty array when nothing failed.
    /// </summary>
    public ExportedMaterial Convert(Material material, out Exception[] warnings) {
        var exceptions = new List<Exception>();
        var exportedMaterial = Convert(material, exceptions);
        warnings = exceptions.ToArray();

        return exportedMaterial;
    }

    /// <summary>
    /// With warnings left null, an exception from any texture conversion escapes from this method
    /// and no material is returned.
    /// </summary>
    public ExportedMaterial Convert(Material material, ICollection<Exception> warnings = null) {
        // Returned as is: no creator is requested, no name is applied and warnings is not touched.
        if (material is ExportedMaterial exportedMaterial) {
            return exportedMaterial;
        }

        // The factory is called on every conversion that gets past the check above, and the
        // creator's state is built up by the calls below.
        var exportMaterialCreator = _exportMaterialCreatorFactory();
        // These checks are separate ifs, not else-ifs, so a material that is an instance of
        // several of these types runs every matching block in source order; later blocks overwrite
        // fields set by earlier ones.
        if (material is DefaultMaterial defaultMaterial) {
            exportMaterialCreator.ApplyAlbedoSettings(defaultMaterial.Albedo, warnings);
            exportMaterialCreator.ApplyFullReflectionSettings(defaultMaterial.Reflection, warnings);
            exportMaterialCreator.ApplyHeightSettings(defaultMaterial.Height, warnings);
            exportMaterialCreator.ApplyTransparencySettings(defaultMaterial.Transparency, warnings);
        }

        // SetTypeTo comes before the albedo because ApplyAlbedoSettings checks the current
        // material type; the straw settings fill the grass parameters that SetTypeToGrass has just
        // reset.
        if (material is GrassMaterial grassMaterial) {
            exportMaterialCreator.SetTypeToGrass();
            exportMaterialCreator.ApplyAlbedoSettings(grassMaterial.Albedo, warnings);
            exportMaterialCreator.ApplyBasicReflectionSettings(grassMaterial.Reflection, warnings);
            exportMaterialCreator.ApplyHeightSettings(grassMaterial.Height, warnings);
            exportMaterialCreator.ApplyStrawSettings(grassMaterial.Straw);
        }

        // Water takes no albedo, height or texture settings; all of its values come through
        // ApplyWaterSettings.
        if (material is WaterMaterial waterMaterial) {
            exportMaterialCreator.SetTypeToWater();
            exportMaterialCreator.ApplyWaterSettings(waterMaterial);
        }

        if (material is FoliageMaterial foliageMaterial) {
            exportMaterialCreator.SetTypeToFoliage();
            exportMaterialCreator.ApplyAlbedoSettings(foliageMaterial.Albedo, warnings);
            exportMaterialCreator.ApplyHeightSettings(foliageMaterial.Height, warnings);
            exportMaterialCreator.ApplyBasicReflectionSettings(foliageMaterial.Reflection, warnings);
            exportMaterialCreator.ApplyMaskTextureTransparencySettings(foliageMaterial.Transparency, warnings);
        }

        if (material is ClearcoatMaterial clearcoatMaterial) {
            exportMaterialCreator.SetTypeToClearcoat();
            exportMaterialCreator.ApplyAlbedoSettings(clearcoatMaterial.Albedo, warnings);
            exportMaterialCreator.ApplyHeightSettings(clearcoatMaterial.Height, warnings);
            exportMaterialCreator.ApplyFullReflectionSettings(clearcoatMaterial.Reflection, warnings);
        }

        if (material is CarpetMaterial carpetMaterial) {
            exportMaterialCreator.SetTypeToCarpet();
            exportMaterialCreator.ApplyAlbedoSettings(carpetMaterial.Albedo, warnings);
            exportMaterialCreator.ApplyBasicReflectionSettings(carpetMaterial.Reflection, warnings);
            exportMaterialCreator.ApplyHeightSettings(carpetMaterial.Height, warnings);
            exportMaterialCreator.ApplyStrawSettings(carpetMaterial.Straw);
        }

        // No SetTypeTo call here, so the material type stays at the creator's starting value and
        // only the emissive settings mark this material apart.
        if (material is SelfIlluminatedMaterial selfIlluminatedMaterial) {
            exportMaterialCreator.ApplyAlbedoSettings(selfIlluminatedMaterial.Albedo, warnings);
            exportMaterialCreator.ApplyHeightSettings(selfIlluminatedMaterial.Height, warnings);
            exportMaterialCreator.ApplyMaskTextureTransparencySettings(selfIlluminatedMaterial.Transparency, warnings);
            exportMaterialCreator.ApplyBasicReflectionSettings(selfIlluminatedMaterial.Reflection, warnings);
            exportMaterialCreator.ApplyIlluminationSettings(selfIlluminatedMaterial.Illumination);
        }

        // The type is set to glass before the albedo so that an explicit tint colour on a texture
        // albedo is also written as the diffuse colour.
        if (material is GlassMaterial glassMaterial) {
            exportMaterialCreator.SetTypeToGlass();
            exportMaterialCreator.ApplyAlbedoSettings(glassMaterial.Albedo, warnings);
            exportMaterialCreator.ApplyHeightSettings(glassMaterial.Height, warnings);
            exportMaterialCreator.ApplyBasicReflectionSettings(glassMaterial.Reflection, warnings);
            exportMaterialCreator.ApplyTransparencySettings(glassMaterial.Transparency, warnings);
        }

        // The name is applied last for every path. A material matching none of the types above
        // still yields a named material with default parameters.
        exportMaterialCreator.SetName(material.Name);

        return exportMaterialCreator.CreateExportMaterial();
    }

    /// <summary>
    /// Supplies the creator used by each conversion that builds a new material.
    /// </summary>
    private readonly Func<IExportMaterialCreator> _exportMaterialCreatorFactory;
}
