/*
 * Albedo-aware slot holding a bump, normal or displacement map. The map kind is detected from the
 * file when the image or the backing changes, and it is forced to Bump when the albedo is
 * borrowed. Each change of kind updates the title and allows brightness edits only for Bump. For
 * display, normal maps pass through unchanged, and other kinds become grayscale unless a
 * displacement image with alpha is detected as a normal map.
 */
using System.ComponentModel;
using System.IO;
using Eltador.EltadorSettings;
using Eltador.FileSystem;
using SkiaSharp;
using Eltador.Cad;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.Materials.Textures;
using Localization = Eltador.Localization.MaterialEditor;

public sealed class BumpTextureSlot : AlbedoAwareTextureSlot
{
    private readonly IBumpMapTypeDetector _bumpMapTypeDetector;
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly IAlphaMaskExtractor _alphaMaskExtractor;

    public ICurrentSingleSetting<BumpMapKind> BumpMapType { get; set; }

    public BumpTextureSlot(
            ITextureSlotCollector slotCollector,
            TextureSourceProvider.BumpTextureSourceProvider textureSourceProvider,
            IBumpMapTypeDetector bumpMapTypeDetector,
            IFileSystemProvider fileSystemProvider,
            IAlphaMaskExtractor alphaMaskExtractor,
            ITextureTransformationStyleProvider textureTransformationStyleProvider,
            IDataValidator dataValidator,
            ICadEnvironment? cadEnvironment = null
        )
        : base(
            TextureSlotType.Bump,
            slotCollector,
            textureSourceProvider,
            textureTransformationStyleProvider,
            dataValidator,
            Localization.Bump_Title,
            cadEnvironment
        )
    {
        _bumpMapTypeDetector = bumpMapTypeDetector;
        _fileSystemProvider = fileSystemProvider;
        _alphaMaskExtractor = alphaMaskExtractor;

        BumpMapType = CreateSetting<BumpMapKind>(nameof(BumpMapType));

        PropertyChangedWeakEventManager.AddHandler(BumpMapType, BumpMapType_OnPropertyChanged, this);
        PropertyChanged += OnPropertyChanged;

        SlotCollector.RegisterSlot(this);
    }

    protected override void EndLoading()
    {
        base.EndLoading();
        // Brightness and inversion that were loaded for a non-Bump kind are reset once loading
        // ends.
        SanitizeBrightness();
    }

    public override SKBitmap ProcessImageForDisplay(SKBitmap image)
    {
        if (BumpMapType.ActiveValue is BumpMapKind.NormalMap)
            return image;

        // Only a displacement image that has alpha is examined again, by running the detector on a
        // temporary PNG copy.
        if (BumpMapType.ActiveValue is BumpMapKind.DispMap && _alphaMaskExtractor.HasAlphaChannel(image))
        {
            // The map type detection only works on image files on disk.
            var tempFile = Path.ChangeExtension(Path.Combine(TempPath.GetTempPath(), Path.GetRandomFileName()), ".png");
            // The temporary file is deleted in the finally block whether detection matches, falls
            // through or throws.
            try
            {
                var encodedImage = image.Encode(SKEncodedImageFormat.Png, 100);
                // PNG encoding keeps the alpha channel for the detector to inspect.
                _fileSystemProvider.WriteAllBytes(tempFile, encodedImage.ToArray());

                if (_bumpMapTypeDetector.DetectBumpMapType(tempFile) == BumpMapKind.NormalMap)
                    return image;
            }
            finally
            {
                _fileSystemProvider.Delete(tempFile);
            }
        }

        // All other cases, including Bump, Undetected and displacement maps not found to be normal
        // maps, are shown as an 8-bit grayscale copy.
        return image.Copy(SKColorType.Gray8);
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Loading)
            return;

        // Example: borrowing the albedo forces Bump. A DispMap choice with a file path set is
        // kept. Any other case detects the kind again from FilePath.
        if (e.PropertyName is nameof(OriginalImage) or nameof(IsBackedByAlbedo))
        {
            if (IsBackedByAlbedo)
            {
                BumpMapType.ActiveValue = BumpMapKind.Bump;
            }
            else if (string.IsNullOrEmpty(FilePath) == false && BumpMapType.ActiveValue is BumpMapKind.DispMap)
            {
                // Keep the user's displacement choice for a set image: do not detect the type again
            }
            else
            {
                BumpMapType.ActiveValue = _bumpMapTypeDetector.DetectBumpMapType(FilePath);
            }
        }
    }

    private void BumpMapType_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (BumpMapType.ActiveValue)
        {
            case BumpMapKind.Undetected:
            case BumpMapKind.Bump:
                Title = Localization.Bump_Title;
                break;
            case BumpMapKind.NormalMap:
                Title = Localization.Normal_Title;
                break;
            case BumpMapKind.DispMap:
                Title = Localization.Displacement_Title;
                break;
        }

        // Only Bump allows brightness edits; the Undetected, normal and displacement kinds do not.
        CanModifyBrightness = BumpMapType.ActiveValue is BumpMapKind.Bump;
        SanitizeBrightness();
    }

    private void SanitizeBrightness()
    {
        if (CanModifyBrightness)
            return;

        IsInverted.SetToDefault();
        Brightness.SetToDefault();
    }
}
