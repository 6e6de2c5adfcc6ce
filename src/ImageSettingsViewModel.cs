/*
 * Exposes image post-processing settings created from the current settings data, and locks some of
 * them based on two inputs: the headset state and the auto-contrast setting. Handlers for both
 * inputs are attached in the constructor. The handlers ignore which property changed and rerun the
 * matching lock logic. After all settings exist, the constructor applies both lock rules once, so
 * the lock states match the current values from the start.
 */
using System.ComponentModel;

using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.Hmd;


namespace Eltador.ViewModels
{
	public class ImageSettingsViewModel : ObservableObject
	{
		private readonly IHmdState _hmdState;

		/// <summary>
		/// Its ActiveValue decides whether the two tonemap settings are locked.
		/// </summary>
		public ICurrentSingleSetting<bool> AutoContrast { get; }

		public ICurrentSingleSetting<float> TonemapHighlights { get; }

		public ICurrentSingleSetting<float> TonemapShadows { get; }

		public ICurrentSingleSetting<float> Saturation { get; }

		public ICurrentSingleSetting<float> ColorTemperature { get; }

		public ICurrentSingleSetting<float> MotionBlur { get; }

		public ICurrentSingleSetting<float> LensflareIntensity { get; }

		public ICurrentSingleSetting<float> BloomIntensity { get; }

		public ICurrentSingleSetting<float> VignetteIntensity { get; }

		public ICurrentSingleSetting<float> ChromaticAberration { get; }


		public ImageSettingsViewModel(IHmdState hmdState, SettingsDataProvider provider)
		{
			_hmdState = hmdState;
			// Any PropertyChanged from the headset state, whatever the property, reapplies the
			// four headset-driven locks.
			PropertyChangedWeakEventManager.AddHandler((INotifyPropertyChanged)_hmdState, (_, __) => OnHmdStateChanged(), this);

			ObservableSettingsData settingsData = provider.CurrentSettingsData;

			AutoContrast = settingsData.CreateProperty<AutoContrast, bool>();
			PropertyChangedWeakEventManager.AddHandler((INotifyPropertyChanged)AutoContrast, (_, __) => OnAutoContrastChanged(), this);

			TonemapHighlights = settingsData.CreateProperty<TonemapHighlights, float>();
			TonemapShadows = settingsData.CreateProperty<TonemapShadows, float>();
			Saturation = settingsData.CreateProperty<Saturation, float>();
			ColorTemperature = settingsData.CreateProperty<ColorTemperature, float>();
			MotionBlur = settingsData.CreateProperty<MotionBlur, float>();
			LensflareIntensity = settingsData.CreateProperty<LensflareIntensity, float>();
			BloomIntensity = settingsData.CreateProperty<BloomIntensity, float>();
			VignetteIntensity = settingsData.CreateProperty<VignetteIntensity, float>();
			ChromaticAberration = settingsData.CreateProperty<ChromaticAberration, float>();

			// The handlers only react to later changes, so this call sets the initial lock states.
			UpdateDependentProperties();
		}

		private void UpdateDependentProperties()
		{
			OnHmdStateChanged();
			OnAutoContrastChanged();
		}

		private void OnHmdStateChanged()
		{
			// With IsEnabled true, motion blur, bloom, vignette and lens flare get
			// SetLockedState(true, 0); with it false, the same calls pass false. Saturation, color
			// temperature and chromatic aberration are never locked here.
			bool lockProperty = _hmdState.IsEnabled;

			MotionBlur.SetLockedState(lockProperty, 0);
			BloomIntensity.SetLockedState(lockProperty, 0);
			VignetteIntensity.SetLockedState(lockProperty, 0);
			LensflareIntensity.SetLockedState(lockProperty, 0);
		}

		private void OnAutoContrastChanged()
		{
			// Only the tonemap highlight and shadow settings follow auto-contrast. When
			// ActiveValue is true, both receive SetLockedState(true, 0).
			bool lockProperty = AutoContrast.ActiveValue;

			TonemapHighlights.SetLockedState(lockProperty, 0);
			TonemapShadows.SetLockedState(lockProperty, 0);
		}
	}
}
