/*
 * Builds one light preset provider per document. The base class is given the light preset
 * collection of the CAD embedded data, and CreateProvider wires each new
 * EmbeddedLightPresetsProvider with that collection (EmbeddedDataObjects), the shared serializer
 * and the logger.
 */
using Autofac;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;

namespace Eltador.ViewModels.LightManagement;

/// <summary>
/// Factory implementation for <see cref="IEmbeddedLightPresetsProvider"/>.
/// Maintains a reference to the created providers.
/// </summary>
public class EmbeddedLightPresetsProviderFactory : EmbeddedDataProviderFactoryBase<LightPreset>, IEmbeddedLightPresetsProviderFactory
{
    private readonly IEmbeddedDataSerializer<LightPreset> _serializer;

    public EmbeddedLightPresetsProviderFactory(ICadEmbeddedData cadEmbeddedData, IEmbeddedDataSerializer<LightPreset> serializer, ILogger logger) : base(cadEmbeddedData.LightPresets, logger)
    {
        _serializer = serializer;
    }

    public IEmbeddedLightPresetsProvider CreateForDocument(ICadDocument document)
    {
        // The cast holds for providers built by CreateProvider below, because each is an
        // EmbeddedLightPresetsProvider, which implements IEmbeddedLightPresetsProvider.
        return (IEmbeddedLightPresetsProvider)GetOrCreateProvider(document);
    }

    protected override EmbeddedDataProviderBase<LightPreset> CreateProvider(ICadDocument document)
    {
        return new EmbeddedLightPresetsProvider(document, _serializer, Logger, EmbeddedDataObjects);
    }
}
