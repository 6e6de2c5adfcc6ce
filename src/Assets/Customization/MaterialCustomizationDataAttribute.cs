using Eltador.FileFormats.AssetFormat;
using System;

namespace Eltador.ViewModels.Assets.Customization;

/// <summary>
/// Annotates a type as material customization data that may be serialized into an Asset definition.
/// </summary>
[AttributeUsage(AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
internal sealed class MaterialCustomizationDataAttribute : Attribute
{
    /// <summary>
    /// Written as a single byte into the serialized customization stream. Values must fit in 0 to
    /// 255 and must stay stable across versions.
    /// </summary>
    public AssetMaterialCustomizationType CustomizationType { get; }

    /// <param name="customizationType">One of the customization types.</param>
    public MaterialCustomizationDataAttribute(AssetMaterialCustomizationType customizationType)
    {
        CustomizationType = customizationType;
    }
}
