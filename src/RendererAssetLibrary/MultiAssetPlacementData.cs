/*
 * Bundles a distribution result with placement definitions, each paired with its placeholder
 * model.
 */
using System.Runtime.CompilerServices;
using Eltador.RendererApi;

namespace Eltador.ViewModels.RendererAssetLibrary;

public record MultiAssetPlacementData(AssetDistributionResult DistributionResult, IEnumerable<(AssetPlacementDefinition, PlaceholderModel)> AssetPlacementData)
{}
