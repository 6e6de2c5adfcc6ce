/*
 * Turns screenshot, recording and panorama settings from the current settings data into observable
 * properties, and keeps dependent settings locked or unlocked as others change. The constructor
 * creates every property and subscribes handlers to the ones that drive others. It then calls
 * UpdateDependentProperties once, so the initial lock states match the loaded values. The
 * resolution preset, the viewport's aspect ratio and the viewport-ratio toggle decide whether X
 * and Y are editable; SettingsResolutionConverter computes the values they are locked to.
 * AspectRatio is kept as X divided by Y of the active resolution.
 */
using System;
using System.Linq;
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Converter;
using Eltador.Renderer;

namespace Eltador.ViewModels;

public class CaptureSettingsViewModel : ObservableObject
{
    public const uint ResolutionWarningSize = 4096;

    public const uint ResolutionMinimumSize = 64;

    /// <summary>
    /// IsValidResolution repeats ResolutionMinimumSize and this value as literals, so changing
    /// either constant needs the same change there.
    /// </summary>
    public const uint ResolutionLimitSize = 8192;

    private readonly IViewportInformationProvider _viewportInformationProvider;

    private double _aspectRatio;

    public static string ScreenshotAutoDefaultFolder => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

    public ICurrentSingleSetting<ScreenshotResolution> ScreenshotResolution { get; }

    public ICurrentSingleSetting<uint> ScreenshotResolutionX { get; }

    public ICurrentSingleSetting<uint> ScreenshotResolutionY { get; }

    public ICurrentSingleSetting<bool> ScreenshotViewportAspectRatio { get; }

    public ICurrentSingleSetting<bool> ExportBackgroundMask { get; }

    public ICurrentSingleSetting<float> ScreenshotDepthRange { get; }

    public ICurrentSingleSetting<bool> ScreenshotAutoFileNameEnabled { get; }

    public ICurrentSingleSetting<string> ScreenshotAutoFolder { get; }

    public ICurrentSingleSetting<string> ScreenshotDefaultExtension { get; }

    public ICurrentSingleSetting<bool> ApplyAlphaChannelDuringImageExport { get; }

    public ICurrentSingleSetting<BitrateMode> RecordBitrateMode { get; }

    public ICurrentSingleSetting<FramesPerSecond> FramesPerSecond { get; }

    public ICurrentSingleSetting<PanoramaResolution> PanoramaResolution { get; }

    public double AspectRatio
    {
        get
        {
            return _aspectRatio;
        }
        set
        {
            SetProperty(ref _aspectRatio, value, "AspectRatio");
        }
    }

