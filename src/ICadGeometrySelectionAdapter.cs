/*
 * Turns renderer mouse interactions on CAD geometry items into selection handling, and answers
 * whether an item is interactive, selected or hovered.
 */
using Eltador.RendererApi;

namespace Eltador.ViewModels
{
    public interface ICadGeometrySelectionAdapter
    {
        void OnRendererAssetMouseInteraction(CadGeometryItem item, EntityInteractionEventKind change, EltadorAPI.EntityMouseInteractionParams interactionParams);

        bool IsInteractive(CadGeometryItem item);

        bool IsSelected(CadGeometryItem item);

        bool IsHovered(CadGeometryItem item);
    }
}
