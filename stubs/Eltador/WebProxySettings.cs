// Replacement for the maker's base library (namespace Eltador): WebProxySettings, the user's web proxy configuration (observable, saved with the project settings).
namespace Eltador
{
    public class WebProxySettings : ObservableObject
    {
        private bool _useSystemProxy = true;
        private string? _url;
        private short _port;
        private string? _username;
        private string? _password;

        /// <summary>Whether the operating system's proxy is used instead of the values below.</summary>
        public bool UseSystemProxy
        {
            get => _useSystemProxy;
            set => SetProperty(ref _useSystemProxy, value);
        }

        public string? Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        public short Port
        {
            get => _port;
            set => SetProperty(ref _port, value);
        }

        public string? Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }

        public string? Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }
    }
}
