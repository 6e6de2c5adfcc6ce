using Eltador.Versioning.Dto;
using System.Threading.Tasks;

namespace Eltador.ViewModels
{
    /// <summary>
    /// Checks for application updates.
    /// </summary>
    public interface IUpdateStatusProvider
    {
        /// <summary>
        ///     Check for updates and ask user to install if update is available.
        /// </summary>
        /// <returns> True of an update needs to be installed and Eltador needs to be closed.</returns>
        Task<bool> CheckForUpdatesAsync();

        /// <summary>
        /// Returns the raw update information without prompting the user.
        /// </summary>
        Task<UpdateDataResponse> QueryUpdateDataAsync();
    }
}
