// Replacement for the maker's material deployment service contracts (Eltador.MaterialDeployment.Adapter.DTOs): query and metadata answers.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Eltador.MaterialDeployment.Adapter.DTOs
{
    /// <summary>One material of a query answer.</summary>
    public sealed record MaterialRevisionResponse(Guid Identifier, int Revision);

    /// <summary>How many of the query's materials lie in one category.</summary>
    public sealed record CategoryHit(Guid CategoryGuid, string Name, int NumberOfHits);

    /// <summary>The answer to a material query.</summary>
    public sealed class MaterialQueryMetaData
    {
        public IReadOnlyCollection<MaterialRevisionResponse> MaterialItems { get; set; } = Array.Empty<MaterialRevisionResponse>();

        public IReadOnlyList<CategoryHit> CategoryHits { get; set; } = Array.Empty<CategoryHit>();

        public int TotalHits { get; set; }
    }

    /// <summary>Name and thumbnail of one material in one language.</summary>
    public sealed class MaterialMetaData
    {
        public Guid Guid { get; set; }

        public int Revision { get; set; }

        public string Name { get; set; } = string.Empty;

        public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;

        public byte[]? Thumbnail { get; set; }
    }
}
