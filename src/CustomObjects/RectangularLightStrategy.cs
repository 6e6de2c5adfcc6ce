/*
 * Exposes a rectangular light's width, length and luminous power as three in-memory settings. A
 * change to any of them writes a new RectangularLight through the owning LightEditViewModel. The
 * values are seeded in the constructor before LightEditViewModel registers the observers, so the
 * seeding writes nothing.
 */
using System.ComponentModel;
using Eltador.Cad.CustomObjects;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.CustomObjects
{
    public sealed class RectangularLightStrategy : LightEditStrategy
    {
        public ICurrentSingleSetting<double> Width { get; } = new DummySetting<double>();
        public ICurrentSingleSetting<double> Length { get; } = new DummySetting<double>();
        public ICurrentSingleSetting<double> LuminousPower { get; } = new DummySetting<double>();


        public RectangularLightStrategy(LightEditViewModel lightEditViewModel, RectangularLight rectangularLight) : base(lightEditViewModel)
        {
            Width.ActiveValue = rectangularLight.Width;
            Length.ActiveValue = rectangularLight.Length;
            LuminousPower.ActiveValue = rectangularLight.LuminousPower;
        }


        public override void RegisterSettingsObservers()
        {
            Width.PropertyChanged += UpdateLightData;
            Length.PropertyChanged += UpdateLightData;
            LuminousPower.PropertyChanged += UpdateLightData;
        }

        public override void UnregisterSettingsObservers()
        {
            Width.PropertyChanged -= UpdateLightData;
            Length.PropertyChanged -= UpdateLightData;
            LuminousPower.PropertyChanged -= UpdateLightData;
        }

        private void UpdateLightData(object sender, PropertyChangedEventArgs e)
        {
            // All three current values go into each new object. For example, starting from the
            // defaults, a width of 0.5 writes power 1000, length 0.2 and width 0.5.
            LightEditViewModel.EditedObject = new RectangularLight
            {
                LuminousPower = LuminousPower.ActiveValue,
                Length = Length.ActiveValue,
                Width = Width.ActiveValue
            };
        }
    }
}
