/*
 * Holds the emissive color and strength as settings created through the base class.
 */
using Eltador.Cad.Materials;
using Eltador.EltadorSettings;
using Eltador.ViewModels.Materials.Textures;
using SkiaSharp;

namespace Eltador.ViewModels.Materials;

public abstract class IlluminationMaterialViewModel : MaterialViewModelBase
{
    public ICurrentSingleSetting<SKColor> EmissiveColor { get; }
    public ICurrentSingleSetting<double> EmissiveStrength { get; }

    protected IlluminationMaterialViewModel()
    {
        EmissiveColor = CreateSetting<SKColor>(nameof(EmissiveColor));
        EmissiveStrength = CreateSetting<double>(nameof(EmissiveStrength));
    }

    public void ApplyPresetsForIlluminatedMaterial()
    {
        // A preset strength of 5000 is written only when both the active and the serialized
        // strength are 0; a nonzero value in either one leaves the strength unchanged.
        if (EmissiveStrength.ActiveValue.Equals(0))
        {
            if (EmissiveStrength.SerializedValue.Equals(0))
            {
                EmissiveStrength.SerializedValue = 5000;
            }
        }
    }
}
