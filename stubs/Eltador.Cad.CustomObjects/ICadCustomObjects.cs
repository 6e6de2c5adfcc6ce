// Stand-in for the CAD host program: access to the selected custom object (light, sound, external document).
namespace Eltador.Cad.CustomObjects;

public interface ICadCustomObjects
{
    /// <summary>Raised when the selection changes (not when the library writes the selected object).</summary>
    event EventHandler<SelectedObjectChangedEventArgs> SelectedObjectChanged;

    /// <summary>The selected custom object, or null.</summary>
    CustomObject? SelectedObject { get; }

    /// <summary>The preview currently shown for the selected object, or null when none is shown.</summary>
    CustomObject? PreviewOfSelectedObject { get; }

    /// <summary>Whether an edit tool is running in the host.</summary>
    bool IsEditToolActive { get; }

    /// <summary>Shows a preview of the edited object without changing the model.</summary>
    Task SetPreviewOfSelectedObjectAsync(CustomObject? customObject);

    /// <summary>Writes the edited object into the model in place of the selected one.</summary>
    Task WriteSelectedObjectAsync(CustomObject? customObject);

    /// <summary>Starts the host's interactive edit tool for the selected object.</summary>
    Task StartEditToolAsync();
}
