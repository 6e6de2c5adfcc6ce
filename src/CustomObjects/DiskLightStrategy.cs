/*
 * Exposes a disk light's radius and luminous power as two in-memory settings. A change to either
 * one is turned into a new DiskLight written to the owning LightEditViewModel. The constructor
 * seeds both values before LightEditViewModel registers the observers, so the seeding itself
 * produces no write.
 */
using System.ComponentModel;
using Eltador.Cad.CustomObjects;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.CustomObjects
{
    public sealed class DiskLightStrategy : LightEditStrategy
    {
        public ICurrentSingleSetting<double> LightSourceRadius { get; } = new DummySetting<double>();
        public ICurrentSingleSetting<double> LuminousPower { get; } = new DummySetting<double>();


        public DiskLightStrategy(LightEditViewModel lightEditViewModel,  DiskLight diskLight) : base(lightEditViewModel)
        {
            LightSourceRadius.ActiveValue = diskLight.LightSourceRadius;
            LuminousPower.ActiveValue = diskLight.LuminousPower;
        }


        public override void RegisterSettingsObservers()
        {
            LightSourceRadius.PropertyChanged += UpdateLightData;
            LuminousPower.PropertyChanged += UpdateLightData;
        }

        public override void UnregisterSettingsObservers()
        {
            LightSourceRadius.PropertyChanged -= UpdateLightData;
            LuminousPower.PropertyChanged -= UpdateLightData;
        }

        private void UpdateLightData(object sender, PropertyChangedEventArgs e)
        {
            // Builds a complete new object from both current settings, so every write carries both
            // values and not just the one that changed.
            LightEditViewModel.EditedObject = new DiskLight
            {
                LightSourceRadius = LightSourceRadius.ActiveValue,
                LuminousPower = LuminousPower.ActiveValue
            };
        }
    }
}
