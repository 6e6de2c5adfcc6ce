/*
 * Export material creator whose base receives the texture converter that the factory builds for
 * the argument true.
 */
using System;

namespace Eltador.ViewModels.Renderer;

public class RendererExportMaterialCreator : ExportMaterialCreator, IRendererMaterialCreator
{
    public RendererExportMaterialCreator(Func<bool, TextureConverter> textureConverter)
        : base(textureConverter(true))
    {
    }
}
