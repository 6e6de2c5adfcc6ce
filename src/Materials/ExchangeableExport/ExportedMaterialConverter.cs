/*
 * Builds editable Material objects from an ExportedMaterial, which pairs rendering parameters with
 * texture slot parameters. Convert picks a material class from the rendering material's type, and
 * most Create methods then fill that class from shared helpers for albedo, height, reflection,
 * roughness and transparency, which in turn build textures. All textures pass through
 * CreateImageTexture or CreateVideoTexture, and albedo textures also get a transformation based on
 * the image's physical size or the CAD transformation unit. TGA files are converted to PNG content
 * in memory, while other files are referenced by path. Three methods are named Convert, and the
 * argument type decides which one runs: the public material entry point or one of the two enum
 * mappings.
 */
using Eltador.Cad.Materials;
using Eltador.ExtensionMethods;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.FileSystem;
using Eltador.IO;
using Eltador.Materials;
using Eltador.Materials.Textures;
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.ViewModels.Materials.ExchangeableExport
{
    public sealed class ExportedMaterialConverter
    {
        /// <summary>
        /// The video handler and material exporter are used only to produce and store video
        /// thumbnails. The file system serves those thumbnails and the image-size reads, the CAD
        /// materials give the transformation unit, the image loader converts TGA files, and the
        /// logger records failed size reads.
        /// </summary>
        private readonly IVideoTextureHandler _videoTextureHandler;
        private readonly IExchangeableMaterialExporter _materialExporter;
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly ICadMaterials _cadMaterials;
        private readonly IImageLoader _imageLoader;
        private readonly ILogger _logger;

        public ExportedMaterialConverter(
                IVideoTextureHandler videoTextureHandler,
                IExchangeableMaterialExporter materialExporter,
                IFileSystemProvider fileSystemProvider,
                ICadMaterials cadMaterials,
                IImageLoader imageLoader,
                ILogger logger)
        {
            _videoTextureHandler = videoTextureHandler;
            _materialExporter = materialExporter;
            _fileSystemProvider = fileSystemProvider;
            _cadMaterials = cadMaterials;
            _imageLoader = imageLoader;
            _logger = logger;
        }

        /// <summary>
        /// Entry point: the name is copied onto whatever material is built, and the material type
        /// comes from EltadorMaterialTypeConverter applied to exportedMaterial.Material. Any type
        /// value not listed below throws ArgumentOutOfRangeException, so a new material type needs
        /// a case here and a matching Create method.
        /// </summary>
        public Material Convert(string name, ExportedMaterial exportedMaterial)
        {
            EltadorMaterialType materialType = EltadorMaterialTypeConverter.ConvertFromRenderingApiMaterial(exportedMaterial.Material);
            switch (materialType)
            {
                case EltadorMaterialType.Default:
                    return CreateDefaultMaterial(name, exportedMaterial);
                case EltadorMaterialType.Grass:
                    return CreateGrassMaterial(name, exportedMaterial);
                case EltadorMaterialType.Water:
                    return CreateWaterMaterial(name, exportedMaterial);
                case EltadorMaterialType.Foliage:
                    return CreateFoliageMaterial(name, exportedMaterial);
                case EltadorMaterialType.Clearcoat:
                    return CreateClearcoatMaterial(name, exportedMaterial);
                case EltadorMaterialType.Carpet:
                    return CreateCarpetMaterial(name, exportedMaterial);
                case EltadorMaterialType.SelfIlluminated:
                    return CreateSelfIlluminatedMaterial(name, exportedMaterial);
                case EltadorMaterialType.Glass:
                    return CreateGlassMaterial(name, exportedMaterial);
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(materialType));
            }
        }

        /// <summary>
        /// Only the default and clearcoat materials get FullReflectionSettings, which adds
        /// metallic. Only this type uses the full transparency path, which can give a mask, a
        /// transparency texture, alpha settings or null.
        /// </summary>
        private Material CreateDefaultMaterial(string name, ExportedMaterial exportedMaterial)
        {
            var material = new DefaultMaterial();
            material.Name = name;
            material.Albedo = CreateAlbedoSettings(exportedMaterial);
            material.Height = CreateHeightSettings(exportedMaterial);
            material.Reflection = CreateFullReflectionSettings(exportedMaterial);
            material.Transparency = CreateTransparencySettings(exportedMaterial);
            return material;
        }

        /// <summary>
        /// Grass and carpet are filled by identical steps: albedo, height, basic reflection and
        /// straw settings taken from grassParams.
        /// </summary>
        private Material CreateGrassMaterial(string name, ExportedMaterial exportedMaterial)
        {
            var material = new GrassMaterial();
            material.Name = name;
            material.Albedo = CreateAlbedoSettings(exportedMaterial);
            material.Height = CreateHeightSettings(exportedMaterial);
            material.Reflection = CreateBasicReflectionSettings(exportedMaterial);
            material.Straw = CreateStrawSettings(exportedMaterial);
            return material;
        }

        /// <summary>
        /// Uses only waterParams, so the texture slots, albedo and height are ignored for water.
        /// The wind override stays null unless the source asks to override the wind direction.
        /// </summary>
        private static Material CreateWaterMaterial(string name, ExportedMaterial exportedMaterial)
        {
            var material = new WaterMaterial();
            material.Name = name;
            material.CausticsIntensity = exportedMaterial.Material.waterParams.CausticsIntensity;
            material.WaveHeight = exportedMaterial.Material.waterParams.WaveHeight;
            material.WaveScale = exportedMaterial.Material.waterParams.WaveScale;
            material.WindSettingsOverrides = CreateWindSettingsOverride(exportedMaterial.Material.waterParams);
            material.WaterColor = (ColorSource) exportedMaterial.Material.waterParams.GetWaterColor();
            return material;
        }

        /// <summary>
        /// Foliage transparency comes only from the mask texture. Without a mask texture,
        /// Transparency is null even if opacity is below 1.
        /// </summary>
        private Material CreateFoliageMaterial(string name, ExportedMaterial exportedMaterial)
        {
            var material = new FoliageMaterial();
            material.Name = name;
            material.Albedo = CreateAlbedoSettings(exportedMaterial);
            material.Height = CreateHeightSettings(exportedMaterial);
            material.Reflection = CreateBasicReflectionSettings(exportedMaterial);
            material.Transparency = CreateMaskTextureTransparencySettings(exportedMaterial);
            return material;
        }

        /// <summary>
        /// No transparency is set for clearcoat, so opacity and any mask texture in the source are
        /// dropped.
        /// </summary>
        private Material CreateClearcoatMaterial(string name, ExportedMaterial exportedMaterial)
        {
            var material = new ClearcoatMaterial();
            material.Name = name;
            material.Albedo = CreateAlbedoSettings(exportedMaterial);
            material.Height = CreateHeightSettings(exportedMaterial);
            material.Reflection = CreateFullReflectionSettings(exportedMaterial);
            return material;
        }

        private Material CreateCarpetMaterial(string name, ExportedMaterial exportedMaterial)
        {
            var material = new CarpetMaterial();
            material.Name = name;
            material.Albedo = CreateAlbedoSettings(exportedMaterial);
            material.Height = CreateHeightSettings(exportedMaterial);
            material.Reflection = CreateBasicReflectionSettings(exportedMaterial);
            material.Straw = CreateStrawSettings(exportedMaterial);
            return material;
        }

        /// <summary>
        /// Same as foliage plus illumination from the emissive colour and strength.
        /// </summary>
        private Material CreateSelfIlluminatedMaterial(string name, ExportedMaterial exportedMaterial)
        {
            var material = new SelfIlluminatedMaterial();
            material.Name = name;
            material.Albedo = CreateAlbedoSettings(exportedMaterial);
            material.Height = CreateHeightSettings(exportedMaterial);
            material.Reflection = CreateBasicReflectionSettings(exportedMaterial);
            material.Transparency = CreateMaskTextureTransparencySettings(exportedMaterial);
            material.Illumination = CreateIlluminationSettings(exportedMaterial);
            return material;
        }

        /// <summary>
        /// Passing true turns a displacement bump map into a plain bump map. Transparency ignores
        /// any mask texture and uses only the solid-glass flag, opacity, refraction and tint.
        /// </summary>
        private Material CreateGlassMaterial(string name, ExportedMaterial exportedMaterial)
        {
            var material = new GlassMaterial();
            material.Name = name;
            material.Albedo = CreateAlbedoSettings(exportedMaterial);
            material.Height = CreateHeightSettings(exportedMaterial, true);
            material.Reflection = CreateBasicReflectionSettings(exportedMaterial);
            material.Transparency = CreateTransparencySettingsWithoutTexture(exportedMaterial);
            return material;
        }

        /// <summary>
        /// Copies grass height and height variation unchanged. Grass and carpet both read
        /// grassParams.
        /// </summary>
        private static StrawSettings CreateStrawSettings(ExportedMaterial exportedMaterial)
        {
            var settings = new StrawSettings
            {
                Height = exportedMaterial.Material.grassParams.Height,
                HeightVariation = exportedMaterial.Material.grassParams.HeightVariation
            };
            return settings;
        }

        /// <summary>
        /// Null means the water material keeps its wind settings without override. When overriding,
        /// the helper turns the X/Y wind direction into an intensity and a normalized angle, which
        /// are stored as Intensity and DirectionAngle.
        /// </summary>
        private static WindSettings? CreateWindSettingsOverride(WaterParams waterParams)
        {
            if (waterParams.OverrideWindDirection)
            {
                var (intensity, angle) =
                    WaterParamsHelper.ConvertWindDirectionToIntensityAndNormalizedAngle(waterParams.WindDirectionX,
                                                                                        waterParams.WindDirectionY);
                var settings = new WindSettings
                {
                    Intensity = intensity,
                    DirectionAngle = angle
                };
                return settings;
            }
            return null;
        }

        /// <summary>
        /// Decision order: with a mask texture, MaterialThresholds.IsTransparancyMask(opacity)
        /// chooses between a pure mask and a transparency texture that also carries opacity,
        /// refraction and tint. Without a mask texture, the texture-free rules apply, so the result
        /// can be null.
        /// </summary>
        private TransparencySettings? CreateTransparencySettings(ExportedMaterial exportedMaterial)
        {
            TextureParams texture = exportedMaterial.Texture;
            if (texture.MaskTexture.IsDefined)
            {
                if (MaterialThresholds.IsTransparancyMask(exportedMaterial.Material.opacity))
                {
                    // The mask is known to be defined here, so this call never returns null.
                    return CreateMaskTextureTransparencySettings(exportedMaterial);
                }
                else
                {
                    // The same mask texture image is used as a transparency texture rather than a
                    // cutout mask, and alpha values are added on top.
                    var transparencyTextureTransparencySettings = new TransparencyTextureTransparencySettings
                    {
                        TransparencyTexture = CreateImageTexture(exportedMaterial.Texture.MaskTexture)
                    };
                    return SetAlphaTransparencySettings(transparencyTextureTransparencySettings, exportedMaterial);
                }
            }
            else
            {
                return CreateTransparencySettingsWithoutTexture(exportedMaterial);
            }
        }

        /// <summary>
        /// The solid-glass flag is checked before opacity, so a solid glass with opacity 1.0 still
        /// gets frosted glass settings. Otherwise opacity 1.0 or above returns null (fully opaque),
        /// and for example opacity 0.4 gives AlphaTransparencySettings with Opacity 0.4.
        /// </summary>
        private static AlphaTransparencySettings? CreateTransparencySettingsWithoutTexture(
                ExportedMaterial exportedMaterial)
        {
            if (exportedMaterial.Material.isSolidGlass)
            {
                return SetAlphaTransparencySettings(new FrostedGlassTransparencySettings(), exportedMaterial);
            }
            if (exportedMaterial.Material.opacity >= 1.0)
            {
                return null;
            }
            return SetAlphaTransparencySettings(new AlphaTransparencySettings(), exportedMaterial);
        }

        /// <summary>
        /// Returns null when no mask texture is defined. Callers other than
        /// CreateTransparencySettings rely on this null to mean no transparency.
        /// </summary>
        private MaskTextureTransparencySettings? CreateMaskTextureTransparencySettings(ExportedMaterial exportedMaterial)
        {
            TextureParams texture = exportedMaterial.Texture;
            if (texture.MaskTexture.IsDefined)
            {
                var transparencySettings = new MaskTextureTransparencySettings
                {
                    MaskTexture = CreateImageTexture(exportedMaterial.Texture.MaskTexture)
                };
                return transparencySettings;
            }
            return null;
        }

        /// <summary>
        /// Mutates and returns the same instance, so derived settings types (frosted glass,
        /// transparency texture) keep their type and gain opacity, refractive index and tint.
        /// </summary>
        private static AlphaTransparencySettings SetAlphaTransparencySettings(
                AlphaTransparencySettings alphaTransparencySettings,
                ExportedMaterial exportedMaterial)
        {
            alphaTransparencySettings.Opacity = exportedMaterial.Material.opacity;
            alphaTransparencySettings.RefractiveIndex = exportedMaterial.Material.refraction;
            alphaTransparencySettings.TintColor = (ColorSource) exportedMaterial.Material.GetTintColor();
            return alphaTransparencySettings;
        }

        /// <summary>
        /// Roughness may be textured or plain, depending on the roughness slot. Specular is copied
        /// as is.
        /// </summary>
        private BasicReflectionSettings CreateBasicReflectionSettings(ExportedMaterial exportedMaterial)
        {
            var settings = new BasicReflectionSettings
            {
                Roughness = CreateRoughnessSettings(exportedMaterial),
                Specular = exportedMaterial.Material.specular
            };
            return settings;
        }

        private FullReflectionSettings CreateFullReflectionSettings(ExportedMaterial exportedMaterial)
        {
            var settings = new FullReflectionSettings
            {
                Metallic = exportedMaterial.Material.metallic,
                Roughness = CreateRoughnessSettings(exportedMaterial),
                Specular = exportedMaterial.Material.specular
            };
            return settings;
        }

        /// <summary>
        /// With a roughness texture, the scalar roughness is kept as RoughnessFallback; without
        /// one, it becomes the plain roughness value.
        /// </summary>
        private RoughnessSettings CreateRoughnessSettings(ExportedMaterial exportedMaterial)
        {
            TextureParams texture = exportedMaterial.Texture;
            if (texture.RoughnessTexture.IsDefined)
            {
                return new TextureRoughnessSettings
                {
                    RoughnessTexture = CreateImageTexture(exportedMaterial.Texture.RoughnessTexture),
                    RoughnessFallback = exportedMaterial.Material.roughness
                };
            }
            return new PlainRoughnessSettings
            {
                Roughness = exportedMaterial.Material.roughness
            };
        }

        /// <summary>
        /// Returns null when there is no bump texture, whatever bumpAmount holds. The same
        /// bumpAmount lands in Amount, Intensity or Height depending on the settings type chosen.
        /// </summary>
        private HeightSettings? CreateHeightSettings(ExportedMaterial exportedMaterial, bool isGlassMaterial = false)
        {
            TextureParams texture = exportedMaterial.Texture;
            if (!texture.BumpTexture.IsDefined)
            {
                return null;
            }

            // For example, a glass material whose bumpMapKind is DISPLACEMENT_MAP is built as
            // BumpHeightSettings. Non-glass materials and all other kinds keep the kind from the
            // source.
            BumpMapKind bumpMapKind = isGlassMaterial && exportedMaterial.Material.bumpMapKind == BumpMapKind.DISPLACEMENT_MAP
                    ? BumpMapKind.BUMP_MAP
                    : exportedMaterial.Material.bumpMapKind;
            switch (bumpMapKind)
            {
                case BumpMapKind.BUMP_MAP:
                    return new BumpHeightSettings
                    {
                        Amount = exportedMaterial.Material.bumpAmount,
                        BumpTexture = CreateImageTexture(exportedMaterial.Texture.BumpTexture)
                    };
                case BumpMapKind.NORMAL_MAP:
                    return new NormalHeightSettings
                    { 
                        Intensity = exportedMaterial.Material.bumpAmount,
                        NormalTexture = CreateImageTexture(exportedMaterial.Texture.BumpTexture)
                    };
                case BumpMapKind.DISPLACEMENT_MAP:
                    return new DisplacementHeightSettings
                    {
                        Amount = exportedMaterial.Material.bumpAmount,
                        DisplacementTexture = CreateImageTexture(exportedMaterial.Texture.BumpTexture)
                    };
                case BumpMapKind.Unknown:
                    return new UnspecifiedHeightSettings
                    {
                        Height = exportedMaterial.Material.bumpAmount,
                        Texture = CreateImageTexture(exportedMaterial.Texture.BumpTexture)
                    };
                // A BumpMapKind value without a case throws NotImplementedException with the
                // kind's name as its message.
                default:
                    throw new System.NotImplementedException(bumpMapKind.ToString());
            }
        }

        /// <summary>
        /// The emissive colour is cast to ExplicitColor, not to ColorSource like the other colours,
        /// and emissiveStrength is copied unchanged.
        /// </summary>
        private static IlluminationSettings CreateIlluminationSettings(ExportedMaterial exportedMaterial)
        {
            var settings = new IlluminationSettings
            {
                Color = (ExplicitColor) exportedMaterial.Material.GetEmissiveColor(),
                Strength = exportedMaterial.Material.emissiveStrength
            };
            return settings;
        }

        /// <summary>
        /// Three outcomes: no diffuse texture gives a plain colour. A diffuse texture gives either
        /// a textured albedo with diffuse colour, tint and imageFade (when
        /// MaterialThresholds.IsColoredAlbedoTexture accepts imageFade) or a textured albedo with
        /// tint only.
        /// </summary>
        private AlbedoSettings CreateAlbedoSettings(ExportedMaterial exportedMaterial)
        {
            TextureParams texture = exportedMaterial.Texture;
            if (texture.DiffuseTexture.IsDefined)
            {
                if (MaterialThresholds.IsColoredAlbedoTexture(exportedMaterial.Material.imageFade))
                {
                    return new ColoredTextureAlbedoSettings
                    {
                        Color = (ColorSource) exportedMaterial.Material.GetDiffuseColor(),
                        TintColor = (ColorSource) exportedMaterial.Material.GetTintColor(),
                        Texture = CreateAlbedoTexture(exportedMaterial.Texture.DiffuseTexture),
                        ImageFade = exportedMaterial.Material.imageFade
                    };
                }
                return new TextureAlbedoSettings
                {
                    TintColor = (ColorSource) exportedMaterial.Material.GetTintColor(),
                    Texture = CreateAlbedoTexture(exportedMaterial.Texture.DiffuseTexture)
                };
            }
            return new ColorAlbedoSettings
            {
                Color = (ColorSource) exportedMaterial.Material.GetDiffuseColor()
            };
        }

        /// <summary>
        /// Only albedo textures can become video textures. The other slots always go through
        /// CreateImageTexture, even for a file that IsVideoTextureFile would accept.
        /// </summary>
        private Texture CreateAlbedoTexture(TextureSlotParams texture)
        {
            if (texture.File.IsVideoTextureFile())
            {
                return CreateVideoTexture(texture);
            }
            return CreateAlbedoImageTexture(texture);
        }

        /// <summary>
        /// When the handler produces a thumbnail, its bytes are copied under the exporter's
        /// ImportedTexturesPath, at the path returned by GetTexturePathAndHash from the file name
        /// and content. The directory is created first so the write has a target. If no thumbnail
        /// is produced, ThumbnailSource stays null and the path stays empty.
        /// </summary>
        private VideoTexture CreateVideoTexture(TextureSlotParams texture)
        {
            TextureSource? thumbnailSource = null;
            string otexThumbnailFilepath = string.Empty;

            if (_videoTextureHandler.TryGenerateVideoThumbnail(texture.File, out string? videoThumbnailFile))
            {
                byte[] videoThumbnailContent = _fileSystemProvider.ReadAllBytes(videoThumbnailFile);

                otexThumbnailFilepath = ExchangeableMaterialTextureFilesHelper.GetTexturePathAndHash(
                        _materialExporter.ImportedTexturesPath,
                        System.IO.Path.GetFileName(videoThumbnailFile),
                        videoThumbnailContent).path;

                _fileSystemProvider.CreateDirectory(System.IO.Path.GetDirectoryName(otexThumbnailFilepath));
                _fileSystemProvider.WriteAllBytes(otexThumbnailFilepath, videoThumbnailContent);

                thumbnailSource = new FilepathTextureSource
                {
                    Filepath = otexThumbnailFilepath
                };
            }

            var videoTexture = new VideoTexture
            {
                VideoSource = new FilepathTextureSource
                {
                    Filepath = texture.File
                },

                Brightness = texture.Brightness,
                Slot = Convert(texture.Source),
                IsInverted = texture.IsInverted,
                Transformation = GetAlbedoTransformation(
                    texture.Transformation,
                    otexThumbnailFilepath,
                    texture.wcsType),

                ThumbnailSource = thumbnailSource
            };
            return videoTexture;
        }
        /// <summary>
        /// An explicitly set matrix is returned converted to double, without the world coordinate
        /// type. Only an unset matrix gets special handling: implicit when the CAD unit is the
        /// implicit drawing unit, otherwise an explicit transform sized from the image.
        /// </summary>
        private Transformation GetAlbedoTransformation(
                mat3 textureTransformation,
                string file,
                TextureSlotParams.WcsType worldCoordinateSystemType = default)
        {
            if (textureTransformation == TextureTransformationHelper.UnsetTextureTransformation)
            {
                if (_cadMaterials.TextureTransformationUnit == TextureTransformationUnit.IMPLICIT_DRAWING_UNIT)
                {
                    return new ImplicitTransformation();
                }

                // The 1 by 1 metre defaults remain when reading the file or its physical size
                // throws. The exception is logged and the transformation is still built, so a bad
                // image never stops the conversion.
                double physicalWidthMeter = 1.0;
                double physicalHeightMeter = 1.0;
                try
                {
                    byte[] imageContent = _fileSystemProvider.ReadAllBytes(file);
                    (physicalWidthMeter, physicalHeightMeter) =
                            BitmapTools.GetPhysicalSizeInMetersScaledToOneMeter(imageContent);
                }
                catch (System.Exception e)
                {
                    _logger.LogException(e);
                }

                var transformation =
                        TextureTransformationHelper.GetTransformationDouble(physicalWidthMeter, physicalHeightMeter);
                var transform = new ExplicitTransformation
                {
                    Transformation = transformation,
                    WorldCoordinateSystemType = Convert(worldCoordinateSystemType)
                };
                return transform;
            }
            return textureTransformation.ToDoubleMat3();
        }

        /// <summary>
        /// The non-albedo version: an unset matrix always becomes ImplicitTransformation, with no
        /// file read and no CAD unit check.
        /// </summary>
        private static Transformation GetTransformation(mat3 textureTransformation)
        {
            if (textureTransformation == TextureTransformationHelper.UnsetTextureTransformation)
            {
                return new ImplicitTransformation();
            }
            return textureTransformation.ToDoubleMat3();
        }

        private ImageTexture CreateAlbedoImageTexture(TextureSlotParams texture)
        {
            ImageTexture albedoTexture = CreateImageTexture(texture);
            // Overwrites the transformation that CreateImageTexture just set, so albedo images use
            // the size- and unit-based rules instead of the plain ones.
            albedoTexture.Transformation = GetAlbedoTransformation(texture.Transformation, texture.File,
                    texture.wcsType);
            return albedoTexture;
        }

        private ImageTexture CreateImageTexture(TextureSlotParams texture)
        {
            var imageTexture = new ImageTexture();
            // The extension is compared case-insensitively, so both ".tga" and ".TGA" are
            // converted to in-memory PNG content. Any other extension is referenced by its file
            // path.
            imageTexture.ImageSource = System.String.Equals(System.IO.Path.GetExtension(texture.File), ".tga",
                    System.StringComparison.InvariantCultureIgnoreCase)
                    ? ConvertToPng(texture.File)
                    : new FilepathTextureSource
                    {
                        Filepath = texture.File
                    };

            imageTexture.Brightness = texture.Brightness;
            imageTexture.Slot = Convert(texture.Source);
            imageTexture.IsInverted = texture.IsInverted;
            imageTexture.Transformation = GetTransformation(texture.Transformation);
            return imageTexture;
        }

        /// <summary>
        /// The loader returns a filename hint and the PNG bytes. The resulting source carries the
        /// content itself rather than a path, and is marked as PNG.
        /// </summary>
        private FileContentTextureSource ConvertToPng(string file)
        {
            var (filedataHint, fileContent) = _imageLoader.ConvertToPng(file);

            var fileContentTextureSource = new FileContentTextureSource
            {
                FilenameHint = filedataHint,
                Content = fileContent,
                ImageType = BitmapEncoding.Png
            };
            return fileContentTextureSource;
        }

        /// <summary>
        /// Any slot value without its own case, including ones added later, maps to Diffuse rather
        /// than throwing.
        /// </summary>
        private static SlotSource Convert(TextureSlotParams.SlotSource slot)
        {

            switch (slot)
            {
                case TextureSlotParams.SlotSource.DIFFUSE:
                    return SlotSource.Diffuse;
                case TextureSlotParams.SlotSource.ROUGHNESS:
                    return SlotSource.Roughness;
                case TextureSlotParams.SlotSource.REFLECTION:
                    return SlotSource.Reflection;
                case TextureSlotParams.SlotSource.OPACITY:
                    return SlotSource.Opacity;
                case TextureSlotParams.SlotSource.BUMP:
                    return SlotSource.Bump;
                case TextureSlotParams.SlotSource.NORMAL:
                    return SlotSource.Normal;
                default:
                    return SlotSource.Diffuse;
            }
        }

        /// <summary>
        /// Only ABSOLUTE and RELATIVE have their own targets. Every other value, including the
        /// default, becomes Unspecified.
        /// </summary>
        private static WorldCoordinateSystemType Convert(TextureSlotParams.WcsType wcsType)
        {
            switch (wcsType)
            {
                case TextureSlotParams.WcsType.ABSOLUTE:
                    return WorldCoordinateSystemType.Absolute;
                case TextureSlotParams.WcsType.RELATIVE:
                    return WorldCoordinateSystemType.Relative;
                default:
                    return WorldCoordinateSystemType.Unspecified;
            }
        }
    }
}
