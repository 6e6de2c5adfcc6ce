/*
 * Base view model for materials with transparency. It ties together an optional mask slot, the
 * transparency settings and an opacity warning. Turning transparency on or changing opacity
 * re-evaluates whether the warning shows, and the transparency mode renames the mask slot between
 * transmittance and cutout. The transparency sanity check runs only outside loading, and
 * EndLoading applies the title and warning once after the settings are loaded.
 */
using System.ComponentModel;
using Eltador.EltadorSettings;
using SkiaSharp;
using Eltador.ViewModels.Materials.Textures;

namespace Eltador.ViewModels.Materials;
using Localization = Eltador.Localization.MaterialEditor;

public abstract class TransparencyMaterialViewModel : MaterialViewModelBase
{
    private bool _showTransmittanceOpacityWarning;

    /// <summary>
    /// Given as a percentage, while opacity is stored as a fraction, so the threshold is divided by
    /// 100 before the comparison.
    /// </summary>
    public const double MaxTransparentOpacityPercentage = 94d;

    /// <summary>
    /// Built once for the type from the localized format string, with the threshold inserted.
    /// </summary>
    public static readonly string TransmittanceOpacityWarning = string.Format(Localization.Transmittance_Opacity_Warning, MaxTransparentOpacityPercentage);

    public MaskTextureSlot MaskTexture { get; }

    public ICurrentSingleSetting<bool> HasTransparency { get; }
    public ICurrentSingleSetting<double> Opacity { get; }
    public ICurrentSingleSetting<SKColor> TintColor { get; }
    public ICurrentSingleSetting<double> IndexOfRefraction { get; }
    public ICurrentSingleSetting<bool> IsSolidGlass { get; }

    public bool ShowTransmittanceOpacityWarning
    {
        get => _showTransmittanceOpacityWarning;
        set => SetProperty(ref _showTransmittanceOpacityWarning, value);
    }

    protected TransparencyMaterialViewModel(MaskTextureSlot maskTextureModel)
    {
        // The mask slot may be null; other members check for it before use.
        if (maskTextureModel is not null)
        {
            MaskTexture = maskTextureModel;
            // Any change on the mask slot is announced again as a change of MaskTexture itself.
            PropertyChangedWeakEventManager.AddHandler(MaskTexture, OnMaskTexturePropertyChanged, this);
        }

        HasTransparency = CreateSetting<bool>(nameof(HasTransparency));
        PropertyChangedWeakEventManager.AddHandler(HasTransparency, HasTransparency_OnPropertyChangedSanityCheck, this);

        Opacity = CreateSetting<double>(nameof(Opacity));
        PropertyChangedWeakEventManager.AddHandler(Opacity, Opacity_OnPropertyChanged, this);

        TintColor = CreateSetting<SKColor>(nameof(TintColor));
        IndexOfRefraction = CreateSetting<double>(nameof(IndexOfRefraction));
        IsSolidGlass = CreateSetting<bool>(nameof(IsSolidGlass));
    }

    private void OnMaskTexturePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(MaskTexture));
    }

    private void HasTransparency_OnPropertyChangedSanityCheck(object? sender, PropertyChangedEventArgs e)
    {
        if (Loading)
            return;

        // Switching transparency on while opacity is zero in both its active and serialized values
        // sets the serialized opacity to 0.5.
        if (HasTransparency.ActiveValue && Opacity.ActiveValue.Equals(0d) && Opacity.SerializedValue.Equals(0d))
            Opacity.SerializedValue = 0.5;

        SetTextureSlotTitle();
        SetTransmittanceOpacityWarning();
    }

    private void Opacity_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        SetTransmittanceOpacityWarning();
    }

    public override void UpdateLockStates()
    {
        // Solid glass is locked while the mask slot is enabled; without a mask slot it is
        // unlocked.
        IsSolidGlass.SetLockedState(MaskTexture?.IsEnabled.ActiveValue ?? false);
    }

    public override void ResetUiState()
    {
        MaskTexture?.ResetUiState();
    }

    protected override void EndLoading()
    {
        SetTextureSlotTitle();
        SetTransmittanceOpacityWarning();

        base.EndLoading();
    }

    private void SetTextureSlotTitle()
    {
        if (MaskTexture is null)
            return;

        MaskTexture.Title = HasTransparency.ActiveValue
            ? Localization.Transparency_Type_Transmittance
            : Localization.Transparency_Type_Cutout;
    }

    private void SetTransmittanceOpacityWarning()
    {
        if (HasTransparency.ActiveValue)
        {
            // Example: with transparency on, an opacity of 0.95 shows the warning and 0.5 does
            // not; the threshold is converted to float before the comparison.
            ShowTransmittanceOpacityWarning = Opacity.ActiveValue >= (float)(MaxTransparentOpacityPercentage / 100);
        }
        else
        {
            ShowTransmittanceOpacityWarning = false;
        }
    }
}
