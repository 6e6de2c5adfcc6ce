/*
 * Copies the straw height and height variation between grass or carpet materials and the grass
 * view model. Any other material loads the GrassParams defaults, and UpdateMaterial leaves it
 * unchanged.
 */
using Eltador.Cad.Materials;
using Eltador.RendererApi;

namespace Eltador.ViewModels.Materials
{
    public sealed class ProxyGrassMaterialViewModel : GrassMaterialViewModel, IMaterialViewModel
    {
        public void LoadMaterial(Cad.Materials.Material material)
        {
            if (HasStrawSettings(material, out var strawSettings))
            {
                Height.SerializedValue = strawSettings.Height;
                HeightVariation.SerializedValue = strawSettings.HeightVariation;
            }
            else
            {
                // The defaults are assigned so that values from a previously loaded grass or
                // carpet material do not carry over.
                Height.SerializedValue = GrassParams.Default.Height;
                HeightVariation.SerializedValue = GrassParams.Default.HeightVariation;
            }
        }

        public void UpdateMaterial(Cad.Materials.Material material)
        {
            // The settings object is built before the type check, so for materials other than
            // grass or carpet it is simply discarded.
            var strawSettings = new StrawSettings
            {
                Height = Height.ActiveValue,
                HeightVariation = HeightVariation.ActiveValue
            };

            switch (material)
            {
                case GrassMaterial grassMaterial:
                    // A new StrawSettings instance replaces the material's previous one instead of
                    // modifying it in place.
                    grassMaterial.Straw = strawSettings;
                    break;
                case CarpetMaterial carpetMaterial:
                    carpetMaterial.Straw = strawSettings;
                    break;
            }
        }

        /// <summary>
        /// Returns true for grass and carpet even if their Straw is null. Every other type returns
        /// false.
        /// </summary>
        private static bool HasStrawSettings(Cad.Materials.Material material, out StrawSettings strawSettings)
        {
            switch (material)
            {
                case GrassMaterial grassMaterial:
                    strawSettings = grassMaterial.Straw;
                    return true;
                case CarpetMaterial carpetMaterial:
                    strawSettings = carpetMaterial.Straw;
                    return true;
                default:
                    strawSettings = null;
                    return false;
            }
        }
    }
}
