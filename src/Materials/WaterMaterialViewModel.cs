/*
 * Base view model for water materials, holding color, wind, wave and caustics settings. Wind
 * intensity, wind direction and wave height are locked unless OverrideWindSettings is on. The lock
 * is updated on each change of that flag outside loading, and once more when loading ends.
 */
using Eltador.EltadorSettings;
using SkiaSharp;

namespace Eltador.ViewModels.Materials;

public abstract class WaterMaterialViewModel : MaterialViewModelBase
{
    public ICurrentSingleSetting<SKColor> WaterColor { get; }
    public ICurrentSingleSetting<bool> OverrideWindSettings { get; }
    public ICurrentSingleSetting<float> WindIntensity { get; }
    public ICurrentSingleSetting<float> WindDirectionAngle { get; }
    public ICurrentSingleSetting<float> WaveHeight { get; }

    public ICurrentSingleSetting<float> WaveScale { get; }
    public ICurrentSingleSetting<float> CausticsIntensity { get; }

    protected WaterMaterialViewModel()
    {
        WaterColor = CreateSetting<SKColor>(nameof(WaterColor));

        OverrideWindSettings = CreateSetting<bool>(nameof(OverrideWindSettings));
        OverrideWindSettings.PropertyChanged += OverrideWindSettings_OnPropertyChanged;
        WindIntensity = CreateSetting<float>(nameof(WindIntensity));
        WindDirectionAngle = CreateSetting<float>(nameof(WindDirectionAngle));
        WaveHeight = CreateSetting<float>(nameof(WaveHeight));

        WaveScale = CreateSetting<float>(nameof(WaveScale));
        CausticsIntensity = CreateSetting<float>(nameof(CausticsIntensity));
    }

    private void OverrideWindSettings_OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        UpdateWindSettingsLockedState();
    }

    private void UpdateWindSettingsLockedState()
    {
        // During loading the lock is left alone, and EndLoading applies it once the settings are
        // in place.
        if (Loading) return;

        var entryLocked = !OverrideWindSettings.ActiveValue;
        // Example: with OverrideWindSettings off, intensity, direction and wave height are locked,
        // and each gets its serialized value; wave scale and caustics intensity stay editable.
        WindIntensity.SetLockedState(entryLocked, WindIntensity.SerializedValue);
        WindDirectionAngle.SetLockedState(entryLocked, WindDirectionAngle.SerializedValue);
        WaveHeight.SetLockedState(entryLocked, WaveHeight.SerializedValue);
    }

    protected override void EndLoading()
    {
        base.EndLoading();
        UpdateWindSettingsLockedState();
    }
}
