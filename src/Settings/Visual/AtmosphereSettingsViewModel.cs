/*
 * Exposes the atmosphere and lighting settings of the current settings data as editable properties
 * and keeps three of them locked to zero depending on the camera, HMD and render-quality state.
 * Changes to the HMD's enabled flag, to the camera-sync flags, and to the render quality,
 * projection mode and godrays settings all lead to UpdateLockedSettings, which recomputes every
 * lock from the current values.
 */
using System.ComponentModel;
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.Hmd;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.Settings.Visual
{
    public class AtmosphereSettingsViewModel : ObservableObject
    {
        #region Editable Settings

        public ICurrentSingleSetting<string> HorizonSource { get; }
        public ICurrentSingleSetting<float> HorizonRotation { get; }
        public ICurrentSingleSetting<bool> WhiteBackground { get; }
        public ICurrentSingleSetting<float> GodraysDensity { get; }
        public ICurrentSingleSetting<float> FogHeight { get; }
        public ICurrentSingleSetting<float> SunPower { get; }
        public ICurrentSingleSetting<float> StarsMoonPower { get; }
        public ICurrentSingleSetting<float> ShadowSharpness { get; }
        public ICurrentSingleSetting<float> LightBrightness { get; }
        public ICurrentSingleSetting<float> AmbientAmount { get; }
        public ICurrentSingleSetting<float> WindIntensity { get; }
        public ICurrentSingleSetting<float> WindDirectionAngle { get; }

        #endregion
        public AtmosphereSettingsViewModel(SettingsDataProvider provider, IHmdState hmdState, ICameraSyncState cameraSyncState)
        {
            _hmdState = hmdState;
            // Only the IsEnabled property of the HMD state triggers a lock update.
            PropertyChangedWeakEventManager.AddHandler(_hmdState, UpdateLockedSettings_Wrapper, this, nameof(IHmdState.IsEnabled));

            _cameraSyncState = cameraSyncState;
            // Camera syncing and the overwritten orthographic window both decide whether the view
            // counts as orthographic.
            PropertyChangedWeakEventManager.AddHandler(_cameraSyncState, UpdateLockedSettings_Wrapper, this,
                nameof(ICameraSyncState.SyncHostAppToEltador),
                nameof(ICameraSyncState.OverwrittenOrthographicWindow));

            _settingsData = provider.CurrentSettingsData;
            // Setting changes are filtered in OnSettingChanged, so only the settings that feed the
            // lock rules cause a recompute.
            _settingsData.SettingChanged += WeakEventHandler.Build<SettingChangedEventArgs>(
                OnSettingChanged,
                this,
                h => _settingsData.SettingChanged -= h);

            HorizonSource = SettingsPropertyCreator.CreateProperty<HorizonSource, string>(_settingsData);
            HorizonRotation = SettingsPropertyCreator.CreateProperty<HorizonRotation, float>(_settingsData);
            WhiteBackground = SettingsPropertyCreator.CreateProperty<WhiteBackground, bool>(_settingsData);

            GodraysDensity = SettingsPropertyCreator.CreateProperty<GodraysDensity, float>(_settingsData);
            FogHeight = SettingsPropertyCreator.CreateProperty<FogHeight, float>(_settingsData);

            SunPower = SettingsPropertyCreator.CreateProperty<SunPower, float>(_settingsData);
            StarsMoonPower = SettingsPropertyCreator.CreateProperty<StarsMoonPower, float>(_settingsData);
            ShadowSharpness = SettingsPropertyCreator.CreateProperty<ShadowSharpness, float>(_settingsData);
            LightBrightness = SettingsPropertyCreator.CreateProperty<LightBrightness, float>(_settingsData);
            AmbientAmount = SettingsPropertyCreator.CreateProperty<AmbientAmount, float>(_settingsData);
            WindIntensity = SettingsPropertyCreator.CreateProperty<WindIntensity, float>(_settingsData);
            WindDirectionAngle = SettingsPropertyCreator.CreateProperty<WindDirectionAngle, float>(_settingsData);

            // Called last because it reads GodraysDensity, FogHeight and AmbientAmount, which must
            // already be created.
            UpdateLockedSettings();
        }

        #region SkyboxSettingsAreVisible
        private bool _skyboxSettingsAreVisible;

        public bool SkyboxSettingsAreVisible
        {
            get => _skyboxSettingsAreVisible;
            set => SetProperty(ref _skyboxSettingsAreVisible, value);
        }
        #endregion

        #region Locked Settings
        private readonly IHmdState _hmdState;
        private readonly ICameraSyncState _cameraSyncState;
        private readonly ObservableSettingsData _settingsData;

        private void UpdateLockedSettings_Wrapper(object? sender, PropertyChangedEventArgs e)
        {
            UpdateLockedSettings();
        }

        private void OnSettingChanged(object? sender, SettingChangedEventArgs e)
        {
            // GodraysDensity is watched because the fog lock depends on its active value.
            if (e.SettingType == typeof(EltadorSettings.Setting.RenderQuality) || e.SettingType == typeof(ProjectionMode) || e.SettingType == typeof(GodraysDensity))
            {
                UpdateLockedSettings();
            }
        }

        private void UpdateLockedSettings()
        {
            var hmdEnabled = _hmdState.IsEnabled;

            // When the host app is synced to Eltador, or an HMD is on, orthographic mode is taken
            // from the camera-sync state. Otherwise it comes from the ProjectionMode setting.
            var allowSelfControlledCamera = _cameraSyncState.SyncHostAppToEltador || hmdEnabled;
            var projectionSetting = _settingsData.GetSetting<ProjectionMode>();
            var renderQualitySetting = _settingsData.GetSetting<EltadorSettings.Setting.RenderQuality>();

            var orthographicMode = allowSelfControlledCamera
                ? _cameraSyncState.OverwrittenOrthographicWindow != null
                : projectionSetting.Value.Value == ProjectionModes.ORTHOGRAPHIC;
                
            // Example: HMD enabled with a quality below MID locks godrays to 0; without an HMD,
            // quality has no effect on godrays.
            var hmdQualityLow = hmdEnabled && renderQualitySetting.Value.Value < BasicTypes.RenderQuality.MID;
            var renderQualityOff = renderQualitySetting.Value.Value == BasicTypes.RenderQuality.OFF;

            GodraysDensity.SetLockedState(orthographicMode || hmdQualityLow, 0f);
            // Evaluated after the godrays lock, so fog is locked whenever the view is orthographic
            // or the godrays active value reads 0f.
            FogHeight.SetLockedState(orthographicMode || GodraysDensity.ActiveValue == 0f, 0f);
            // The ambient amount is locked to 0 for every render quality other than OFF and is
            // editable only when the quality is OFF.
            AmbientAmount.SetLockedState(!renderQualityOff, 0f);
        }
        #endregion
    }

    
}
