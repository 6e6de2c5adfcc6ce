/*
 * Exposes the current rendering settings as bindable properties and keeps their lock states
 * consistent with each other and with HMD, camera-sync, GUI-mode and room-visualization state. The
 * constructor creates every setting from the provider's current data, then subscribes handlers so
 * that changes to rendering style, art mode, projection mode or the external state objects re-run
 * ReevaluateViewParams. That method recomputes the exposure, field-of-view, projection and
 * depth-of-field locks. Separate handlers keep the two light-view sliders at least 10 apart and
 * lock the dependent light-view and DoF settings. RenderMode folds ArtisticMode and RenderingStyle
 * into one value and writes both back when set.
 */
using Autofac;
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.FeatureFlags;
using Eltador.Hmd;
using Eltador.RendererApi;
using static Eltador.RendererApi.EltadorAPI;
using Eltador.ViewModels.BuildingPerformance;
using Eltador.ViewModels.Renderer;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.ComponentModel;
using System.Text.Json;

namespace Eltador.ViewModels.Settings.Visual;

/// <summary>
/// Represents the settings of the 'Rendering' group in the settings manager.
/// </summary>
public class RenderingSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Smallest gap kept between the light-view minimum and maximum; each slider bound is derived
    /// from the other setting's value plus or minus this.
    /// </summary>
    private const float MinimalLightViewMinMaxDistance = 10f;
    /// <summary>
    /// Upper limit for the minimum slider's range; once LightViewMaximum reaches this, the bound
    /// stops following it.
    /// </summary>
    private const float MaximalValueForMinSlider = 9999;

    private readonly IHmdState _hmdState;
    private readonly ICameraSyncState _cameraSyncState;
    private readonly IApplicationState _applicationState;
    private readonly BuildingPerformanceState _buildingPerformanceState;
    /// <summary>
    /// Read once from a fresh Setting.FieldOfView; ReevaluateFoV hands this value to the
    /// FieldOfView lock while the HMD is enabled.
    /// </summary>
    private readonly float _defaultFieldOfView = new Setting.FieldOfView().DefaultValue;

    /// <summary>
    /// Gets the AutoExposure-setting
    /// </summary>
    public ICurrentSingleSetting<bool> AutoExposure { get; }
    /// <summary>
    /// Gets the OutlineThickness-setting
    /// </summary>
    public ICurrentSingleSetting<float> OutlineThickness { get; }

    /// <summary>
    /// Gets the RenderingStyle-setting
    /// </summary>
    public ICurrentSingleSetting<RenderingStyle> RenderingStyle { get; }
    /// <summary>
    /// Gets the PolystyrolTransmission-setting
    /// </summary>
    public ICurrentSingleSetting<float> PolystyrolTransmission { get; }

    /// <summary>
    /// Gets the LightViewAuto-setting
    /// </summary>
    public ICurrentSingleSetting<bool> LightViewAuto { get; }
    /// <summary>
    /// Gets the LightViewMinimum-setting
    /// </summary>
    public ICurrentSingleSetting<float> LightViewMinimum { get; }
    /// <summary>
    /// Gets the LightViewMaximum-setting
    /// </summary>
    public ICurrentSingleSetting<float> LightViewMaximum { get; }
    /// <summary>
    /// Gets the ExposureBrightness-setting
    /// </summary>
    public ICurrentSingleSetting<float> ExposureBrightness { get; }

    /// <summary>
    /// Gets the DofStrength-setting
    /// </summary>
    public ICurrentSingleSetting<float> DofStrength { get; }
    /// <summary>
    /// Gets the DofAutofocus-setting
    /// </summary>
    public ICurrentSingleSetting<bool> DofAutofocus { get; }
    /// <summary>
    /// Gets the DofFocalPoint-setting
    /// </summary>
    public ICurrentSingleSetting<float> DofFocalPoint { get; }
    /// <summary>
    /// Gets the FieldOfView-setting
    /// </summary>
    public ICurrentSingleSetting<float> FieldOfView { get; }
    /// <summary>
    /// gets the ProjectionMode-setting
    /// </summary>
    public ICurrentSingleSetting<ProjectionModes> ProjectionMode { get; }
    /// <summary>
    /// gets the RenderQuality-setting
    /// </summary>
    public ICurrentSingleSetting<RenderQuality> RenderQuality { get; }
    /// <summary>
    /// gets the ArtisticMode-Setting
    /// </summary>
    public ICurrentSingleSetting<ArtMode> ArtisticMode { get; }

    /// <summary>
    /// gets the ArtisticOutlines-Setting
    /// </summary>
    public ICurrentSingleSetting<ArtisticOutlines> ArtisticOutlines { get; }

    /// <summary>
    /// gets the Jitter-Setting
    /// </summary>
    public ICurrentSingleSetting<float> Jitter { get; }

    /// <summary>
    /// gets the ExtendedLines-Setting
    /// </summary>
    public ICurrentSingleSetting<float> ExtendedLines { get; }

    /// <summary>
    /// gets the Palette-Setting
    /// </summary>
    public ICurrentSingleSetting<SketchPalettes> Palette { get; }

    /// <summary>
    /// gets the HatchedShadows-Setting
    /// </summary>
    public ICurrentSingleSetting<bool> HatchedShadows { get; }
    /// <summary>
    /// gets the ColorGradient-Setting
    /// </summary>
    public ICurrentSingleSetting<float> ColorGradient { get; }
    /// <summary>
    /// gets the SurfaceDetail-Setting
    /// </summary>
    public ICurrentSingleSetting<float> SurfaceDetail { get; }
    /// <summary>
    /// gets the BleedingColor-Setting
    /// </summary>
    public ICurrentSingleSetting<float> BleedingColor { get; }
    /// <summary>
    /// Gets the TransparentGlass-Setting
    /// </summary>
    public ICurrentSingleSetting<bool> TransparentGlass { get; }

    /// <summary>
    /// Initial bounds before SetSlidersMinMaxValues runs in the constructor; the minimum bound is
    /// then replaced from LightViewMinimum.
    /// </summary>
    private float _maximumSliderMinValue = 900;
    /// <summary>
    /// Only read by MaximumSliderMaxValue, which has no setter, so it stays 12000 in this class.
    /// </summary>
    private float _maximumSliderMaxValue = 12000;
    /// <summary>
    /// Updates the minimum possible range value of the maximum light view slider
    /// </summary>
    public float MaximumSliderMinValue
    {
        get => _maximumSliderMinValue;
        set => SetProperty(ref _maximumSliderMinValue, value);
    }
    /// <summary>
    /// Gets the maximum possible range value of the maximum light view slider
    /// </summary>
    public float MaximumSliderMaxValue => _maximumSliderMaxValue;

    /// <summary>
    /// Starts at 0 and is set from LightViewMaximum in the constructor through
    /// SetSlidersMinMaxValues.
    /// </summary>
    private float _minimumSliderMaxValue;
    /// <summary>
    /// Updates the maximum possible range value of the minimum light view slider
    /// </summary>
    public float MinimumSliderMaxValue
    {
        get => _minimumSliderMaxValue;
        set => SetProperty(ref _minimumSliderMaxValue, value);
    }

    /// <summary>
    /// Gets the selected <see cref="RenderModes"/> or sets it to the corresponding settings if set.
    /// </summary>
    public RenderModes? RenderMode {
        // Art mode takes precedence: any ArtMode other than None decides the result, and
        // RenderingStyle matters only when it is None. For example Sketch with WhiteModel gives
        // SKETCH, while None with Polystyrol gives POLYSTYROL. Unmatched values of either enum
        // fall back to NONE, so the getter never returns null despite the nullable type.
        get {
            RenderModes activeRenderMode;
            var activeArtMode = ArtisticMode.ActiveValue;
            switch (activeArtMode)
            {
                case ArtMode.None:
                    var activeVisualMode = RenderingStyle.ActiveValue;
                    activeRenderMode = activeVisualMode switch
                    {
                        BasicTypes.RenderingStyle.Standard => RenderModes.NONE,
                        BasicTypes.RenderingStyle.WhiteModel => RenderModes.WHITE,
                        BasicTypes.RenderingStyle.Polystyrol => RenderModes.POLYSTYROL,
                        BasicTypes.RenderingStyle.LightView => RenderModes.LIGHT_VIEW,
                        _ => RenderModes.NONE
                    };
                    break;
                case ArtMode.Sketch:
                    activeRenderMode = RenderModes.SKETCH;
                    break;
                case ArtMode.Watercolor:
                    activeRenderMode = RenderModes.WATERCOLOR;
                    break;
                default:
                    activeRenderMode = RenderModes.NONE;
                    break;
            }

            return activeRenderMode;
        }
        // Writes ArtisticMode first, then RenderingStyle; every artistic mode is paired with
        // Standard, so reading RenderMode afterwards yields the value that was set under the
        // getter's precedence rule.
        set {
            // A null value changes no setting but still raises PropertyChanged, so bindings
            // re-read the current mode.
            if (value != null)
            {
                switch (value)
                {
                    case RenderModes.NONE:
                        ArtisticMode.ActiveValue = ArtMode.None;
                        RenderingStyle.ActiveValue = BasicTypes.RenderingStyle.Standard;
                        break;
                    case RenderModes.WHITE:
                        ArtisticMode.ActiveValue = ArtMode.None;
                        RenderingStyle.ActiveValue = BasicTypes.RenderingStyle.WhiteModel;
                        break;
                    case RenderModes.POLYSTYROL:
                        ArtisticMode.ActiveValue = ArtMode.None;
                        RenderingStyle.ActiveValue = BasicTypes.RenderingStyle.Polystyrol;
                        break;
                    case RenderModes.LIGHT_VIEW:
                        ArtisticMode.ActiveValue = ArtMode.None;
                        RenderingStyle.ActiveValue = BasicTypes.RenderingStyle.LightView;
                        break;
                    case RenderModes.SKETCH:
                        ArtisticMode.ActiveValue = ArtMode.Sketch;
                        RenderingStyle.ActiveValue = BasicTypes.RenderingStyle.Standard;
                        break;
                    case RenderModes.WATERCOLOR:
                        ArtisticMode.ActiveValue = ArtMode.Watercolor;
                        RenderingStyle.ActiveValue = BasicTypes.RenderingStyle.Standard;
                        break;
                }
            }

            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Gets whether the video editor is open.
    /// </summary>
    public bool IsVideoEditorOpen => _applicationState.GuiMode == GuiMode.VideoEditor;

    private FovType _fovType;

    /// <summary>
    /// Gets whether the current field of view is horizontal or vertical.
    /// </summary>
    public FovType FieldOfViewType
    {
        get => _fovType;
        private set => SetProperty(ref _fovType, value);
    }

    /// <summary>
    /// Creates a new <see cref="RenderingSettingsViewModel"/>
    /// </summary>
    /// <param name="hmdState">The component that holds the current HMD state</param>
    /// <param name="cameraSyncState">The component that holds the current camera sync state</param>
    /// <param name="provider">The settings data provider providing the settings</param>
    /// <param name="applicationState">The component manages Eltador application state</param>
    /// <param name="buildingPerformanceState">The component that handles bp state</param>
    public RenderingSettingsViewModel(
        IHmdState hmdState,
        ICameraSyncState cameraSyncState,
        SettingsDataProvider provider,
        IApplicationState applicationState,
        BuildingPerformanceState buildingPerformanceState)
    {
        _hmdState = hmdState;
        // Any property change on the HMD state triggers ReevaluateViewParams, whichever property
        // changed; the camera-sync subscription below works the same way.
        PropertyChangedWeakEventManager.AddHandler(_hmdState, OnViewParamsRelatedPropertyChanged, this);

        _cameraSyncState = cameraSyncState;
        PropertyChangedWeakEventManager.AddHandler(_cameraSyncState, OnViewParamsRelatedPropertyChanged, this);

        _buildingPerformanceState = buildingPerformanceState;
        // Only IsVisualizationEnabled changes are acted on; see OnBuildingPerformanceStateChanged.
        PropertyChangedWeakEventManager.AddHandler(_buildingPerformanceState, OnBuildingPerformanceStateChanged, this);

        _applicationState = applicationState;
        // The third argument removes the wrapper handler from GuiModeChanged; OnGuiModeChanged
        // only raises IsVideoEditorOpen.
        _applicationState.GuiModeChanged += WeakEventHandler.Build<GuiModeChangedEventArgs>(OnGuiModeChanged, this,
            handler => { _applicationState.GuiModeChanged -= handler; });

        var currentSettings = provider.CurrentSettingsData;

        // Every setting must exist before the handler subscriptions and the initial evaluation at
        // the end of the constructor, which read them.
        AutoExposure = currentSettings.CreateProperty<Setting.AutoExposure, bool>();
        OutlineThickness = currentSettings.CreateProperty<Setting.OutlineThickness, float>();
        RenderingStyle = currentSettings.CreateProperty<Setting.RenderingStyle, RenderingStyle>();
        PolystyrolTransmission = currentSettings.CreateProperty<Setting.PolystyrolTransmission, float>();
        LightViewAuto = currentSettings.CreateProperty<Setting.LightViewAuto, bool>();
        LightViewMinimum = currentSettings.CreateProperty<Setting.LightViewMinimum, float>();
        LightViewMaximum = currentSettings.CreateProperty<Setting.LightViewMaximum, float>();
        ExposureBrightness = currentSettings.CreateProperty<Setting.ExposureBrightness, float>();
        DofStrength = currentSettings.CreateProperty<Setting.DofStrength, float>();
        DofAutofocus = currentSettings.CreateProperty<Setting.DofAutoFocus, bool>();
        DofFocalPoint = currentSettings.CreateProperty<Setting.DofFocalPoint, float>();
        FieldOfView = currentSettings.CreateProperty<Setting.FieldOfView, float>();
        RenderQuality = currentSettings.CreateProperty<Setting.RenderQuality, BasicTypes.RenderQuality>();
        ProjectionMode = currentSettings.CreateProperty<Setting.ProjectionMode, ProjectionModes>();
        ArtisticMode = currentSettings.CreateProperty<Setting.ArtisticMode, ArtMode>();
        ArtisticOutlines = currentSettings.CreateProperty<Setting.ArtisticOutlines, BasicTypes.ArtisticOutlines>();
        Jitter = currentSettings.CreateProperty<Setting.Jitter, float>();
        ExtendedLines = currentSettings.CreateProperty<Setting.ExtendedLines, float>();
        Palette = currentSettings.CreateProperty<Setting.Palette, SketchPalettes>();
        HatchedShadows = currentSettings.CreateProperty<Setting.HatchedShadows, bool>();
        ColorGradient = currentSettings.CreateProperty<Setting.ColorGradient, float>();
        SurfaceDetail = currentSettings.CreateProperty<Setting.SurfaceDetail, float>();
        BleedingColor = currentSettings.CreateProperty<Setting.BleedingColor, float>();
        TransparentGlass = currentSettings.CreateProperty<Setting.TransparentGlass, bool>();

        // RenderMode is computed from these two settings, so a change to either must notify
        // bindings of RenderMode.
        RenderingStyle.PropertyChanged += (s, e) => RaisePropertyChanged(nameof(RenderMode));
        ArtisticMode.PropertyChanged += (s, e) => RaisePropertyChanged(nameof(RenderMode));

        // Both also re-run ReevaluateViewParams, which reads RenderingStyle for the exposure
        // locks.
        RenderingStyle.PropertyChanged += OnViewParamsRelatedPropertyChanged;
        ArtisticMode.PropertyChanged += OnViewParamsRelatedPropertyChanged;

        // Toggling automatic light view re-locks both light-view settings; the min and max
        // handlers keep each slider's range 10 away from the other's value.
        LightViewAuto.PropertyChanged += (sender, e) => SetLightViewProperties();
        LightViewMinimum.PropertyChanged += LightViewMinimum_OnPropertyChanged;
        LightViewMaximum.PropertyChanged += LightViewMaximum_OnPropertyChanged;
        DofStrength.PropertyChanged += (sender, e) => DofStrength_OnProptertyChanged();
        DofAutofocus.PropertyChanged += (sender, e) => DofAutofocus_OnPropertyChanged();
        ProjectionMode.PropertyChanged += OnViewParamsRelatedPropertyChanged;

        // Initial pass: apply the room-visualization locks, derive slider bounds from the stored
        // light-view values, then evaluate all dependent locks, since the handlers above only
        // react to later changes.
        TryChangeRenderingModeOnRoomVisualization(_buildingPerformanceState.IsVisualizationEnabled);
        SetSlidersMinMaxValues();
        UpdateDependentProperties();
    }

    private void OnBuildingPerformanceStateChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BuildingPerformanceState.IsVisualizationEnabled))
        {
            TryChangeRenderingModeOnRoomVisualization(_buildingPerformanceState.IsVisualizationEnabled);
        }
    }

    /// <summary>
    /// While room visualization is on, ArtisticMode is locked with None and RenderingStyle with
    /// WhiteModel, which makes RenderMode read WHITE; turning it off passes false to both locks.
    /// </summary>
    private void TryChangeRenderingModeOnRoomVisualization(bool isVisualizationEnabled)
    {
        var showRoomAreas = isVisualizationEnabled;
        ArtisticMode.SetLockedState<ArtMode>(showRoomAreas, ArtMode.None);
        RenderingStyle.SetLockedState(showRoomAreas, BasicTypes.RenderingStyle.WhiteModel);
    }

    private void OnGuiModeChanged(object sender, GuiModeChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(IsVideoEditorOpen));
    }

    private void OnViewParamsRelatedPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        ReevaluateViewParams();
    } 

    /// <summary>
    /// Runs every dependency rule once, so locks match the loaded values before any change event
    /// arrives.
    /// </summary>
    private void UpdateDependentProperties()
    {
        SetLightViewProperties();
        DofAutofocus_OnPropertyChanged();
        DofStrength_OnProptertyChanged();
        ReevaluateViewParams();
    }

    /// <summary>
    /// With automatic light view on, both the minimum and maximum settings are locked; with it off,
    /// both are passed false.
    /// </summary>
    private void SetLightViewProperties()
    {
        var autoLightView = LightViewAuto.ActiveValue;
        LightViewMinimum.SetLockedState(autoLightView);
        LightViewMaximum.SetLockedState(autoLightView);
    }

    /// <summary>
    /// Example: a maximum of 500 gives the minimum slider an upper bound of 490; a maximum of 9999
    /// or more caps it at 9999.
    /// </summary>
    private void LightViewMaximum_OnPropertyChanged(object sender, PropertyChangedEventArgs e) => MinimumSliderMaxValue = LightViewMaximum.ActiveValue < MaximalValueForMinSlider 
        ? LightViewMaximum.ActiveValue - MinimalLightViewMinMaxDistance 
        : MaximalValueForMinSlider;

    /// <summary>
    /// Example: a minimum of 100 makes the maximum slider start at 110, keeping the two at least 10
    /// apart.
    /// </summary>
    private void LightViewMinimum_OnPropertyChanged(object sender, PropertyChangedEventArgs e) => MaximumSliderMinValue = LightViewMinimum.ActiveValue + MinimalLightViewMinMaxDistance;

    /// <summary>
    /// These two handlers use only the DoF values; ReevaluateViewParams applies the same rules with
    /// the HMD and projection conditions added.
    /// </summary>
    private void DofAutofocus_OnPropertyChanged() => DofFocalPoint.SetLockedState(DofAutofocus.ActiveValue);
    
    /// <summary>
    /// A strength of exactly 0 locks autofocus with true, which in turn feeds the focal-point lock
    /// above.
    /// </summary>
    private void DofStrength_OnProptertyChanged() => DofAutofocus.SetLockedState(DofStrength.ActiveValue.Equals(0f), true);

    private void ReevaluateViewParams()
    {
        // Locks are applied in a fixed order: exposure, field of view, projection, then depth of
        // field, where each DoF lock reads the previous DoF setting's ActiveValue.
        var hmdActive = _hmdState.IsEnabled;
        var activeVisualMode = RenderingStyle.ActiveValue;

        // AutoExposure is locked with true when the HMD is on or the style is LightView;
        // ExposureBrightness is locked with 50 in LightView only.
        AutoExposure.SetLockedState(hmdActive || activeVisualMode == BasicTypes.RenderingStyle.LightView, true);
        ExposureBrightness.SetLockedState(activeVisualMode == BasicTypes.RenderingStyle.LightView, 50f);

        ReevaluateFoV();

        // Value handed to the projection lock: the camera-sync override if present, otherwise
        // Spherical.
        var projectionMode = _cameraSyncState.GetOverwrittenProjectionMode() ?? ProjectionModes.Spherical;

        // Read before the lock below is applied, so it reflects the active value on entry; it is
        // true for VerticalParallel.
        var isActivePerspective = ProjectionMode.ActiveValue == ProjectionModes.VerticalParallel;
        ProjectionMode.SetLockedState(hmdActive || _cameraSyncState.SyncHostAppToEltador, projectionMode);

        // When the projection is free to change and the video editor is open, VerticalParallel no
        // longer forces the DoF locks below.
        if (!ProjectionMode.IsLocked && isActivePerspective && IsVideoEditorOpen)
        {
            isActivePerspective = false;
        }

        // Chain: strength is locked with 0 under HMD or the flag; autofocus is locked with true
        // when strength is 0 or the flag is set; focal point is locked while autofocus is on or
        // the flag is set. For example, HMD on gives strength 0, autofocus true and a locked focal
        // point.
        DofStrength.SetLockedState(hmdActive || isActivePerspective, 0f);
        DofAutofocus.SetLockedState(DofStrength.ActiveValue.Equals(0f) || isActivePerspective, true);
        DofFocalPoint.SetLockedState(DofAutofocus.ActiveValue || isActivePerspective);
    }

    private void ReevaluateFoV()
    {
        // Priority order: HMD, then VerticalParallel projection, then a camera-sync override,
        // otherwise unlocked; the first match returns. FieldOfViewType is Horizontal in every case
        // except the override, which supplies its own type.
        if (_hmdState.IsEnabled)
        {
            FieldOfView.SetLockedState(true, _defaultFieldOfView);
            FieldOfViewType = FovType.Horizontal;
            return;
        }

        if (ProjectionMode.ActiveValue == ProjectionModes.VerticalParallel)
        {
            // The VerticalParallel projection locks the setting with 0.
            FieldOfView.SetLockedState(true, 0f);
            FieldOfViewType = FovType.Horizontal;
            return;
        }

        // Example: an override of 60 degrees locks FieldOfView with 60f and copies the override's
        // type into FieldOfViewType.
        var fieldOfView = _cameraSyncState.OverwrittenFieldOfView;
        if (fieldOfView != null)
        {
            FieldOfView.SetLockedState(true, (float)fieldOfView.Value.Degrees);
            FieldOfViewType = fieldOfView.Value.Type;
            return;
        }

        FieldOfView.SetLockedState(false);
        FieldOfViewType = FovType.Horizontal;
    }

    private void SetSlidersMinMaxValues()
    {
        // Same formulas as the two light-view handlers, applied once at construction because those
        // handlers only run on later changes.
        MinimumSliderMaxValue = LightViewMaximum.ActiveValue < MaximalValueForMinSlider 
            ? LightViewMaximum.ActiveValue - MinimalLightViewMinMaxDistance 
            : MaximalValueForMinSlider;
        MaximumSliderMinValue = LightViewMinimum.ActiveValue + MinimalLightViewMinMaxDistance;
    }
}
