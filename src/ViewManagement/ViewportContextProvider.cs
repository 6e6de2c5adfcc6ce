/*
 * Holds the current viewport context and an optional aspect ratio as bindable properties; each
 * setter goes through SetProperty, which raises change notification.
 */
using Eltador.Integration;

namespace Eltador.ViewModels.ViewManagement
{
    /// <inheritdoc />
    public class ViewportContextProvider : ObservableObject, IViewportContextProvider
    {
        private Eltador.Cad.RenderingSync.ViewportContext _context;
        private double? _aspectRatio;

        /// <inheritdoc />
        public Eltador.Cad.RenderingSync.ViewportContext Context
        {
            get => _context;
            set => SetProperty(ref _context, value);
        }

        /// <inheritdoc />
        public double? AspectRatio
        {
            get => _aspectRatio;
            set => SetProperty(ref _aspectRatio, value);
        }
    }
}
