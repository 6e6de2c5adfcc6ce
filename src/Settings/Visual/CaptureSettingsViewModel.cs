/*
 * Builds the capture settings tab from the current settings data and keeps the screenshot, depth
 * and alpha options locked or unlocked according to each other and to the viewport. Each setting
 * comes from SettingsPropertyCreator, and width and height are wrapped so that values outside 500
 * to 8192 are rejected. Change events from the viewport provider and from the mode, dimension,
 * aspect-ratio, mask and extension settings all lead to handlers that call SetLockedState. Those
 * handlers also recompute AspectRatio. The constructor runs every handler once so the lock states
 * match the initial values.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Autofac;
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Converter;
using Eltador.Integration;
using Eltador.ViewModels.Renderer;

#nullable enable

namespace Eltador.ViewModels.Settings.Visual
{
    /// <summary>
    ///     Provides the data for the capture settings tab.
    /// </summary>
    public class CaptureSettingsViewModel : ObservableObject
    {
        private readonly IViewportContextProvider _viewportContextProvider;
        public const uint ResolutionWarningSize = 4096;
        /// <summary>
        /// Width and height pass validation only within these inclusive bounds, so 500 and 8192 are
        /// accepted and 499 or 8193 are rejected; 500 is also the fallback dimension when no
        /// resolution can be computed.
        /// </summary>
        public const uint ResolutionMinimumSize = 500;
        public const uint ResolutionLimitSize = 8192;
        /// <summary>
        /// Width divided by height of the active resolution; UpdateAspectRatio is its only writer
        /// in this class.
        /// </summary>
        private double _aspectRatio;

        /// <summary>
        /// Read from the environment on every access, so it follows the Pictures folder of the user
        /// running the process.
        /// </summary>
        public static string ScreenshotAutoDefaultFolder =>
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

        public ICurrentSingleSetting<ScreenshotResolution> ScreenshotResolution { get; }
        public ICurrentSingleSetting<uint> ScreenshotResolutionX { get; }
        public ICurrentSingleSetting<uint> ScreenshotResolutionY { get; }
        public ICurrentSingleSetting<bool> ScreenshotViewportAspectRatio { get; }
        public ICurrentSingleSetting<bool> ExportBackgroundMask { get; }
        public ICurrentSingleSetting<bool> ScreenshotJsonExport { get; }
        public ICurrentSingleSetting<bool> ScreenshotEdgeDetection { get; }
        public ICurrentSingleSetting<float> ScreenshotDepthRange { get; }
        public ICurrentSingleSetting<bool> ScreenshotAutoFileNameEnabled { get; }
        public ICurrentSingleSetting<string> ScreenshotAutoFolder { get; }
        public ICurrentSingleSetting<string> ScreenshotDefaultExtension { get; }
        public ICurrentSingleSetting<bool> ApplyAlphaChannelDuringImageExport { get; }
        public ICurrentSingleSetting<BitrateMode> RecordBitrateMode { get; }

        public ICurrentSingleSetting<uint> RecordFramesPerSecond { get; }
        public ICurrentSingleSetting<PanoramaResolution> PanoramaResolution { get; }

        public double AspectRatio
        {
            get => _aspectRatio;
            set => SetProperty(ref _aspectRatio, value);
        }

        public CaptureSettingsViewModel(SettingsDataProvider provider, IViewportContextProvider viewportContextProvider)
        {
            _viewportContextProvider = viewportContextProvider;
            var data = provider.CurrentSettingsData;
            ScreenshotResolution =
                SettingsPropertyCreator.CreateProperty<Setting.ScreenshotResolution, ScreenshotResolution>(data);
            // Both dimensions are wrapped with ValidateResolution, each passing its own property
            // name so the error message says which dimension is out of range.
            ScreenshotResolutionX = new ValidatedCurrentSingleSetting<uint>(
                SettingsPropertyCreator.CreateProperty<Setting.ScreenshotResolutionX, uint>(data),
                (uint value) => ValidateResolution(nameof(ScreenshotResolutionX), value));
            ScreenshotResolutionY = new ValidatedCurrentSingleSetting<uint>(
                SettingsPropertyCreator.CreateProperty<Setting.ScreenshotResolutionY, uint>(data),
                (uint value) => ValidateResolution(nameof(ScreenshotResolutionY), value));
            ScreenshotViewportAspectRatio =
                SettingsPropertyCreator.CreateProperty<Setting.ScreenshotViewportAspectRatio, bool>(data);
            ExportBackgroundMask = SettingsPropertyCreator.CreateProperty<Setting.ExportBackgroundMask, bool>(data);
            ScreenshotJsonExport = SettingsPropertyCreator.CreateProperty<Setting.ScreenshotJsonExport, bool>(data);
            ScreenshotEdgeDetection =
                SettingsPropertyCreator.CreateProperty<Setting.ScreenshotEdgeDetection, bool>(data);
            ScreenshotDepthRange = SettingsPropertyCreator.CreateProperty<Setting.ScreenshotDepthRange, float>(data);
            ScreenshotAutoFileNameEnabled =
                SettingsPropertyCreator.CreateProperty<Setting.ScreenshotAutoFileNameEnabled, bool>(data);
            ScreenshotAutoFolder = SettingsPropertyCreator.CreateProperty<Setting.ScreenshotAutoFolder, string>(data);
            ScreenshotDefaultExtension =
                SettingsPropertyCreator.CreateProperty<Setting.ScreenshotDefaultExtension, string>(data);
            ApplyAlphaChannelDuringImageExport =
                SettingsPropertyCreator.CreateProperty<Setting.ApplyAlphaChannelDuringImageExport, bool>(data);
            RecordBitrateMode = SettingsPropertyCreator.CreateProperty<Setting.RecordBitrateMode, BitrateMode>(data);
            RecordFramesPerSecond = SettingsPropertyCreator.CreateProperty<Setting.RecordFramesPerSecond, uint>(data);
            PanoramaResolution =
                SettingsPropertyCreator.CreateProperty<Setting.PanoramaResolution, PanoramaResolution>(data);

            // The viewport provider is subscribed through the weak event manager with this
            // instance as subscriber, while the settings created here get plain += handlers.
            PropertyChangedWeakEventManager.AddHandler(_viewportContextProvider,
                (_, _) => OnViewportInformationChanged(), this);
            ScreenshotResolution.PropertyChanged += (sender, e) => OnScreenshotResolutionChanged();
            ScreenshotResolutionX.PropertyChanged += (sender, e) => OnDimensionChanged(sender);
            ScreenshotResolutionY.PropertyChanged += (sender, e) => OnDimensionChanged(sender);
            ScreenshotViewportAspectRatio.PropertyChanged += (sender, e) => OnScreenshotViewportAspectRatioChanged();
            ExportBackgroundMask.PropertyChanged += (sender, e) => OnExportBackgroundMaskChanged();
            ScreenshotDefaultExtension.PropertyChanged += (sender, e) => OnScreenshotDefaultExtensionChanged();
            // Runs every dependent handler once so the lock states reflect the loaded values
            // before any change event arrives.
            UpdateDependentProperties();
        }

        /// <summary>
        /// For example, 400 yields an invalid result whose message names the dimension and reports
        /// the current value 400, while 1920 returns the shared valid result.
        /// </summary>
        private static ValidationResult ValidateResolution(string paramName, uint value) =>
            value < ResolutionMinimumSize || value > ResolutionLimitSize
                ? new ValidationResult(false,
                    $"{paramName} must be between {ResolutionMinimumSize} and {ResolutionLimitSize}. Current value: {value}.")
                : ValidationResult.ValidResult;

        /// <summary>
        /// The aspect-ratio toggle's lock is settled first, so the later handlers read its final
        /// ActiveValue when they compute the locked width and height.
        /// </summary>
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
        /// True exactly when the lock condition used in OnScreenshotResolutionChanged is false, so
        /// the toggle is shown only while it can be changed.
        /// </summary>
        public bool ScreenshotViewportAspectRatioIsVisible =>
            _viewportContextProvider.AspectRatio.HasValue &&
            ScreenshotResolution.ActiveValue == BasicTypes.ScreenshotResolution.Viewport;

        private void OnScreenshotResolutionChanged()
        {
            // Locks the aspect-ratio toggle with false when the viewport reports no aspect ratio
            // or the mode is not Viewport; the dimensions are then recomputed because they depend
            // on the toggle.
            ScreenshotViewportAspectRatio.SetLockedState(
                (!_viewportContextProvider.AspectRatio.HasValue || ScreenshotResolution.ActiveValue !=
                    BasicTypes.ScreenshotResolution.Viewport), false);
            OnScreenshotViewportAspectRatioChanged();
            RaisePropertyChanged(nameof(ScreenshotViewportAspectRatioIsVisible));
        }

        private void OnViewportInformationChanged()
        {
            ScreenshotViewportAspectRatio.SetLockedState(
                (!_viewportContextProvider.AspectRatio.HasValue || ScreenshotResolution.ActiveValue !=
                    BasicTypes.ScreenshotResolution.Viewport), false);
            OnScreenshotViewportAspectRatioChanged();
            // Unlike a mode change, a viewport change also refreshes AspectRatio here.
            UpdateAspectRatio();
            RaisePropertyChanged(nameof(ScreenshotViewportAspectRatioIsVisible));
        }

        private void OnDimensionChanged(object setting)
        {
            // With the toggle on, a width change goes through the converter so the locked height
            // follows the viewport ratio; a height change, or any change with the toggle off, only
            // refreshes AspectRatio.
            if (ScreenshotViewportAspectRatio.ActiveValue && setting == ScreenshotResolutionX)
            {
                OnScreenshotViewportAspectRatioChanged();
            }
            else
            {
                UpdateAspectRatio();
            }
        }

        private void UpdateAspectRatio()
        {
            // The double cast avoids integer division: 1920 by 1080 gives about 1.778 rather than
            // 1. A height of 0 yields infinity rather than an exception.
            AspectRatio = (double)ScreenshotResolutionX.ActiveValue / ScreenshotResolutionY.ActiveValue;
        }

        private void OnScreenshotViewportAspectRatioChanged()
        {
            // A null ratio tells the converter to use the stored width and height without fitting
            // them to the viewport.
            var newAspectRatio = ScreenshotViewportAspectRatio.ActiveValue
                ? _viewportContextProvider.AspectRatio
                : null;

            // The converter reads the serialized dimensions, which are the user's stored values,
            // not the locked active ones.
            var resolution = SettingsResolutionConverter.ConvertResolution(ScreenshotResolution.ActiveValue,
                ScreenshotResolutionX.SerializedValue, ScreenshotResolutionY.SerializedValue, newAspectRatio);

            // Width is editable only in Viewport mode. If the converter returns no resolution, 500
            // is the locked value.
            ScreenshotResolutionX.SetLockedState(
                (ScreenshotResolution.SerializedValue != BasicTypes.ScreenshotResolution.Viewport),
                resolution?.Item1 ?? ResolutionMinimumSize);
            // Height is also locked while the toggle is on, because it is then derived from the
            // width and the viewport ratio.
            ScreenshotResolutionY.SetLockedState(
                (ScreenshotResolution.SerializedValue != BasicTypes.ScreenshotResolution.Viewport ||
                 ScreenshotViewportAspectRatio.ActiveValue),
                resolution?.Item2 ?? ResolutionMinimumSize);
        }

        private void OnExportBackgroundMaskChanged()
        {
            // Depth range is editable only while background mask export is on; otherwise it is
            // locked with 20.
            ScreenshotDepthRange.SetLockedState(!ExportBackgroundMask.ActiveValue, 20f);
        }

        private void OnScreenshotDefaultExtensionChanged()
        {
            // Contains uses default string equality, so an extension that differs only in letter
            // case does not match, and a null extension is not matched by any non-null entry.
            bool hasValidFormat = FileFormat.ScreenshotFormatsSupportingAlphaChannel
                .Select(f => f.Extension)
                .Contains(ScreenshotDefaultExtension.ActiveValue);

            // Formats that cannot carry alpha lock the alpha option with false.
            ApplyAlphaChannelDuringImageExport.SetLockedState(!hasValidFormat, false);
        }
    }
}
