/*
 * Material converter that passes its renderer material creator factory straight to the base.
 */
using System;

namespace Eltador.ViewModels.Renderer;

public class RendererMaterialConverter : CadMaterialConverter
{
    public RendererMaterialConverter(Func<IRendererMaterialCreator> rendererMaterialCreator)
        : base(rendererMaterialCreator)
    {
    }
}
