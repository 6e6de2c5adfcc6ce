using System.Collections.Generic;
using Eltador.Renderer;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// Places, transforms and deletes assets in the renderer and commits the changes to the CAD.
/// </summary>
public interface IRendererAssetInteractionController
{
    AssetInteractionTool ActiveTool { get; }

    void DeleteEntities(IEnumerable<RendererInstanceId> entities);
}
