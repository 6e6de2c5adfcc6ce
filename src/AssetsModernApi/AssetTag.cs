using System;
using Eltador.Localization.Dto;

namespace Eltador.ViewModels.AssetsModernApi;

/// <remarks>Points to specific tag in cloud Cosmos DB</remarks>
public struct AssetTag : IQueryGroupItem
{
    /// <summary>
    /// Guid identifies the tag and Name holds its localized text.
    /// </summary>
    public Guid Guid { get; init; }
    public LocalizedString Name { get; init; }
}
