/*
 * Creates collaboration authenticators either for the current configuration or for a given issue
 * source.
 */
using System.Net.Http;

namespace Eltador.ViewModels.Collaboration;

public interface ICollaborationAuthenticatorFactory
{
    ICollaborationAuthenticator CreateForCurrentConfiguration();
    ICollaborationAuthenticator CreateForIssueSource(CollaborationIssuesSource source);
}
