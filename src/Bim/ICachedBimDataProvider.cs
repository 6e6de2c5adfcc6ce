/*
 * Gives asynchronous access to the BIM elements of the active view and maps between BIM elements
 * and CAD geometry items. It also supports search queries and clearing, and a Cleared event is
 * raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Eltador.Cad.Bim;

namespace Eltador.ViewModels.Bim;

public interface ICachedBimDataProvider
{
    bool IsBimSupported { get; }
        
    [SuppressMessage("Design", "CA1024:Use properties where appropriate", Justification = "This returns a task and is an operation.")]
    Task<IBimElement[]> GetBimElementsOfActiveViewAsync();

    /// <summary>
    /// The result is nullable, so a geometry item may map to no BIM element.
    /// </summary>
    Task<IBimElement?> GetByCadGeometryItemAsync(CadGeometryItem geometryItem);

    /// <summary>
    /// Items in the returned sequence may themselves be null, so callers must check each one.
    /// </summary>
    Task<IEnumerable<CadGeometryItem?>> GetInstancesByBimElementAsync(IBimElement bimElement);

    event EventHandler<EventArgs>? Cleared;
        
    Task ApplySearchQueryAsync(string query);

    void Clear();
}
