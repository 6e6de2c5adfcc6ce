/*
 * Event data pairing a renderer instance with the 4×4 transformation matrix applied to it; both
 * are set once in the constructor.
 */
using Eltador.Renderer;
using GlmSharp;

namespace Eltador.ViewModels.RendererAssetLibrary;

public class PlaceholderTransformedEventArgs : EventArgs
{
    public RendererInstanceId RendererInstanceId { get; }
    public mat4 TransformationMatrix { get; }

    public PlaceholderTransformedEventArgs(RendererInstanceId rendererInstanceId, mat4 transformationMatrix)
    {
        RendererInstanceId = rendererInstanceId;
        TransformationMatrix = transformationMatrix;
    }
}
