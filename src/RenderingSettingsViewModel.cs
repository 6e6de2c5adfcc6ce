using System;
using System.ComponentModel;
using Autofac;
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.Hmd;
using Eltador.LoggingNet;
using Eltador.Renderer;
using Eltador.RendererApi;
using QRCoder;
using static Eltador.EltadorSettings.SettingExtensionMethods;
using static Eltador.RendererApi.EltadorAPI;

namespace Eltador.ViewModels
{
    /// <summary>
    /// Provides access to rendering settings which are interconnected with the <see cref="CameraSyncState" />, 
    /// interfacing with the UI.
    /// </summary>
    public class RenderingSettingsViewModel : ObservableObject
    {
        #region minmax distance constant lightview

        /// <summary>
        /// Keeps LightView minimum and maximum at least this far apart; the two change handlers
        /// push the other bound away when one moves.
        /// </summary>
        private const float MinimalLightViewMinMaxDistance = 10f;

        #endregion

        #region state

        //The nature of states used as source for dependant values means we cannot swap them with injected instances.
        //To enforce using the providing instances we enforce a parameter-based injection.
        /// <summary>
        /// The state for the current HMD (Head-mounted display) settings.
        /// </summary>
        private readonly IHmdState _hmdState;

        /// <summary>
        /// The current state of camera synchronization.
        /// </summary>
        private readonly ICameraSyncState _cameraSyncState;

        /// <summary>
        /// The current application gui state
        /// </summary>
        private readonly IApplicationState _applicationState;

        #endregion

        #region rendering settingsproperties

