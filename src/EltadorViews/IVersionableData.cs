using System;

namespace Eltador.ViewModels.EltadorViews;

/// <summary>
/// For versioning data objects and don't clone views after updates
/// </summary>
public interface IVersionableData
{
    /// <summary>
    /// Stored type name, read together with Version to pick the type for reading.
    /// </summary>
    String TypeName { get; }
    int Version { get; }

}
