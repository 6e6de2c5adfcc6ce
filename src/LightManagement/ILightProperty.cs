using System.Collections.Generic;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.LightManagement;

/// <summary>
/// One editable light property that may span several selected lights.
/// </summary>
public interface ILightProperty : System.ComponentModel.INotifyPropertyChanged, ICurrentSingleSetting<object>
{
    string Name { get; }

    /// <summary>
    /// Indicates that the property is supported by the Renderer.
    /// </summary>
    bool IsSupported { get; }
    /// <summary>
    /// Indicates that the property is editable for multiple selection.
    /// </summary>
    bool IsMultiEdit { get; }
    /// <summary>
    /// Indicates that the value is mixed between the multiple currently selected lights.
    /// </summary>
    bool IsMixed { get; }
    /// <summary>
    /// True when the value was edited but not yet applied.
    /// </summary>
    bool HasChanges { get; }

    void Apply();
    /// <summary>
    /// Writes the current value into each of the given lights.
    /// </summary>
    void ApplyTo(IEnumerable<LightViewModel> lights);
}
