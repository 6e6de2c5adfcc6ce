using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Collections;

namespace Eltador.ViewModels.LightManagement;

/// <summary>
/// Manages light presets and per-light overrides of the document; ActivePreset is null when no
/// preset is active.
/// </summary>
public interface ILightManagement : System.ComponentModel.INotifyPropertyChanged
{
    Guid? ActivePreset { get; }
    ReadOnlyObservableCollection<LightPresetMetadata> Presets { get; }

    event EventHandler<PresetChangedEventArgs> PresetChanged;
    event EventHandler<OverrideChangedEventArgs> OverrideChanged;

    /// <param name="name">Must be free - i.e. not used by a light preset.</param>
    Task<LightPresetMetadata> AddPresetAsync(string name, CancellationToken cancellationToken = default);
    /// <param name="name">Must be free - i.e. not used by a light preset.</param>
    /// <returns>Whether the preset was successfully renamed.</returns>
    Task<bool> RenamePresetAsync(Guid id, string name, CancellationToken cancellationToken = default);
    /// <param name="name">Must be free - i.e. not used by a light preset.</param>
    Task<Guid?> DuplicatePresetAsync(Guid id, string name, CancellationToken cancellationToken = default);
    Task ResetPresetAsync(Guid id, CancellationToken cancellationToken = default);
    Task DeletePresetAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the lights to their defaults without any preset.
    /// </summary>
    void ApplyDefaults();
    void ApplyPreset(Guid id);

    bool TryGetOverride(CadPersistentId lightId, out LightConfig config);
    /// <summary>
    /// Sets the overrides for several lights in one call and reports whether they were applied.
    /// </summary>
    Task<bool> TrySetOverrideAsync(params IEnumerable<(CadPersistentId Light, LightConfig Config)> lightConfigs);

    /// <summary>
    /// The preset is non-null only when the method returns true; the id may be null.
    /// </summary>
    bool TryGetFullPreset(Guid? id, [NotNullWhen(true)] out LightPreset presetData);

    /// <summary>
    /// Lights are shown with the overrides of this provider as a preview.
    /// </summary>
    void SetPreview(ILightOverrideProvider preview);
}
