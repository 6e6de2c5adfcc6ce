/*
 * Raises CameraParamsChanged with renderer camera parameter changes.
 */
using System;

namespace Eltador.ViewModels.Renderer;

public interface IRendererCameraObserver
{
    event EventHandler<CameraParamsChangedEventArgs> CameraParamsChanged;
}
