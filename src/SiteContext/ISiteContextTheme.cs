/*
 * Supplies the color effects for hovered, selected and hovered-while-selected site context items.
 */
using Eltador.RendererApi;

namespace Eltador.ViewModels.SiteContext
{
    public interface ISiteContextTheme
    {
        ColorEffect HoverEffect { get; }
        ColorEffect HoverSelectedEffect { get; }
        ColorEffect SelectedEffect { get; }
    }
}
