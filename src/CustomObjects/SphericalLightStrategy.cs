/*
 * Edit strategy for spherical lights that exposes light source radius and luminous intensity as
 * settings for a LightEditViewModel. The constructor fills both settings from the given light.
 * After RegisterSettingsObservers, a change to either setting replaces the view model's
 * EditedObject with a new SphericalLight built from the current values.
 */
using System.ComponentModel;
using Eltador.Cad.CustomObjects;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.CustomObjects
{
    public sealed class SphericalLightStrategy : LightEditStrategy
    {
        public ICurrentSingleSetting<double> LightSourceRadius { get; } = new DummySetting<double>();

        public ICurrentSingleSetting<double> LuminousIntensity { get; } = new DummySetting<double>();

        public SphericalLightStrategy(LightEditViewModel lightEditViewModel, SphericalLight sphericalLight) :
            base(lightEditViewModel)
        {
            LightSourceRadius.ActiveValue = sphericalLight.LightSourceRadius;
            LuminousIntensity.ActiveValue = sphericalLight.LuminousIntensity;
        }

        public override void RegisterSettingsObservers()
        {
            // Both settings share one handler, so any change rebuilds the whole light from both
            // current values.
            LightSourceRadius.PropertyChanged += UpdateLightData;
            LuminousIntensity.PropertyChanged += UpdateLightData;
        }

        public override void UnregisterSettingsObservers()
        {
            // Removes the same handlers Register added, so while unregistered, setting changes
            // leave EditedObject as it is.
            LightSourceRadius.PropertyChanged -= UpdateLightData;
            LuminousIntensity.PropertyChanged -= UpdateLightData;
        }

        private void UpdateLightData(object? sender, PropertyChangedEventArgs e)
        {
            // A new object is assigned instead of changing the old one. Only these two properties
            // are set, so any other SphericalLight property keeps its default in the new object.
            LightEditViewModel.EditedObject = new SphericalLight()
            {
                LuminousIntensity = LuminousIntensity.ActiveValue,
                LightSourceRadius = LightSourceRadius.ActiveValue,
            };
        }
    }
}
