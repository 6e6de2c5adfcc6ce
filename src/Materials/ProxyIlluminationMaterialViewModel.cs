/*
 * Reads and writes the emissive color and strength of self-illuminated materials. Any other
 * material loads the default emissive color with strength 5000, and UpdateMaterial leaves it
 * unchanged.
 */
using Eltador.Cad.Materials;
using Eltador.ExtensionMethods;
using Eltador.Materials;

namespace Eltador.ViewModels.Materials
{
    public sealed class ProxyIlluminationMaterialViewModel : IlluminationMaterialViewModel, IMaterialViewModel
    {
        public void LoadMaterial(Cad.Materials.Material material)
        {
            if (material is SelfIlluminatedMaterial selfIlluminatedMaterial)
            {
                // The stored color is converted with ToColor on load and converted back with
                // ToDvec3 on update.
                EmissiveColor.SerializedValue = selfIlluminatedMaterial.Illumination.Color.ToColor();
                EmissiveStrength.SerializedValue = selfIlluminatedMaterial.Illumination.Strength;
            }
            else
            {
                EmissiveColor.SerializedValue = MaterialDefaults.EmissiveColor;
                EmissiveStrength.SerializedValue = 5000d;
            }
        }

        public void UpdateMaterial(Cad.Materials.Material material)
        {
            if (material is SelfIlluminatedMaterial selfIlluminatedMaterial)
            {
                // The settings are replaced as a whole, and the color is always written back as an
                // ExplicitColor.
                var illumination = new IlluminationSettings
                {
                    Color = new ExplicitColor { Color = EmissiveColor.ActiveValue.ToDvec3() },
                    Strength = EmissiveStrength.ActiveValue
                };

                selfIlluminatedMaterial.Illumination = illumination;
            }
        }
    }
}
