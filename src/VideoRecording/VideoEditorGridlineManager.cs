using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.VideoRecording;

// ReSharper disable once CheckNamespace
namespace Eltador.ViewModels.VideoRecording
{
    /// <summary>
    /// Provides bindable properties and commands for controling gridlines within video editor.
    /// </summary>
    public sealed class VideoEditorGridlineManager : ObservableObject
    {
        private readonly IVideoEditor _editor;
        private readonly IApplicationState _applicationState;
        private readonly IEltadorInstance _eltadorInstance;
        private bool _showGridlines;

        /// <summary>
        /// Gets or sets a value indicating whether gridlines should be shown in video editor.
        /// </summary>
        public bool ShowGridlines
        {
            get => _showGridlines;
            set
            {
                // Gridlines are re-applied only on a real value change, since SetProperty returns
                // false when the value is unchanged.
                if (SetProperty(ref _showGridlines, value))
                {
                    ApplyGridlines();
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoEditorGridlineManager"/> class.
        /// </summary>
        /// <param name="editor">Video editor.</param>
        /// <param name="applicationState">Application state which indicates whether video editor is used.</param>
        /// <param name="eltadorInstance">Eltador instance - cannot be null.</param>
        public VideoEditorGridlineManager(IVideoEditor editor, IApplicationState applicationState, IEltadorInstance eltadorInstance)
        {
            _editor = editor;
            _applicationState = applicationState;
            _eltadorInstance = eltadorInstance;

            // The handler is never removed, so the application state keeps this manager alive.
            _applicationState.GuiModeChanged += OnGuiModeChanged;
        }

        /// <summary>
        /// Called when renderer's gui mode changed.
        /// </summary>
        private void OnGuiModeChanged(object sender, GuiModeChangedEventArgs args)
        {
            // Gridlines are re-applied only when entering or leaving the video editor mode.
            // Switches between other modes leave them unchanged.
            if (args.NewMode == GuiMode.VideoEditor || args.OldMode == GuiMode.VideoEditor)
            {
                ApplyGridlines();
            }
        }

        /// <summary>
        /// Applies proper gridline visibility.
        /// </summary>
        private void ApplyGridlines()
        {
            // Nothing is sent while the renderer is stopped. The stored value is applied again
            // only on the next property change or video editor mode switch.
            if (_eltadorInstance.IsRunning)
            {
                // Gridlines show only when the user wants them and the video editor mode is
                // active. Leaving the mode hides them without changing ShowGridlines.
                _editor.SetGridlineVisiblity(_showGridlines && _applicationState.GuiMode == GuiMode.VideoEditor);
            }
        }
    }
}
