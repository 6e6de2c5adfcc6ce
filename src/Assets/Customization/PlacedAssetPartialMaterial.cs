using Eltador.FileFormats.AssetFormat;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.Assets.Customization;

/// <summary>
/// Material customization that overrides some of the properties of a custom asset.
/// </summary>
[DataContract]
[MaterialCustomizationData(AssetMaterialCustomizationType.PartialMaterial)]
public readonly struct PlacedAssetPartialMaterial : IMaterialCustomizationData
{
    /// <summary>
    /// Albedo color-Red.
    /// </summary>
    [DataMember]
    public float Albedo_R { get; init; }

    /// <summary>
    /// Albedo color-Green.
    /// </summary>
    [DataMember]
    public float Albedo_G { get; init; }

    /// <summary>
    /// Albedo color-Blue.
    /// </summary>
    [DataMember]
    public float Albedo_B { get; init; }
}
