/*
 * Presents glass settings to the editor, combining a base texture and settings of its own with
 * settings taken from the transparency view model. The base texture is the albedo view model's
 * diffuse texture when that exists, and any property change on it is raised again here as a change
 * of BaseTexture.
 */
using System.ComponentModel;
using Eltador.Cad.Materials;
using Eltador.EltadorSettings;
using Eltador.ViewModels.Materials.Textures;
using SkiaSharp;

namespace Eltador.ViewModels.Materials;

public abstract class GlassMaterialViewModelBase : MaterialViewModelBase
{
    public AlbedoTextureSlot? BaseTexture { get; }
    public ICurrentSingleSetting<SKColor> BaseColor { get; }
    public ICurrentSingleSetting<double> ImageFade { get; }
    public ICurrentSingleSetting<double> Opacity { get; }
    public ICurrentSingleSetting<double> IndexOfRefraction { get; }
    public ICurrentSingleSetting<bool> FrostedGlass { get; }

    protected GlassMaterialViewModelBase(AlbedoMaterialViewModel albedo, TransparencyMaterialViewModel transparency)
    {
        // Without an albedo diffuse texture, BaseTexture stays null and no handler is attached, so
        // the null-conditional reset below does nothing.
        if (albedo.DiffuseTexture is not null)
        {
            BaseTexture = albedo.DiffuseTexture;
            PropertyChangedWeakEventManager.AddHandler(BaseTexture, OnBaseTexturePropertyChanged, this);
        }

        BaseColor = CreateSetting<SKColor>(nameof(BaseColor));
        ImageFade = CreateSetting<double>(nameof(ImageFade));
        // Opacity, refraction index and FrostedGlass come from the transparency view model's
        // settings; FrostedGlass is linked to its IsSolidGlass setting.
        Opacity = LinkToSetting<double>(transparency.Opacity, nameof(Opacity));
        IndexOfRefraction = LinkToSetting<double>(transparency.IndexOfRefraction, nameof(IndexOfRefraction));
        FrostedGlass = LinkToSetting<bool>(transparency.IsSolidGlass, nameof(FrostedGlass));
    }

    private void OnBaseTexturePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(BaseTexture));
    }

    public override void ResetUiState()
    {
        BaseTexture?.ResetUiState();
    }
}
