/*
 * Holds a query's matching asset revisions, its total hit count, and hit groups by tag and
 * category.
 */
using System.Collections.Generic;

namespace Eltador.ViewModels.Assets;

public class AssetQueryResult
{
    /// <summary>
    /// Lists start as null and must be assigned before they are read.
    /// </summary>
    public IList<AssetRevisionTuple> ResultItems { get; set; } = null!;
    public int TotalHits { get; set; }
    public IList<QueryHitGroup> TagHits { get; set; } = null!;
    public IList<QueryHitGroup> CategoryHits { get; set; } = null!;
}
