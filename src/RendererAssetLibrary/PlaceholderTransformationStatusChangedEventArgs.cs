/*
 * Event data naming a renderer instance and the transformation operation change reported for it;
 * both values are read-only after construction.
 */
using Eltador.Renderer;
using static Eltador.RendererApi.EltadorAPI;

namespace Eltador.ViewModels.RendererAssetLibrary;

public class PlaceholderTransformationStatusChangedEventArgs : EventArgs
{
    public RendererInstanceId RendererInstanceId { get; }
    public PlaceholderTransformationOperationChange Operation { get; }

    public PlaceholderTransformationStatusChangedEventArgs(RendererInstanceId rendererInstanceId, PlaceholderTransformationOperationChange operation)
    {
        RendererInstanceId = rendererInstanceId;
        Operation = operation;
    }
}
