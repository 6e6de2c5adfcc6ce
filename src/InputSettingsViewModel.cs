/*
 * Gathers input settings for binding, each created from the provider's current settings data in
 * the constructor and never reassigned. The screenshot hotkey is stored as two integer settings,
 * modifier keys and physical key. These are combined into one HotKey object and wrapped in a
 * HotKeyViewModel, which turns them into display text. Unlike the other settings view models, this
 * class does not derive from ObservableObject, because none of its properties change after
 * construction.
 */
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.Hotkeys;


namespace Eltador.ViewModels
{
	public class InputSettingsViewModel
	{
		/// <summary>
		/// The only route to the two screenshot hotkey settings, which are not exposed as
		/// properties of their own.
		/// </summary>
		public HotKeyViewModel ScreenshotHotKeyViewModel { get; }


		public ICurrentSingleSetting<float> MouseSpeedMultiplier { get; }

		public ICurrentSingleSetting<float> MouseSmoothing { get; }

		public ICurrentSingleSetting<float> MoveSpeedMultiplier { get; }

		public ICurrentSingleSetting<float> CameraMovementSmoothing { get; }

		public ICurrentSingleSetting<bool> MouseInvertX { get; }

		public ICurrentSingleSetting<bool> MouseInvertY { get; }

		public ICurrentSingleSetting<bool> GamepadInvertY { get; }

		public ICurrentSingleSetting<bool> UseSpaceMouse { get; }

		public ICurrentSingleSetting<float> SpectatorHeight { get; }

		public ICurrentSingleSetting<float> SpectatorWidth { get; }


		/// <summary>
		/// Takes the ISettingsDataProvider interface, while the other settings view models take the
		/// concrete SettingsDataProvider.
		/// </summary>
		public InputSettingsViewModel(ISettingsDataProvider provider)
		{
			var settingsData = provider.CurrentSettingsData;

			MouseSpeedMultiplier = settingsData.CreateProperty<MouseSpeedMultiplier, float>();
			MouseSmoothing = settingsData.CreateProperty<MouseSmoothing, float>();
			MoveSpeedMultiplier = settingsData.CreateProperty<MoveSpeedMultiplier, float>();
			CameraMovementSmoothing = settingsData.CreateProperty<CameraMovementSmoothing, float>();
			MouseInvertX = settingsData.CreateProperty<MouseInvertX, bool>();
			MouseInvertY = settingsData.CreateProperty<MouseInvertY, bool>();
			GamepadInvertY = settingsData.CreateProperty<GamepadInvertY, bool>();
			UseSpaceMouse = settingsData.CreateProperty<UseSpaceMouse, bool>();
			SpectatorHeight = settingsData.CreateProperty<SpectatorHeight, float>();
			SpectatorWidth = settingsData.CreateProperty<SpectatorWidth, float>();

			// Both values are stored as int and passed to HotKey as a pair. Together they make up
			// one keystroke.
			var hotKeyModifierSetting = settingsData.CreateProperty<ScreenshotHotKeyModifierKeys, int>();
			var hotKeyPhysicalKeySetting = settingsData.CreateProperty<ScreenshotHotKeyPurePhysicalKey, int>();

			ScreenshotHotKeyViewModel = new HotKeyViewModel(new HotKey(hotKeyModifierSetting, hotKeyPhysicalKeySetting));
		}
	}
}
