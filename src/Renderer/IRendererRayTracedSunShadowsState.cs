/*
 * Reports, with notifications, whether ray-traced sun shadows are available.
 */
using System.ComponentModel;

namespace Eltador.ViewModels.Renderer;

public interface IRendererRayTracedSunShadowsState : INotifyPropertyChanged
{
    bool IsAvailable { get; }
}
