/*
 * Adds two numeric settings, Height and HeightVariation, which the constructor creates through the
 * base class's setting factory.
 */
using Eltador.Cad.Materials;
using Eltador.EltadorSettings;
using Eltador.ViewModels.Materials.Textures;
using SkiaSharp;

namespace Eltador.ViewModels.Materials;

public abstract class GrassMaterialViewModel : MaterialViewModelBase
{
    public ICurrentSingleSetting<double>? Height { get; }
    public ICurrentSingleSetting<double>? HeightVariation { get; }

    protected GrassMaterialViewModel() 
    {
        Height = CreateSetting<double>(nameof(Height));
        HeightVariation = CreateSetting<double>(nameof(HeightVariation));
    }
}
