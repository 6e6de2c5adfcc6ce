/*
 * Groups a light's parameters with its EltadorId and the export id held as MaterialId.
 */
using Eltador.Cad.ExportedWorld;
using static Eltador.RendererApi.EltadorAPI;

namespace Eltador.ViewModels.Renderer
{
    internal class ActiveLight
    {
        public LightParams LightParams { get; set; }
        public int EltadorId { get; set; }
        public ExportId MaterialId { get; set; }
    }
}
