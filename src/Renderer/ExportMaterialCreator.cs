/*
 * Accumulates renderer material parameters and texture slots over a series of Apply and SetTypeTo
 * calls, then packs them with a name into an ExportedMaterial. State starts from
 * DefaultExportedMaterial and TextureParams.Default, and each call overwrites only the fields it
 * touches, so the last write to a field wins. Call order matters: SetTypeToGlass must come before
 * ApplyAlbedoSettings for the glass diffuse tint, and the albedo texture's transformation becomes
 * the default transformation for bump, mask and roughness textures applied afterwards. Every
 * texture goes through one helper that records conversion failures as warnings, or rethrows them
 * when no collection is supplied.
 */
using Eltador.Cad.Materials;
using Eltador.Materials;
using Eltador.RendererApi;
using Eltador.UnitConversion;
using GlmSharp;

namespace Eltador.ViewModels.Renderer;

public class ExportMaterialCreator : IExportMaterialCreator {
    /// <summary>
    /// Codes written into materialType. Carpet has no code of its own and reuses the grass code.
    /// </summary>
    private const ulong MaterialTypeGrass = 1;
    private const ulong MaterialTypeWater = 2;
    private const ulong MaterialTypeFoliage = 3;
    private const ulong MaterialTypeClearcoat = 4;
    private const ulong MaterialTypeGlass = 5;

    private readonly TextureConverter _textureConverter;

    private MaterialParameter _materialParameter;
    private TextureParams _textureParams;
    /// <summary>
    /// Set only by ApplyHeightSettings for unspecified height and passed through to the exported
    /// material; it stays null otherwise.
    /// </summary>
    private double? _upgradedBumpToDisplacementHeight;
    private string _name;

    /// <summary>
    /// Both parameter sets start from defaults, so a material with no settings applied still
    /// exports valid values.
    /// </summary>
    public ExportMaterialCreator(TextureConverter textureConverter) {
        _textureConverter = textureConverter;
        _materialParameter = DefaultExportedMaterial;
        
        _textureParams = TextureParams.Default;
    }

    /// <summary>
    /// Only ExplicitColor values are written; any other colour kind leaves the current diffuse or
    /// tint colour unchanged. A null or unrecognised settings object changes nothing.
    /// </summary>
    public void ApplyAlbedoSettings(AlbedoSettings defaultMaterialAlbedo,
                                    ICollection<Exception> textureWarnings = null) {
        if (defaultMaterialAlbedo is ColorAlbedoSettings colorAlbedoSettings) {
            if (colorAlbedoSettings.Color is ExplicitColor explicitColor) {
                SetDiffuseColor(explicitColor.Color);
            }
        }

        if (defaultMaterialAlbedo is TextureAlbedoSettings textureAlbedoSettings) {
            // The identity transformation is the fallback for the diffuse slot. The resulting
            // slot's transformation is then used as the fallback for every later texture slot.
            _textureParams.DiffuseTexture =
                ConvertTextureOrUseDefaults(textureAlbedoSettings.Texture, mat3.Identity, textureWarnings);
            _materialParameter.imageFade = 1; // if explicitColor w/o texture was applied before, reset fading

            // material type "glass" always uses diffuse tint
            // for all other material types, diffuse tint is actually tint color and diffuse color is manually added afterwards
            if (textureAlbedoSettings.TintColor is ExplicitColor explicitColor) {
                SetTintColor(explicitColor.Color);
                
                // the following is implicit specifically for 'glass'
                if (_materialParameter.materialType == MaterialTypeGlass) {
                    SetDiffuseColor(explicitColor.Color);
                }
            }
        }

        // Separate check, so if this type also matches the texture branch above, its ImageFade
        // replaces the reset to 1. Example: ImageFade 0.25 gives imageFade 0.25f. No texture slot
        // is set here.
        if (defaultMaterialAlbedo is ColoredTextureAlbedoSettings coloredTextureAlbedoSettings) {
            if (coloredTextureAlbedoSettings.Color is ExplicitColor explicitColor) {
                SetDiffuseColor(explicitColor.Color);
            }

            _materialParameter.imageFade = (float) coloredTextureAlbedoSettings.ImageFade;
        }
    }

