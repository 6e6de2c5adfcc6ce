/*
 * Exposes rendering options as setting wrappers and keeps their locked states consistent with GPU
 * capabilities, the headset state and each other. GPU support for hardware ray tracing, RT
 * artificial lights and DLSS is queried asynchronously. Until the answers arrive, the availability
 * values are null and the dependent options stay locked. Lock states are recomputed by
 * SetRtxFeaturesLockedState and UpdateNvidiaShadowDenoiserState from several triggers: GPU
 * results, renderer availability changes, and RTX and sun-shadow toggles. The restart flags are
 * re-raised whenever the running instance starts or stops.
 */
namespace Eltador.ViewModels.GeneralSettings;

using System;
using System.ComponentModel;
using System.Threading.Tasks;
using EltadorSettings;
using Hmd;
using Localization;
using Renderer;
using RendererApi;

public class RenderingSettingsViewModel : ObservableObject
{
	private readonly IHmdState _hmdState;
	private readonly IEltadorInstance _eltador;
	private readonly IRendererRayTracedSunShadowsState _rendererRayTracedSunShadowsState;
	private readonly IRendererRayTracedArtificialLightsState _rendererRayTracedArtificialLightsState;

	public string DisplayName { get; }

	public ICurrentSingleSetting<bool> AutoResolution { get; }

	public ICurrentSingleSetting<bool> AutomaticUpsampling { get; }

	public bool? IsRtxRaytracingAvailable { get; private set; }

	public ICurrentSingleSetting<bool> RtxRaytracing { get; }

	public bool RtxRaytracingRequiresRestart
	{
		get
		{
			// True only while the instance is running with hardware ray tracing available and the
			// saved setting differs from the start value. For example, starting with it on and
			// then saving it off gives true. With no startup parameters, the null start value
			// differs from either setting, so the result is true.
			if (IsRtxRaytracingAvailable == true && _eltador.IsRunning)
			{
				var isHwEnabledAtStart = _eltador.StartupParameters?.StartWithHwrtEnabled;
				var isHwEnabledInSettings = RtxRaytracing.SerializedValue;
				return isHwEnabledAtStart != isHwEnabledInSettings;
			}

			return false;
		}
	}

	public bool? IsRtArtificialLightsAvailable { get; private set; }

	public ICurrentSingleSetting<bool> UseRayTracedArtificialLights { get; }

	private bool? _isDlssAvailable;

	public bool? IsDlssAvailable
	{
		get => _isDlssAvailable;
		private set
		{
			// A change re-runs the lock logic, because the DLSS lock depends on this value.
			if (SetProperty(ref _isDlssAvailable, value))
			{
				SetRtxFeaturesLockedState();
			}
		}
	}

	public ICurrentSingleSetting<bool> UseDlss { get; }

	public bool UseDlssRequiresRestart
	{
		get
		{
			// Same comparison as the ray-tracing restart flag, using the DLSS start parameter
			// instead.
			if (IsDlssAvailable == true && _eltador.IsRunning)
			{
				var isDlssEnabledAtStart = _eltador.StartupParameters?.StartWithDlssEnabled;
				var isDlssEnabledInSettings = UseDlss.SerializedValue;
				return isDlssEnabledAtStart != isDlssEnabledInSettings;
			}

			return false;
		}
	}

	public ICurrentSingleSetting<bool> SwrtRayTracedSunShadowsWalkthrough { get; }

	public ICurrentSingleSetting<bool> UseNvidiaShadowDenoiser { get; }

	public ICurrentSingleSetting<bool> UseRaytracedSunShadows { get; }

	public bool AreRaytracedSunShadowsAvailable => _rendererRayTracedSunShadowsState.IsAvailable;

	public bool AreRaytracedArtificialLightsAvailable => _rendererRayTracedArtificialLightsState.IsAvailable;

	public ICurrentSingleSetting<bool> GrassRendering { get; }

	public ICurrentSingleSetting<bool> RestMode { get; }

