/*
 * The fixed paths are joined to the sign-in base address by plain concatenation, with no separator
 * added between them. The sign-in page address is rewritten before it is shown, so the authorize
 * request travels as the login page's return target.
 */
namespace Eltador.ViewModels.BimTrack
{
    /// <summary>
    /// OAuth provider for the issue tracker. The endpoint paths (under the settings' sign-in address),
    /// client credentials and the scope list are fixed here and passed to the base class, which runs the login flow.
    /// </summary>
    public class BimTrackOAuthProvider : Eltador.UserAccounts.OAuthProvider
    {
        private const string AuthorizeUri =
            "Account/Login";

        private const string AuthorizeQuery =
            "?ReturnUrl=/connect/authorize/callback";

        private const string TokenUriBase =
            "connect/token";

        private const string AuthenticationTarget = "BimTrack";

        private const string ClientId =
            "YOUR_CLIENT_ID";

        private const string ClientSecret =
            "YOUR_CLIENT_SECRET";

        private static readonly System.Collections.Generic.IEnumerable<string>
            ScopeSet = new string[]
            {
            "BIMTrack_Api",
            "BcfWebApi",
            };

        public BimTrackOAuthProvider(
            Eltador.Network.IHttpProvider httpProvider, 
            Eltador.UserAccounts.OAuthTokenCache oAuthTokenCache, 
            ILogger logger,
            Eltador.ViewModels.Collaboration.BimTrackSettings settings) 
            : base(
                httpProvider, 
                oAuthTokenCache,
                AuthenticationTarget,
                settings.AuthBaseUrl + AuthorizeUri,
                settings.AuthBaseUrl + TokenUriBase,
                ClientId,
                ClientSecret,
                Eltador.UserAccounts.OAuthProvider.GetLocalRedirectUri(),
                logger)
        {
        }

        /// <summary>
        /// This overload always requests the fixed scope set.
        /// </summary>
        public System.Threading.Tasks.Task LoginAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            return base.LoginAsync(ScopeSet, cancellationToken);
        }

        /// <summary>
        /// For example, ".../Account/Login?client_id=a&amp;scope=b" becomes
        /// ".../Account/Login?ReturnUrl=/connect/authorize/callback?client_id=a%26scope=b".
        /// Escaping "&amp;" first keeps the original parameters inside the ReturnUrl value instead
        /// of splitting them off as top-level parameters.
        /// </summary>
        protected override string ModifyWebPageUrl(string url)
        {
            url = url.Replace("&", "%26");

            // If there is no '?', IndexOf returns -1 and Insert throws
            // ArgumentOutOfRangeException.
            int endIndex = url.IndexOf('?');
            url = url.Insert(endIndex, AuthorizeQuery);

            return url;
        }
    }
}
