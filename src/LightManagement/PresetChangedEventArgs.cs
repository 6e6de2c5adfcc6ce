/*
 * Event data carrying a preset id, with a public setter.
 */
namespace Eltador.ViewModels.LightManagement;

public sealed class PresetChangedEventArgs : EventArgs
{
    public Guid Preset { get; set; }
}
