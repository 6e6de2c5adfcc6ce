/*
 * Exposes a linear light's length and luminous intensity as two in-memory settings. A change to
 * either one writes a new LinearLight through the owning LightEditViewModel. The constructor seeds
 * both values before LightEditViewModel registers the observers, so the seeding produces no write.
 */
using System.ComponentModel;
using Eltador.Cad.CustomObjects;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.CustomObjects
{
    public sealed class LinearLightStrategy : LightEditStrategy
    {
        public ICurrentSingleSetting<double> Length { get; } = new DummySetting<double>();
        public ICurrentSingleSetting<double> LuminousIntensity { get; } = new DummySetting<double>();


        public LinearLightStrategy(LightEditViewModel lightEditViewModel, LinearLight linearLight) : base(lightEditViewModel)
        {
            Length.ActiveValue = linearLight.Length;
            LuminousIntensity.ActiveValue = linearLight.LuminousIntensity;
        }

        public override void RegisterSettingsObservers()
        {
            Length.PropertyChanged += UpdateLightData;
            LuminousIntensity.PropertyChanged += UpdateLightData;
        }

        public override void UnregisterSettingsObservers()
        {
            Length.PropertyChanged -= UpdateLightData;
            LuminousIntensity.PropertyChanged -= UpdateLightData;
        }

        private void UpdateLightData(object sender, PropertyChangedEventArgs e)
        {
            // Both current values go into each new object. For example, starting from the
            // defaults, a length of 0.5 writes intensity 1000 and length 0.5.
            LightEditViewModel.EditedObject = new LinearLight
            {
                LuminousIntensity = LuminousIntensity.ActiveValue,
                Length = Length.ActiveValue
            };
        }
    }
}
