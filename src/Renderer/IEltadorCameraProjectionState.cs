/*
 * Reports and sets the camera projection mode, with one boolean per mode and change notifications.
 */
using System.ComponentModel;
using GlmSharp;

namespace Eltador.ViewModels.Renderer;

public interface IEltadorCameraProjectionState : INotifyPropertyChanged
{
    bool IsInOrthographicMode { get; }
    bool IsInTwoPointMode { get; }
    bool IsInPerspectiveMode { get; }

    void SetToProjectionMode(BasicTypes.ProjectionModes projectionMode);

    BasicTypes.ProjectionModes GetProjectionMode();
}
