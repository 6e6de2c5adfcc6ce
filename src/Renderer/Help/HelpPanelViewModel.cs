/*
 * Exposes the help panel's display state: which help content applies to the host CAD environment,
 * the current GUI mode, and whether top view is available. Changes to the GUI mode and the camera
 * projection are turned into property-change notifications through weak subscriptions tied to this
 * instance, and Dispose raises Terminated to end that lifetime.
 */
using System;
using System.ComponentModel;
using Eltador.Cad;
using Eltador.Localization;
using Eltador.ViewModels.RendererAssetLibrary;

namespace Eltador.ViewModels.Renderer.Help
{
	public class HelpPanelViewModel : ObservableObject, IWeakSubscriptionLifetime, IDisposable
	{
		private readonly IApplicationState _applicationState;
		private readonly IEltadorCameraProjectionState _cameraProjectionState;
		private readonly ICadEnvironment _cadEnvironment;
		private readonly HelpPanelState _helpPanelState;

		/// <summary>
		/// Top view is offered only while the camera is not in two-point projection, and
		/// ProjectionStateChanged keeps bindings of this value current.
		/// </summary>
		public bool TopViewAvailable => !_cameraProjectionState.IsInTwoPointMode;

		public bool CanHideNativeSite { get; private set; }

		public GuiMode ActiveGuiMode => _applicationState.GuiMode;

		public HostCad HostCad => _cadEnvironment.HostCad;

		public string HostBrandName => _cadEnvironment.HostBrandName;
		/// <summary>
		/// Both texts put the host brand name into a localized template through string.Format.
		/// </summary>
		public string ViewManagementSunPositionText => string.Format(Eltador.Localization.Help.Modes_ViewManagement_SunPosition_Text, _cadEnvironment.HostBrandName);
		public string ViewManagementLimitationsText => string.Format(Eltador.Localization.Help.Modes_ViewManagement_Limitations_Text, _cadEnvironment.HostBrandName);
		public bool ShowExportGeometryHelpContent { get; }

		public event EventHandler Terminated;

		public HelpPanelViewModel(
			IApplicationState applicationState, 
			IEltadorCameraProjectionState cameraProjectionState,
			ICadEnvironment cadEnvironment,
			HelpPanelState helpPanelState)
		{
			_applicationState = applicationState;
			_cameraProjectionState = cameraProjectionState;
			_cadEnvironment = cadEnvironment;
			_helpPanelState = helpPanelState;

			// These two capability flags are read once at construction and are not refreshed
			// afterwards.
			CanHideNativeSite = cadEnvironment.IsNativeSiteSupported();
			ShowExportGeometryHelpContent = cadEnvironment.IsPerViewGeometrySupported();

			// The removal lambda lets the weak handler detach itself from GuiModeChanged. The
			// projection subscription on the next line reacts only to IsInTwoPointMode changes.
			_applicationState.GuiModeChanged += WeakEventHandler.Build<GuiModeChangedEventArgs>(OnGuiModeChanged, this, h => _applicationState.GuiModeChanged -= h);
			PropertyChangedWeakEventManager.AddHandler(_cameraProjectionState, ProjectionStateChanged, this, nameof(IEltadorCameraProjectionState.IsInTwoPointMode));
		}

		private void OnGuiModeChanged(object sender, GuiModeChangedEventArgs e)
		{
			RaisePropertyChanged(nameof(ActiveGuiMode));
		}

		private void ProjectionStateChanged(object sender, PropertyChangedEventArgs e)
		{
			RaisePropertyChanged(nameof(TopViewAvailable));
		}

		public void CloseHelpPanel()
		{
			// Closing goes through the shared panel state rather than through a property on this
			// view model.
			_helpPanelState.IsExpanded = false;
		}

		/// <summary>
		/// Raising Terminated is all that Dispose does here; it ends the subscription lifetime that
		/// the constructor's weak handlers are bound to.
		/// </summary>
		public void Dispose()
		{
			Terminated?.Invoke(this, EventArgs.Empty);
		}
	}
}
