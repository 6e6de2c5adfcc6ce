using System;
using System.Collections.Immutable;

namespace Eltador.ViewModels.PaperModel;

/// <summary>
/// Interface for components that provide category and persistent ID filtering.
/// </summary>
public interface IPaperModelFilterProvider
{
    /// <summary>
    /// Gets the current paper model mode.
    /// </summary>
    PaperModelMode Mode { get; }

    /// <summary>
    /// Gets the current PM filter type.
    /// </summary>
    PaperModelFilterType FilterType { get; }

    /// <summary>
    /// Gets the current PM filter categories.
    /// </summary>
    PaperModelFilterCategories FilterCategories { get; }

    /// <summary>
    /// Fires when current filtering state relevant to this instance has changed.
    /// </summary>
    event EventHandler StateChanged;

    /// <summary>
    /// Gets whether the specified element passes the paper model filter
    /// </summary>
    /// <param name="persistentId">pernament identifier of the cad element</param>
    /// <param name="categoryIds">category identifiers</param>
    /// <returns>true, if it passes the filter</returns>
    bool PassesFilter(CadPersistentId? persistentId, ImmutableArray<uint> categoryIds);
}
