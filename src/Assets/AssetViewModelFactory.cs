/*
 * Builds AssetViewModel objects from three kinds of input: a loaded AssetDefinition, a variant ID
 * looked up through the Cosmos data provider, or a bare variant ID with nothing else known. Each
 * path first gets the static data, then creates its variants with that same static data. The
 * placement manager's ReplaceVariant decides whether a variant starts selected. The new-content
 * manager supplies the IsNew flags. Material customization comes from a cached renderer definition
 * or from the Cosmos attribute list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.Content;
using Eltador.ViewModels.Assets.Cosmos;
using Eltador.ViewModels.AssetsModernApi;
using Eltador.ViewModels.RendererAssetLibrary;

#nullable enable

namespace Eltador.ViewModels.Assets;

public class AssetViewModelFactory
{
    /// <summary>
    /// Attribute name whose presence in a Cosmos variant's attribute list marks that variant as
    /// having material customization.
    /// </summary>
    private const string CustomizableMaterialAttribute = "CustomizableMaterial";
    private readonly INewContentItemManager _newContentItemManager;
    private readonly IMultiAssetPlacementManager _assetPlacementManager;
    private readonly ICosmosAssetDataProvider _cosmosAssetDataProvider;
    private readonly IAssetRendererDefinitionProvider _rendererDefinitionProvider;
    private readonly AssetStaticData.Factories _assetStaticDataFactories;

    public AssetViewModelFactory(INewContentItemManager newContentItemManager,
        IMultiAssetPlacementManager assetPlacementManager,
        ICosmosAssetDataProvider cosmosAssetDataProvider,
        IAssetRendererDefinitionProvider rendererDefinitionProvider,
        AssetStaticData.Factories assetStaticDataFactories
    )
    {
        _newContentItemManager = newContentItemManager;
        _assetPlacementManager = assetPlacementManager;
        _cosmosAssetDataProvider = cosmosAssetDataProvider;
        _rendererDefinitionProvider = rendererDefinitionProvider;
        _assetStaticDataFactories = assetStaticDataFactories;
    }

    /// <summary>
    /// Wraps one definition as an asset with exactly one variant, whose asset ID and variant ID are
    /// both the definition ID. Customization is reported when a cached renderer definition path
    /// exists for that ID and source.
    /// </summary>
    public AssetViewModel Generate(AssetSourceType source, AssetDefinition assetDefinition)
    {
        var assetStaticData = _assetStaticDataFactories.FromAssetDefinition.Invoke(assetDefinition);

        var assetVariant = new VariantViewModel(assetStaticData)
        {
            AssetId = assetDefinition.Id,
            VariantId = assetDefinition.Id,
            Source = source,
            Name = assetDefinition.Name,
            Description = assetDefinition.Description,
            IsNew = _newContentItemManager.IsNew(ContentType.Assets, assetDefinition.Id),
            HasMaterialCustomization = _rendererDefinitionProvider.GetPathToCachedAssetRendererDefinition(assetDefinition.Id, source) is not null
        };

        // The return value of ReplaceVariant becomes the initial selection state, and the call
        // also hands the new variant object to the placement manager.
        assetVariant.IsSelected = _assetPlacementManager.ReplaceVariant(assetDefinition.Id, assetVariant);

        var asset = new AssetViewModel
        {
            AssetId = assetDefinition.Id,
            Source = source,
            StaticData = assetStaticData,
            ContentProviderIcon = null,
            Variants = new[] { assetVariant }
        };
        return asset;
    }

    /// <summary>
    /// Looks up the requested variant, expands it to all variants of its asset and builds one
    /// VariantViewModel per package. Example: if requested variant B lists variants A, B and C,
    /// metadata for all three is fetched, three variants are built in that order, and only B is
    /// passed to ReplaceVariant.
    /// </summary>
    public async Task<AssetViewModel> GenerateFromCosmosAsync(Guid variantId, CancellationToken token)
    {
        // SingleOrDefault gives null when no metadata comes back, which becomes an
        // ArgumentException; more than one result makes SingleOrDefault throw instead.
        var requestedVariant = (await _cosmosAssetDataProvider.GetAssetMetadataAsync([variantId], token)).SingleOrDefault()
            ?? throw new ArgumentException("ID not found", nameof(variantId));
        var assetId = Guid.Parse(requestedVariant.Identification.Id);

        Guid[] allVariantIds;
        global::Content.V1Beta2.Package[] packages;
        // A package with no variant list is treated as its own only variant and reuses the
        // metadata already fetched.
        if (requestedVariant.Details.Variants.Count == 0)
        {
            allVariantIds = new[] { variantId };
            packages = new[] { requestedVariant };
        }
        else
        {
            allVariantIds = requestedVariant.Details.Variants.Select(v => Guid.Parse(v.PackageId)).ToArray();
            // The loop below pairs packages[i] with allVariantIds[i], so it expects the provider
            // to return packages in the same order as the requested IDs.
            packages = (await _cosmosAssetDataProvider.GetAssetMetadataAsync(allVariantIds, token)).ToArray();
        }

        // Static data is requested before the attributes are awaited, so the two lookups can run
        // at the same time.
        var staticDataTask = _cosmosAssetDataProvider.GetAssetStaticDataAsync(allVariantIds, token);
        ImmutableDictionary<Guid, IEnumerable<string>> assetAttributes;
        try
        {
            assetAttributes = await _cosmosAssetDataProvider.GetAssetAttributesAsync(allVariantIds, token);
        }
        catch
        {
            // Any failure while loading attributes becomes an empty list for each variant. Every
            // variant then reports no material customization instead of the whole load failing.
            assetAttributes = allVariantIds.ToImmutableDictionary(id => id, _ => Enumerable.Empty<string>());
        }
        var assetStaticData = await staticDataTask;

        var variants = new VariantViewModel[packages.Length];
        for (var i = 0; i < variants.Length; i++)
        {
            var variant = new VariantViewModel(assetStaticData)
            {
                AssetId = assetId,
                VariantId = allVariantIds[i],
                Source = AssetSourceType.Cosmos,
                Name = assetStaticData.GetName(allVariantIds[i]),
                Description = packages[i].Details.ShortDescription,
                IsNew = _newContentItemManager.IsNew(ContentType.Assets, allVariantIds[i]),
                HasMaterialCustomization = assetAttributes[allVariantIds[i]].Contains(CustomizableMaterialAttribute)
            };

            // Only the requested variant is offered to the placement manager; the others keep the
            // default unselected state.
            if (allVariantIds[i] == variantId)
            {
                variant.IsSelected = _assetPlacementManager.ReplaceVariant(variantId, variant);
            }

            variants[i] = variant;
        }

        var asset = new AssetViewModel
        {
            AssetId = assetId,
            Source = AssetSourceType.Cosmos,
            IsPublic = requestedVariant.Visibility == global::Content.V1Beta2.Package.Types.PackageVisibilityStatus.Public,
            StaticData = assetStaticData,
            Variants = variants
        };

        return asset;
    }

    /// <summary>
    /// Builds a placeholder for a variant whose definition is unavailable: an empty asset ID, a
    /// localized unknown-item name and static data derived from the variant ID alone. Every other
    /// flag keeps its default.
    /// </summary>
    public AssetViewModel GenerateUnknown(Guid variantId, AssetSourceType source)
    {
        var staticData = _assetStaticDataFactories.FromVariantId.Invoke(variantId);

        return new AssetViewModel
        {
            AssetId = Guid.Empty,
            Source = source,
            StaticData = staticData,
            IsPublic = false,
            Variants = new[] { new VariantViewModel(staticData) { AssetId = Guid.Empty, VariantId = variantId, Name = Localization.Miscellaneous.Generic_UnknownItem_Name, Source = source } }
        };
    }
}
