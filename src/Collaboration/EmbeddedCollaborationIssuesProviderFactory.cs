/*
 * Builds one embedded issues provider per CAD document through the base class's
 * GetOrCreateProvider, choosing the Revit provider when the host CAD is Revit and the generic
 * provider for any other host. The base receives the collaboration-issues embedded data store, and
 * each provider shares the factory's serializer, logger and EmbeddedDataObjects.
 */
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using System.Collections.Concurrent;

namespace Eltador.ViewModels.Collaboration;

public class EmbeddedCollaborationIssuesProviderFactory :
    EmbeddedDataProviderFactoryBase<EmbeddedIssuesData>,
    IEmbeddedCollaborationIssuesProviderFactory
{
    private readonly ICadEnvironment _cadEnvironment;
    private readonly CollaborationIssuesSerializer _serializer;

    public EmbeddedCollaborationIssuesProviderFactory(
        ICadEmbeddedData cadEmbeddedData,
        ICadEnvironment cadEnvironment,
        CollaborationIssuesSerializer serializer,
        ILogger logger
    ) : base(cadEmbeddedData.CollaborationIssues, logger)
    {
        _cadEnvironment = cadEnvironment;
        _serializer = serializer;
    }

    public IEmbeddedCollaborationIssuesProvider CreateForDocument(ICadDocument document) =>
        (IEmbeddedCollaborationIssuesProvider)GetOrCreateProvider(document);

    protected override EmbeddedDataProviderBase<EmbeddedIssuesData> CreateProvider(
        ICadDocument document
    ) =>
        _cadEnvironment.HostCad switch
        {
            HostCad.Revit => new RevitEmbeddedCollaborationIssuesProvider(document, _serializer, Logger, EmbeddedDataObjects),
            _ => new EmbeddedCollaborationIssuesProvider(document, _serializer, Logger, EmbeddedDataObjects)
        };
}
