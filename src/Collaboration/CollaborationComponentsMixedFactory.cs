/*
 * Chooses collaboration components from the configured DocumentIssuesSource. For Embedded it uses
 * the embedded provider factory with an EmbeddedIssueValidator and a dummy authenticator. For
 * BimTrack it builds a BimTrackIssuesProvider that also acts as its own validator, and a
 * BimTrackAuthenticator. The settings provider is read on every call, not cached, so a changed
 * source takes effect for the next component created. Any other source value throws
 * NotImplementedException.
 */
using Eltador.Cad.Documents;
using Eltador.ViewModels.BimTrack;
using Eltador.ViewModels.Collaboration.BimTrack;

namespace Eltador.ViewModels.Collaboration;

public class CollaborationComponentsMixedFactory : ICollaborationIssuesProviderFactory, ICollaborationAuthenticatorFactory
{
    private readonly ICollaborationSettingsProvider _collaborationSettingsProvider;
    private readonly IEmbeddedCollaborationIssuesProviderFactory _embeddedProviderFactory;
    private readonly IBimTrackApiClient _bimTrackApiClient;
    /// <summary>
    /// Authenticators come from these delegates, which are invoked once per CreateForIssueSource
    /// call.
    /// </summary>
    private readonly Func<DummyCollaborationAuthenticator> _dummyAuthenticatorFactory;
    private readonly Func<BimTrackAuthenticator> _bimTrackAuthenticatorFactory;
    private readonly ILogger _logger;

    public CollaborationComponentsMixedFactory(ICollaborationSettingsProvider collaborationSettingsProvider,
        IEmbeddedCollaborationIssuesProviderFactory embeddedProviderFactory,
        IBimTrackApiClient bimTrackApiClient,
        Func<BimTrackAuthenticator> bimTrackAuthenticatorFactory,
        Func<DummyCollaborationAuthenticator> dummyAuthenticatorFactory,
        ILogger logger)
    {
        _collaborationSettingsProvider = collaborationSettingsProvider;
        _embeddedProviderFactory = embeddedProviderFactory;
        _bimTrackApiClient = bimTrackApiClient;
        _bimTrackAuthenticatorFactory = bimTrackAuthenticatorFactory;
        _dummyAuthenticatorFactory = dummyAuthenticatorFactory;
        _logger = logger;
    }

    (ICollaborationIssuesProvider, ICollaborationIssueValidator?) ICollaborationIssuesProviderFactory.CreateForDocument(ICadDocument document)
    {
        switch (_collaborationSettingsProvider.DocumentIssuesSource)
        {
            case CollaborationIssuesSource.Embedded:
                var embeddedFactory = _embeddedProviderFactory.CreateForDocument(document);
                return (embeddedFactory, new EmbeddedIssueValidator());

            case CollaborationIssuesSource.BimTrack:
                // Built directly for each document with the currently configured project. The same
                // object fills both tuple slots because it also implements
                // ICollaborationIssueValidator.
                var bimTrackIssuesProvider = new BimTrackIssuesProvider(document, _bimTrackApiClient, _collaborationSettingsProvider.BimTrackProject, _logger);
                return (bimTrackIssuesProvider, bimTrackIssuesProvider);

            default:
                // Only Embedded and BimTrack are handled, so any other CollaborationIssuesSource
                // value ends here.
                throw new NotImplementedException();
        }
    }

    (ICollaborationIssuesProvider, ICollaborationIssueValidator?) ICollaborationIssuesProviderFactory.CreateFallbackForDocument(ICadDocument document)
    {
        // The fallback provider gets the configured source but no validator, so callers receive
        // null in the second slot and must handle it.
        return (new FallbackCollaborationIssuesProvider(document, _collaborationSettingsProvider.DocumentIssuesSource), null);
    }

    public ICollaborationAuthenticator CreateForCurrentConfiguration()
    {
        return CreateForIssueSource(_collaborationSettingsProvider.DocumentIssuesSource);
    }

    /// <summary>
    /// Unlike CreateForCurrentConfiguration, this returns the authenticator for any given source,
    /// not only the configured one.
    /// </summary>
    public ICollaborationAuthenticator CreateForIssueSource(CollaborationIssuesSource source)
    {
        switch (source)
        {
            case CollaborationIssuesSource.Embedded:
                return _dummyAuthenticatorFactory();

            case CollaborationIssuesSource.BimTrack:
                return _bimTrackAuthenticatorFactory();

            default:
                throw new NotImplementedException();
        }
    }
}