        /// <summary>
        /// Gets the active value for the setting that determines whether the exposure settings for the view is locked to auto or manual..
        /// </summary>
        public ICurrentSingleSetting<bool> AutoExposure { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the thickness of objects' outlines when in cartoon rendering style (see <see cref="RenderingStyle" />).
        /// </summary>
        public ICurrentSingleSetting<float> OutlineThickness { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the rendering style for the view.
        /// </summary>
        public ICurrentSingleSetting<RenderingStyle> RenderingStyle { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the amount of transmission if polystyrol (LightView) assets get rendered.
        /// </summary>
        public ICurrentSingleSetting<float> PolystyrolTransmission { get; }

        /// <summary>
        /// Gets the active value for the setting that determines whether to automatically limit the polystyrol transmission (LightView) to always lie in a flattering brightness range.
        /// </summary>
        public ICurrentSingleSetting<bool> LightViewAuto { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the minimum brightness for basic colors if polystyrol (LightView) assets get rendered with auto-limiting.
        /// </summary>
        public ICurrentSingleSetting<float> LightViewMinimum { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the maximum brightness for basic colors if polystyrol (LightView) assets get rendered with auto-limiting.
        /// </summary>
        public ICurrentSingleSetting<float> LightViewMaximum { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the exposure brightness for the view.
        /// </summary>
        public ICurrentSingleSetting<float> ExposureBrightness { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the strength of the Depth of field effect for the view.
        /// </summary>
        public ICurrentSingleSetting<float> DofStrength { get; }

        /// <summary>
        /// Gets the active value for the setting that determines whether the Depth of field effect for the view is on auto-focus.
        /// </summary>
        public ICurrentSingleSetting<bool> DofAutofocus { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the focus distance for the Depth of field effect for the view.
        /// </summary>
        public ICurrentSingleSetting<float> DofFocalPoint { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the FoV for the view.
        /// </summary>
        public ICurrentSingleSetting<float> FieldOfView { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the mode of projection for the view. This determines how the mode of FoV is encoded.
        /// </summary>
        public ICurrentSingleSetting<ProjectionModes> ProjectionMode { get; }

        /// <summary>
        /// Gets the active value for the setting that determines the quality for the rendering of the view.
        /// </summary>
        public ICurrentSingleSetting<RenderQuality> RenderQuality { get; }

        #endregion

        #region computed properties

        /// <summary>
        /// Video editor is usually used with different render settings than normal. This determines whether we are in video editor mode and the UI should show different options to the user.
        /// </summary>
        public bool IsVideoEditorOpen => _applicationState.GuiMode == GuiMode.VideoRecording;

        #endregion
        #region fov type

        /// <summary>
        /// Backing field for FieldOfViewType; only ReevaluateFoV writes it, so it always matches
        /// the lock chosen there.
        /// </summary>
        private FovType _fovType;

        /// <summary>
        /// The <see cref="EltadorAPI.FovType" /> for the <see cref="FieldOfView" /> value.
        /// </summary>
        public FovType FieldOfViewType
        {
            get => _fovType;
            private set => SetProperty(ref _fovType, value);
        }

        /// <summary>
        /// Value the field of view is locked to while the HMD is enabled, taken from the setting's
        /// own default.
        /// </summary>
        private readonly float _defaultFieldOfView = new Setting.FieldOfView().DefaultValue;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="RenderingSettingsViewModel" /> class.
        /// </summary>
        /// <param name="hmdState">The HMD state.</param>
        /// <param name="cameraSyncState">State of the camera sync.</param>
        /// <param name="provider">The provider.</param>
        /// <param name="applicationState">Application state</param>
        public RenderingSettingsViewModel(IHmdState hmdState, ICameraSyncState cameraSyncState, SettingsDataProvider provider, IApplicationState applicationState)
        {
            //set hmd state and synch state and subcribe onpropertychanged
            _hmdState = hmdState;
            // Weak subscription, so this view model does not keep the longer-lived HMD state from
            // letting it go, and the other way round.
            PropertyChangedWeakEventManager.AddHandler(_hmdState, OnViewParamsRelatedPropertyChanged, this);

            // Any change on the sync state reruns ReevaluateViewParams, because sync can overwrite
            // projection and field of view.
            _cameraSyncState = cameraSyncState;
            PropertyChangedWeakEventManager.AddHandler(_cameraSyncState, OnViewParamsRelatedPropertyChanged, this);

            _applicationState = applicationState;
            // Gui mode changes only raise IsVideoEditorOpen here. The locks that read it are
            // recomputed on the next HMD, sync, style or projection change.
            _applicationState.GuiModeChanged += WeakEventHandler.Build<GuiModeChangedEventArgs>(
                handler: OnGuiModeChanged,
                target: this,
                removeHandler: (h => _applicationState.GuiModeChanged -= h)
            );

            // assign properties
            ObservableSettingsData observableProvider = provider.CurrentSettingsData;
            AutoExposure = observableProvider.CreateProperty<Setting.AutoExposure, bool>();
            OutlineThickness = observableProvider.CreateProperty<Setting.OutlineThickness, float>();
            RenderingStyle = observableProvider.CreateProperty<Setting.RenderingStyle, RenderingStyle>();
            PolystyrolTransmission = observableProvider.CreateProperty<Setting.PolystyrolTransmission, float>();
            LightViewAuto = observableProvider.CreateProperty<Setting.LightViewAuto, bool>();
            LightViewMinimum = observableProvider.CreateProperty<Setting.LightViewMinimum, float>();
            LightViewMaximum = observableProvider.CreateProperty<Setting.LightViewMaximum, float>();
            ExposureBrightness = observableProvider.CreateProperty<Setting.ExposureBrightness, float>();
            DofStrength = observableProvider.CreateProperty<Setting.DofStrength, float>();
            DofAutofocus = observableProvider.CreateProperty<Setting.DofAutoFocus, bool>();
            DofFocalPoint = observableProvider.CreateProperty<Setting.DofFocalPoint, float>();
            FieldOfView = observableProvider.CreateProperty<Setting.FieldOfView, float>();
            RenderQuality = observableProvider.CreateProperty<Setting.RenderQuality, RenderQuality>();
            ProjectionMode = observableProvider.CreateProperty<Setting.ProjectionMode, ProjectionModes>();

            // Rendering style affects the exposure locks, so it triggers a full re-evaluation of
            // the view params.
            RenderingStyle.PropertyChanged += OnViewParamsRelatedPropertyChanged;
            LightViewAuto.PropertyChanged += (sender, e) => SetLightViewProperties();
            // Moving either LightView bound pushes the other one to keep the minimal gap. Each
            // write fires the opposite handler, which then finds the gap already kept.
            LightViewMinimum.PropertyChanged += LightViewMinimum_OnPropertyChanged;
            LightViewMaximum.PropertyChanged += LightViewMaximum_OnPropertyChanged;
            // Strength zero locks autofocus on, and autofocus on locks the focal point. That makes
            // this chain run in order strength, autofocus, focal point.
            DofStrength.PropertyChanged += (sender, e) => DofStrength_OnProptertyChanged();
            DofAutofocus.PropertyChanged += (sender, e) => DofAutofocus_OnPropertyChanged();

            // Projection mode drives the field of view and depth of field locks. Its own
            // SetLockedState call inside ReevaluateViewParams may fire this handler again.
            ProjectionMode.PropertyChanged += OnViewParamsRelatedPropertyChanged;
            
            // Applies every lock once for the loaded values, because the handlers above only react
            // to later changes.
            UpdateDependentProperties();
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
        /// ReevaluateViewParams runs last so its HMD and projection locks override the simpler dof
        /// locks set before it.
        /// </summary>
        private void UpdateDependentProperties()
        {
            SetLightViewProperties();
            DofAutofocus_OnPropertyChanged();
            DofStrength_OnProptertyChanged();
            ReevaluateViewParams();
        }

        /// <summary>
        /// With auto limiting on, both bounds are locked, and 0 is passed as the locked value.
        /// </summary>
        private void SetLightViewProperties()
        {
            bool locked = LightViewAuto.ActiveValue;
            LightViewMinimum.SetLockedState(locked, 0f);
            LightViewMaximum.SetLockedState(locked, 0f);
        }

        private void LightViewMaximum_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Example: maximum 50 gives minimum at most 40, so minimum 45 becomes 40 and minimum
            // 30 stays.
            float transferValue = Math.Min(LightViewMinimum.ActiveValue, LightViewMaximum.ActiveValue - MinimalLightViewMinMaxDistance);
            LightViewMinimum.ActiveValue = transferValue;
        }

        private void LightViewMinimum_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Example: minimum 30 gives maximum at least 40, so maximum 35 becomes 40 and maximum
            // 60 stays.
            float transferValue = Math.Max(LightViewMaximum.ActiveValue, LightViewMinimum.ActiveValue + MinimalLightViewMinMaxDistance);
            LightViewMaximum.ActiveValue = transferValue;
        }

        private void DofAutofocus_OnPropertyChanged()
        {
            DofFocalPoint.SetLockedState(DofAutofocus.ActiveValue, 0f);
        }

        private void DofStrength_OnProptertyChanged()
        {
            // Exact float compare: only a strength of exactly 0 locks autofocus to true.
            DofAutofocus.SetLockedState(DofStrength.ActiveValue.Equals(0f), true);
        }

        private void ReevaluateViewParams()
        {
            // Read once, so every lock below works on the same snapshot.
            bool hmdEnabled = _hmdState.IsEnabled;
            RenderingStyle renderingStyle = RenderingStyle.ActiveValue;
            bool isVideoEditorOpen = IsVideoEditorOpen;

            // Auto exposure is forced on in HMD mode and in color coding. Color coding also pins
            // brightness at 50.
            AutoExposure.SetLockedState(hmdEnabled || renderingStyle == RenderingStyle.ColorCoding, true);
            ExposureBrightness.SetLockedState(renderingStyle == RenderingStyle.ColorCoding, 50f);

            // Must run before the projection lock below, so it still reads the user's projection
            // value, not a sync overwrite.
            ReevaluateFoV();
            
            // With no overwrite from camera sync, a lock falls back to perspective.
            ProjectionModes overwrittenProjectionMode = _cameraSyncState.GetOverwrittenProjectionMode() ?? ProjectionModes.Perspective;

            //1-pt and 2-pt persppoective are cool with dof and video editor. Just ortho is not.
            bool orthoDofSetting = ProjectionMode.ActiveValue == ProjectionModes.Orthographic;
            // Projection is locked while the HMD is on or while the host app syncs its camera into
            // the view.
            ProjectionMode.SetLockedState(hmdEnabled || _cameraSyncState.SyncHostAppToEltador, overwrittenProjectionMode);
            // An unlocked orthographic projection inside the video editor keeps depth of field
            // available. A locked projection still disables it.
            if (!ProjectionMode.IsLocked && orthoDofSetting && isVideoEditorOpen)
            {
                orthoDofSetting = false;
            }

            bool dofOff = hmdEnabled || orthoDofSetting;
            DofStrength.SetLockedState(dofOff, 0);
            // Compares against int 0 boxed by Equals, unlike the 0f used in
            // DofStrength_OnProptertyChanged.
            DofAutofocus.SetLockedState(DofStrength.ActiveValue.Equals(0) || orthoDofSetting, true);
            DofFocalPoint.SetLockedState(DofAutofocus.ActiveValue || orthoDofSetting, 0);
        }

        /// <summary>
        /// Priority order: HMD, then orthographic, then the sync overwrite, then free user value.
        /// The first match wins and returns.
        /// </summary>
        private void ReevaluateFoV()
        {
            if (_hmdState.IsEnabled)
            {
                FieldOfView.SetLockedState(true, _defaultFieldOfView);
                FieldOfViewType = FovType.Horizontal;
                return;
            }

            if (ProjectionMode.ActiveValue == ProjectionModes.Orthographic)
            {
                // Orthographic projection has no field of view, so it is locked at 0.
                FieldOfView.SetLockedState(true, 0);
                FieldOfViewType = FovType.Horizontal;
                return;
            }

            Renderer.FieldOfView? fovOverwrite = _cameraSyncState.OverwrittenFieldOfView;

            if (fovOverwrite.HasValue)
            {
                // The overwrite brings both angle and axis type, so FieldOfViewType follows the
                // synced camera.
                FieldOfView.SetLockedState(true, (float)fovOverwrite.Value.Degrees);
                FieldOfViewType = fovOverwrite.Value.Type;
                return;
            }

            // Unlocked; the 0 passed here only matters while a lock is active.
            FieldOfView.SetLockedState(false, 0);
            FieldOfViewType = FovType.Horizontal;
        }
    }
}
