using Eltador.Localization.Dto;
using System;

namespace Eltador.ViewModels.AssetsModernApi;

/// <summary>
///     Represents the minimum interface of a class being part of the <see cref="Toolbox" />s category tree
/// </summary>
public interface IQueryGroupItem
{
    /// <summary>
    /// Identifies the item within the category tree.
    /// </summary>
    Guid Guid { get; }

    /// <summary>
    /// Localized display name.
    /// </summary>
    LocalizedString Name { get; }
}
