/*
 * Exposes the preferences tab's auralization, sound-source rendering and topmost-window settings
 * as bindable properties. On macOS the topmost option is locked. When auralization is supported,
 * changes to the auralization setting are pushed to the auralization logic, and sound-source
 * rendering is locked or unlocked to match.
 */
using System;
using Eltador.EltadorSettings;
using Eltador.ViewModels.Auralization;

namespace Eltador.ViewModels.Settings.RendererWindow
{
    /// <summary>
    /// The <see cref="PreferencesSettingsViewModel"/> class holds specific information about the ui state of the settings tab "preferences".
    /// </summary>
    public class PreferencesSettingsViewModel : ObservableObject
    {
        public IAuralizationLogic AuralizationLogic { get; }

        /// <summary>
        /// Gets the render sound sources property.
        /// </summary>
        public ICurrentSingleSetting<bool> RenderSoundSources { get; }

        /// <summary>
        /// Gets the keep Eltador window topmost property.
        /// </summary>
        public ICurrentSingleSetting<bool> KeepEltadorWindowTopmost { get; }

        public ICurrentSingleSetting<bool> IsAuralizationEnabled { get; }

        public PreferencesSettingsViewModel(IAuralizationLogic auralizationLogic, SettingsDataProvider settingsDataProvider)
        {
            AuralizationLogic = auralizationLogic;

            IsAuralizationEnabled = settingsDataProvider.CurrentSettingsData.CreateProperty<Setting.Auralization, bool>();
            RenderSoundSources = settingsDataProvider.CurrentSettingsData.CreateProperty<Setting.RenderSoundSources, bool>();
            KeepEltadorWindowTopmost = settingsDataProvider.CurrentSettingsData.CreateProperty<Setting.KeepEltadorWindowTopmost, bool>();

            if(OperatingSystem.IsMacOS())
            {
                // Unsupported on MacOS
                KeepEltadorWindowTopmost.SetLockedState(true, true);
            }

            // Without auralization support no handler is registered, so toggling
            // IsAuralizationEnabled never reaches AuralizationLogic.
            if(AuralizationLogic.IsAuralizationSupported)
            {
                PropertyChangedWeakEventManager.AddHandler(IsAuralizationEnabled, OnIsAuralizationEnabledChanged, this, nameof(IsAuralizationEnabled.ActiveValue));
                // The initial lock comes from the logic's current state, because the handler only
                // runs on later changes.
                RenderSoundSources.SetLockedState(!AuralizationLogic.IsAuralizationEnabled);
            }
        }

        private void OnIsAuralizationEnabledChanged(object sender, EventArgs e)
        {
            // The logic is updated first and the lock is then read back from it, so sound sources
            // stay locked whenever the logic reports auralization off.
            AuralizationLogic.IsAuralizationEnabled = IsAuralizationEnabled.ActiveValue;

            RenderSoundSources.SetLockedState(!AuralizationLogic.IsAuralizationEnabled);
        }
    }
}
