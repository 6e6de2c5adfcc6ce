using Autofac;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Eltador.Cad.Documents;

namespace Eltador.ViewModels.LightManagement;

/// <summary>
/// Factory implementation for <see cref="IEmbeddedLightPresetsProvider"/>.
/// Maintains a reference to the created providers.
/// </summary>
public class EmbeddedLightPresetsProviderFactory : EmbeddedDataProviderFactoryBase<LightPreset>, IEmbeddedLightPresetsProviderFactory
{
    /// <summary>
    /// Never assigned in the shown code, so providers receive whatever value this field holds.
    /// </summary>
    private IEmbeddedDataSerializer<LightPreset> _serializer;

    public IEmbeddedLightPresetsProvider CreateForDocument(ICadDocument document)
    {
        // The cast relies on CreateProvider always returning an EmbeddedLightPresetsProvider.
        return (IEmbeddedLightPresetsProvider)GetOrCreateProvider(document);
    }

    protected override EmbeddedDataProviderBase<LightPreset> CreateProvider(ICadDocument document)
    {
        return new EmbeddedLightPresetsProvider(document, _serializer, Logger, EmbeddedDataObjects);
    }
}
