using System.Net.Mime;
using Eltador.RendererApi;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Handles determining the type of provided bump map so software can properly read and handle them as intended
/// </summary>
public sealed class BumpMapTypeDetector : IBumpMapTypeDetector
{
    private readonly IEltadorInstance _instance;

    public BumpMapTypeDetector(IEltadorInstance instance)
    {
        _instance = instance;
    }
    
    public BumpMapKind DetectBumpMapType(string filePath)
    {
        // An empty path gives Unknown without opening an API scope.
        if (string.IsNullOrEmpty(filePath))
            return BumpMapKind.Unknown;

        // Each call opens and disposes its own API scope, so no scope outlives the detection.
        using var apiScope = _instance.BeginApiScope();
        return apiScope.GetUtilitiesApi().DetectBumpMapType(filePath);
    }

    public BumpMapKind DetectBumpMapType(byte[] imageBytes, string? mimeType = null)
    {
        using var apiScope = _instance.BeginApiScope();
        return apiScope.GetUtilitiesApi().DetectBumpMapType(imageBytes, mimeType);
    }
}
