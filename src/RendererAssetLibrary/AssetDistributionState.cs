/*
 * Asset distribution states; Idle, the first member, is the enum's default value.
 */
namespace Eltador.ViewModels.RendererAssetLibrary
{
    public enum AssetDistributionState
    {
        Idle,
        Generating,
        EmptyDistribution,
        PendingDistribution
    }
}
