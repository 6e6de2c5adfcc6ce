/*
 * Raises DateParamsChanged for renderer sun and location updates.
 */
using System;

namespace Eltador.ViewModels.Renderer;

public interface IRendererSunAndLocationObserver
{
    event EventHandler<DateParamsChangedEventArgs> DateParamsChanged;
}
