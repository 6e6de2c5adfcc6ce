// Replacement for the client of the maker's material deployment service (Eltador.MaterialDeployment.Adapter.Clients).
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Eltador.MaterialDeployment.Adapter.DTOs;

namespace Eltador.MaterialDeployment.Adapter.Clients
{
    /// <summary>The online material library.</summary>
    public interface IMaterialDeploymentClient
    {
        /// <summary>
        /// The materials whose name (in the language) or keywords contain every search term, limited to
        /// the category when one is given, and the hits per category of the search without category limit.
        /// Materials that need a newer client than <paramref name="clientVersion"/> are left out.
        /// </summary>
        Task<MaterialQueryMetaData> QueryAsync(CultureInfo language, string? searchTerms, Guid? categoryId, Version? clientVersion, CancellationToken cancellationToken = default);

        /// <summary>The exchangeable material package of the material's current revision.</summary>
        Task<Stream> GetMaterialPackageAsync(Guid materialId, CancellationToken cancellationToken = default);

        Task<MaterialMetaData> GetMetaAsync(Guid materialId, CultureInfo language, CancellationToken cancellationToken = default);
    }
}
