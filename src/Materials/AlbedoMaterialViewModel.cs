/*
 * Holds the diffuse texture slot and the diffuse colour, image fade and tint settings that
 * albedo-based material view models share. Property changes on the texture slot are re-raised as a
 * change of DiffuseTexture, so bindings on the slot refresh.
 */
using Eltador.EltadorSettings;
using Eltador.ViewModels.Materials.Textures;
using SkiaSharp;

namespace Eltador.ViewModels.Materials
{
    public abstract class AlbedoMaterialViewModel : MaterialViewModelBase
    {

        public AlbedoTextureSlot DiffuseTexture
        {
            get;
        }

        public ICurrentSingleSetting<SKColor> DiffuseColor
        {
            get;
        }

        public ICurrentSingleSetting<double> ImageFade
        {
            get;
        }

        public ICurrentSingleSetting<SKColor> TintColor
        {
            get;
        }

        protected AlbedoMaterialViewModel(AlbedoTextureSlot diffuseTextureModel)
        {
            // A null slot is allowed. DiffuseTexture then stays null and no handler is registered,
            // which is why ResetUiState uses a null-conditional call.
            if (diffuseTextureModel != null)
            {
                DiffuseTexture = diffuseTextureModel;
                PropertyChangedWeakEventManager.AddHandler(DiffuseTexture, OnDiffuseTexturePropertyChanged, this);
            }

            {
                DiffuseColor = CreateSetting<SKColor>(nameof(DiffuseColor));
                ImageFade = CreateSetting<double>(nameof(ImageFade));
                TintColor = CreateSetting<SKColor>(nameof(TintColor));
            }
        }

        private void OnDiffuseTexturePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(DiffuseTexture));
        }


        public override void ResetUiState()
        {
            DiffuseTexture?.ResetUiState();
        }
    }
}