	public RenderingSettingsViewModel(
		SettingsDataProvider provider,
		IHmdState hmdState,
		IEltadorInstance eltador,
		IGpuProfileProvider gpuProfileProvider,
		IRendererRayTracedSunShadowsState rendererRayTracedSunShadowsState,
		IRendererRayTracedArtificialLightsState rendererRayTracedArtificialLightsState)
	{
		var settingsData = provider.CurrentSettingsData;
		_hmdState = hmdState;
		_eltador = eltador;
		_rendererRayTracedSunShadowsState = rendererRayTracedSunShadowsState;
		_rendererRayTracedArtificialLightsState = rendererRayTracedArtificialLightsState;

		DisplayName = GeneralSettings.Rendering_Title;
		AutoResolution = SettingsPropertyCreator.CreateProperty<Setting.AutoResolution, bool>(settingsData);
		AutomaticUpsampling = SettingsPropertyCreator.CreateProperty<Setting.AutoUpscaleDuringCapturing, bool>(settingsData);
		GrassRendering = SettingsPropertyCreator.CreateProperty<Setting.GrassRendering, bool>(settingsData);
		RtxRaytracing = SettingsPropertyCreator.CreateProperty<Setting.RtxRaytracing, bool>(settingsData);
		UseDlss = SettingsPropertyCreator.CreateProperty<Setting.UseDlss, bool>(settingsData);
		UseRayTracedArtificialLights = SettingsPropertyCreator.CreateProperty<Setting.UseRayTracedArtificialLights, bool>(settingsData);
		UseNvidiaShadowDenoiser = SettingsPropertyCreator.CreateProperty<Setting.UseNvidiaShadowDenoiser, bool>(settingsData);
		UseRaytracedSunShadows = SettingsPropertyCreator.CreateProperty<Setting.UseRaytracedSunShadows, bool>(settingsData);

		SwrtRayTracedSunShadowsWalkthrough = SettingsPropertyCreator.CreateProperty<Setting.SwrtRayTracedSunShadowsWalkthrough, bool>(settingsData);
		// A faulted or cancelled GPU query counts as unsupported. Once the result is known the
		// lock logic is re-run and the restart flag is refreshed.
		_ = gpuProfileProvider.GetPrimaryGpuProfileAsync().ContinueWith(t =>
		{
			IsRtxRaytracingAvailable = t.IsCompletedSuccessfully && t.Result.IsHardwareRaytracingSupported;
			IsRtArtificialLightsAvailable = t.IsCompletedSuccessfully && t.Result.IsRtArtificialLightsSupported;
			SetRtxFeaturesLockedState();
			RaisePropertyChanged(nameof(RtxRaytracingRequiresRestart));
		}, TaskContinuationOptions.ExecuteSynchronously);
		_ = gpuProfileProvider.GetPrimaryGpuDlssSupportAsync().ContinueWith(t =>
		{
			var available = t.IsCompletedSuccessfully && t.Result;
			// The setter raises the change and re-runs the lock logic, so no explicit call is
			// needed here.
			IsDlssAvailable = available;
			return available;
		}, TaskContinuationOptions.ExecuteSynchronously);

		RestMode = SettingsPropertyCreator.CreateProperty<Setting.RestMode, bool>(settingsData);

		// The headset, the running instance and the renderer states get weak handlers owned by
		// this view model, while the three setting wrappers it created get ordinary handlers.
		PropertyChangedWeakEventManager.AddHandler(
			_hmdState,
			HmdState_OnPropertyChanged,
			this);

		_eltador.AddStartedWeakEventHandler(OnEltadorExecutionStateChanged, this);
		_eltador.AddStoppedWeakEventHandler(OnEltadorExecutionStateChanged, this);

		RtxRaytracing.PropertyChanged += RtxRaytracing_PropertyChanged;
		UseDlss.PropertyChanged += UseDlss_PropertyChanged;
		UseRaytracedSunShadows.PropertyChanged += UseRaytracedSunShadows_PropertyChanged;
		PropertyChangedWeakEventManager.AddHandler(
			_rendererRayTracedSunShadowsState,
			OnRendererRayTracedSunShadowsIsAvailableChanged,
			this,
			nameof(IRendererRayTracedSunShadowsState.IsAvailable));
		PropertyChangedWeakEventManager.AddHandler(
			_rendererRayTracedArtificialLightsState,
			OnRendererRayTracedArtificialLightsIsAvailableChanged,
			this,
			nameof(IRendererRayTracedArtificialLightsState.IsAvailable));

		// Runs once now so that options start locked while the GPU answers are still null.
		SetRtxFeaturesLockedState();

		// Auto resolution is locked whenever the headset is enabled, and the handler below
		// reapplies this on every headset property change.
		AutoResolution.SetLockedState(_hmdState.IsEnabled, false);
	}

