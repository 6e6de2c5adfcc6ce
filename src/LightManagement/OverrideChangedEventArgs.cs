/*
 * Event data carrying an optional preset id and affected light ids.
 */
namespace Eltador.ViewModels.LightManagement;

public sealed class OverrideChangedEventArgs(Guid? preset, CadPersistentId[] lights) : EventArgs
{
    public Guid? Preset { get; } = preset;
    public CadPersistentId[] Lights { get; } = lights;
}
