/*
 * Builds the image tab's tone mapping and post-effect settings from the current settings data and
 * locks some of them depending on other state. While the headset state reports enabled, motion
 * blur, bloom, vignette and lens flare are locked at 0. While auto contrast is on, highlights and
 * shadows are locked at 0. Both triggers are observed through the weak event manager, and the
 * constructor applies both rules once at the end.
 */
using System.Runtime.CompilerServices;
using Autofac;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.Hmd;

#nullable enable

namespace Eltador.ViewModels.Settings.Visual
{
    /// <summary>
    ///     Provides the data for the image tab.
    /// </summary>
    public class ImageSettingsViewModel : ObservableObject
    {
        private readonly IHmdState _hmdState;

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
            // Registered before the settings exist. The initial lock state therefore comes from
            // UpdateDependentProperties at the end of the constructor, after every setting is
            // assigned.
            PropertyChangedWeakEventManager.AddHandler(_hmdState, (_, _) => OnHmdStateChanged(), this);
            var data = provider.CurrentSettingsData;
            AutoContrast = SettingsPropertyCreator.CreateProperty<AutoContrast, bool>(data);
            PropertyChangedWeakEventManager.AddHandler(AutoContrast, (_, _) => OnAutoContrastChanged(), this);
            TonemapHighlights = SettingsPropertyCreator.CreateProperty<TonemapHighlights, float>(data);
            TonemapShadows = SettingsPropertyCreator.CreateProperty<TonemapShadows, float>(data);
            Saturation = SettingsPropertyCreator.CreateProperty<Saturation, float>(data);
            ColorTemperature = SettingsPropertyCreator.CreateProperty<ColorTemperature, float>(data);
            MotionBlur = SettingsPropertyCreator.CreateProperty<MotionBlur, float>(data);
            LensflareIntensity = SettingsPropertyCreator.CreateProperty<LensflareIntensity, float>(data);
            BloomIntensity = SettingsPropertyCreator.CreateProperty<BloomIntensity, float>(data);
            VignetteIntensity = SettingsPropertyCreator.CreateProperty<VignetteIntensity, float>(data);
            ChromaticAberration = SettingsPropertyCreator.CreateProperty<ChromaticAberration, float>(data);
            // Applies both lock rules to the loaded values so the tab starts consistent without
            // waiting for an event.
            UpdateDependentProperties();
        }

        private void UpdateDependentProperties()
        {
            OnHmdStateChanged();
            OnAutoContrastChanged();
        }

        private void OnHmdStateChanged()
        {
            var isHmdActivated = _hmdState.IsEnabled;
            // The four effects are locked together with 0 while the headset is enabled, and
            // unlocked with it when it is disabled.
            MotionBlur.SetLockedState(isHmdActivated, 0f);
            BloomIntensity.SetLockedState(isHmdActivated, 0f);
            VignetteIntensity.SetLockedState(isHmdActivated, 0f);
            LensflareIntensity.SetLockedState(isHmdActivated, 0f);
        }

        private void OnAutoContrastChanged()
        {
            var autoContrastIsEnabled = AutoContrast.ActiveValue;
            // Auto contrast takes over tone mapping, so both manual sliders are locked with 0
            // while it is on.
            TonemapHighlights.SetLockedState(autoContrastIsEnabled, 0f);
            TonemapShadows.SetLockedState(autoContrastIsEnabled, 0f);
        }
    }
}
