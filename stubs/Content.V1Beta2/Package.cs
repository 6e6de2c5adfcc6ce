// Replacement for the maker's content service messages Content.V1Beta2 (gRPC contract of the Cosmos asset/material content service, not served): package metadata.
using System.Collections.Generic;

namespace Content.V1Beta2;

public sealed class Package
{
    public static class Types
    {
        public enum PackageAvailabilityStatus
        {
            Unspecified = 0,
            NotDownloaded = 1,
            Downloading = 2,
            Downloaded = 3,
            Failed = 4,
            Repackaged = 5,
            Redownload = 6,
            WillRedownload = 7,
        }

        public enum PackageVisibilityStatus
        {
            Unspecified = 0,
            Public = 1,
            Private = 2,
        }
    }

    public PackageIdentification Identification { get; set; } = new();

    public PackageDetails Details { get; set; } = new();

    public Types.PackageAvailabilityStatus Availability { get; set; }

    public Types.PackageVisibilityStatus Visibility { get; set; }
}

public sealed class PackageIdentification
{
    public string Id { get; set; } = string.Empty;
}

public sealed class PackageDetails
{
    public string Name { get; set; } = string.Empty;

    public string ShortDescription { get; set; } = string.Empty;

    public ulong Size { get; set; }

    public PackageRevision CurrentRevision { get; set; } = new();

    public List<PackageTag> Tags { get; set; } = new();

    public List<PreviewImage> PreviewImages { get; set; } = new();

    public List<PackageIdentifier> Variants { get; set; } = new();
}

public sealed class PackageRevision
{
    public uint Number { get; set; }
}

public sealed class PackageTag
{
    public uint Id { get; set; }

    public string Name { get; set; } = string.Empty;
}

public sealed class PreviewImage
{
    /// <summary>Path of the image inside the content service, as taken by DownloadFileAsync.</summary>
    public string Path { get; set; } = string.Empty;
}

/// <summary>A package and revision; revision 0 stands for the current revision.</summary>
public sealed class PackageIdentifier
{
    public string PackageId { get; set; } = string.Empty;

    public uint RevisionNumber { get; set; }
}

public sealed class PackageOutline
{
    /// <summary>The outline as JSON text.</summary>
    public string Outline { get; set; } = string.Empty;
}
