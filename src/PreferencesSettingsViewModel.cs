/*
 * Exposes three preference settings and keeps the auralization logic and the sound-source
 * rendering setting in step with the auralization setting. On macOS, the topmost-window setting is
 * locked with true. Only when the logic reports auralization support is a handler attached and
 * sound-source rendering made dependent on it; otherwise that setting is never locked here.
 */
using Eltador.Auralization;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;

using System;
using System.ComponentModel;


namespace Eltador.ViewModels
{
	public class PreferencesSettingsViewModel : ObservableObject
	{
		public IAuralizationLogic AuralizationLogic { get; }


		public ICurrentSingleSetting<bool> RenderSoundSources { get; }

		public ICurrentSingleSetting<bool> KeepEltadorWindowTopmost { get; }

		public ICurrentSingleSetting<bool> IsAuralizationEnabled { get; }


		public PreferencesSettingsViewModel(IAuralizationLogic auralizationLogic,
											SettingsDataProvider settingsDataProvider)
		{
			AuralizationLogic = auralizationLogic;

			IsAuralizationEnabled = settingsDataProvider.CurrentSettingsData.CreateProperty<Auralization, bool>();

			RenderSoundSources = settingsDataProvider.CurrentSettingsData.CreateProperty<RenderSoundSources, bool>();

			KeepEltadorWindowTopmost = settingsDataProvider.CurrentSettingsData
												.CreateProperty<KeepEltadorWindowTopmost, bool>();

			// On macOS the topmost-window setting is locked, with true passed as the value.
			if (OperatingSystem.IsMacOS())
				KeepEltadorWindowTopmost.SetLockedState(true, true);

			if (AuralizationLogic.IsAuralizationSupported)
			{
				// The handler is filtered to the ActiveValue property name, so other property
				// changes on the setting do not reach it.
				PropertyChangedWeakEventManager.AddHandler((INotifyPropertyChanged)IsAuralizationEnabled, OnIsAuralizationEnabledChanged, this,
														   nameof(ICurrentSingleSetting<bool>.ActiveValue));

				// The initial lock is based on the logic's own IsAuralizationEnabled flag, not on
				// the setting's value.
				RenderSoundSources.SetLockedState(!AuralizationLogic.IsAuralizationEnabled, false);
			}
		}

		private void OnIsAuralizationEnabledChanged(object sender, EventArgs e)
		{
			// The setting's value is pushed into the logic first. The lock is then computed from
			// the logic's flag, so it follows whatever the logic reports after the assignment.
			AuralizationLogic.IsAuralizationEnabled = IsAuralizationEnabled.ActiveValue;

			RenderSoundSources.SetLockedState(!AuralizationLogic.IsAuralizationEnabled, false);
		}
	}
}
