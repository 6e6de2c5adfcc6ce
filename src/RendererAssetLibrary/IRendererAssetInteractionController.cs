using System.Collections.Generic;
using Eltador.Renderer;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// The active tool of the asset library mode, and deleting placed assets as pending changes for the CAD.
/// </summary>
public interface IRendererAssetInteractionController
{
    /// <summary>Null while no tool is active (the asset library panel is closed).</summary>
    AssetInteractionTool? ActiveTool { get; }

    void DeleteEntities(IEnumerable<RendererInstanceId> entities);
}
