namespace Eltador.ViewModels.Renderer.Help;

/// <summary>
/// Whether the help panel is open; shared by the panel and the commands that open it.
/// </summary>
public class HelpPanelState : ObservableObject
{
    private bool _isExpanded;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }
}