    public CaptureSettingsViewModel(SettingsDataProvider provider, IViewportInformationProvider viewportInformationProvider)
    {
        _viewportInformationProvider = viewportInformationProvider;
        ObservableSettingsData currentSettingsData = provider.CurrentSettingsData;
        ScreenshotResolution = SettingsPropertyCreator.CreateProperty<Setting.ScreenshotResolution, global::Eltador.BasicTypes.ScreenshotResolution>(currentSettingsData);
        // The validation predicate never returns false. A value outside 64 to 8192 throws
        // ArgumentOutOfRangeException from it, with the setting's name in the message but "value"
        // as the parameter name.
        ScreenshotResolutionX = new ValidatedCurrentSingleSetting<uint>(SettingsPropertyCreator.CreateProperty<Setting.ScreenshotResolutionX, uint>(currentSettingsData), (uint value) => IsValidResolution("ScreenshotResolutionX", value));
        ScreenshotResolutionY = new ValidatedCurrentSingleSetting<uint>(SettingsPropertyCreator.CreateProperty<Setting.ScreenshotResolutionY, uint>(currentSettingsData), (uint value) => IsValidResolution("ScreenshotResolutionY", value));
        ScreenshotViewportAspectRatio = SettingsPropertyCreator.CreateProperty<Setting.ScreenshotViewportAspectRatio, bool>(currentSettingsData);
        ExportBackgroundMask = SettingsPropertyCreator.CreateProperty<Setting.ExportBackgroundMask, bool>(currentSettingsData);
        ScreenshotDepthRange = SettingsPropertyCreator.CreateProperty<Setting.ScreenshotDepthRange, float>(currentSettingsData);
        ScreenshotAutoFileNameEnabled = SettingsPropertyCreator.CreateProperty<Setting.ScreenshotAutoFileNameEnabled, bool>(currentSettingsData);
        ScreenshotAutoFolder = SettingsPropertyCreator.CreateProperty<Setting.ScreenshotAutoFolder, string>(currentSettingsData);
        ScreenshotDefaultExtension = SettingsPropertyCreator.CreateProperty<Setting.ScreenshotDefaultExtension, string>(currentSettingsData);
        ApplyAlphaChannelDuringImageExport = SettingsPropertyCreator.CreateProperty<Setting.ApplyAlphaChannelDuringImageExport, bool>(currentSettingsData);
        RecordBitrateMode = SettingsPropertyCreator.CreateProperty<Setting.RecordBitrateMode, global::Eltador.BasicTypes.BitrateMode>(currentSettingsData);
        FramesPerSecond = SettingsPropertyCreator.CreateProperty<Setting.FramesPerSecond, global::Eltador.BasicTypes.FramesPerSecond>(currentSettingsData);
        PanoramaResolution = SettingsPropertyCreator.CreateProperty<Setting.PanoramaResolution, global::Eltador.BasicTypes.PanoramaResolution>(currentSettingsData);
        // Viewport changes reach this object through PropertyChangedWeakEventManager with this
        // view model as the owner, while the settings it created itself are subscribed with plain
        // event handlers.
        PropertyChangedWeakEventManager.AddHandler(_viewportInformationProvider, delegate
        {
            OnViewportInformationChanged();
        }, this, Array.Empty<string>());
        ScreenshotResolution.PropertyChanged += delegate
        {
            OnScreenshotResolutionChanged();
        };
        // Only a change to X reruns OnScreenshotViewportAspectRatioChanged, which recomputes the
        // value Y is locked to; a change to Y updates AspectRatio alone.
        ScreenshotResolutionX.PropertyChanged += delegate
        {
            UpdateAspectRatio();
            OnScreenshotViewportAspectRatioChanged();
        };
        ScreenshotResolutionY.PropertyChanged += delegate
        {
            UpdateAspectRatio();
        };
        ScreenshotViewportAspectRatio.PropertyChanged += delegate
        {
            OnScreenshotViewportAspectRatioChanged();
        };
        ExportBackgroundMask.PropertyChanged += delegate
        {
            OnExportBackgroundMaskChanged();
        };
        ScreenshotDefaultExtension.PropertyChanged += delegate
        {
            OnScreenshotDefaultExtensionChanged();
        };
        // The handlers fire only on later changes, so this call applies the lock states and
        // AspectRatio for the values loaded at construction.
        UpdateDependentProperties();
    }

    /// <summary>
    /// Bounds are inclusive: 64 and 8192 pass, while 63 and 8193 throw.
    /// </summary>
    private static bool IsValidResolution(string paramName, uint value)
    {
        if (value < 64 || value > 8192)
        {
            throw new ArgumentOutOfRangeException("value", value, $"{paramName} must be between {64u} and {8192u}. Current value: {value}.");
        }
        return true;
    }

    private void UpdateDependentProperties()
    {
        OnViewportInformationChanged();
        OnScreenshotResolutionChanged();
        UpdateAspectRatio();
        OnScreenshotViewportAspectRatioChanged();
        OnExportBackgroundMaskChanged();
        OnScreenshotDefaultExtensionChanged();
    }

    /// <summary>
    /// True exactly when the viewport reports an aspect ratio and the preset is Custom. This is the
    /// opposite of the lock condition that the two handlers below apply to the toggle.
    /// </summary>
    public bool ScreenshotViewportAspectRatioIsVisible
    {
        get
        {
            if (_viewportInformationProvider.AspectRatio.HasValue)
            {
                return ScreenshotResolution.ActiveValue == global::Eltador.BasicTypes.ScreenshotResolution.Custom;
            }
            return false;
        }
    }

