namespace Eltador.ViewModels.Settings.Visual;

public partial class PaperModelSettingsViewModel
{
    /// <summary>
    /// Starts a metadata refresh without waiting for it; the refresh posts its results to the
    /// asset lists when it completes.
    /// </summary>
    private void UpdateAssetMetadata()
    {
        _ = UpdateAssetMetadataAsync();
    }
}
