/*
 * Event data holding the time data that accompanies a date change.
 */
using Eltador.RendererApi;

namespace Eltador.ViewModels.Renderer;

public class DateParamsChangedEventArgs : EventArgs {
    public EltadorAPI.TimeData DateParams { get; }

    public DateParamsChangedEventArgs(EltadorAPI.TimeData dateParams) {
        DateParams = dateParams;
    }
}
