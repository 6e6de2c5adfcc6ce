/*
 * Creates, for a CAD document, an issues provider paired with its validator, in a normal or a
 * fallback variant.
 */
using Eltador.Cad.Documents;

namespace Eltador.ViewModels.Collaboration;

public interface ICollaborationIssuesProviderFactory
{
    (ICollaborationIssuesProvider, ICollaborationIssueValidator) CreateForDocument(ICadDocument document);
    (ICollaborationIssuesProvider, ICollaborationIssueValidator) CreateFallbackForDocument(ICadDocument document);
}
