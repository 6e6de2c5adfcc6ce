/*
 * Holds the outcome of a batch download: package info for each success and the exception for each
 * failure, both keyed by Guid.
 */
using System;
using System.Collections.Generic;

namespace Eltador.ViewModels.Assets.Cosmos;

public class CosmosAssetDownloadResult
{
    public required IReadOnlyDictionary<Guid, CosmosAssetPackageInfo> Succeeded { get; init; }

    public required IReadOnlyDictionary<Guid, Exception> Failed { get; init; }
}
