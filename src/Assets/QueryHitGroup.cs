/*
 * Mutable search-result group holding an identifier, an optional name and a hit count.
 */
using System;

#nullable enable

namespace Eltador.ViewModels.Assets;

public class QueryHitGroup
{
    public Guid Identifier { get; set; }

    public string? Name { get; set; }

    public int Count { get; set; }
}
