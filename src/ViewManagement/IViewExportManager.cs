using Eltador.Cad.Views;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Eltador.ViewModels.ViewManagement
{
    public interface IViewExportManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Exports the state of the provided <see cref="ICadView"/> to the renderer.
        /// </summary>
        /// <param name="view">A valid object instance.</param>
        Task ExportViewAsync(ICadView view);

        /// <summary>
        /// True while a view export is running.
        /// </summary>
        bool IsExportInProgress { get; }

        /// <summary>
        /// True while the camera is being updated.
        /// </summary>
        bool IsCameraUpdateInProgress { get; }

        /// <summary>
        /// Exports the state of the provided <see cref="ICadView"/> to the renderer
        /// and awaits the end of the camera transition.
        /// </summary>
        /// <param name="view">A valid object instance.</param>
        /// <returns>
        /// A task containing a <see cref="SetCameraResult"/>.
        /// </returns>
        Task<SetCameraResult> ExportViewAsyncAndAwaitCameraTransitionAsync(ICadView view);
    }
}
