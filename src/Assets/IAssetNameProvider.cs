using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;

namespace Eltador.ViewModels.Assets;

/// <summary>
///     Provides the names of given asset references.
/// </summary>
public interface IAssetNameProvider
{
    /// <summary>
    ///     Attempts to get names of given assets.
    /// </summary>
    /// <param name="assets">The asset references to get names for.</param>
    /// <param name="cancellationToken">The token to cancel the operation with.</param>
    /// <returns>A dictionary with the names of the assets. Names may not be added if retrieval failed.</returns>
    Task<Dictionary<AssetReference, string>> TryGetNamesAsync(IEnumerable<AssetReference> assets,
        CancellationToken cancellationToken);
}
