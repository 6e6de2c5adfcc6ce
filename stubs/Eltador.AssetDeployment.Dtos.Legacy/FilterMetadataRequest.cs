// Replacement for the maker's library Eltador.AssetDeployment (client of the asset deployment web service, not served): the filter of the render-data query.
using System;
using Eltador.AssetDeployment.Dtos.Assets;
using Eltador.WebServices.Filters;

namespace Eltador.AssetDeployment.Dtos.Legacy;

public sealed class FilterMetadataRequest
{
    /// <summary>Assets asked for; empty means all.</summary>
    public Guid[] Guids { get; set; } = Array.Empty<Guid>();

    /// <summary>States asked for; null means all.</summary>
    public OneOrMany<AssetState>? State { get; set; }
}
