using System;

namespace Eltador.ViewModels.Settings
{
    public partial class AccountSettingsViewModel
    {
        /// <summary>
        /// A changed licence session can change the licence server, so its state is read again.
        /// Session events may be raised off the UI thread, so the refresh is posted through the
        /// dispatcher like the account events.
        /// </summary>
        private void OnLicenseSessionChanged(object? sender, EventArgs e)
        {
            _dispatcher.Post(() => _ = UpdateLicenseServerInfoAsync());
        }
    }
}
