/*
 * Moves a CAD material's height (bump, displacement or normal map) settings into the bump view
 * model and back. LoadMaterial first resets the amount, the intensity and the texture. It then
 * finds the material's height settings by its concrete type and uses the settings subtype to
 * choose the map kind, the value fields and the texture. When the kind is unspecified, it is
 * detected from the image content or file path. UpdateMaterial does the reverse: it builds a
 * settings subtype from the selected map kind and writes it back. One texture slot loader, bound
 * to the slot in the constructor, both fills the slot on load and extracts its data on update.
 */
using System;
using Eltador.Cad.Materials;
using Eltador.ExtensionMethods;
using Eltador.RendererApi;
using Eltador.ViewModels.Materials.Textures;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.Materials
{
    public sealed class ProxyBumpMaterialViewModel : BumpMaterialViewModel, IMaterialViewModel
    {
        private readonly ProxyTextureSlotLoader _textureSlotLoader;
        private readonly IBumpMapTypeDetector _bumpMapTypeDetector;

        /// <summary>
        /// The loader is bound to the same slot that the base class receives, so that later
        /// LoadIntoSlot and ExtractTextureFrom calls act on the slot this view model shows.
        /// </summary>
        public ProxyBumpMaterialViewModel(BumpTextureSlot textureSlot, ProxyTextureSlotLoader textureSlotLoader, IBumpMapTypeDetector bumpMapTypeDetector) : base(textureSlot)
        {
            _textureSlotLoader = textureSlotLoader;
            _bumpMapTypeDetector = bumpMapTypeDetector;

            textureSlotLoader.BindTo(textureSlot);
        }

        public void LoadMaterial(Cad.Materials.Material material)
        {
            // These resets come before the height settings are checked. A material with no height
            // settings, or with a null Height, therefore ends with amount 3, intensity 1 and an
            // empty texture.
            BumpAmount.SerializedValue = 3;
            NormalMapIntensity.SerializedValue = 1;
            BumpTexture.RemoveTexture();

            if (!HasHeightSettings(material, out var heightSettings))
            {
                return;
            }

            // The loading scope is disposed when the using block exits, including through each
            // return inside the switch. A settings subtype that no case matches leaves only the
            // reset values.
            using (BumpTexture.CreateLoadingScope())
            {
                switch (heightSettings)
                {
                    case BumpHeightSettings bumpHeightSettings:
                    {
                        BumpTexture.BumpMapType.SerializedValue = BumpMapKind.Bump;
                        BumpAmount.SerializedValue = bumpHeightSettings.Amount;
                        _textureSlotLoader.LoadIntoSlot(bumpHeightSettings.BumpTexture, BumpTexture);
                        return;
                    }
                    case DisplacementHeightSettings displacementHeightSettings:
                    {
                        BumpTexture.BumpMapType.SerializedValue = BumpMapKind.Displacement;
                        BumpAmount.SerializedValue = displacementHeightSettings.Amount;
                        _textureSlotLoader.LoadIntoSlot(displacementHeightSettings.DisplacementTexture, BumpTexture);
                        return;
                    }
                    case NormalHeightSettings normalSettings:
                    {
                        BumpTexture.BumpMapType.SerializedValue = BumpMapKind.Normal;
                        NormalMapIntensity.SerializedValue = normalSettings.Intensity;
                        _textureSlotLoader.LoadIntoSlot(normalSettings.NormalTexture, BumpTexture);
                        return;
                    }
                    // For unspecified settings the kind is resolved as follows. If the detector
                    // reports Bump and an upgraded height such as 0.5 exists, the result is
                    // Displacement with amount 0.5. If it reports Normal, Height goes to the
                    // intensity. If it reports Unspecified, or the image source is neither file
                    // content nor a file path, the result is Bump with Height as the amount.
                    case UnspecifiedHeightSettings unspecifiedHeightSettings:
                    {
                        var bumpMapKind = BumpMapKind.Bump;
                        if (TryDetectBumpMapKind(unspecifiedHeightSettings, out var detectedBumpMapKind))
                        {
                            if (detectedBumpMapKind == BumpMapKind.Bump &&
                                 unspecifiedHeightSettings.UpgradedBumpToDisplacementHeight != null)
                            {
                                bumpMapKind = BumpMapKind.Displacement;
                                // The null check in the condition above guarantees that the
                                // nullable upgraded height has a value here.
                                BumpAmount.SerializedValue = unspecifiedHeightSettings.UpgradedBumpToDisplacementHeight!.Value;
                            }
                            else
                            {
                                bumpMapKind = detectedBumpMapKind != BumpMapKind.Unspecified ? detectedBumpMapKind : BumpMapKind.Bump;
                                if (bumpMapKind == BumpMapKind.Normal)
                                    NormalMapIntensity.SerializedValue = unspecifiedHeightSettings.Height;
                                else
                                    BumpAmount.SerializedValue = unspecifiedHeightSettings.Height;
                            }
                        }
                        else
                        {
                            BumpAmount.SerializedValue = unspecifiedHeightSettings.Height;
                        }

                        // The map kind is set only after the amount or intensity has been chosen,
                        // and it always receives the resolved kind, never Unspecified.
                        BumpTexture.BumpMapType.SerializedValue = bumpMapKind;
                        _textureSlotLoader.LoadIntoSlot(unspecifiedHeightSettings.Texture, BumpTexture);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true whenever the source is file content or a file path, even if the detector
        /// then answers Unspecified. The caller handles that answer separately. Any other source
        /// returns false and leaves the kind as Unspecified.
        /// </summary>
        private bool TryDetectBumpMapKind(UnspecifiedHeightSettings unspecifiedHeightSettings, out BumpMapKind bumpMapKind)
        {
            bumpMapKind = BumpMapKind.Unspecified;

            switch (unspecifiedHeightSettings.Texture.ImageSource)
            {
                case FileContentTextureSource fileContentTextureSource:
                    // In-memory content needs a MIME type derived from its image type, while a
                    // file path is passed to the detector on its own.
                    bumpMapKind = _bumpMapTypeDetector.DetectBumpMapType(fileContentTextureSource.Content, fileContentTextureSource.ImageType.ToMimeType());
                    return true;
                case FilepathTextureSource filepathTextureSource:
                    bumpMapKind = _bumpMapTypeDetector.DetectBumpMapType(filepathTextureSource.Filepath);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// When the slot holds no texture data, the method returns early and the material's
        /// existing Height is left unchanged; it is not cleared.
        /// </summary>
        public void UpdateMaterial(Cad.Materials.Material material)
        {
            if (!BumpTexture.HasData)
            {
                return;
            }

            var selectedBumpMapKind = BumpTexture.BumpMapType.ActiveValue;

            var textureData = _textureSlotLoader.ExtractTextureFrom(BumpTexture);

            // Each kind takes its value from the matching field: normal from the intensity, and
            // every other kind from the bump amount. The extracted data is cast to ImageTexture,
            // and an enum value outside the four listed kinds throws.
            var heightSettings = selectedBumpMapKind switch
            {
                BumpMapKind.Bump => (HeightSettings)new BumpHeightSettings { Amount = BumpAmount.ActiveValue, BumpTexture = (ImageTexture)textureData },
                BumpMapKind.Normal => new NormalHeightSettings { Intensity = NormalMapIntensity.ActiveValue, NormalTexture = (ImageTexture)textureData },
                BumpMapKind.Displacement => new DisplacementHeightSettings { Amount = BumpAmount.ActiveValue, DisplacementTexture = (ImageTexture)textureData },
                BumpMapKind.Unspecified => new UnspecifiedHeightSettings { Height = BumpAmount.ActiveValue, Texture = (ImageTexture)textureData },
                _ => throw new NotImplementedException(selectedBumpMapKind.ToString())
            };

            SetHeightSettings(material, heightSettings);
        }

        /// <summary>
        /// Only seven material types are recognised. For any of them this returns true even when
        /// their Height is null. Any other material returns false with null settings.
        /// </summary>
        private static bool HasHeightSettings(Cad.Materials.Material material, out HeightSettings heightSettings)
        {
            switch (material)
            {
                case CarpetMaterial carpetMaterial:
                    heightSettings = carpetMaterial.Height;
                    return true;
                case ClearcoatMaterial clearcoatMaterial:
                    heightSettings = clearcoatMaterial.Height;
                    return true;
                case DefaultMaterial defaultMaterial:
                    heightSettings = defaultMaterial.Height;
                    return true;
                case SelfIlluminatedMaterial selfIlluminatedMaterial:
                    heightSettings = selfIlluminatedMaterial.Height;
                    return true;
                case FoliageMaterial foliageMaterial:
                    heightSettings = foliageMaterial.Height;
                    return true;
                case GrassMaterial grassMaterial:
                    heightSettings = grassMaterial.Height;
                    return true;
                case GlassMaterial glassMaterial:
                    heightSettings = glassMaterial.Height;
                    return true;
                default:
                    heightSettings = null;
                    return false;
            }
        }

        /// <summary>
        /// Materials outside the seven listed types are silently left unchanged.
        /// </summary>
        private static void SetHeightSettings(Cad.Materials.Material material, HeightSettings heightSettings)
        {
            switch (material)
            {
                case CarpetMaterial carpetMaterial:
                    carpetMaterial.Height = heightSettings;
                    break;
                case ClearcoatMaterial clearcoatMaterial:
                    clearcoatMaterial.Height = heightSettings;
                    break;
                case DefaultMaterial defaultMaterial:
                    defaultMaterial.Height = heightSettings;
                    break;
                case SelfIlluminatedMaterial selfIlluminatedMaterial:
                    selfIlluminatedMaterial.Height = heightSettings;
                    break;
                case FoliageMaterial foliageMaterial:
                    foliageMaterial.Height = heightSettings;
                    break;
                case GrassMaterial grassMaterial:
                    grassMaterial.Height = heightSettings;
                    break;
                // Glass is the only case that rewrites the settings. Bump and normal settings
                // still pass through unchanged.
                case GlassMaterial glassMaterial:
                    // Displacement is converted to bump
                    glassMaterial.Height = heightSettings switch
                    {
                        DisplacementHeightSettings d => new BumpHeightSettings { Amount = d.Amount, BumpTexture = d.DisplacementTexture },
                        _ => heightSettings,
                    };
                    break;
            }
        }
    }
}
