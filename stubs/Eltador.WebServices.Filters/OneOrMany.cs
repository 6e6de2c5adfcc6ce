// Replacement for the maker's web-services client library Eltador.WebServices.Filters: a filter value that holds one or several values.
namespace Eltador.WebServices.Filters;

public sealed class OneOrMany<T>
{
    public OneOrMany(IEnumerable<T> values) => Values = values.ToList();

    public IReadOnlyList<T> Values { get; }
}
