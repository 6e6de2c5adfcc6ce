/*
 * Event data reporting whether an area is currently selected.
 */
namespace Eltador.ViewModels.RendererAssetLibrary;

public class SelectedAreaStateChangedEventArgs : EventArgs
{
    public bool AreaIsSelected { get; }

    public SelectedAreaStateChangedEventArgs(bool areaIsSelected)
    {
        AreaIsSelected = areaIsSelected;
    }
}
