using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels
{
    /// <summary>
    /// Provides access to sky settings (i.e. horizon and clouds) interfacing with the UI.
    /// </summary>
    public class SkySettingsViewModel : ObservableObject
    {
        #region settings

        /// <summary>
        /// Gets the active value for the setting that determines the file used for the skybox.
        /// </summary>
        public ICurrentSingleSetting<string> SkyboxFile { get; }

        /// <summary>
        /// Gets the active value for the setting that determines whether to overlay the sun disk the skybox.
        /// </summary>
        public ICurrentSingleSetting<bool> SkyboxUseSunSpot { get; }

        /// <summary>
        /// Gets the active value for the setting that determines whether to normalize the brightness of the skybox. This is only relevant for environment lighting (not for the rendered sky).
        /// </summary>
        public ICurrentSingleSetting<bool> SkyboxNormalize { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the targeted brightness if normalizing the skybox.
        /// </summary>
        public ICurrentSingleSetting<float> SkyboxNormalizeBrightness { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the type of source for the horizon.
        /// </summary>
        public ICurrentSingleSetting<string> HorizonSource { get; }
        
        /// <summary>
        /// Gets the active value for the setting that determines the horizontal rotation (around the up axis) of the horizon plate.
        /// </summary>
        public ICurrentSingleSetting<float> HorizonRotation { get; }

        /// <summary>
        /// Gets the active value for the setting that determines whether to use a white background.
        /// </summary>
        public ICurrentSingleSetting<bool> WhiteBackground { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the density of the clouds.
        /// </summary>
        public ICurrentSingleSetting<float> CloudDensity { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the variatly of the clouds.
        /// </summary>
        public ICurrentSingleSetting<float> CloudVariety { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the amount of cirrus clouds in sky.
        /// </summary>
        public ICurrentSingleSetting<float> CloudCirrusAmount { get; }
        
        /// <summary>
        /// Gets the active value for the setting that determines the amount of condensation trails in the sky.
        /// </summary>
        public ICurrentSingleSetting<int> CloudContrails { get; }
        
        /// <summary>
        /// Gets the active value for the setting that determines the velocity of clouds over the world's x axis.
        /// </summary>
        public ICurrentSingleSetting<float> CloudX { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the velocity of clouds over the world's y axis.
        /// </summary>
        public ICurrentSingleSetting<float> CloudY { get; }
        
        /// <summary>
        /// Gets the active value for the setting that determines the size of the moon.
        /// </summary>
        public ICurrentSingleSetting<float> MoonSize { get; }

        #endregion

        /// <summary>
        /// List of all the available horizon sources from EltadorResources
        /// </summary>
        public static IEnumerable<string> HorizonSources { get; private set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="SkySettingsViewModel" /> class.
        /// </summary>
        /// <param name="provider">The settings data provider</param>
        /// <param name="horizonTexturesProvider">The provider for the available horizon textures.</param>
        public SkySettingsViewModel(SettingsDataProvider provider, IHorizonTexturesProvider horizonTexturesProvider)
        {
            // Static list is replaced by every new instance, so it reflects the textures of the
            // latest construction.
            ObservableSettingsData observableProvider = provider.CurrentSettingsData;
            HorizonSources = horizonTexturesProvider.GetAvailableTextures().Select(t => t.Id).ToList();

            SkyboxFile = observableProvider.CreateProperty<Setting.SkyboxFile, string>();
            SkyboxUseSunSpot = observableProvider.CreateProperty<Setting.SkyboxUseSunSpot, bool>();
            SkyboxNormalize = observableProvider.CreateProperty<Setting.SkyboxNormalize, bool>();
            SkyboxNormalizeBrightness = observableProvider.CreateProperty<Setting.SkyboxNormalizeBrightness, float>();
            
            HorizonSource = observableProvider.CreateProperty<Setting.HorizonSource, string>();
            HorizonRotation = observableProvider.CreateProperty<Setting.HorizonRotation, float>();
            
            WhiteBackground = observableProvider.CreateProperty<Setting.WhiteBackground, bool>();
            
            CloudDensity = observableProvider.CreateProperty<Setting.CloudDensity, float>();
            CloudVariety = observableProvider.CreateProperty<Setting.CloudVariety, float>();
            CloudCirrusAmount = observableProvider.CreateProperty<Setting.CloudCirrusAmount, float>();
            CloudContrails = observableProvider.CreateProperty<Setting.CloudContrails, int>();
            
            CloudX = observableProvider.CreateProperty<Setting.CloudX, float>();
            CloudY = observableProvider.CreateProperty<Setting.CloudY, float>();
            
            MoonSize = observableProvider.CreateProperty<Setting.MoonSize, float>();
                        
            // Applies the locks once for the loaded values before any change event arrives.
            UpdateHorizonSource();
            HorizonSource.PropertyChanged += (sender, args) => UpdateHorizonSource();
            SkyboxFile.PropertyChanged += (sender, args) => UpdateHorizonSource();
            // Brightness is editable only while normalizing is on; otherwise it is locked at 2000.
            // LockSkyboxDependentSettings also checks that a skybox file is set.
            SkyboxNormalize.PropertyChanged += (sender, args) => SkyboxNormalizeBrightness.SetLockedState(!SkyboxNormalize.ActiveValue, 2000);
        }

        /// <summary>
        /// Parameters are unused and default to null, so it can be called directly or as a handler.
        /// </summary>
        private void UpdateHorizonSource(object sender = null, PropertyChangedEventArgs e = null)
        {
            LockHorizonPlateRotation();
            LockSkyboxDependentSettings();
        }
        
        private void LockHorizonPlateRotation()
        {
            // Skybox source with no file set counts as auto horizon and is treated like a clear
            // horizon.
            bool isAutoHorizon = HorizonSource.ActiveValue == "[Skybox]" && string.IsNullOrEmpty(SkyboxFile.ActiveValue);
            // Rotation is locked at 0 for a clear or auto horizon, since no plate is shown to
            // rotate.
            bool clearHorizon = HorizonSource.ActiveValue == "[Clear]" || isAutoHorizon;
            //When Auto mode is used, the skybox switches to showing the background image and the rotation should be disabled
            HorizonRotation.SetLockedState(clearHorizon, 0);
        }

        private void LockSkyboxDependentSettings()
        {
            bool skyBoxModeActive = HorizonSource.ActiveValue == "[Skybox]";
            // Outside skybox mode the file is locked to empty. So checks for an empty file also
            // cover "not in skybox mode".
            SkyboxFile.SetLockedState(!skyBoxModeActive, string.Empty);

            bool skyboxAndCubemapActive = skyBoxModeActive && !string.IsNullOrEmpty(SkyboxFile.ActiveValue);
            // Runs a second time after the file lock above, so rotation sees the file value as it
            // is after locking.
            LockHorizonPlateRotation();
            // Sun spot and normalization only make sense when a skybox file is actually loaded.
            SkyboxUseSunSpot.SetLockedState(!skyboxAndCubemapActive, false);
            SkyboxNormalize.SetLockedState(!skyboxAndCubemapActive, false);
            
            bool skyboxNormalizeBrightness = !skyboxAndCubemapActive || !SkyboxNormalize.ActiveValue;
            SkyboxNormalizeBrightness.SetLockedState(skyboxNormalizeBrightness, 2000);

            // Clouds are locked at zero in skybox mode, since the skybox replaces the rendered
            // sky.
            CloudDensity.SetLockedState(skyBoxModeActive, 0f);
            CloudCirrusAmount.SetLockedState(skyBoxModeActive, 0f);
            CloudVariety.SetLockedState(skyBoxModeActive, 0f);
            CloudX.SetLockedState(skyBoxModeActive, 0f);
            CloudY.SetLockedState(skyBoxModeActive, 0f);
            CloudContrails.SetLockedState(skyBoxModeActive, 0);
        }
    }
}
