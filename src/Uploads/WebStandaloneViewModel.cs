/*
 * Read-only wrapper exposing the fields of one UserIdentifiedPackageDetails. Equality and hash
 * delegate to the wrapped details' default equality, so two wrappers over equal details match.
 * Collection Remove calls depend on that.
 */
using Eltador.WebStandalone.Dto;

namespace Eltador.ViewModels.Uploads;

public sealed class WebStandaloneViewModel
{
    private readonly UserIdentifiedPackageDetails _source;

    public Guid Id => _source.Id;

    public string ProjectName => _source.ProjectName;

    public DateTime CreateTime => _source.CreateTime;

    public string ViewLink => _source.ViewLink;

    internal UserIdentity Owner => _source.Owner;

    public WebStandaloneViewModel(UserIdentifiedPackageDetails source)
    {
        _source = source;
    }

    public override bool Equals(object? obj)
    {
        return obj is WebStandaloneViewModel model && EqualityComparer<UserIdentifiedPackageDetails>.Default.Equals(_source, model._source);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(_source);
    }
}
