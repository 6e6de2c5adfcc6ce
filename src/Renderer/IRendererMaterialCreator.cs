namespace Eltador.ViewModels.Renderer;

/// <summary>
/// The material creator for materials sent to the renderer (textures converted for the renderer).
/// </summary>
public interface IRendererMaterialCreator : IExportMaterialCreator
{
}