	private void HmdState_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		AutoResolution.SetLockedState(_hmdState.IsEnabled, false);
	}

	private void RtxRaytracing_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		RaisePropertyChanged(nameof(RtxRaytracingRequiresRestart));
		// Locks are recomputed before the walkthrough value is set, because SetWalkthroughValue
		// skips the write while the walkthrough option is locked.
		SetRtxFeaturesLockedState();
		SetWalkthroughValue();
	}

	private void UseDlss_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		RaisePropertyChanged(nameof(UseDlssRequiresRestart));
	}

	private void OnEltadorExecutionStateChanged(object sender, EventArgs args)
	{
		RaisePropertyChanged(nameof(RtxRaytracingRequiresRestart));
		RaisePropertyChanged(nameof(UseDlssRequiresRestart));
	}

	private void SetRtxFeaturesLockedState()
	{
		// Anything other than a confirmed true, including null while the query is pending, locks
		// the option.
		UseDlss.SetLockedState(IsDlssAvailable != true, false);

		var hwRaytracingAvailable = IsRtxRaytracingAvailable == true;
		var isRtArtificialLightsAvailable = IsRtArtificialLightsAvailable == true;

		RtxRaytracing.SetLockedState(!hwRaytracingAvailable, false);
		// Artificial lights need hardware ray tracing, GPU support for them and the RTX setting
		// saved on; if any one is missing, they are locked.
		UseRayTracedArtificialLights.SetLockedState(!hwRaytracingAvailable || !isRtArtificialLightsAvailable || !RtxRaytracing.SerializedValue, false);
		UpdateNvidiaShadowDenoiserState();
	}

	private void UseRaytracedSunShadows_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		UpdateNvidiaShadowDenoiserState();
		SetWalkthroughValue();
	}

	private void SetWalkthroughValue()
	{
		// When locked, the option is left untouched; otherwise it mirrors RTX and sun shadows both
		// being active.
		if (!SwrtRayTracedSunShadowsWalkthrough.IsLocked)
		{
			SwrtRayTracedSunShadowsWalkthrough.ActiveValue = RtxRaytracing.ActiveValue && UseRaytracedSunShadows.ActiveValue;
		}
	}

	private void UpdateNvidiaShadowDenoiserState()
	{
		// Sun shadows count only when that option is unlocked and saved on; otherwise the
		// walkthrough is locked.
		var useRtxRaytracedShadows = !UseRaytracedSunShadows.IsLocked && UseRaytracedSunShadows.SerializedValue;
		SwrtRayTracedSunShadowsWalkthrough.SetLockedState(!useRtxRaytracedShadows, false);

		// With RTX inactive, the denoiser is always locked and receives the saved sun-shadow value
		// as its second argument. With RTX active, it is locked only when sun shadows do not
		// count.
		if (!RtxRaytracing.ActiveValue)
		{
			UseNvidiaShadowDenoiser.SetLockedState(true, UseRaytracedSunShadows.SerializedValue);
		}
		else
		{
			UseNvidiaShadowDenoiser.SetLockedState(!useRtxRaytracedShadows, false);
		}
	}

	private void OnRendererRayTracedSunShadowsIsAvailableChanged(object? sender, PropertyChangedEventArgs propertyChangedEventArgs)
	{
		// Both availability handlers refresh the derived property and then re-run the full lock
		// logic.
		RaisePropertyChanged(nameof(AreRaytracedSunShadowsAvailable));
		SetRtxFeaturesLockedState();
	}

	private void OnRendererRayTracedArtificialLightsIsAvailableChanged(object? sender, PropertyChangedEventArgs propertyChangedEventArgs)
	{
		RaisePropertyChanged(nameof(AreRaytracedArtificialLightsAvailable));
		SetRtxFeaturesLockedState();
	}
}
