using System.ComponentModel;
using Eltador.Cad.CustomObjects;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.CustomObjects
{
    /// <summary>
    /// Edits a Sound through four settings and rebuilds the edited object whenever one of them
    /// changes, keeping the full-volume distance at or below the zero-volume distance.
    /// </summary>
    public class SoundEditViewModel(ICadCustomObjects cadCustomObjects, IDispatcher dispatcher, ILogger logger)
        : CustomObjectEditViewModelBase<Sound>(cadCustomObjects, dispatcher, logger)
    {
        public ICurrentSingleSetting<double> Volume { get; } = new DummySetting<double>();

        public ICurrentSingleSetting<double> DistanceAtFullVolume { get; } = new DummySetting<double>();

        public ICurrentSingleSetting<double> DistanceAtZeroVolume { get; } = new DummySetting<double>();

        public ICurrentSingleSetting<string> SoundFileFullPath { get; } = new DummySetting<string>();

        public override void Initialize(Sound customObject, bool canEnterEditTool)
        {
            base.Initialize(customObject, canEnterEditTool);

            // Observers are detached before the values are loaded so that loading them neither
            // rebuilds the object nor triggers the distance clamping; registering twice would also
            // double every handler.
            UnregisterSettingsObservers();

            Volume.ActiveValue = customObject.Volume;
            DistanceAtFullVolume.ActiveValue = customObject.DistanceAtFullVolume;
            DistanceAtZeroVolume.ActiveValue = customObject.DistanceAtZeroVolume;
            SoundFileFullPath.ActiveValue = customObject.SoundFilepath;

            RegisterSettingsObservers();
        }

        // Observe setting changes for value adjustments and to update the preview
        private void RegisterSettingsObservers()
        {
            Volume.PropertyChanged += OnVolumeChanged;
            DistanceAtFullVolume.PropertyChanged += OnDistanceAtFullVolumeChanged;
            DistanceAtZeroVolume.PropertyChanged += OnDistanceAtZeroVolumeChanged;
            SoundFileFullPath.PropertyChanged += OnSoundFilePathChanged;
        }

        // When initializing new settings the settings observers need to be removed temporarily, otherwise value adjustments conflict
        private void UnregisterSettingsObservers()
        {
            Volume.PropertyChanged -= OnVolumeChanged;
            DistanceAtFullVolume.PropertyChanged -= OnDistanceAtFullVolumeChanged;
            DistanceAtZeroVolume.PropertyChanged -= OnDistanceAtZeroVolumeChanged;
            SoundFileFullPath.PropertyChanged -= OnSoundFilePathChanged;
        }

        private void OnVolumeChanged(object? sender, PropertyChangedEventArgs e)
        {
            UpdateCustomObject();
        }

        private void OnSoundFilePathChanged(object? sender, PropertyChangedEventArgs e)
        {
            UpdateCustomObject();
        }

        /// <summary>
        /// When the full-volume distance rises above the zero-volume distance, only the other
        /// setting is raised here; its own handler then runs and rebuilds the object, so the
        /// rebuild happens once.
        /// </summary>
        private void OnDistanceAtFullVolumeChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The distance at full volume never exceeds the distance at zero volume. The higher setting needs to be adjusted in order to prevent this
            if (DistanceAtFullVolume.ActiveValue > DistanceAtZeroVolume.ActiveValue)
            {
                // Example: full 12 with zero 10 sets zero to 12, which fires
                // OnDistanceAtZeroVolumeChanged; 12 is not below 12, so that handler rebuilds.
                DistanceAtZeroVolume.ActiveValue = DistanceAtFullVolume.ActiveValue;
            }
            else
            {
                UpdateCustomObject();
            }
        }

        /// <summary>
        /// Mirror of the full-volume handler: lowering the zero-volume distance below the
        /// full-volume distance pulls the full-volume distance down with it.
        /// </summary>
        private void OnDistanceAtZeroVolumeChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The distance at zero volume never goes below the distance at full volume. The higher setting needs to be adjusted in order to prevent this
            if (DistanceAtZeroVolume.ActiveValue < DistanceAtFullVolume.ActiveValue)
            {
                DistanceAtFullVolume.ActiveValue = DistanceAtZeroVolume.ActiveValue;
            }
            else
            {
                UpdateCustomObject();
            }
        }

        private void UpdateCustomObject()
        {
            // A new Sound is assigned rather than mutated, so every change replaces EditedObject
            // as a whole.
            EditedObject = new Sound()
            {
                Volume = Volume.ActiveValue,
                DistanceAtFullVolume = DistanceAtFullVolume.ActiveValue,
                DistanceAtZeroVolume = DistanceAtZeroVolume.ActiveValue,
                SoundFilepath = SoundFileFullPath.ActiveValue,
            };
        }
    }
}
