using System.Runtime.Serialization;
using Eltador.FileFormats.AssetFormat;

namespace Eltador.ViewModels.Assets.Customization;

/// <summary>
/// Alternative material for placed assets.
/// </summary>
[DataContract]
[MaterialCustomizationData(AssetMaterialCustomizationType.AlternativeMaterial)]
public readonly struct AlternativeMaterial : IMaterialCustomizationData
{
    /// <summary>
    /// Material index into the custom asset material library.
    /// </summary>
    [DataMember]
    public short MaterialIndex { get; init; }
}
