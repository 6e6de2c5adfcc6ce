/*
 * Tracks the renderer capture state; Occupy and Release each take a capture state value.
 */
using System.ComponentModel;

namespace Eltador.ViewModels.Renderer;

public interface IApiCaptureState : INotifyPropertyChanged
{
	bool IsAvailable { get; }

	CaptureStates State { get; set; }
	string StateName { get; }

	void Occupy(CaptureStates state);

	void Release(CaptureStates state);
}
