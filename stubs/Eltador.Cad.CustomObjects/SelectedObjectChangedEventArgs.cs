// Stand-in for the CAD host program: raised when the selected custom object changes.
namespace Eltador.Cad.CustomObjects;

public class SelectedObjectChangedEventArgs : EventArgs
{
    public SelectedObjectChangedEventArgs(CustomObject? customObjectData, bool canActivateEditTool)
    {
        CustomObjectData = customObjectData;
        CanActivateEditTool = canActivateEditTool;
    }

    /// <summary>The selected custom object, or null when nothing (or no custom object) is selected.</summary>
    public CustomObject? CustomObjectData { get; }

    /// <summary>Whether the host can start its interactive edit tool for the selection.</summary>
    public bool CanActivateEditTool { get; }
}
