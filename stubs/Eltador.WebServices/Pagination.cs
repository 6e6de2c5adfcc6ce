// Replacement for the maker's web-services client library Eltador.WebServices: paging of query results.
namespace Eltador.WebServices;

/// <summary>Which page to request (0-based) and its size.</summary>
public sealed class PageOptions
{
    public int Page { get; init; }
    public int PageSize { get; init; } = 20;
}

/// <summary>One page of a paged response.</summary>
public class PaginationResult<T>
{
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public IReadOnlyList<T> Values { get; init; } = Array.Empty<T>();
}
