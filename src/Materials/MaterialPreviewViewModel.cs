/*
 * Holds a material preview's inputs: three settings created through the base class by name, and
 * three bitmaps that can be set from outside and raise change notification.
 */
#nullable enable

using Eltador.EltadorSettings;
using SkiaSharp;

namespace Eltador.ViewModels.Materials;

public class MaterialPreviewViewModel : MaterialViewModelBase
{
    public ICurrentSingleSetting<SKColor> AlbedoColor { get; }

    public ICurrentSingleSetting<double> Glossyness { get; }

    public ICurrentSingleSetting<double> Metallicness { get; }

    private SKBitmap? _albedoTexture;

    public SKBitmap? AlbedoTexture
    {
        get => _albedoTexture;
        set => SetProperty(ref _albedoTexture, value);
    }

    private SKBitmap? _diffuseTexture;

    public SKBitmap? DiffuseTexture
    {
        get => _diffuseTexture;
        set => SetProperty(ref _diffuseTexture, value);
    }

    private SKBitmap? _specularTexture;

    public SKBitmap? SpecularTexture
    {
        get => _specularTexture;
        set => SetProperty(ref _specularTexture, value);
    }

    public MaterialPreviewViewModel()
    {
        // Created in the constructor, so the three settings are set from construction on.
        AlbedoColor = CreateSetting<SKColor>("AlbedoColor");
        Glossyness = CreateSetting<double>("Glossyness");
        Metallicness = CreateSetting<double>("Metallicness");
    }
}
