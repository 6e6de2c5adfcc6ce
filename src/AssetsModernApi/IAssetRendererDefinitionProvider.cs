using System;
using Eltador.FileFormats.AssetFormat;
using Eltador.Cad.Assets;

namespace Eltador.ViewModels.AssetsModernApi;

/// <summary>
/// Supplies renderer definitions for assets by id and source.
/// </summary>
public interface IAssetRendererDefinitionProvider : IAssetRendererDataProvider
{
    /// <summary>
    /// For Cosmos assets the id is the package id, as noted below.
    /// </summary>
    Asset GetAssetRendererDefinition(Guid assetId, AssetSourceType source);
    /// <summary>
    /// Gets the path to the cached rendererer definition file of an asset.
    /// </summary>
    /// <param name="assetId">The asset identifier; IMPORTANT: for Cosmos assets this is actually the package identifier!</param>
    /// <param name="source">The type describing the source from which the asset was loaded.</param>
    /// <returns>Path to the cached rendererer definition file or a null value if an asset can't be found or isn't present on the local drive.</returns>
    string? GetPathToCachedAssetRendererDefinition(Guid assetId, AssetSourceType source);
}
