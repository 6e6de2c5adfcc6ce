using System.Linq;
using Eltador.ViewModels.Panorama;

namespace Eltador.ViewModels.Uploads
{
    public sealed partial class PanoramaManagementViewModel
    {
        /// <summary>
        /// A clean read replaces the whole list; otherwise each panorama read is added, or replaces
        /// the entry of the same file. Runs on the dispatcher, which owns the bound collection.
        /// </summary>
        private void OnPanoramaRead(object sender, PanoramaReadEventArgs e)
        {
            _dispatcher.Invoke(() =>
            {
                if (e.Clean)
                {
                    Panoramas.Clear();
                }

                foreach (var (file, data) in e.Panoramas)
                {
                    var panoramaViewModel = CreatePanoramaViewModel(file, data);
                    var existing = Panoramas.FirstOrDefault(p => p.FileName == file);
                    if (existing != null)
                    {
                        Panoramas[Panoramas.IndexOf(existing)] = panoramaViewModel;
                    }
                    else
                    {
                        Panoramas.Add(panoramaViewModel);
                    }
                }

                RaisePropertyChanged(nameof(Projects));
            });
        }

        /// <summary>
        /// Removes the entry of the deleted file, if it is listed.
        /// </summary>
        private void OnPanoramaDeleted(object sender, PanoramaDeletedEventArgs e)
        {
            _dispatcher.Invoke(() =>
            {
                var existing = Panoramas.FirstOrDefault(p => p.FileName == e.FileName);
                if (existing != null && Panoramas.Remove(existing))
                {
                    RaisePropertyChanged(nameof(Projects));
                }
            });
        }
    }
}