    private void OnScreenshotResolutionChanged()
    {
        // The toggle is locked whenever the viewport has no ratio or a preset other than Custom is
        // chosen, with false as its locked value. The resolution locks are then recomputed and the
        // visibility flag is refreshed.
        bool isLocked = !_viewportInformationProvider.AspectRatio.HasValue || ScreenshotResolution.ActiveValue != global::Eltador.BasicTypes.ScreenshotResolution.Custom;
        ScreenshotViewportAspectRatio.SetLockedState(isLocked, lockToValue: false);
        OnScreenshotViewportAspectRatioChanged();
        RaisePropertyChanged("ScreenshotViewportAspectRatioIsVisible");
    }

    private void OnViewportInformationChanged()
    {
        // Runs the same steps as OnScreenshotResolutionChanged, triggered when the viewport's
        // reported aspect ratio changes.
        double? aspectRatio = _viewportInformationProvider.AspectRatio;
        bool isLocked = !aspectRatio.HasValue || ScreenshotResolution.ActiveValue != global::Eltador.BasicTypes.ScreenshotResolution.Custom;
        ScreenshotViewportAspectRatio.SetLockedState(isLocked, lockToValue: false);
        OnScreenshotViewportAspectRatioChanged();
        RaisePropertyChanged("ScreenshotViewportAspectRatioIsVisible");
    }

    private void UpdateAspectRatio()
    {
        // Both operands are cast to double to avoid integer division: 1920 and 1080 give about
        // 1.778 rather than 1.
        AspectRatio = (double)ScreenshotResolutionX.ActiveValue / (double)ScreenshotResolutionY.ActiveValue;
    }

    private void OnScreenshotViewportAspectRatioChanged()
    {
        // The viewport ratio is handed to the converter only while the toggle is on; otherwise the
        // converter receives null.
        double? viewportAspectRatio = (ScreenshotViewportAspectRatio.ActiveValue ? _viewportInformationProvider.AspectRatio : null);
        // The converter reads the serialized X and Y rather than their active values, while the
        // preset it gets is the active one.
        Tuple<uint, uint> resolution = SettingsResolutionConverter.ConvertResolution(ScreenshotResolution.ActiveValue, ScreenshotResolutionX.SerializedValue, ScreenshotResolutionY.SerializedValue, viewportAspectRatio);
        bool isResolutionXLocked = ScreenshotResolution.SerializedValue != global::Eltador.BasicTypes.ScreenshotResolution.Custom;
        // X is locked for any preset other than Custom. If the converter returns null, both axes
        // are locked to ResolutionMinimumSize, which is 64.
        ScreenshotResolutionX.SetLockedState(isResolutionXLocked, resolution?.Item1 ?? ResolutionMinimumSize);
        // Y is also locked while the toggle is on. For example, with preset Custom and the toggle
        // on, X stays editable and Y is locked to the converter's second value.
        bool isResolutionYLocked = ScreenshotResolution.SerializedValue != global::Eltador.BasicTypes.ScreenshotResolution.Custom || ScreenshotViewportAspectRatio.ActiveValue;
        ScreenshotResolutionY.SetLockedState(isResolutionYLocked, resolution?.Item2 ?? ResolutionMinimumSize);
    }

    private void OnExportBackgroundMaskChanged()
    {
        // With mask export off, the depth range is locked with 20 as its value.
        bool isLocked = !ExportBackgroundMask.ActiveValue;
        ScreenshotDepthRange.SetLockedState(isLocked, 20f);
    }

    private void OnScreenshotDefaultExtensionChanged()
    {
        // Enumerable.Contains compares strings with default ordinal, case-sensitive equality. An
        // extension that differs only in case from a listed format therefore counts as
        // unsupported, and the alpha option is locked with false.
        bool hasValidFormat = FileFormat.ScreenshotFormatsSupportingAlphaChannel.Select((FileFormat f) => f.Extension).Contains(ScreenshotDefaultExtension.ActiveValue);
        ApplyAlphaChannelDuringImageExport.SetLockedState(!hasValidFormat, lockToValue: false);
    }
}
