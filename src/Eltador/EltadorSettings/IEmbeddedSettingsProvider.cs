/*
 * Declares per-document embedded settings: a provider exposes the active preset id, changes it
 * asynchronously, looks up settings data by id and gives preset names, while the factory creates
 * one provider for a given CAD document.
 */
using Eltador.Cad.Documents;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Eltador.EltadorSettings;

public interface IEmbeddedSettingsProvider : IEmbeddedDataProvider<SettingsData>, IStoredDataObjectsNotification, INotifyPropertyChanged
{
    Guid ActivePresetId { get; }
    Task SetActivePresetIdAsync(Guid value);
    bool TryGetSettingsData(Guid guid, out SettingsData settingsData);
    string PresetName(Guid id);
}

public interface IEmbeddedSettingsProviderFactory
{
    IEmbeddedSettingsProvider CreateForDocument(ICadDocument document);
}
