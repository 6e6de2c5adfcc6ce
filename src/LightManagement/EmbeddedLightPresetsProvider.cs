using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;

namespace Eltador.ViewModels.LightManagement;

/// <summary>
/// A provider for the light presets of a document. It allows getting and adding light presets for the document.
/// </summary>
public sealed class EmbeddedLightPresetsProvider(
    ICadDocument document,
    IEmbeddedDataSerializer<LightPreset> serializer,
    ILogger logger,
    ICadEmbeddedDataObjects strategy)
    : EmbeddedDataProviderBase<LightPreset>(document, serializer, logger, strategy), IEmbeddedLightPresetsProvider
{
    public bool TryGetLightPresetData(string name, [NotNullWhen(true)] out LightPreset? data)
    {
        foreach (var metadata in AllMetadata)
        {
            // Returns the first preset whose name matches exactly, compared case-sensitively.
            if (TryGetPayload(metadata.Id, out var embeddedData) && embeddedData.Name == name)
            {
                data = embeddedData.Payload;
                return true;
            }
        }

        data = null;
        return false;
    }

    /// <summary>
    /// Returns the embedded data matching <paramref name="name"/> if a matching data
    /// object already exists, otherwise creates a new one. 
    /// </summary>
    public (Guid Id, EmbeddedData<LightPreset> Data) GetOrCreateEmbeddedData(string name)
    {
        EmbeddedData<LightPreset> data;
        if (ContainsName(name))
        {
            // Single throws if several stored presets share this name, so names are expected to be
            // unique.
            var id = AllMetadata.Single(x => x.Name == name).Id;
            if (TryGetPayload(id, out var _data))
            {
                return (id, _data);
            }
        }

        // A new preset gets a fresh id; it is not stored here, so the caller must persist it.
        data = new EmbeddedData<LightPreset>(name, new LightPreset());
        return (Guid.NewGuid(), data);
    }
}
