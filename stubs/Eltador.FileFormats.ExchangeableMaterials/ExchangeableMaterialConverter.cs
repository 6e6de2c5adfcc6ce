// Replacement for the maker's library Eltador.FileFormats.ExchangeableMaterials: converts between exchangeable materials and the renderer's material parameters.
using Eltador.Materials;
using Eltador.Materials.Textures;
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.FileFormats.ExchangeableMaterials
{
    public static class ExchangeableMaterialConverter
    {
        public static ExchangeableMaterial ConvertToExchangeableMaterial(ExportedMaterial exportedMaterial, string name)
        {
            var parameter = exportedMaterial.Material;
            var texture = exportedMaterial.Texture;
            var type = EltadorMaterialTypeConverter.ConvertFromRenderingApiMaterial(parameter);
            var material = new ExchangeableMaterial
            {
                Name = name,
                Type = type switch
                {
                    EltadorMaterialType.Grass => ExchangeableMaterialType.Grass,
                    EltadorMaterialType.Carpet => ExchangeableMaterialType.Carpet,
                    EltadorMaterialType.Water => ExchangeableMaterialType.Water,
                    EltadorMaterialType.Foliage => ExchangeableMaterialType.Foliage,
                    EltadorMaterialType.Clearcoat => ExchangeableMaterialType.Clearcoat,
                    EltadorMaterialType.Glass => ExchangeableMaterialType.Glass,
                    EltadorMaterialType.SelfIlluminated => ExchangeableMaterialType.SelfIlluminated,
                    _ => parameter.metallic >= 1f ? ExchangeableMaterialType.Metal : ExchangeableMaterialType.Standard,
                },
                DiffuseColor = new[] { parameter.diffuseColorR, parameter.diffuseColorG, parameter.diffuseColorB },
                DiffuseTexture = ToExchangeable(texture.DiffuseTexture),
                ImageFade = parameter.imageFade,
                Opacity = parameter.opacity,
                MaskTexture = ToExchangeable(texture.MaskTexture),
                TintColor = new[] { parameter.tintColorR, parameter.tintColorG, parameter.tintColorB },
                EmissiveColor = new[] { parameter.emissiveColorR, parameter.emissiveColorG, parameter.emissiveColorB },
                EmissiveStrength = parameter.emissiveStrength,
                BumpAmount = parameter.bumpAmount,
                BumpTexture = ToExchangeable(texture.BumpTexture),
                Roughness = parameter.roughness,
                RoughnessTexture = ToExchangeable(texture.RoughnessTexture),
                Metallic = parameter.metallic,
                Specular = parameter.specular,
                Refraction = parameter.refraction,
                DoubleSided = parameter.doubleSided,
                IsSolidGlass = parameter.isSolidGlass,
            };

            material.BumpMapType = parameter.bumpMapKind switch
            {
                BumpMapKind.Normal => ExchangeableBumpMapKind.Normal,
                BumpMapKind.Displacement => ExchangeableBumpMapKind.Displacement,
                _ when material.BumpTexture is null => ExchangeableBumpMapKind.None,
                _ when parameter.bumpAmount < 0 => ExchangeableBumpMapKind.Deboss,
                _ => ExchangeableBumpMapKind.Emboss,
            };
            if (material.BumpMapType == ExchangeableBumpMapKind.Deboss)
            {
                material.BumpAmount = -material.BumpAmount;
            }

            if (type == EltadorMaterialType.Water)
            {
                var water = parameter.waterParams;
                material.WaterColor = new[] { water.WaterColorR, water.WaterColorG, water.WaterColorB };
                material.CausticsIntensity = water.CausticsIntensity;
                material.WaveHeight = water.WaveHeight;
                material.WaveScale = water.WaveScale;
                material.OverrideWindDirection = water.OverrideWindDirection;
                material.WindDirectionX = water.WindDirectionX;
                material.WindDirectionY = water.WindDirectionY;
            }

            if (type is EltadorMaterialType.Grass or EltadorMaterialType.Carpet)
            {
                material.StrawHeight = parameter.grassParams.Height;
                material.StrawHeightVariation = parameter.grassParams.HeightVariation;
            }

            return material;
        }

        /// <summary>Texture transformations stay unset where the exchangeable material leaves them open.</summary>
        public static ExportedMaterial ConvertToExportedMaterial(ExchangeableMaterial material) => Convert(material, coerceTransformation: false);

        /// <summary>Like <see cref="ConvertToExportedMaterial"/>, but an open texture transformation becomes the identity, so the renderer can place the texture.</summary>
        public static ExportedMaterial ConvertToExportedMaterialWithCoercedTransformation(ExchangeableMaterial material) => Convert(material, coerceTransformation: true);

        private static ExportedMaterial Convert(ExchangeableMaterial material, bool coerceTransformation)
        {
            var parameter = MaterialParameter.Default;
            var eltadorType = material.Type switch
            {
                ExchangeableMaterialType.Glass => EltadorMaterialType.Glass,
                ExchangeableMaterialType.Water => EltadorMaterialType.Water,
                ExchangeableMaterialType.SelfIlluminated => EltadorMaterialType.SelfIlluminated,
                ExchangeableMaterialType.Grass => EltadorMaterialType.Grass,
                ExchangeableMaterialType.Carpet => EltadorMaterialType.Carpet,
                ExchangeableMaterialType.Foliage => EltadorMaterialType.Foliage,
                ExchangeableMaterialType.Clearcoat => EltadorMaterialType.Clearcoat,
                _ => EltadorMaterialType.Default,
            };
            parameter.materialType = EltadorMaterialTypeConverter.ConvertToRenderingApiMaterialType(eltadorType);

            (parameter.diffuseColorR, parameter.diffuseColorG, parameter.diffuseColorB) = Rgb(material.DiffuseColor);
            (parameter.tintColorR, parameter.tintColorG, parameter.tintColorB) = Rgb(material.TintColor);
            (parameter.emissiveColorR, parameter.emissiveColorG, parameter.emissiveColorB) = Rgb(material.EmissiveColor);
            parameter.emissiveStrength = eltadorType == EltadorMaterialType.SelfIlluminated && material.EmissiveStrength <= 0 ? 1f : material.EmissiveStrength;
            if (eltadorType != EltadorMaterialType.SelfIlluminated && eltadorType != EltadorMaterialType.Default)
            {
                parameter.emissiveStrength = 0;
            }

            parameter.imageFade = material.ImageFade;
            parameter.opacity = material.Opacity;
            parameter.roughness = material.Roughness;
            parameter.metallic = material.Type == ExchangeableMaterialType.Metal && material.Metallic <= 0 ? 1f : material.Metallic;
            parameter.specular = material.Specular;
            parameter.refraction = material.Refraction;
            parameter.doubleSided = material.DoubleSided;
            parameter.isSolidGlass = material.IsSolidGlass;
            parameter.bumpAmount = material.BumpMapType == ExchangeableBumpMapKind.Deboss ? -material.BumpAmount : material.BumpAmount;
            parameter.bumpMapKind = material.BumpMapType switch
            {
                ExchangeableBumpMapKind.Normal => BumpMapKind.Normal,
                ExchangeableBumpMapKind.Displacement => BumpMapKind.Displacement,
                ExchangeableBumpMapKind.Emboss or ExchangeableBumpMapKind.Deboss => BumpMapKind.Bump,
                _ => material.BumpTexture is null ? parameter.bumpMapKind : BumpMapKind.Unknown,
            };

            if (eltadorType == EltadorMaterialType.Water)
            {
                var water = WaterParams.Default;
                if (material.WaterColor is { Length: >= 3 } waterColor)
                {
                    (water.WaterColorR, water.WaterColorG, water.WaterColorB) = Rgb(waterColor);
                }

                water.CausticsIntensity = material.CausticsIntensity;
                water.WaveHeight = material.WaveHeight;
                water.WaveScale = material.WaveScale;
                water.OverrideWindDirection = material.OverrideWindDirection;
                if (material.OverrideWindDirection)
                {
                    water.WindDirectionX = material.WindDirectionX;
                    water.WindDirectionY = material.WindDirectionY;
                }

                parameter.waterParams = water;
            }

            if (eltadorType is EltadorMaterialType.Grass or EltadorMaterialType.Carpet)
            {
                var grass = eltadorType == EltadorMaterialType.Carpet ? GrassParams.Default.ConvertToCarpetMaterial() : GrassParams.Default;
                if (material.StrawHeight > 0)
                {
                    grass.Height = material.StrawHeight;
                    grass.HeightVariation = material.StrawHeightVariation;
                }

                parameter.grassParams = grass;
            }

            var texture = TextureParams.Default;
            texture.DiffuseTexture = ToSlot(material.DiffuseTexture, coerceTransformation, TextureSlotParams.SlotSource.DIFFUSE);
            texture.MaskTexture = ToSlot(material.MaskTexture, coerceTransformation, TextureSlotParams.SlotSource.OPACITY);
            texture.BumpTexture = ToSlot(material.BumpTexture, coerceTransformation,
                material.BumpMapType == ExchangeableBumpMapKind.Normal ? TextureSlotParams.SlotSource.NORMAL : TextureSlotParams.SlotSource.BUMP);
            texture.RoughnessTexture = ToSlot(material.RoughnessTexture, coerceTransformation, TextureSlotParams.SlotSource.ROUGHNESS);

            return new ExportedMaterial(material.Name, parameter, texture);
        }

        private static (float r, float g, float b) Rgb(float[]? color)
            => color is { Length: >= 3 } ? (color[0], color[1], color[2]) : (1f, 1f, 1f);

        private static ExchangeableMaterialTexture? ToExchangeable(TextureSlotParams slot)
        {
            if (!slot.IsDefined)
            {
                return null;
            }

            float[]? transformation = null;
            if (slot.Transformation != TextureTransformationHelper.UnsetTextureTransformation)
            {
                transformation = new float[9];
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        transformation[(i * 3) + j] = slot.Transformation[i, j];
                    }
                }
            }

            return new ExchangeableMaterialTexture
            {
                File = slot.File,
                Transformation = transformation,
                Brightness = slot.Brightness,
                IsInverted = slot.IsInverted,
                Slot = slot.Source switch
                {
                    TextureSlotParams.SlotSource.ROUGHNESS => ExchangeableTextureSlot.Roughness,
                    TextureSlotParams.SlotSource.REFLECTION => ExchangeableTextureSlot.Reflection,
                    TextureSlotParams.SlotSource.OPACITY => ExchangeableTextureSlot.Opacity,
                    TextureSlotParams.SlotSource.BUMP => ExchangeableTextureSlot.Bump,
                    TextureSlotParams.SlotSource.NORMAL => ExchangeableTextureSlot.Normal,
                    _ => ExchangeableTextureSlot.Diffuse,
                },
                CoordinateSystem = slot.wcsType switch
                {
                    TextureSlotParams.WcsType.ABSOLUTE => ExchangeableCoordinateSystem.Absolute,
                    TextureSlotParams.WcsType.RELATIVE => ExchangeableCoordinateSystem.Relative,
                    _ => ExchangeableCoordinateSystem.Unspecified,
                },
            };
        }

        private static TextureSlotParams ToSlot(ExchangeableMaterialTexture? texture, bool coerceTransformation, TextureSlotParams.SlotSource defaultSource)
        {
            var slot = TextureSlotParams.Default;
            if (texture is null || string.IsNullOrEmpty(texture.File))
            {
                return slot;
            }

            slot.File = texture.File;
            slot.Brightness = texture.Brightness;
            slot.IsInverted = texture.IsInverted;
            slot.Source = texture.Slot switch
            {
                ExchangeableTextureSlot.Roughness => TextureSlotParams.SlotSource.ROUGHNESS,
                ExchangeableTextureSlot.Reflection => TextureSlotParams.SlotSource.REFLECTION,
                ExchangeableTextureSlot.Opacity => TextureSlotParams.SlotSource.OPACITY,
                ExchangeableTextureSlot.Bump => TextureSlotParams.SlotSource.BUMP,
                ExchangeableTextureSlot.Normal => TextureSlotParams.SlotSource.NORMAL,
                ExchangeableTextureSlot.Diffuse => TextureSlotParams.SlotSource.DIFFUSE,
                _ => defaultSource,
            };
            slot.wcsType = texture.CoordinateSystem switch
            {
                ExchangeableCoordinateSystem.Absolute => TextureSlotParams.WcsType.ABSOLUTE,
                ExchangeableCoordinateSystem.Relative => TextureSlotParams.WcsType.RELATIVE,
                _ => default,
            };

            if (texture.Transformation is { Length: 9 } values)
            {
                var matrix = mat3.Zero;
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        matrix[i, j] = values[(i * 3) + j];
                    }
                }

                slot.Transformation = matrix;
            }
            else
            {
                slot.Transformation = coerceTransformation ? mat3.Identity : TextureTransformationHelper.UnsetTextureTransformation;
            }

            return slot;
        }
    }
}
