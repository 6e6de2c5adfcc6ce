using Eltador.RendererApi;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Tells normal maps from height maps by the pixels of an image.
/// </summary>
public interface IBumpMapTypeDetector
{
    /// <summary>
    /// Detects the bump map type of an existing texture based on actual pixel data analysis.
    /// Reads the image file and analyzes its color characteristics to determine if it's a normal map or height map.
    /// </summary>
    /// <param name="filePath">Path to the texture file to analyze</param>
    /// <returns>The detected BumpMapKind based on the actual image data</returns>
    /// <remarks>
    /// Analysis strategy:
    /// - Samples multiple pixels across the image to gather statistical data
    /// - Computes average color values and their distribution
    /// - Uses color channel relationships specific to normal maps (blue-dominant, RGB correlation)
    /// - Height maps typically show grayscale values (R≈G≈B) with brightness in the 50-200 range
    /// </remarks>
    BumpMapKind DetectBumpMapType(string filePath);
    /// <summary>
    /// Detects the bump map type of an existing texture based on actual pixel data analysis.
    /// Reads the image file and analyzes its color characteristics to determine if it's a normal map or height map.
    /// </summary>
    /// <param name="imageBytes">Image data to analyze</param>
    /// <param name="mimeType">Mime type of the given data (optional but results are missed when absent)</param>
    /// <returns>The detected BumpMapKind based on the actual image data</returns>
    /// <remarks>
    /// Analysis strategy:
    /// - Samples multiple pixels across the image to gather statistical data
    /// - Computes average color values and their distribution
    /// - Uses color channel relationships specific to normal maps (blue-dominant, RGB correlation)
    /// - Height maps typically show grayscale values (R≈G≈B) with brightness in the 50-200 range
    /// </remarks>
    BumpMapKind DetectBumpMapType(byte[] imageBytes, string mimeType = null);
}
