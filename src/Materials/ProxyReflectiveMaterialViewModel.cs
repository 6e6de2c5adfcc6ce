/*
 * Maps reflection settings (specular, optional metallic and roughness) between CAD materials and
 * the reflective view model. LoadMaterial resets the texture and the values to their defaults. It
 * then passes the material's Reflection to the overload matching its type: basic settings carry
 * specular and roughness, while full settings add metallic. Roughness is either a plain value or a
 * texture with a fallback value. UpdateMaterial rebuilds the roughness from whether the slot holds
 * data. It writes full settings for clearcoat and default materials and basic settings for the
 * other five types. The loader is bound to the roughness slot in the constructor.
 */
using Eltador.Cad.Materials;
using Eltador.Materials;
using Eltador.ViewModels.Materials.Textures;

namespace Eltador.ViewModels.Materials
{
    public class ProxyReflectiveMaterialViewModel : ReflectiveMaterialViewModel, IMaterialViewModel
    {
        private readonly ProxyTextureSlotLoader _textureSlotLoader;

        public ProxyReflectiveMaterialViewModel(RoughnessTextureSlot textureSlot, ProxyTextureSlotLoader textureSlotLoader) : base(textureSlot)
        {
            _textureSlotLoader = textureSlotLoader;

            textureSlotLoader.BindTo(textureSlot);
        }

        public void LoadMaterial(Cad.Materials.Material material)
        {
            // Resetting first means a null Reflection, a null roughness or an unlisted material
            // keeps the defaults instead of values left over from the previous material.
            RoughnessTexture.RemoveTexture();

            Specular.SerializedValue = MaterialDefaults.Specular;
            Metallic.SerializedValue = MaterialDefaults.Metallic;
            Roughness.SerializedValue = MaterialDefaults.Roughness;

            // The SetPropertiesFrom overload is chosen at compile time from the declared type of
            // each material's Reflection property.
            switch (material)
            {
                case CarpetMaterial carpetMaterial:
                    SetPropertiesFrom(carpetMaterial.Reflection);
                    break;
                case ClearcoatMaterial clearcoatMaterial:
                    SetPropertiesFrom(clearcoatMaterial.Reflection);
                    break;
                case DefaultMaterial defaultMaterial:
                    SetPropertiesFrom(defaultMaterial.Reflection);
                    break;
                case FoliageMaterial foliageMaterial:
                    SetPropertiesFrom(foliageMaterial.Reflection);
                    break;
                case GrassMaterial grassMaterial:
                    SetPropertiesFrom(grassMaterial.Reflection);
                    break;
                case SelfIlluminatedMaterial selfIlluminatedMaterial:
                    SetPropertiesFrom(selfIlluminatedMaterial.Reflection);
                    break;
                case GlassMaterial glassMaterial:
                    SetPropertiesFrom(glassMaterial.Reflection);
                    break;
            }
        }

        /// <summary>
        /// Basic settings carry no metallic value, so Metallic keeps the default set in
        /// LoadMaterial.
        /// </summary>
        private void SetPropertiesFrom(BasicReflectionSettings reflection)
        {
            if (reflection == null)
            {
                return;
            }

            Specular.SerializedValue = reflection.Specular;
            SetRoughnessFrom(reflection.Roughness);
        }

        private void SetPropertiesFrom(FullReflectionSettings reflection)
        {
            if (reflection == null)
            {
                return;
            }

            Specular.SerializedValue = reflection.Specular;
            Metallic.SerializedValue = reflection.Metallic;
            SetRoughnessFrom(reflection.Roughness);
        }

        /// <summary>
        /// A null roughness, or a subtype not listed here, leaves Roughness at its default and the
        /// texture slot empty.
        /// </summary>
        private void SetRoughnessFrom(RoughnessSettings roughness)
        {
            switch (roughness)
            {
                case PlainRoughnessSettings plainRoughness:
                    Roughness.SerializedValue = plainRoughness.Roughness;
                    break;
                case TextureRoughnessSettings textureRoughness:
                    // Both the texture load and the fallback assignment happen inside the loading
                    // scope, which is disposed before the break.
                    using (RoughnessTexture.CreateLoadingScope())
                    {
                        _textureSlotLoader.LoadIntoSlot(textureRoughness.RoughnessTexture, RoughnessTexture);
                        Roughness.SerializedValue = textureRoughness.RoughnessFallback;
                    }
                    break;
            }
        }

        public void UpdateMaterial(Cad.Materials.Material material)
        {
            // Extraction and the cast run even when the slot is empty. In that case the result is
            // unused, because plain settings are built instead.
            var texture = (ImageTexture)_textureSlotLoader.ExtractTextureFrom(RoughnessTexture);
            // Example: a loaded texture with roughness 0.4 gives texture settings with fallback
            // 0.4. An empty slot gives plain roughness 0.4.
            RoughnessSettings roughness = RoughnessTexture.HasData
                ? new TextureRoughnessSettings { RoughnessTexture = texture, RoughnessFallback = Roughness.ActiveValue }
                : new PlainRoughnessSettings { Roughness = Roughness.ActiveValue };

            switch (material)
            {
                case CarpetMaterial carpetMaterial:
                    // Basic settings drop the Metallic value, so any metallic edit is lost for
                    // these material types.
                    carpetMaterial.Reflection = new BasicReflectionSettings
                    {
                        Roughness = roughness,
                        Specular = Specular.ActiveValue
                    };
                    break;
                case ClearcoatMaterial clearcoatMaterial:
                    // Full settings are written for clearcoat and default materials, the only two
                    // types that keep Metallic.
                    clearcoatMaterial.Reflection = new FullReflectionSettings
                    {
                        Roughness = roughness,
                        Metallic = Metallic.ActiveValue,
                        Specular = Specular.ActiveValue
                    };
                    break;
                // Same as for clearcoat
                case DefaultMaterial defaultMaterial:
                    defaultMaterial.Reflection = new FullReflectionSettings
                    {
                        Roughness = roughness,
                        Metallic = Metallic.ActiveValue,
                        Specular = Specular.ActiveValue
                    };
                    break;
                case FoliageMaterial foliageMaterial:
                    foliageMaterial.Reflection = new BasicReflectionSettings
                    {
                        Roughness = roughness,
                        Specular = Specular.ActiveValue
                    };
                    break;
                case GrassMaterial grassMaterial:
                    grassMaterial.Reflection = new BasicReflectionSettings
                    {
                        Roughness = roughness,
                        Specular = Specular.ActiveValue
                    };
                    break;
                case SelfIlluminatedMaterial selfIlluminatedMaterial:
                    selfIlluminatedMaterial.Reflection = new BasicReflectionSettings
                    {
                        Roughness = roughness,
                        Specular = Specular.ActiveValue
                    };
                    break;
                case GlassMaterial glassMaterial:
                    glassMaterial.Reflection = new BasicReflectionSettings
                    {
                        Roughness = roughness,
                        Specular = Specular.ActiveValue
                    };
                    break;
            }
        }
    }
}
