/*
 * Supplies the color effects for hovered assets (default, read-only and selected) and for selected
 * assets.
 */
using Eltador.RendererApi;

namespace Eltador.ViewModels.Assets;

public interface IAssetsTheme
{
    ColorEffect HoverEffectDefault { get; }
    ColorEffect HoverEffectReadonly { get; }
    ColorEffect HoverEffectSelected { get; }
    ColorEffect SelectedEffect { get; }
}
