/*
 * Holds the result of one asset library query: lazily loaded assets, the total hit count, and
 * category and tag groups. ActiveCategory and ActiveTags are recomputed from the groups' IsActive
 * flags on every read.
 */
using Eltador.Cad.Assets;

namespace Eltador.ViewModels.Assets;

public class AssetLibrarySnapshot
{
    public AssetSourceType Source { get; init; }
    public string? SearchTerm { get; init; }
    public QueryGroupSnapshot? ActiveCategory => Categories.FirstOrDefault(g => g.IsActive);
    public IEnumerable<QueryGroupSnapshot> ActiveTags => Tags.Where(g => g.IsActive);
    public int AllVariantsCount { get; init; }
    public IReadOnlyList<AssetViewModelLazyLoader> Assets { get; init; } = null!;
    public IReadOnlyList<QueryGroupSnapshot> Categories { get; init; } = null!;
    public IReadOnlyList<QueryGroupSnapshot> Tags { get; init; } = null!;
}
