/*
 * Declares how sun settings reach the renderer: as a CAD sun position, as combined
 * sun-and-location settings, or as time data, each optionally sent regardless of live-update
 * state.
 */
using Eltador.RendererApi;
using CadSunPosition = Eltador.Cad.Views.SunPosition;

namespace Eltador.ViewModels.Renderer
{
    public interface ISunSettingsUpdater
    {
        void SendCadSunPosition(CadSunPosition sunPosition, bool ignoreLiveUpdateState = false);
        CadSunPosition GetSentCadSunPosition();
        void SendSunAndLocation(SunAndLocationSettings sunPosition, bool ignoreLiveUpdateState = false);
        void SendTimeData(Eltador.RendererApi.EltadorAPI.TimeData timeData, bool ignoreLiveUpdateState = false);
    }
}
