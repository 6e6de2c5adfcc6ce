/*
 * A query group item for one asset category: its Guid, localized name and optional icon path.
 */
using System;
using Eltador.Localization.Dto;

namespace Eltador.ViewModels.AssetsModernApi;

public struct AssetCategory : IQueryGroupItem
{
    public Guid Guid { get; init; }

    public LocalizedString Name { get; init; }
    
    public string? IconPath { get; init; }
}
