namespace Eltador.ViewModels.Assets.Customization;

/// <summary>
/// Data of one per-instance material customization of a submesh. Implementations are structs marked with
/// <see cref="MaterialCustomizationDataAttribute"/>; their <c>DataMember</c> properties are what <see cref="PlacedAssetCustomizations"/> serializes.
/// </summary>
public interface IMaterialCustomizationData
{
}
