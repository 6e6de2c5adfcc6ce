/*
 * Camera sync state between the host app and Eltador. It has a requested and an effective sync
 * flag, optional overridden field of view, two-point perspective and orthographic window, and a
 * projection-mode override getter.
 */
using System.ComponentModel;
using Eltador.Cad.Views;
using Eltador.RendererApi;

namespace Eltador.ViewModels.Renderer;

public interface ICameraSyncState : INotifyPropertyChanged
{
	bool SyncHostAppToEltador { get; }
	bool SyncHostAppToEltadorRequested { get; set; }

	FieldOfView? OverwrittenFieldOfView { get; }

	bool? OverwrittenTwoPointPerspective { get; }

	GlmSharp.vec4? OverwrittenOrthographicWindow { get; }

	void SetCamera(Camera camera, CameraTransitionFlags transitionFlags);
	BasicTypes.ProjectionModes? GetOverwrittenProjectionMode();
}
