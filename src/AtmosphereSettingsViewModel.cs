/*
 * Exposes atmosphere settings as bindable properties over the current settings data and locks
 * godrays and fog to zero when the view cannot use them. The lock state is recomputed on
 * construction and on changes to HMD enablement, camera sync or the overwritten orthographic
 * window. It is also recomputed when the render quality, projection mode or godrays density
 * setting changes. Skybox visibility is plain view state kept outside the settings.
 */
using System.ComponentModel;
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.Hmd;
using Eltador.Renderer;

namespace Eltador.ViewModels;

public class AtmosphereSettingsViewModel : ObservableObject
{
	private readonly ICameraSyncState _cameraSyncState;
	private readonly IHmdState _hmdState;
	private readonly ObservableSettingsData _settingsData;
	private bool _skyboxSettingsAreVisible;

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

	public AtmosphereSettingsViewModel(SettingsDataProvider provider, IHmdState hmdState, ICameraSyncState cameraSyncState)
	{
		_hmdState = hmdState;
		PropertyChangedWeakEventManager.AddHandler(_hmdState, UpdateLockedSettings_Wrapper, this, nameof(IHmdState.IsEnabled));

		_cameraSyncState = cameraSyncState;
		PropertyChangedWeakEventManager.AddHandler(_cameraSyncState, UpdateLockedSettings_Wrapper, this, nameof(ICameraSyncState.SyncHostAppToEltador), nameof(ICameraSyncState.OverwrittenOrthographicWindow));

		_settingsData = provider.CurrentSettingsData;
		// Weak subscription, so the settings data does not keep this view model alive; the lambda
		// detaches the handler.
		_settingsData.SettingChanged += WeakEventHandler.Build<SettingChangedEventArgs>(OnSettingChanged, this, h => _settingsData.SettingChanged -= h);

		HorizonSource = SettingsPropertyCreator.CreateProperty<Setting.HorizonSource, string>(_settingsData);
		HorizonRotation = SettingsPropertyCreator.CreateProperty<Setting.HorizonRotation, float>(_settingsData);
		WhiteBackground = SettingsPropertyCreator.CreateProperty<Setting.WhiteBackground, bool>(_settingsData);
		GodraysDensity = SettingsPropertyCreator.CreateProperty<Setting.GodraysDensity, float>(_settingsData);
		FogHeight = SettingsPropertyCreator.CreateProperty<Setting.FogHeight, float>(_settingsData);
		SunPower = SettingsPropertyCreator.CreateProperty<Setting.SunPower, float>(_settingsData);
		StarsMoonPower = SettingsPropertyCreator.CreateProperty<Setting.StarsMoonPower, float>(_settingsData);
		ShadowSharpness = SettingsPropertyCreator.CreateProperty<Setting.ShadowSharpness, float>(_settingsData);
		LightBrightness = SettingsPropertyCreator.CreateProperty<Setting.LightBrightness, float>(_settingsData);
		AmbientAmount = SettingsPropertyCreator.CreateProperty<Setting.AmbientAmount, float>(_settingsData);
		WindIntensity = SettingsPropertyCreator.CreateProperty<Setting.WindIntensity, float>(_settingsData);
		WindDirectionAngle = SettingsPropertyCreator.CreateProperty<Setting.WindDirectionAngle, float>(_settingsData);

		UpdateLockedSettings();
	}

	private void UpdateLockedSettings_Wrapper(object? sender, PropertyChangedEventArgs e) => UpdateLockedSettings();

	private void OnSettingChanged(object? sender, SettingChangedEventArgs e)
	{
		// GodraysDensity is included because the fog lock depends on the godrays active value.
		if (e.SettingType == typeof(Setting.RenderQuality) || e.SettingType == typeof(Setting.ProjectionMode) || e.SettingType == typeof(Setting.GodraysDensity))
		{
			UpdateLockedSettings();
		}
	}

	/// <summary>
	/// Decides the locks in order: godrays first, then fog. The fog check reads
	/// GodraysDensity.ActiveValue after the godrays lock has been applied. For example, with HMD
	/// editing on and quality below Regular, godrays are locked to 0, and fog then depends on the
	/// resulting active value.
	/// </summary>
	private void UpdateLockedSettings()
	{
		bool isInHmdEditingMode = _hmdState.IsEnabled;
		// HMD editing counts as isolated, so in that mode the projection lock comes from the
		// camera sync state instead of the ProjectionMode setting.
		bool isIsolatedFromHostApp = _cameraSyncState.SyncHostAppToEltador || isInHmdEditingMode;

		var projectionModeSetting = _settingsData.GetSetting<Setting.ProjectionMode>();
		var renderQualitySetting = _settingsData.GetSetting<Setting.RenderQuality>();

		// When isolated, any overwritten orthographic window locks; otherwise, an orthographic
		// projection setting does.
		var lockedByProjection = isIsolatedFromHostApp
			? _cameraSyncState.OverwrittenOrthographicWindow.HasValue
			: projectionModeSetting.Value.Value == ProjectionModes.Orthographic;
		var lockGodrays = lockedByProjection
		                  || (isInHmdEditingMode && renderQualitySetting.Value.Value < RenderQuality.Regular);
		GodraysDensity.SetLockedState(lockGodrays, 0f);

		FogHeight.SetLockedState(lockedByProjection || GodraysDensity.ActiveValue == 0f, 0f);
	}

	/// <summary>
	/// Not backed by settings data, so it is not saved with settings and changes only through this
	/// setter.
	/// </summary>
	public bool SkyboxSettingsAreVisible
	{
		get => _skyboxSettingsAreVisible;
		set => SetProperty(ref _skyboxSettingsAreVisible, value);
	}
}
