/*
 * Supplies the generator's caption, loading-screen path and icon path. Each property reads the
 * current settings at access time, so every call reflects the settings as they are then.
 */
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels
{
    public class StandaloneGeneratorCustomizationProvider : IStandaloneCustomizationProvider
    {
        private ISettingsDataProvider _settingsDataProvider;
        private IEltadorWindowCaptionManager _windowCaptionManager;

        public StandaloneGeneratorCustomizationProvider(
            ISettingsDataProvider settingsDataProvider,
            IEltadorWindowCaptionManager windowCaptionManager)
        {
            _settingsDataProvider = settingsDataProvider;
            _windowCaptionManager = windowCaptionManager;
        }

        public string? Caption
        {
            // When the custom-caption toggle is on, the custom text is returned even if it is
            // empty. Otherwise the branded caption is used.
            get => _settingsDataProvider.CurrentSettingsData.GetSetting<CustomWindowCaptionEnabled>().Value.Value
                ? _settingsDataProvider.CurrentSettingsData.GetSetting<CustomWindowCaption>().Value.Value
                : _windowCaptionManager.BrandedCaption;
        }

        public string? CustomLoadingScreen
        {
            get => _settingsDataProvider.CurrentSettingsData.GetSetting<CustomLoadingScreenFile>().Value.Value;
        }

        public string? CustomIcon
        {
            get => _settingsDataProvider.CurrentSettingsData.GetSetting<CustomIconFile>().Value.Value;
        }
    }
}
