/*
 * Maps between a GlassMaterial and the glass view-model settings in both directions. LoadMaterial
 * first resets every edited setting to a default and then overwrites the settings from the
 * material's albedo and transparency, so no value from a previously loaded material survives.
 * UpdateMaterial builds fresh albedo and transparency objects from the current active values and
 * assigns them to the material. The proxy texture slot loader moves image or video textures into
 * and out of the base texture slot.
 */
using Eltador.Cad.Materials;
using Eltador.ExtensionMethods;
using Eltador.ViewModels.Materials.Textures;
using SkiaSharp;
using System;
using Eltador.Materials;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.Materials;

public sealed class GlassMaterialViewModel : GlassMaterialViewModelBase, IMaterialViewModel
{
    private readonly ProxyTextureSlotLoader _textureSlotLoader;

    public GlassMaterialViewModel(ProxyAlbedoMaterialViewModel albedo, ProxyTransparencyMaterialViewModel transparency, ProxyTextureSlotLoader textureSlotLoader)
        : base(albedo, transparency)
    {
        _textureSlotLoader = textureSlotLoader;
    }

    public void LoadMaterial(Material material)
    {
        // Materials of any other type are ignored without error, both here and in UpdateMaterial.
        if (material is not GlassMaterial glassMaterial)
        {
            return;
        }
        BaseTexture.RemoveTexture();
        BaseColor.SerializedValue = MaterialDefaults.TintColor;
        ImageFade.SerializedValue = 1f;
        FrostedGlass.SerializedValue = false;
        Opacity.SerializedValue = MaterialDefaults.Opacity;
        IndexOfRefraction.SerializedValue = 1.5f;
        switch (glassMaterial.Albedo)
        {
            case ColorAlbedoSettings colorAlbedo:
                BaseColor.SerializedValue = colorAlbedo.Color.ToColor();
                break;
            case TextureAlbedoSettings textureAlbedo:
                // The texture is loaded inside the slot's loading scope, and the scope is disposed
                // only after the tint and image fade are also set.
                using (BaseTexture.CreateLoadingScope())
                {
                    switch (textureAlbedo.Texture)
                    {
                        case ImageTexture imageTexture:
                            _textureSlotLoader.LoadIntoSlot(imageTexture, BaseTexture);
                            break;
                        case VideoTexture videoTexture:
                            _textureSlotLoader.LoadIntoSlot(videoTexture, BaseTexture);
                            break;
                        default:
                            // Only image and video textures are supported. Any other texture type
                            // throws, which leaves the slot empty and the settings at the defaults
                            // set above.
                            throw new ArgumentOutOfRangeException(nameof(textureAlbedo.Texture), $"Unexpected {nameof(TextureAlbedoSettings)}.{nameof(TextureAlbedoSettings.Texture)}: {textureAlbedo.Texture}");
                    }
                    BaseColor.SerializedValue = textureAlbedo.TintColor.ToColor();
                    if (textureAlbedo is ColoredTextureAlbedoSettings coloredTextureAlbedo)
                    {
                        ImageFade.SerializedValue = coloredTextureAlbedo.ImageFade;
                    }
                }
                break;
        }
        // With no transparency settings, the defaults from above stay: the material default
        // opacity, a refractive index of 1.5 and no frosted glass.
        if (glassMaterial.Transparency is { } transparencySettings)
        {
            Opacity.SerializedValue = transparencySettings.Opacity;
            IndexOfRefraction.SerializedValue = transparencySettings.RefractiveIndex;
            FrostedGlass.SerializedValue = transparencySettings is FrostedGlassTransparencySettings;
        }
    }

    public void UpdateMaterial(Material material)
    {
        if (material is not GlassMaterial glassMaterial)
        {
            return;
        }
        glassMaterial.Albedo = GetAlbedoSettings();
        glassMaterial.Transparency = GetTransparencySettings();
    }

    private AlbedoSettings GetAlbedoSettings()
    {
        AlbedoSettings baseMaterial;
        if (BaseTexture.HasData)
        {
            // A textured base writes the base colour to both Color and TintColor, and LoadMaterial
            // reads it back from TintColor.
            baseMaterial = new ColoredTextureAlbedoSettings
            {
                Texture = _textureSlotLoader.ExtractTextureFrom(BaseTexture),
                Color = BaseColor.ActiveValue.ToColorSource(),
                TintColor = BaseColor.ActiveValue.ToColorSource(),
                ImageFade = ImageFade.ActiveValue
            };
        }
        else
        {
            baseMaterial = new ColorAlbedoSettings
            {
                Color = BaseColor.ActiveValue.ToColorSource()
            };
        }
        return baseMaterial;
    }

    private AlphaTransparencySettings GetTransparencySettings()
    {
        // The frosted flag only chooses the subclass. Both branches carry the same opacity, tint
        // and refractive index.
        if (FrostedGlass.ActiveValue)
        {
            return new FrostedGlassTransparencySettings
            {
                Opacity = Opacity.ActiveValue,
                TintColor = BaseColor.ActiveValue.ToColorSource(),
                RefractiveIndex = IndexOfRefraction.ActiveValue
            };
        }
        return new AlphaTransparencySettings
        {
            Opacity = Opacity.ActiveValue,
            TintColor = BaseColor.ActiveValue.ToColorSource(),
            RefractiveIndex = IndexOfRefraction.ActiveValue
        };
    }
}
