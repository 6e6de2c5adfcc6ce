/*
 * Creates the embedded issues provider for a given CAD document.
 */
using Eltador.Cad.Documents;

namespace Eltador.ViewModels.Collaboration;

public interface IEmbeddedCollaborationIssuesProviderFactory
{
    IEmbeddedCollaborationIssuesProvider CreateForDocument(ICadDocument document);
}
