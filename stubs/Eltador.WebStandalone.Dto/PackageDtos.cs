// Replacement for the maker's web-standalone upload service client (namespace Eltador.WebStandalone.Dto): the data types of uploaded standalone packages.
namespace Eltador.WebStandalone.Dto;

/// <summary>The user an uploaded package belongs to.</summary>
public sealed record UserIdentity(string UserId, string? Email = null);

/// <summary>An uploaded package. <see cref="CreateTime"/> comes from the service in UTC.</summary>
public class PackageDetails
{
    public Guid Id { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public DateTime CreateTime { get; set; }
    public string ViewLink { get; set; } = string.Empty;
}

/// <summary>An uploaded package with its owner.</summary>
public class UserIdentifiedPackageDetails : PackageDetails
{
    public UserIdentifiedPackageDetails()
    {
    }

    public UserIdentifiedPackageDetails(PackageDetails details, UserIdentity owner)
    {
        Id = details.Id;
        ProjectName = details.ProjectName;
        CreateTime = details.CreateTime;
        ViewLink = details.ViewLink;
        Owner = owner;
    }

    public UserIdentity Owner { get; set; } = new(string.Empty);
}

/// <summary>What to upload: the exported standalone folder or archive and its project name.</summary>
public sealed class UploadPackageData
{
    public string ProjectName { get; init; } = string.Empty;
    public string PackagePath { get; init; } = string.Empty;
}

public sealed class UploadResult
{
    public Guid PackageId { get; init; }
    public Uri Location { get; init; } = new("about:blank");
}

public sealed class PackageUploadedEventArgs : EventArgs
{
    public PackageUploadedEventArgs(UploadResult uploadResult, UserIdentity owner)
    {
        UploadResult = uploadResult;
        Owner = owner;
    }

    public UploadResult UploadResult { get; }
    public UserIdentity Owner { get; }
}