    /// <summary>
    /// Each recognised kind sets the amount, the bump map kind and the bump slot, using the diffuse
    /// transformation as the fallback. That transformation must already be set by
    /// ApplyAlbedoSettings, or the default one is used. Null or other kinds leave everything
    /// unchanged.
    /// </summary>
    public void ApplyHeightSettings(HeightSettings heightSettings,
                                    ICollection<Exception> textureWarnings = null) {
        if (heightSettings is BumpHeightSettings bumpHeightSettings) {
            _materialParameter.bumpAmount = (float) bumpHeightSettings.Amount;
            _materialParameter.bumpMapKind = BumpMapKind.Noise;
            _textureParams.BumpTexture = ConvertTextureOrUseDefaults(bumpHeightSettings.BumpTexture,
                                                                     _textureParams.DiffuseTexture.Transformation,
                                                                     textureWarnings);
        }

        if (heightSettings is NormalHeightSettings normalHeightSettings) {
            _materialParameter.bumpAmount = (float) normalHeightSettings.Intensity;
            _materialParameter.bumpMapKind = BumpMapKind.Normal;
            _textureParams.BumpTexture = ConvertTextureOrUseDefaults(normalHeightSettings.NormalTexture,
                                                                     _textureParams.DiffuseTexture.Transformation,
                                                                     textureWarnings);
        }

        if (heightSettings is DisplacementHeightSettings displacementHeightSettings) {
            _materialParameter.bumpAmount = (float) displacementHeightSettings.Amount;
            _materialParameter.bumpMapKind = BumpMapKind.Displacement;
            _textureParams.BumpTexture = ConvertTextureOrUseDefaults(displacementHeightSettings.DisplacementTexture,
                                                                     _textureParams.DiffuseTexture.Transformation,
                                                                     textureWarnings);
        }

        // Only this branch stores the upgraded displacement height; the other height kinds leave
        // an earlier value in place.
        if (heightSettings is UnspecifiedHeightSettings unspecifiedHeightSettings) {
            _materialParameter.bumpAmount = (float) unspecifiedHeightSettings.Height;
            _materialParameter.bumpMapKind = BumpMapKind.UnspecifiedHeight;
            _textureParams.BumpTexture = ConvertTextureOrUseDefaults(unspecifiedHeightSettings.Texture,
                                                                     _textureParams.DiffuseTexture.Transformation,
                                                                     textureWarnings);

            _upgradedBumpToDisplacementHeight = unspecifiedHeightSettings.UpgradedBumpToDisplacementHeight;
        }
    }

    /// <summary>
    /// Sets metallic, specular and roughness. A null argument returns without changes.
    /// </summary>
    public void ApplyFullReflectionSettings(FullReflectionSettings fullReflectionSettings,
                                            ICollection<Exception> textureWarnings = null) {
        if (fullReflectionSettings is null) return;

        _materialParameter.metallic = (float) fullReflectionSettings.Metallic;
        _materialParameter.specular = (float) fullReflectionSettings.Specular;
        ApplyRoughnessSettings(fullReflectionSettings.Roughness, textureWarnings);
    }

    /// <summary>
    /// Unlike the full variant, this leaves metallic at its default or earlier value.
    /// </summary>
    public void ApplyBasicReflectionSettings(BasicReflectionSettings basicReflectionSettings,
                                             ICollection<Exception> textureWarnings = null) {
        if (basicReflectionSettings is null) return;

        _materialParameter.specular = (float) basicReflectionSettings.Specular;
        ApplyRoughnessSettings(basicReflectionSettings.Roughness, textureWarnings);
    }

    /// <summary>
    /// Alpha transparency overwrites the tint colour, so when it runs after the albedo, as the
    /// converter orders it, its tint replaces the albedo tint. For glass the albedo tint still
    /// remains as the diffuse colour.
    /// </summary>
    public void ApplyTransparencySettings(TransparencySettings transparencySettings,
                                          ICollection<Exception> textureWarnings = null) {
        if (transparencySettings is AlphaTransparencySettings alphaTransparencySettings) {
            if (alphaTransparencySettings.TintColor is ExplicitColor explicitColor) {
                SetTintColor(explicitColor.Color);
            }

            _materialParameter.opacity = (float) alphaTransparencySettings.Opacity;
            _materialParameter.refraction = (float) alphaTransparencySettings.RefractiveIndex;
        }
        
        // Only raises the solid-glass flag; opacity and refraction keep their current values.
        if (transparencySettings is FrostedGlassTransparencySettings) {
            _materialParameter.isSolidGlass = true;
        }

        // Both texture-based kinds below write the same mask slot, using the diffuse
        // transformation as the fallback.
        if (transparencySettings is TransparencyTextureTransparencySettings transparencyTextureTransparencySettings) {
            _textureParams.MaskTexture = ConvertTextureOrUseDefaults(transparencyTextureTransparencySettings
                                                                         .TransparencyTexture,
                                                                     _textureParams.DiffuseTexture.Transformation,
                                                                     textureWarnings);
        }

        if (transparencySettings is MaskTextureTransparencySettings maskTextureTransparencySettings) {
            _textureParams.MaskTexture = ConvertTextureOrUseDefaults(maskTextureTransparencySettings.MaskTexture,
                                                                     _textureParams.DiffuseTexture.Transformation,
                                                                     textureWarnings);
        }
    }

