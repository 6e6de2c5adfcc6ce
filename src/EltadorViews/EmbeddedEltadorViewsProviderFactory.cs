using Autofac;

using Eltador.Cad.EmbeddedData;

namespace Eltador.ViewModels.EltadorViews;

/// <summary>
/// Hands out one view provider per document, built on the EltadorViews store.
/// </summary>
public class EmbeddedEltadorViewsProviderFactory : EmbeddedDataProviderFactoryBase<EltadorViewData>, IEmbeddedEltadorViewsProviderFactory
{
    private readonly EmbeddedEltadorViewsSerializer _serializer;

    public EmbeddedEltadorViewsProviderFactory(ICadEmbeddedData cadEmbeddedData, EmbeddedEltadorViewsSerializer serializer, ILogger logger) : base(cadEmbeddedData.EltadorViews, logger)
    {
        _serializer = serializer;
    }

    public IEmbeddedEltadorViewsProvider CreateForDocument(Eltador.Cad.Documents.ICadDocument document)
    {
        // The cast holds because CreateProvider below always builds an
        // EmbeddedEltadorViewsProvider.
        return (IEmbeddedEltadorViewsProvider)GetOrCreateProvider(document);
    }

    protected override EmbeddedDataProviderBase<EltadorViewData> CreateProvider(Eltador.Cad.Documents.ICadDocument document)
    {
        return new EmbeddedEltadorViewsProvider(document,
                                                _serializer,
                                                Logger,
                                                EmbeddedDataObjects);
    }
}
