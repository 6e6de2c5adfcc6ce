/*
 * Describes one asset package by its ID, revision number and path.
 */
using System;

namespace Eltador.ViewModels.Assets.Cosmos;

public class CosmosAssetPackageInfo
{
    public Guid PackageId { get; init; }

    public uint RevisionNumber { get; init; }

    public string PackagePath { get; init; }
}