    /// <summary>
    /// Used where only a mask texture is allowed; a null argument leaves the mask slot unchanged.
    /// </summary>
    public void ApplyMaskTextureTransparencySettings(MaskTextureTransparencySettings maskTextureTransparencySettings,
                                                     ICollection<Exception> textureWarnings = null) {
        if (maskTextureTransparencySettings is null) return;

        _textureParams.MaskTexture = ConvertTextureOrUseDefaults(maskTextureTransparencySettings.MaskTexture,
                                                                 _textureParams.DiffuseTexture.Transformation,
                                                                 textureWarnings);
    }

    /// <summary>
    /// Writes over the grass parameters that SetTypeToGrass or SetTypeToCarpet set up. Without one
    /// of those calls, they apply to whatever grassParams the creator currently holds.
    /// </summary>
    public void ApplyStrawSettings(StrawSettings strawSettings) {
        if (strawSettings is null) return;

        _materialParameter.grassParams.Height = (float) strawSettings.Height;
        _materialParameter.grassParams.HeightVariation = (float) strawSettings.HeightVariation;
    }

    public void ApplyWaterSettings(WaterMaterial waterMaterial) {
        if (waterMaterial is null) return;

        // Resets all water parameters on every call, so values from an earlier call are discarded
        // before the new ones are written.
        _materialParameter.waterParams = WaterParams.Default;

        _materialParameter.waterParams.CausticsIntensity = (float) waterMaterial.CausticsIntensity;
        _materialParameter.waterParams.WaveHeight = (float) waterMaterial.WaveHeight;
        _materialParameter.waterParams.WaveScale = (float) waterMaterial.WaveScale;

        if (waterMaterial.WaterColor is ExplicitColor explicitColor) {
            SetWaterColor(explicitColor.Color);
        }

        // Without overrides, the wind override flag and direction keep their WaterParams.Default
        // values. With them, intensity and angle are turned into a 2D direction vector and
        // narrowed to float.
        if (waterMaterial.WindSettingsOverrides is not null) {
            _materialParameter.waterParams.OverrideWindDirection = true;
            var windDirection =
                WaterParamsHelper.ConvertWindIntensityAndAngleToDirection(waterMaterial.WindSettingsOverrides
                                                                              .Intensity,
                                                                          waterMaterial.WindSettingsOverrides
                                                                              .DirectionAngle);
            _materialParameter.waterParams.WindDirectionX = (float) windDirection.x;
            _materialParameter.waterParams.WindDirectionY = (float) windDirection.y;
        }
    }

    /// <summary>
    /// Reads the colour value directly, with no ExplicitColor check, and writes it with the
    /// strength into the emissive fields.
    /// </summary>
    public void ApplyIlluminationSettings(IlluminationSettings illuminationSettings) {
        if (illuminationSettings is null) return;

        var color = illuminationSettings.Color.Color;
        _materialParameter.emissiveStrength = (float) illuminationSettings.Strength;
        _materialParameter.emissiveColorR = (float) color.r;
        _materialParameter.emissiveColorG = (float) color.g;
        _materialParameter.emissiveColorB = (float) color.b;
    }

    public void SetTypeToGrass() {
        _materialParameter.grassParams = GrassParams.Default;
        _materialParameter.materialType = MaterialTypeGrass;
    }

    /// <summary>
    /// Carpet shares the grass material type and differs only in grass parameters converted from
    /// the grass defaults.
    /// </summary>
    public void SetTypeToCarpet() {
        _materialParameter.grassParams = GrassParams.Default.ConvertToCarpetMaterial();
        _materialParameter.materialType = MaterialTypeGrass;
    }

    public void SetTypeToWater() {
        _materialParameter.materialType = MaterialTypeWater;
    }

    public void SetTypeToFoliage() {
        _materialParameter.materialType = MaterialTypeFoliage;
    }

    public void SetTypeToClearcoat() {
        _materialParameter.materialType = MaterialTypeClearcoat;
    }

    public void SetTypeToGlass() {
        _materialParameter.materialType = MaterialTypeGlass;
    }

    public void SetName(string name) {
        _name = name;
    }

    /// <summary>
    /// Builds from the current state without resetting it, so further Apply calls on the same
    /// creator carry over into any later result.
    /// </summary>
    public ExportedMaterial CreateExportMaterial() {
        return new(_name, _materialParameter, _textureParams, _upgradedBumpToDisplacementHeight);
    }

