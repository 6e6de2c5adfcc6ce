/*
 * Creates PanoramaViewModel instances for panorama file paths. The shared provider, dispatcher,
 * document observer, instance and projection state are held once and passed unchanged into every
 * view model, so callers only need to supply the file path.
 */
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.ViewModels.Panorama;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.Uploads
{
    public class PanoramaViewModelFactory
    {
        private readonly IPanoramaProvider _panoramaProvider;
        private readonly IDispatcher _dispatcher;
        private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
        private readonly IEltadorInstance _instance;
        private readonly IEltadorCameraProjectionState _eltadorCameraProjectionState;

        public PanoramaViewModelFactory(IPanoramaProvider panoramaProvider, IDispatcher dispatcher, IRendererActiveDocumentObserver rendererActiveDocumentObserver, IEltadorInstance instance, IEltadorCameraProjectionState eltadorCameraProjectionState)
        {
            _panoramaProvider = panoramaProvider;
            _dispatcher = dispatcher;
            _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
            _instance = instance;
            _eltadorCameraProjectionState = eltadorCameraProjectionState;
        }

        /// <param name="panoramaFile">Full-path, including file name.</param>
        public PanoramaViewModel GenerateViewModel(string panoramaFile)
        {
            // Each call returns a new view model with no Data. LoadData must be called on it
            // before its data-backed properties are read.
            return new PanoramaViewModel(panoramaFile, _panoramaProvider, _dispatcher, _rendererActiveDocumentObserver, _instance, _eltadorCameraProjectionState);
        }
    }
}
