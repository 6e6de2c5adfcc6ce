using System;
using System.ComponentModel;
using Eltador.Cad.Materials;
using Eltador.Materials;
using Eltador.ViewModels.Materials.Textures;
using SkiaSharp;
using Material = Eltador.Cad.Materials.Material;

namespace Eltador.ViewModels.Materials {
    /// <summary>
    /// Maps albedo settings between stored materials and the editor: plain colour, tinted texture,
    /// or texture with colour and fade.
    /// </summary>
    public class ProxyAlbedoMaterialViewModel : AlbedoMaterialViewModel, IMaterialViewModel {
        private readonly ProxyTextureSlotLoader _textureSlotLoader;
        private WeakSubscriptionLifetime _diffuseLifetime;
        private string _oldFilepath;

        public ProxyAlbedoMaterialViewModel(AlbedoTextureSlot textureSlot, ProxyTextureSlotLoader textureSlotLoader)
            : base(textureSlot) {
            _textureSlotLoader = textureSlotLoader;
            textureSlotLoader.BindTo(textureSlot);
        }

        /// <summary>
        /// Resets every field to its default before reading, so values from a previously loaded
        /// material never leak into this one.
        /// </summary>
        public void LoadMaterial(Material material) {
            // Drops the old texture subscription first so clearing the slot below does not fire
            // OnTextureChanged.
            _diffuseLifetime?.Dispose();
            DiffuseTexture.RemoveTexture();
            _oldFilepath = null;
            TintColor.SerializedValue = MaterialDefaults.TintColor;
            ImageFade.SerializedValue = 1;
            DiffuseColor.SerializedValue = MaterialDefaults.AlbedoColor;
            _diffuseLifetime = new WeakSubscriptionLifetime();

            // Materials without albedo keep the defaults but still get the texture watcher, so
            // adding a texture later still adjusts the colours.
            if (!HasAlbedoSettings(material, out var albedoSettings)) {
                PropertyChangedWeakEventManager.AddHandler(DiffuseTexture, OnTextureChanged, _diffuseLifetime, nameof(TextureSlotBase.FilePath));
                return;
            }

            switch (albedoSettings) {
                case ColorAlbedoSettings colorAlbedo:
                    DiffuseColor.SerializedValue = colorAlbedo.Color.ToColor();
                    break;

                case TextureAlbedoSettings textureLabdeo: {
                    TintColor.SerializedValue = textureLabdeo.TintColor.ToColor();
                    // Loading scope so the slot's lock-state refresh runs once after the texture
                    // is in, not per change.
                    using (DiffuseTexture.CreateLoadingScope()) {
                        switch (textureLabdeo.Texture) {
                            case ImageTexture image:
                                _textureSlotLoader.LoadIntoSlot(image, DiffuseTexture);
                                break;

                            case VideoTexture video:
                                _textureSlotLoader.LoadIntoSlot(video, DiffuseTexture);
                                break;

                            default:
                                // Only image and video textures can be loaded into the slot; any
                                // other texture type fails loudly.
                                throw new ArgumentOutOfRangeException();
                        }
                        // Records the loaded path so OnTextureChanged compares against it and does
                        // not treat the load as a user change.
                        _oldFilepath = DiffuseTexture.FilePath;

                        // Some textures like grass and fog will define the color not in the texture but 
                        // on the material and they'll use a colored texture albedo
                        if (textureLabdeo is ColoredTextureAlbedoSettings colored) {
                            DiffuseColor.SerializedValue = colored.Color.ToColor();
                            ImageFade.SerializedValue = colored.ImageFade;
                        }
                    }
                    break;
                }
            }

            // The watcher is attached only after loading, so filling the slot from the material
            // never alters the colours.
            PropertyChangedWeakEventManager.AddHandler(DiffuseTexture, OnTextureChanged, _diffuseLifetime, nameof(TextureSlotBase.FilePath));
        }

        public void UpdateMaterial(Material material) {
            AlbedoSettings albedoSettings;

            if (DiffuseTexture.HasData) {
                // A fade below 1 needs the colour stored with the texture; at 1 or above only
                // texture and tint are written, so colour and fade are dropped.
                if (ImageFade.ActiveValue < 1.0) {
                    albedoSettings = new ColoredTextureAlbedoSettings {
                        Color = DiffuseColor.ActiveValue.ToColorSource(),
                        Texture = _textureSlotLoader.ExtractTextureFrom(DiffuseTexture),
                        ImageFade = ImageFade.ActiveValue,
                        TintColor = TintColor.ActiveValue.ToColorSource(),
                    };
                } else {
                    albedoSettings = new TextureAlbedoSettings {
                        Texture = _textureSlotLoader.ExtractTextureFrom(DiffuseTexture),
                        TintColor = TintColor.ActiveValue.ToColorSource(),
                    };
                }
            } else {
                // With no texture data only the colour is stored; tint and fade are discarded.
                albedoSettings = new ColorAlbedoSettings {
                    Color = DiffuseColor.ActiveValue.ToColorSource(),
                };
            }

            SetAlbedoSettings(material, albedoSettings);
        }

