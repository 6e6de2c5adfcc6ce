using System;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Localization;
using Eltador.Renderer;

namespace Eltador.ViewModels.Collaboration
{
    /// <summary>
    /// The view model for local collaboration settings.
    /// </summary>
    public class CollaborationSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// The document these settings are about.
        /// </summary>
        public ICadDocument Document { get; }

        /// <summary>
        /// The source where issues are stored and to which this document should connect.
        /// </summary>
        public CollaborationIssuesSource IssuesSource
        {
            get => _issuesSource;
            set
            {
                // Swapping the source immediately swaps the authenticator, so IsAuthenticated
                // reflects the selected source before it is applied.
                if (SetProperty(ref _issuesSource, value))
                    _authenticator = _collaborationAuthenticatorFactory.CreateForIssueSource(value);
            }
        }

        /// <summary>
        /// The username that should be used when adding comments.
        /// </summary>
        [Required(resourcePropertyName: nameof(Eltador.Localization.Collaboration.Settings_Username_Error))]
        public string? Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }

        /// <summary>
        /// Whether all settings are valid and can be applied.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // A closed document can never be applied, whatever else is filled in.
                if (Document.IsClosed)
                    return false;
                
                switch (IssuesSource)
                {
                    case CollaborationIssuesSource.DocumentBased:
                        // Whitespace-only names count as missing, matching the Required
                        // attribute's default behaviour.
                        return !string.IsNullOrWhiteSpace(Username);

                    case CollaborationIssuesSource.BimTrack:
                        return ProjectSelectViewModel.SelectedProject != null;

                    default:
                        // Every new issues source needs a case here and in ApplySettings.
                        throw new NotImplementedException();
                }
            }
        }

        public ProjectSelectViewModel ProjectSelectViewModel { get; }

        /// <summary>
        /// Construct a new settings view model that uses the specified provider.
        /// </summary>
        public CollaborationSettingsViewModel(
            ICollaborationSettingsProvider collaborationSettingsProvider,
            IRendererActiveDocumentObserver rendererActiveDocumentObserver,
            ICollaborationAuthenticatorFactory collaborationAuthenticatorFactory,
            ProjectSelectViewModel projectSelectViewModel)
        {
            _collaborationSettingsProvider = collaborationSettingsProvider;
            _collaborationAuthenticatorFactory = collaborationAuthenticatorFactory;
            ProjectSelectViewModel = projectSelectViewModel;

            // Assumes a document is open when this view model is created; a null source would
            // surface later as a null Document.
            Document = rendererActiveDocumentObserver.Source!;
            Username = _collaborationSettingsProvider.Username;
            // Setting IssuesSource here creates a source-specific authenticator, which the line
            // after replaces with the one for the saved configuration.
            IssuesSource = _collaborationSettingsProvider.DocumentIssuesSource;

            _authenticator = _collaborationAuthenticatorFactory.CreateForCurrentConfiguration();
        }

        /// <summary>
        /// Apply the local settings to the connected provider and save the settings file.
        /// </summary>
        public void ApplySettings()
        {
            if (Document.IsClosed)
                throw new DocumentClosedException(Document);

            if (_collaborationSettingsProvider.DocumentIssuesSource != IssuesSource)
            {
                // About to change from one data source to another, clean up.
                CollaborationObserver.OnSourceChanged(IssuesSource);

                if (_collaborationSettingsProvider.DocumentIssuesSource != CollaborationIssuesSource.DocumentBased)
                {
                    // Old authenticator is about to retract
                    var oldAuthenticator = _collaborationAuthenticatorFactory.CreateForCurrentConfiguration();
                    if (oldAuthenticator.IsAuthenticated)
                        oldAuthenticator.RetractAuthentication();
                }
            }

            // Must precede the per-source writes and the authenticator rebuild below, which depend
            // on the new source.
            _collaborationSettingsProvider.DocumentIssuesSource = IssuesSource;

            switch (IssuesSource)
            {
                case CollaborationIssuesSource.DocumentBased:
                    _collaborationSettingsProvider.Username = Username;
                    break;
                
                case CollaborationIssuesSource.BimTrack:
                    // Safe to dereference only because IsValid requires a selected project for
                    // this source; callers must check IsValid first.
                    _collaborationSettingsProvider.BimTrackProject = (ViewModels.BimTrack.BimTrackProjectId)ProjectSelectViewModel.SelectedProject!.Value;
                    break;

                default:
                    throw new NotImplementedException();
            }

            // Rebuilt from the now-updated provider so it matches what was just applied.
            _authenticator = _collaborationAuthenticatorFactory.CreateForCurrentConfiguration();
        }

        /// <summary>
        /// Whether the collaboration module is authenticated with the external party and its features are usable.
        /// </summary>
        public bool IsAuthenticated => _authenticator?.IsAuthenticated ?? false;

        /// <summary>
        /// Information about the user currently authenticated to the external party, or "..." if the authenticated
        /// user can't be determined.
        /// </summary>
        public Task<string> AuthenticatedUserInfo => GetAuthenticatedUserInfoAsync();

        private async Task<string> GetAuthenticatedUserInfoAsync()
        {
            // Null or blank party names fall back to "..." below.
            var userInfo = await _authenticator.GetAuthenticatedPartyAsync();

            if (string.IsNullOrWhiteSpace(userInfo))
                userInfo = "...";

            return Authentication.LoggedInAs_Text + " " + userInfo;
        }

        /// <summary>
        /// Authenticate to the external party if supported.
        /// </summary>
        public async Task<bool> AuthenticateAsync(CancellationToken cancellationToken)
        {
            var result = await _authenticator.AuthenticateAsync(cancellationToken);
            // Both notifications fire whether or not authentication succeeded, so bindings re-read
            // the state either way.
            RaisePropertyChanged(nameof(IsAuthenticated));
            RaisePropertyChanged(nameof(AuthenticatedUserInfo));
            return result;
        }

        /// <summary>
        /// Retract authentication to the external party.
        /// </summary>
        public void RetractAuthentication()
        {
            // Throws NotSupportedException for authenticators that cannot retract, such as the
            // dummy one.
            _authenticator.RetractAuthentication();
        }

        [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
        private sealed class RequiredAttribute : System.ComponentModel.DataAnnotations.RequiredAttribute
        {
            public RequiredAttribute(string resourcePropertyName)
            {
                // The localized error text is looked up by name on this resource type, so the name
                // passed in must exist there.
                ErrorMessageResourceType = typeof(Eltador.Localization.Collaboration);
                ErrorMessageResourceName = resourcePropertyName;
            }
        }

        private readonly ICollaborationSettingsProvider _collaborationSettingsProvider;

        private readonly ICollaborationAuthenticatorFactory _collaborationAuthenticatorFactory;
        private ICollaborationAuthenticator _authenticator;

        private CollaborationIssuesSource _issuesSource;
        private string? _username;
    }
}
