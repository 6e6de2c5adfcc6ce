using Autofac;
using Eltador.EltadorSettings;
using Newtonsoft.Json;
using ReactiveUI;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Eltador.ViewModels.Settings.Visual;

/// <summary>
/// Represents the settings of the 'Sky' group in the settings manager.
/// </summary>
public class SkySettingsViewModel : ObservableObject
{
    /// <summary>
    /// Gets the SkyboxFile-setting.
    /// </summary>
    public ICurrentSingleSetting<string> SkyboxFile { get; }

    /// <summary>
    /// Gets the SkyboxUseSunSpot-setting.
    /// </summary>
    public ICurrentSingleSetting<bool> SkyboxUseSunSpot { get; }

    /// <summary>
    /// Gets the SkyboxNormalize-setting.
    /// </summary>
    public ICurrentSingleSetting<bool> SkyboxNormalize { get; }

    /// <summary>
    /// Gets the SkyboxNormalizeBrightness-setting.
    /// </summary>
    public ICurrentSingleSetting<float> SkyboxNormalizeBrightness { get; }

    /// <summary>
    /// Gets the HorizonSource-setting.
    /// </summary>
    public ICurrentSingleSetting<string> HorizonSource { get; }

    /// <summary>
    /// Gets the HorizonRotation-setting.
    /// </summary>
    public ICurrentSingleSetting<float> HorizonRotation { get; }

    /// <summary>
    /// Gets the WhiteBackground-setting
    /// </summary>
    public ICurrentSingleSetting<bool> WhiteBackground { get; }

    /// <summary>
    /// Gets the CloudDensity-setting
    /// </summary>
    public ICurrentSingleSetting<float> CloudDensity { get; }

    /// <summary>
    /// Gets the CloudVariety-setting
    /// </summary>
    public ICurrentSingleSetting<float> CloudVariety { get; }

    /// <summary>
    /// Gets the CloudCirrusAmount-setting
    /// </summary>
    public ICurrentSingleSetting<float> CloudCirrusAmount { get; }

    /// <summary>
    /// Gets the CloudContrails-setting
    /// </summary>
    public ICurrentSingleSetting<int> CloudContrails { get; }

    /// <summary>
    /// Gets the CloudX-setting
    /// </summary>
    public ICurrentSingleSetting<float> CloudX { get; }

    /// <summary>
    /// Gets the CloudY-setting
    /// </summary>
    public ICurrentSingleSetting<float> CloudY { get; }

    /// <summary>
    /// Gets the MoonSize-setting
    /// </summary>
    public ICurrentSingleSetting<float> MoonSize { get; }

    /// <summary>
    /// Gets the Horizon Sources.
    /// </summary>
    public static IEnumerable<string> HorizonSources
    {
        get; private set;
    }

    /// <summary>
    /// Initializes a new <see cref="SkySettingsViewModel"/> instance.
    /// </summary>
    /// <param name="provider">The SettingsDataProvider.</param>
    /// <param name="horizonTexturesProvider">Provides the available horizon textures.</param>
    public SkySettingsViewModel(SettingsDataProvider provider, IHorizonTexturesProvider horizonTexturesProvider)
    {
        var currentSettings = provider.CurrentSettingsData;

        // Static property: each new instance replaces the list for all users of it.
        HorizonSources = horizonTexturesProvider.GetAvailableTextures().Select(t => t.Id).ToList();

        SkyboxFile = currentSettings.CreateProperty<Setting.SkyboxFile, string>();
        SkyboxUseSunSpot = currentSettings.CreateProperty<Setting.SkyboxUseSunSpot, bool>();
        SkyboxNormalize = currentSettings.CreateProperty<Setting.SkyboxNormalize, bool>();
        SkyboxNormalizeBrightness = currentSettings.CreateProperty<Setting.SkyboxNormalizeBrightness, float>();

        HorizonSource = currentSettings.CreateProperty<Setting.HorizonSource, string>();
        HorizonRotation = currentSettings.CreateProperty<Setting.HorizonRotation, float>();
        WhiteBackground = currentSettings.CreateProperty<Setting.WhiteBackground, bool>();
        CloudDensity = currentSettings.CreateProperty<Setting.CloudDensity, float>();
        CloudVariety = currentSettings.CreateProperty<Setting.CloudVariety, float>();
        CloudCirrusAmount = currentSettings.CreateProperty<Setting.CloudCirrusAmount, float>();
        CloudContrails = currentSettings.CreateProperty<Setting.CloudContrails, int>();
        CloudX = currentSettings.CreateProperty<Setting.CloudX, float>();
        CloudY = currentSettings.CreateProperty<Setting.CloudY, float>();
        MoonSize = currentSettings.CreateProperty<Setting.MoonSize, float>();

        // Runs once before the handlers are attached, so the initial locks match the stored
        // values.
        UpdateHorizonSource();

        HorizonSource.PropertyChanged += (sender, args) => UpdateHorizonSource();
        SkyboxFile.PropertyChanged += (sender, args) => UpdateHorizonSource();
        // When normalizing is off, brightness is locked at 2000. LockSkyboxDependentSettings
        // applies the same rule, and also requires a custom skybox file.
        SkyboxNormalize.PropertyChanged += (sender, args) => SkyboxNormalizeBrightness.SetLockedState(!SkyboxNormalize.ActiveValue, 2000f);
    }

    private void UpdateHorizonSource(object sender = null, PropertyChangedEventArgs e = null)
    {
        LockHorizonPlateRotation();
        LockSkyboxDependentSettings();
    }

    private void LockHorizonPlateRotation()
    {
        // These bracketed identifiers are compared as exact strings, so they must match the IDs
        // used for horizon sources.
        var isSkySkybox = HorizonSource.ActiveValue == "[Skybox]";

        // If we use the "Horizon type" Skybox will using an empty file name results in using the builtin one
        // That builtin one should not be effected my the rotation
        var isUsingBuiltInSkybox = isSkySkybox && string.IsNullOrEmpty(SkyboxFile.ActiveValue);

        // The horizon rotation setting should be locked on types clear and skybox (when using the builtin one)
        var lockRotation = HorizonSource.ActiveValue == "[Clear]" || isUsingBuiltInSkybox;
        HorizonRotation.SetLockedState(lockRotation);
    }

    private void LockSkyboxDependentSettings()
    {
        var isSkySkybox = HorizonSource.ActiveValue == "[Skybox]";
        // A custom skybox file counts only when the source is Skybox and the file name is not
        // empty. The sun spot and normalize options apply only to such a file.
        var usesSkyboxFile = isSkySkybox && !string.IsNullOrEmpty(SkyboxFile.ActiveValue);

        LockHorizonPlateRotation();

        // Dependend settings when using skybox
        SkyboxUseSunSpot.SetLockedState(!usesSkyboxFile);
        SkyboxNormalize.SetLockedState(!usesSkyboxFile);

        var normalizeSkyboxIsLocked = !usesSkyboxFile || !SkyboxNormalize.ActiveValue;
        SkyboxNormalizeBrightness.SetLockedState(normalizeSkyboxIsLocked, 2000f);

        // Dependend settings when NOT using skybox
        CloudDensity.SetLockedState(isSkySkybox);
        CloudCirrusAmount.SetLockedState(isSkySkybox);
        CloudVariety.SetLockedState(isSkySkybox);
        CloudX.SetLockedState(isSkySkybox);
        CloudY.SetLockedState(isSkySkybox);
        CloudContrails.SetLockedState(isSkySkybox);
    }
}
