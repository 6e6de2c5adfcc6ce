namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// Whether the renderer is in the asset library mode, in which mouse interaction with assets is handled.
/// </summary>
public class AssetLibraryModeState : ObservableObject
{
    private bool _isEnabled;

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }
}
