/*
 * Finds and prepares embedded view data for one document. TryGetViewData scans the stored entries
 * and matches on the name inside the payload's ViewReference. GetOrCreateEmbeddedData matches on
 * the metadata name instead, and when nothing is found it builds a new entry in memory without
 * storing it.
 */
using System;
using System.Linq;

using Autofac;

using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;

namespace Eltador.ViewModels.EltadorViews;

public class EmbeddedEltadorViewsProvider : EmbeddedDataProviderBase<EltadorViewData>, IEmbeddedEltadorViewsProvider
{
    public EmbeddedEltadorViewsProvider(ICadDocument document, EmbeddedEltadorViewsSerializer serializer, ILogger logger, ICadEmbeddedDataObjects strategy) : base(document, serializer, logger, strategy)
    {
    }

    public bool TryGetViewData(string viewName, out EltadorViewData viewData)
    {
        foreach (var metadata in AllMetadata)
        {
            if (TryGetPayload(metadata.Id, out var embeddedData))
            {
                // Entries whose payload can't be read are skipped, and the first entry with a
                // matching name wins.
                if (embeddedData.Payload.ViewReference.Name == viewName)
                {
                    viewData = embeddedData.Payload;
                    return true;
                }
            }
        }

        viewData = null;
        return false;
    }

    public (Guid, EmbeddedData<EltadorViewData>) GetOrCreateEmbeddedData(string viewName)
    {
        if (ContainsName(viewName))
        {
            // Single throws if two metadata entries share the name.
            var id = AllMetadata.Single(x => x.Name == viewName).Id;
            if (TryGetPayload(id, out var data))
            {
                return (id, data);
            }
        }

        // This is reached when the name is unknown or its payload can't be read. The new Guid is
        // both the returned id and the ViewReference id.
        var newId = Guid.NewGuid();
        var eltadorViewData = new EltadorViewData
                              {
                                  ViewReference = new ViewReference
                                                  {
                                                      Id = newId,
                                                      Name = viewName
                                                  }
                              };
        var embeddedData = new EmbeddedData<EltadorViewData>(viewName, eltadorViewData);
        return (newId, embeddedData);
    }
}
