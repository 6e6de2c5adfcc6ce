/*
 * Stores names, thumbnails and outlines that callers register per variant Guid, and hands them
 * back on request. Thumbnails and outlines are kept as Lazy wrappers around task factories, so a
 * factory does not run until the first request for that variant. Later requests get the same
 * cached task. Variants with nothing registered get the generic unknown-item name or an already
 * completed task whose result is null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Eltador.EltadorSettings.Localization;
using Eltador.FileFormats;
using Eltador.Localization;
using Eltador.Localization.Dto;
using SkiaSharp;

namespace Eltador.ViewModels.Assets.Cosmos;

public class CosmosAssetStaticData : IAssetStaticData
{
    private readonly ILanguagesProvider _languagesProvider;
    private readonly Dictionary<Guid, LocalizedString> _names = new();
    private readonly Dictionary<Guid, Lazy<Task<SKBitmap>>> _thumbnails = new();
    private readonly Dictionary<Guid, Lazy<Task<AssetOutline>>> _outlines = new();

    public CosmosAssetStaticData(ILanguagesProvider languagesProvider)
    {
        _languagesProvider = languagesProvider;
    }

    public string GetName(Guid variantId)
    {
        // A registered name is translated by passing both the active language and the assembly
        // default language to GetTranslation; an unregistered variant skips straight to the
        // generic name.
        return _names.GetValueOrDefault(variantId)
            ?.GetTranslation(_languagesProvider.ActiveLanguage, _languagesProvider.AssemblyDefaultLanguage) ?? Miscellaneous.Generic_UnknownItem_Name;
    }

    public Task<AssetOutline> GetOutlineAsync(Guid variantId)
    {
        return _outlines.TryGetValue(variantId, out var outlineFactory) ? outlineFactory.Value : Task.FromResult<AssetOutline>(null);
    }

    public Task<SKBitmap> GetThumbnailAsync(Guid variantId)
    {
        return _thumbnails.TryGetValue(variantId, out var thumbnailFactory) ? thumbnailFactory.Value : Task.FromResult<SKBitmap>(null);
    }

    public void AddName(Guid variantId, string name)
    {
        // Dictionary.Add throws if the variant already has a name, and the plain string is stored
        // under the active language only.
        _names.Add(variantId, LocalizedString.Create(_languagesProvider.ActiveLanguage, name));
    }

    public void AddName(Guid variantId, LocalizedString name)
    {
        _names.Add(variantId, name);
    }

    public void AddOutline(Guid variantId, Func<Task<AssetOutline>> outlineFactory)
    {
        // The factory is not called here; the first GetOutlineAsync call runs it, and the returned
        // task, even a faulted one, is cached for later calls.
        _outlines.Add(variantId, new Lazy<Task<AssetOutline>>(outlineFactory));
    }

    public void AddThumbnail(Guid variantId, Func<Task<SKBitmap>> thumbnailFactory)
    {
        _thumbnails.Add(variantId, new Lazy<Task<SKBitmap>>(thumbnailFactory));
    }
}
