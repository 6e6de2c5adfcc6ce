using Eltador.Cad.Assets;

namespace Eltador.ViewModels.Assets;

/// <summary>
/// Maps an asset source type to the components that serve that source, so callers never depend on a
/// concrete source.
/// </summary>
public interface IAssetComponentResolver
{
    /// <summary>
    ///     Resolves query provider for given source type.
    /// </summary>
    /// <param name="sourceType">The source type which shall be resolved.</param>
    /// <returns>
    ///     Query provider for given source type.
    /// </returns>
    IAssetDefinitionQueryProvider ResolveAssetDefinitionQueryProvider(AssetSourceType sourceType);

    /// <summary>
    ///     Resolves definition loader for given source type.
    /// </summary>
    /// <param name="sourceType">The source type which shall be resolved.</param>
    /// <returns>
    ///     Definition loader for given source type.
    /// </returns>
    IAssetDefinitionLoader ResolveAssetDefinitionLoader(AssetSourceType sourceType);

    /// <summary>
    ///     Resolves package loader for given source type.
    /// </summary>
    /// <param name="sourceType">The source type which shall be resolved.</param>
    /// <returns>
    ///     Package loader for given source type.
    /// </returns>
    IAssetPackageLoader ResolveAssetPackageLoader(AssetSourceType sourceType);

    /// <summary>
    ///     Resolves asset provider for given source type.
    /// </summary>
    /// <param name="sourceType">The source type which shall be resolved.</param>
    /// <returns>
    ///     File provider for given source type.
    /// </returns>
    IAssetFileProvider ResolveAssetFileProvider(AssetSourceType sourceType);
}