    /// <summary>
    /// Colour defaults pass through RgbSingleToLinearSingle before storage. Refraction is fixed at
    /// 1.5 and image fade at 1, and the remaining fields come from MaterialParameter.Default.
    /// </summary>
    internal static readonly MaterialParameter DefaultExportedMaterial = new() {
        metallic = MaterialDefaults.Metallic,
        opacity = MaterialDefaults.Opacity,
        refraction = 1.5f,
        roughness = MaterialDefaults.Roughness,
        specular = MaterialDefaults.Specular,
        tintColorB = ColorUnitConverter.RgbSingleToLinearSingle((float) MaterialDefaults.TintColor.Blue),
        tintColorG = ColorUnitConverter.RgbSingleToLinearSingle((float) MaterialDefaults.TintColor.Green),
        tintColorR = ColorUnitConverter.RgbSingleToLinearSingle((float) MaterialDefaults.TintColor.Red),

        waterParams = MaterialParameter.Default.waterParams,
        bumpAmount = MaterialParameter.Default.bumpAmount,
        bumpMapKind = MaterialParameter.Default.bumpMapKind,
        diffuseColorB = ColorUnitConverter.RgbSingleToLinearSingle((float) MaterialDefaults.DiffuseColor.Blue),
        diffuseColorG = ColorUnitConverter.RgbSingleToLinearSingle((float) MaterialDefaults.DiffuseColor.Green),
        diffuseColorR = ColorUnitConverter.RgbSingleToLinearSingle((float) MaterialDefaults.DiffuseColor.Red),
        doubleSided = MaterialParameter.Default.doubleSided,
        emissiveColorB = ColorUnitConverter.RgbSingleToLinearSingle((float) MaterialDefaults.EmissiveColor.Blue),
        emissiveColorG = ColorUnitConverter.RgbSingleToLinearSingle((float) MaterialDefaults.EmissiveColor.Green),
        emissiveColorR = ColorUnitConverter.RgbSingleToLinearSingle((float) MaterialDefaults.EmissiveColor.Red),
        emissiveStrength = MaterialParameter.Default.emissiveStrength,
        grassParams = MaterialParameter.Default.grassParams,
        imageFade = 1,
        isSolidGlass = MaterialParameter.Default.isSolidGlass,
        materialType = MaterialParameter.Default.materialType
    };

    /// <summary>
    /// A texture roughness sets both the texture slot and the scalar fallback roughness. A null or
    /// unrecognised argument changes nothing.
    /// </summary>
    private void ApplyRoughnessSettings(RoughnessSettings roughnessSettings, ICollection<Exception> warnings) {
        if (roughnessSettings is PlainRoughnessSettings plainRoughnessSettings) {
            _materialParameter.roughness = (float) plainRoughnessSettings.Roughness;
        }

        if (roughnessSettings is TextureRoughnessSettings textureRoughnessSettings) {
            _textureParams.RoughnessTexture = ConvertTextureOrUseDefaults(textureRoughnessSettings.RoughnessTexture,
                                                                          _textureParams.DiffuseTexture.Transformation,
                                                                          warnings);
            _materialParameter.roughness = (float) textureRoughnessSettings.RoughnessFallback;
        }
    }

    /// <summary>
    /// Narrows each double channel to float. The diffuse and water colour helpers below do the
    /// same.
    /// </summary>
    private void SetTintColor(dvec3 tintColor) {
        _materialParameter.tintColorR = (float) tintColor.r;
        _materialParameter.tintColorG = (float) tintColor.g;
        _materialParameter.tintColorB = (float) tintColor.b;
    }

    private void SetDiffuseColor(dvec3 diffuseColor) {
        _materialParameter.diffuseColorR = (float) diffuseColor.r;
        _materialParameter.diffuseColorG = (float) diffuseColor.g;
        _materialParameter.diffuseColorB = (float) diffuseColor.b;
    }

    private void SetWaterColor(dvec3 waterColor) {
        _materialParameter.waterParams.WaterColorR = (float) waterColor.r;
        _materialParameter.waterParams.WaterColorG = (float) waterColor.g;
        _materialParameter.waterParams.WaterColorB = (float) waterColor.b;
    }

    /// <summary>
    /// The exception filter catches only when a collection is given: the failure is recorded and
    /// the slot falls back to TextureSlotParams.Default, so other settings keep being applied. With
    /// null warnings, the filter is false and the exception escapes through the calling Apply
    /// method.
    /// </summary>
    private TextureSlotParams ConvertTextureOrUseDefaults(Texture texture,
                                                          mat3 defaultTransformation,
                                                          ICollection<Exception> warnings) {
        try {
            return _textureConverter.Convert(texture, defaultTransformation);
        } catch (Exception e) when (warnings is not null) {
            warnings.Add(e);
            return TextureSlotParams.Default;
        }
    }
}
