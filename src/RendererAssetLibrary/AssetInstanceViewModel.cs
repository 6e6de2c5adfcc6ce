using Eltador.Renderer;
using Eltador.ViewModels.Assets;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// Represents an asset instance from the <see cref="AssetSceneItem"/> that
/// is managed and used by the <see cref="AssetLibraryBrowserViewModel"/>.
/// </summary>
public sealed class AssetInstanceViewModel
{
    /// <summary>
    /// Gets the variant id.
    /// </summary>
    public Guid VariantId { get; }
    
    /// <summary>
    /// Gets the renderer instance id.
    /// </summary>
    public RendererInstanceId RendererInstanceId { get; }
    
    /// <summary>
    /// Gets a value indicating whether the instance is customized.
    /// </summary>
    public bool IsCustomized { get; }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="AssetInstanceViewModel"/> class.
    /// </summary>
    /// <param name="variantId">Variant id</param>
    /// <param name="rendererInstanceId">RendererInstanceId</param>
    /// <param name="isCustomized">true if customized, false otherwise</param>
    public AssetInstanceViewModel(Guid variantId, RendererInstanceId rendererInstanceId, bool isCustomized)
    {
        VariantId = variantId;
        RendererInstanceId = rendererInstanceId;
        IsCustomized = isCustomized;
    }
}
