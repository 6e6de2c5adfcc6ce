/*
 * Reports, with notifications, whether ray-traced artificial lights are available.
 */
using System.ComponentModel;

namespace Eltador.ViewModels.Renderer;

public interface IRendererRayTracedArtificialLightsState : INotifyPropertyChanged
{
	bool IsAvailable { get; }
}
