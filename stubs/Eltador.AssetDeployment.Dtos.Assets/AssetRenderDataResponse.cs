// Replacement for the maker's library Eltador.AssetDeployment (client of the asset deployment web service, not served): where an asset's render data can be downloaded.
using System;

namespace Eltador.AssetDeployment.Dtos.Assets;

public sealed class AssetRenderDataResponse
{
    public Guid Guid { get; set; }

    public AssetState State { get; set; }

    /// <summary>Address of a zip holding "&lt;guid&gt;.gltf" and its files.</summary>
    public string RenderDataUrl { get; set; } = string.Empty;
}
