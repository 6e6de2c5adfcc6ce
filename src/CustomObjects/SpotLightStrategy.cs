/*
 * Edit strategy for spot lights that adds beam angle and luminous intensity settings to
 * IesLightEditStrategy. The beam angle setting holds degrees while SpotLight stores radians, so
 * the value is converted on the way in and on the way out. Changes to either setting replace
 * EditedObject with a new SpotLight.
 */
using System.ComponentModel;
using Eltador.Cad.CustomObjects;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.CustomObjects
{
    public sealed class SpotLightStrategy : IesLightEditStrategy
    {
        public ICurrentSingleSetting<double> BeamAngle { get; } = new DummySetting<double>();

        public ICurrentSingleSetting<double> LuminousIntensity { get; } = new DummySetting<double>();

        public SpotLightStrategy(LightEditViewModel lightEditViewModel, SpotLight spotLight) :
            base(lightEditViewModel, spotLight)
        {
            // Fills the settings through SerializedValue and converts radians to degrees, e.g. a
            // stored 0.5 rad beam shows as about 28.6 degrees.
            BeamAngle.SerializedValue = Calculator.RadianToDegree(spotLight.BeamAngle);
            LuminousIntensity.SerializedValue = spotLight.LuminousIntensity;
        }

        public override void RegisterSettingsObservers()
        {
            // The base observers are registered first, then these two settings are added on top.
            base.RegisterSettingsObservers();
            BeamAngle.PropertyChanged += UpdateLightData;
            LuminousIntensity.PropertyChanged += UpdateLightData;
        }

        public override void UnregisterSettingsObservers()
        {
            // Mirrors RegisterSettingsObservers, removing the base handlers along with this
            // class's own.
            base.UnregisterSettingsObservers();
            BeamAngle.PropertyChanged -= UpdateLightData;
            LuminousIntensity.PropertyChanged -= UpdateLightData;
        }

        private void UpdateLightData(object? sender, PropertyChangedEventArgs e)
        {
            // The degree value is converted back to radians. Only BeamAngle and LuminousIntensity
            // are set, so any other SpotLight property keeps its default in this new object.
            LightEditViewModel.EditedObject = new SpotLight()
            {
                BeamAngle = Calculator.DegreeToRadian(BeamAngle.ActiveValue),
                LuminousIntensity = LuminousIntensity.ActiveValue,
            };
        }
    }
}
