/*
 * Tools for selecting, placing and transforming assets; Selection is the default value.
 */
namespace Eltador.ViewModels.RendererAssetLibrary
{
    public enum AssetInteractionTool
    {
        Selection,
        SingleAssetPlacement,
        MultiAssetPlacement,
        Scale,
        Translation,
        Rotation
    }
}
