/*
 * An embedded light preset provider keyed by name. data is non-null when TryGetLightPresetData
 * returns true, and get-or-create returns the preset's Guid.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Eltador.ViewModels.LightManagement;

public interface IEmbeddedLightPresetsProvider : IEmbeddedDataProvider<LightPreset>, IStoredDataObjectsNotification, System.ComponentModel.INotifyPropertyChanged
{
    bool TryGetLightPresetData(string name, [NotNullWhen(true)] out LightPreset? data);
    (Guid Id, EmbeddedData<LightPreset> Data) GetOrCreateEmbeddedData(string name);
}
