using System;
using SkiaSharp;

namespace Eltador.ViewModels.PaperModel;

/// <summary>
/// Defines metadata of a paper model asset derived from the visual settings renderings tab.
/// </summary>
public class PaperModelAssetMetadata
{
    /// <summary>
    /// The asset guid of this paper model asset.
    /// </summary>
    public Guid AssetId { get; init; }

    /// <summary>
    /// The asset variant guid of this paper model asset.
    /// </summary>
    public Guid VariantId { get; init; }

    /// <summary>
    /// The variant name of this paper model asset.
    /// </summary>
    public string VariantName { get; init; }

    /// <summary>
    /// The category id of this paper model asset.
    /// </summary>
    public uint CategoryId { get; init; }

    /// <summary>
    /// The preview image of this paper model asset.
    /// </summary>
    public SKBitmap PreviewImage { get; init; }
}
