/*
 * Holds renderer model data for an asset variant with per-collector customization maps, plus a
 * value key naming the variant, source and parametric options a model was built for. Key equality
 * and hashing use all three fields, while UncustomizedEqualityComparer ignores the options, so a
 * customized key and a plain key for one variant compare equal under it.
 */
using System;
using System.Collections.Generic;
using Eltador.Cad.Assets;
using Eltador.RendererApi;
using Eltador.ViewModels.Assets.Customization;

namespace Eltador.ViewModels.Renderer
{
    public class AssetModelData : ExtendedModelData
    {
        public AssetModelKey AssetModelKey { get; }
        /// <summary>
        /// Keyed by index collector position; stores the submesh's original material index with the
        /// customization applied to it.
        /// </summary>
        public Dictionary<int, (int MaterialIndex, IMaterialCustomizationData InstanceCustomizationData)> MaterialCustomizations { get; } = new();
        /// <summary>
        /// Keyed by index collector position; these collectors take their material id from the
        /// linked submesh.
        /// </summary>
        public Dictionary<int, AssetCustomizationLinker.LinkMaterialCustomization> LinkCustomizations { get; } = new();

        public AssetModelData(AssetModelKey assetModelKey)
        {
            FamilyClass = FamilyClass.Asset;
            AssetModelKey = assetModelKey;
        }
    }

    public readonly struct AssetModelKey : IEquatable<AssetModelKey>
    {
        public readonly Guid VariantId;
        public readonly AssetSourceType Source;
        public readonly string? ParametricOptions;
        
        public AssetModelKey(Guid variantId, AssetSourceType source, string? parametricOptions)
        {
            VariantId = variantId;
            Source = source;
            ParametricOptions = parametricOptions;
        }

        public AssetModelKey(Guid variantId, AssetSourceType source) : this(variantId, source, null)
        {
        }

        /// <summary>
        /// A key of an uncustomized Cosmos (remote) asset.
        /// </summary>
        public AssetModelKey(Guid variantId) : this(variantId, AssetSourceType.Cosmos, null)
        {
        }

        public override bool Equals(object? obj) => obj is AssetModelKey other && this == other;
        public bool Equals(AssetModelKey other) => this == other;
        /// <summary>
        /// Hashes the same three fields that == compares, and the options string compares by value.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(VariantId, Source, ParametricOptions);
        /// <summary>
        /// Prints a hash of the options rather than their text, or "none" when they are null.
        /// </summary>
        public override string ToString() => $"AssetVariant={VariantId}+{Source}, Customisations={ParametricOptions?.GetHashCode().ToString() ?? "none"}";
        
        public static bool operator ==(AssetModelKey left, AssetModelKey right) =>
            left.VariantId == right.VariantId &&
            left.Source == right.Source &&
            left.ParametricOptions == right.ParametricOptions;

        public static bool operator !=(AssetModelKey left, AssetModelKey right) => !(left == right);

        /// <summary>
        /// Matches keys on variant and source only, ignoring parametric options.
        /// </summary>
        public static IEqualityComparer<AssetModelKey> UncustomizedEqualityComparer { get; } = new UncustomizedEqualityComparer_();

        class UncustomizedEqualityComparer_ : IEqualityComparer<AssetModelKey>
        {
            public bool Equals(AssetModelKey x, AssetModelKey y) => x.VariantId == y.VariantId && x.Source == y.Source;
            public int GetHashCode(AssetModelKey obj) => HashCode.Combine(obj.VariantId, obj.Source);
        }
    }
}