        private static void SetAlbedoSettings(
            Material material,
            AlbedoSettings albedoSettings) {
            // Material types not listed are left unchanged, matching HasAlbedoSettings which
            // reports them as having no albedo.
            switch (material) {
                case CarpetMaterial carpet:
                    carpet.Albedo = albedoSettings;
                    break;
                case ClearcoatMaterial clearCoat:
                    clearCoat.Albedo = albedoSettings;
                    break;
                case DefaultMaterial defaultMaterial:
                    defaultMaterial.Albedo = albedoSettings;
                    break;
                case FoliageMaterial foliage:
                    foliage.Albedo = albedoSettings;
                    break;
                case GrassMaterial grass:
                    grass.Albedo = albedoSettings;
                    break;
                case SelfIlluminatedMaterial selfIlluminated:
                    selfIlluminated.Albedo = albedoSettings;
                    break;
                case GlassMaterial glassMaterial:
                    glassMaterial.Albedo = albedoSettings;
                    break;
            }
        }

        /// <summary>
        /// Returns false with null settings for material types that carry no albedo.
        /// </summary>
        private static bool HasAlbedoSettings(Material material, out AlbedoSettings albedoSettings) {
            switch (material) {
                case CarpetMaterial carpet:
                    albedoSettings = carpet.Albedo;
                    return true;
                case ClearcoatMaterial clearCoat:
                    albedoSettings = clearCoat.Albedo;
                    return true;
                case DefaultMaterial defaultMaterial:
                    albedoSettings = defaultMaterial.Albedo;
                    return true;
                case SelfIlluminatedMaterial selfIlluminatedMaterial:
                    albedoSettings = selfIlluminatedMaterial.Albedo;
                    return true;
                case FoliageMaterial foliageMaterial:
                    albedoSettings = foliageMaterial.Albedo;
                    return true;
                case GrassMaterial grassMaterial:
                    albedoSettings = grassMaterial.Albedo;
                    return true;
                case GlassMaterial glassMaterial:
                    albedoSettings = glassMaterial.Albedo;
                    return true;
                default:
                    albedoSettings = null;
                    return false;
            }
        }

        private void OnTextureChanged(object sender, PropertyChangedEventArgs e) {
            // If the filepath was empty but is now filled in, then make sure that the default color is set to something that doesn't represent the empty default state.
            // This fixes the issue where the user sets a color, added a texture, and then the color is cleared, and plasticity is not maintained, and then when
            // the material is saved after clicking update, it has no texture and transparent as the color.
            var emptyBeforeAndNowFull = string.IsNullOrEmpty(_oldFilepath) && !string.IsNullOrEmpty(DiffuseTexture.FilePath);
            // Null and empty paths both count as no texture, so switching between them triggers
            // neither branch.
            var fullBeforeAndNowEmpty = !string.IsNullOrEmpty(_oldFilepath) && string.IsNullOrEmpty(DiffuseTexture.FilePath);

            if (emptyBeforeAndNowFull) {
                if (DiffuseColor.ActiveValue == SKColors.Transparent) { // only if it has not been previously changed
                    // When the user only wants the texture, they'll set the color to transparent. That's what the master materials have to indicate they're using the texture. If empty, it defaults to transparent
                    //  this resets it to the default diffuse color in that case so that it isn't transparent.
                    DiffuseColor.ActiveValue = MaterialDefaults.DiffuseColor;
                    // On the reverse case, setting the tint to transparent will force the material to use the texture - the user can still override it after. If the texture is empty
                    //  it goes back to the default of white and is used as RGB multipliers instead.
                    TintColor.ActiveValue = SKColors.Transparent;
                }
            }
            else if (fullBeforeAndNowEmpty && TintColor.ActiveValue == SKColors.Transparent) { // only if tint color was not changed when overriding the texture's tintColor
                DiffuseColor.ActiveValue = SKColors.Transparent;
                TintColor.ActiveValue = MaterialDefaults.TintColor;
            }

            // Always stores the current path so the next change is compared against it.
            _oldFilepath = DiffuseTexture.FilePath;
        }
    }
}
